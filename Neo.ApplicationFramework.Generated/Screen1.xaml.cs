/*
 * Code-behind for a screen window. The constructor binds the window to the global instance, builds
 * the XAML-defined elements, fills in localized texts and hooks MouseDown handlers onto four
 * rectangles. Each handler first writes an audit-trail entry and then acts through the static
 * accessors on Globals. One handler toggles the m1_start tag, and the other three save, load or
 * delete Recipe1. The protected properties wrap named elements in script adapters. The alias data
 * holds a single "Default" instance with no values. Texts are reapplied through the ApplyLanguage
 * override unless the screen is cached and deactivated.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using Neo.ApplicationFramework.Common;
using Neo.ApplicationFramework.Common.Runtime;
using Neo.ApplicationFramework.Tools.MultiLanguage;
using Neo.ApplicationFramework.Controls.Script;
using System.Windows;
using Neo.ApplicationFramework.Common.MultiLanguage;
using Neo.ApplicationFramework.Common.Alias.Entities;
using Neo.ApplicationFramework.Interfaces;
using System.ComponentModel;
using Neo.ApplicationFramework.Controls;
using Neo.ApplicationFramework.Controls.Controls;
using Neo.ApplicationFramework.Controls.Screen;



namespace Neo.ApplicationFramework.Generated
{
    /// <summary>
    /// Interaction logic for Screen1.xaml
    /// </summary>
    [EditorBrowsableAttribute(EditorBrowsableState.Never)]
    public partial class Screen1 : Neo.ApplicationFramework.Controls.Screen.ScreenWindow
    {
        /// <summary>
        /// The order matters. DataContext is set before InitializeComponent, so bindings created
        /// from XAML resolve against Globals.Instance. InitializeComponent must run before the text
        /// assignments and handler hookups, because it creates the m_ element fields they use.
        /// </summary>
        public Screen1()
        {
            DataContext = Globals.Instance;

            InitializeComponent();

            ApplyLanguageInternal();
            // Handlers are attached once, here in the constructor, and this class never detaches
            // them.
            this.m_Rectangle.MouseDown += m_Rectangle_Action_MouseDown;
			this.m_Rectangle1.MouseDown += m_Rectangle1_Action_MouseDown;
			this.m_Rectangle2.MouseDown += m_Rectangle2_Action_MouseDown;
			this.m_Rectangle3.MouseDown += m_Rectangle3_Action_MouseDown;
        }

        /// <summary>
        /// Each read calls AdapterService.CreateAdapter again for the same element; this and the
        /// following properties differ only in the element and the adapter type.
        /// </summary>
        protected Neo.ApplicationFramework.Controls.Script.ColorElementAdapter Rectangle
        {
            get
            {
                return AdapterService.CreateAdapter<Neo.ApplicationFramework.Controls.Script.ColorElementAdapter>(m_Rectangle);
            }
        }
        protected Neo.ApplicationFramework.Controls.Script.ColorElementAdapter Ellipse
        {
            get
            {
                return AdapterService.CreateAdapter<Neo.ApplicationFramework.Controls.Script.ColorElementAdapter>(m_Ellipse);
            }
        }
        protected Neo.ApplicationFramework.Controls.Script.TextElementAdapter Text
        {
            get
            {
                return AdapterService.CreateAdapter<Neo.ApplicationFramework.Controls.Script.TextElementAdapter>(m_Text);
            }
        }
        protected Neo.ApplicationFramework.Controls.Script.TextElementAdapter Text1
        {
            get
            {
                return AdapterService.CreateAdapter<Neo.ApplicationFramework.Controls.Script.TextElementAdapter>(m_Text1);
            }
        }
        protected Neo.ApplicationFramework.Controls.Script.AnalogNumericAdapter AnalogNumeric
        {
            get
            {
                return AdapterService.CreateAdapter<Neo.ApplicationFramework.Controls.Script.AnalogNumericAdapter>(m_AnalogNumeric);
            }
        }
        protected Neo.ApplicationFramework.Controls.Script.AnalogNumericAdapter AnalogNumeric1
        {
            get
            {
                return AdapterService.CreateAdapter<Neo.ApplicationFramework.Controls.Script.AnalogNumericAdapter>(m_AnalogNumeric1);
            }
        }
        protected Neo.ApplicationFramework.Controls.Script.AnalogNumericAdapter AnalogNumeric5
        {
            get
            {
                return AdapterService.CreateAdapter<Neo.ApplicationFramework.Controls.Script.AnalogNumericAdapter>(m_AnalogNumeric5);
            }
        }
        protected Neo.ApplicationFramework.Controls.Script.AnalogNumericAdapter AnalogNumeric6
        {
            get
            {
                return AdapterService.CreateAdapter<Neo.ApplicationFramework.Controls.Script.AnalogNumericAdapter>(m_AnalogNumeric6);
            }
        }
        protected Neo.ApplicationFramework.Controls.Script.ColorElementAdapter Rectangle1
        {
            get
            {
                return AdapterService.CreateAdapter<Neo.ApplicationFramework.Controls.Script.ColorElementAdapter>(m_Rectangle1);
            }
        }
        protected Neo.ApplicationFramework.Controls.Script.TextElementAdapter Text2
        {
            get
            {
                return AdapterService.CreateAdapter<Neo.ApplicationFramework.Controls.Script.TextElementAdapter>(m_Text2);
            }
        }
        protected Neo.ApplicationFramework.Controls.Script.ColorElementAdapter Rectangle2
        {
            get
            {
                return AdapterService.CreateAdapter<Neo.ApplicationFramework.Controls.Script.ColorElementAdapter>(m_Rectangle2);
            }
        }
        protected Neo.ApplicationFramework.Controls.Script.TextElementAdapter Text3
        {
            get
            {
                return AdapterService.CreateAdapter<Neo.ApplicationFramework.Controls.Script.TextElementAdapter>(m_Text3);
            }
        }
        protected Neo.ApplicationFramework.Controls.Script.ColorElementAdapter Rectangle3
        {
            get
            {
                return AdapterService.CreateAdapter<Neo.ApplicationFramework.Controls.Script.ColorElementAdapter>(m_Rectangle3);
            }
        }
        protected Neo.ApplicationFramework.Controls.Script.TextElementAdapter Text4
        {
            get
            {
                return AdapterService.CreateAdapter<Neo.ApplicationFramework.Controls.Script.TextElementAdapter>(m_Text4);
            }
        }
        protected Neo.ApplicationFramework.Controls.Script.AnalogNumericAdapter AnalogNumeric2
        {
            get
            {
                return AdapterService.CreateAdapter<Neo.ApplicationFramework.Controls.Script.AnalogNumericAdapter>(m_AnalogNumeric2);
            }
        }


        /// <summary>
        /// The list's capacity of 1 matches the single Default instance added to it. The result is
        /// returned as an array.
        /// </summary>
        protected override AliasInstancesCF CreateInstanceData()
        {
            List<AliasInstanceCF> instances = new List<AliasInstanceCF>(1);
            instances.Add(this.CreateInstanceData_Default());
            return new AliasInstancesCF() { Instances = instances.ToArray() };
        }

        /// <summary>
        /// The Default instance carries an empty value array, so it supplies no alias values.
        /// </summary>
        private AliasInstanceCF CreateInstanceData_Default()
        {
            return new AliasInstanceCF() { Name = "Default", Values = new AliasValueCF[0] };
        }

        /// <summary>
        /// Makes no bindings, which matches the Default instance having no alias values.
        /// </summary>
        protected override void BindAliases()
        {
        }

        /// <summary>
        /// Looks up each text element's string under the key "Screen1.&lt;element&gt;.Text",
        /// passing the design-time text along with the key. It then applies the window-wide
        /// resources.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        private void ApplyLanguageInternal()
        {
            MultiLanguageResourceManager rm_ = new MultiLanguageResourceManager(typeof(Neo.ApplicationFramework.Generated.Screen1));
            m_Text.Text = rm_.GetText("Screen1.Text.Text", @"www.vendor.example");
			m_Text1.Text = rm_.GetText("Screen1.Text1.Text", @"www.shop.example");
			m_Text2.Text = rm_.GetText("Screen1.Text2.Text", @"save");
			m_Text3.Text = rm_.GetText("Screen1.Text3.Text", @"load");
			m_Text4.Text = rm_.GetText("Screen1.Text4.Text", @"delete");
            MultiLanguageExtension.ApplyResourcesOnWindow(this);
        }
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        protected override void ApplyLanguage()
        {
            // A cached, deactivated screen ignores language changes entirely; base.ApplyLanguage
            // is skipped as well.
            if (((IScreen)this).IsCachedDeactivated)
                return;

            ApplyLanguageInternal();
            base.ApplyLanguage();
        }
        
        		/// <summary>
        		/// The audit entry is logged before the tag toggles, so the entry is already
        		/// written even if ToggleTag throws.
        		/// </summary>
        		private void m_Rectangle_Action_MouseDown(object sender, EventArgs e)
		{GlobalsBase.AuditTrailService.LogAction("m_Rectangle", "MouseDown", "Toggle Tag", "Tags.m1_start", "");Generated.Globals.Tags.m1_start.ToggleTag();			
		}

		
		/// <summary>
		/// Logs the action, then saves Recipe1 through the static accessor on Globals.
		/// </summary>
		private void m_Rectangle1_Action_MouseDown(object sender, EventArgs e)
		{GlobalsBase.AuditTrailService.LogAction("m_Rectangle1", "MouseDown", "Save Recipe", "Recipe1", "");Generated.Globals.Recipe1.SaveRecipe();			
		}

		
		/// <summary>
		/// Logs the action, then calls LoadRecipe with a null argument.
		/// </summary>
		private void m_Rectangle2_Action_MouseDown(object sender, EventArgs e)
		{GlobalsBase.AuditTrailService.LogAction("m_Rectangle2", "MouseDown", "Load Recipe", "Recipe1", "");Generated.Globals.Recipe1.LoadRecipe(null);			
		}

		
		/// <summary>
		/// Logs the action, then calls DeleteRecipe with a null argument, matching the load
		/// handler.
		/// </summary>
		private void m_Rectangle3_Action_MouseDown(object sender, EventArgs e)
		{GlobalsBase.AuditTrailService.LogAction("m_Rectangle3", "MouseDown", "Delete Recipe", "Recipe1", "");Generated.Globals.Recipe1.DeleteRecipe(null);			
		}

	}
}
