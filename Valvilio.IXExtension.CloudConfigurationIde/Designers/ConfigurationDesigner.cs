/*
 * Acts as the root designer for a CloudConfiguration component: Initialize stores the component,
 * Component hands it back, and GetView wraps it in a new ConfigurationDesignerView.
 */
using System.ComponentModel;
using System.ComponentModel.Design;
using Valvilio.IXExtension.CloudConfigurationCF;

namespace Valvilio.IXExtension.CloudConfigurationIde.Designers
{
    public sealed class ConfigurationDesigner : ComponentDesigner, IRootDesigner
    {
        private IContainer m_components = null;
        private CloudConfiguration m_cloudConfiguration;

        IComponent IDesigner.Component
        {
            get { return m_cloudConfiguration; }
        }

        ViewTechnology[] IRootDesigner.SupportedTechnologies
        {
            [System.Diagnostics.DebuggerStepThrough]
            get { return new ViewTechnology[] { ViewTechnology.Default }; }
        }

        object IRootDesigner.GetView(ViewTechnology technology)
        {
            // The requested technology is ignored because only Default is advertised, and each
            // call builds a fresh view.
            return new ConfigurationDesignerView(m_cloudConfiguration);
        }

        void IDesigner.Initialize(IComponent component)
        {
            // The cast throws InvalidCastException for any component that is not a
            // CloudConfiguration.
            m_cloudConfiguration = (CloudConfiguration)component;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // m_components is only created by InitializeComponent, so it may still be null
                // here.
                if (m_components != null) m_components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            m_components = new System.ComponentModel.Container();
        }
    }
}
