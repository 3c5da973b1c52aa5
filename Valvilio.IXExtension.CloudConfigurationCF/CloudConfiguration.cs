using System.ComponentModel;
using Valvilio.IXExtension.ServicesCF;

namespace Valvilio.IXExtension.CloudConfigurationCF
{
    /// <summary>
    /// The cloud configuration component of a panel project; it holds whether cloud tag telemetry
    /// is enabled.
    /// </summary>
    public class CloudConfiguration : Component, ICloudSettingsStorage
    {
        public bool Enabled { get; set; }
    }
}
