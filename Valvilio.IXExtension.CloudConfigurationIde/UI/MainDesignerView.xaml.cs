using System.Windows.Controls;
using Valvilio.IXExtension.ServicesCF;

namespace Valvilio.IXExtension.CloudConfigurationUI.UI
{
    /// <summary>
    /// Edits the cloud settings it is given; the view binds to them directly.
    /// </summary>
    public partial class MainDesignerView : UserControl
    {
        public MainDesignerView(ICloudSettingsStorage cloudSettings)
        {
            InitializeComponent();
            DataContext = cloudSettings;
        }
    }
}
