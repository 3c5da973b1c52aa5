/*
 * Project-specific security manager. The constructor runs InitializeComponent, which brackets the
 * object's own initialization with BeginInit and EndInit and then connects data bindings. After
 * that it applies language. The Dispose and ConnectDataBindings overrides only call the base.
 * ApplyLanguageInternal just creates a resource manager for this type. ApplyLanguage reruns it and
 * then calls the base.
 */
using System.Windows.Controls;
using Neo.ApplicationFramework.Common;
using Neo.ApplicationFramework.Tools.MultiLanguage;
using Neo.ApplicationFramework.Tools.Security;
using System.Windows;
using Neo.ApplicationFramework.Common.MultiLanguage;
using Neo.ApplicationFramework.Interfaces;
using System.ComponentModel;

namespace Neo.ApplicationFramework.Generated
{
    public class Security
        : Neo.ApplicationFramework.Tools.Security.SecurityManager
    {
        public Security()
        {
            this.InitializeComponent();
            ApplyLanguageInternal();
        }

        /// <summary>
        /// Data bindings are connected only after EndInit, so they attach to a fully initialized
        /// object.
        /// </summary>
        void InitializeComponent()
        {
            this.InitializeBeginInits();
            this.InitializeEndInits();
            this.ConnectDataBindings();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        public override void ConnectDataBindings()
        {
            base.ConnectDataBindings();
        }

        void InitializeObjectCreations()
        {
        }

        private void InitializeBeginInits()
        {
            ((ISupportInitialize)this).BeginInit();
        }

        private void InitializeEndInits()
        {
            ((ISupportInitialize)this).EndInit();
        }

        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        private void ApplyLanguageInternal()
        {
            MultiLanguageResourceManager rm_ = new MultiLanguageResourceManager(typeof(Neo.ApplicationFramework.Generated.Security));
        }
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        protected override void ApplyLanguage()
        {
            ApplyLanguageInternal();
            base.ApplyLanguage();
        }
    
    }
}
