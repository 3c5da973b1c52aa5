/*
 * Hosts the shared MainDesignerView inside this control and hands it the settings storage the
 * designer passes in, so the view works on that same configuration.
 */
using System.Windows.Controls;
using Valvilio.IXExtension.CloudConfigurationUI.UI;
using Valvilio.IXExtension.ServicesCF;

namespace Valvilio.IXExtension.CloudConfigurationIde.Designers
{
    internal sealed partial class ConfigurationDesignerView : UserControl
    {
        internal ConfigurationDesignerView(ICloudSettingsStorage cloudSettings)
        {
            InitializeComponent();
            this.m_ContentControl.Content = new MainDesignerView(cloudSettings);
        }
    }
}
