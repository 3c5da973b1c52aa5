using System.ComponentModel;
using System.ComponentModel.Design;
using Valvilio.IXExtension.ServicesCF;

namespace Valvilio.IXExtension.CloudConfigurationCF
{
    /// <summary>
    /// The cloud configuration component of a panel project; it holds whether cloud tag telemetry
    /// is enabled.
    /// </summary>
    [Designer("Valvilio.IXExtension.CloudConfigurationIde.Designers.ConfigurationDesigner, Valvilio.IXExtension.CloudConfigurationIde", typeof(IRootDesigner))]
    public class CloudConfiguration : Component, ICloudSettingsStorage
    {
        public bool Enabled { get; set; }
    }
}
