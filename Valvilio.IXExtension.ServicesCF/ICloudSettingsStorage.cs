namespace Valvilio.IXExtension.ServicesCF
{
    /// <summary>
    /// The cloud settings of a panel project that the designer and the API edit.
    /// </summary>
    public interface ICloudSettingsStorage
    {
        bool Enabled { get; set; }
    }
}
