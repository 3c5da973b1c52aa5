/*
 * Project-specific SNTP client component. The constructor runs InitializeComponent, which only
 * connects data bindings, and then applies language. No BeginInit or EndInit bracket is used here.
 * The Dispose and ConnectDataBindings overrides defer to the base class. ApplyLanguageInternal
 * creates a resource manager for this type and reads nothing from it. ApplyLanguage reruns that
 * step before calling the base implementation.
 */
using System.Windows.Controls;
using Neo.ApplicationFramework.Common;
using Neo.ApplicationFramework.Tools.MultiLanguage;
using System.Windows;
using Neo.ApplicationFramework.Common.MultiLanguage;
using Neo.ApplicationFramework.Tools.SNTP;
using System.ComponentModel;

namespace Neo.ApplicationFramework.Generated
{
    public class SntpClientRootComponent
        : Neo.ApplicationFramework.Tools.SNTP.SntpClientRootComponent
    {
        public SntpClientRootComponent()
        {
            this.InitializeComponent();
            ApplyLanguageInternal();
        }

        void InitializeComponent()
        {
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
        }

        private void InitializeEndInits()
        {
        }

        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        private void ApplyLanguageInternal()
        {
            MultiLanguageResourceManager rm_ = new MultiLanguageResourceManager(typeof(Neo.ApplicationFramework.Generated.SntpClientRootComponent));
        }
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
        protected override void ApplyLanguage()
        {
            ApplyLanguageInternal();
            base.ApplyLanguage();
        }
    
    }
}
