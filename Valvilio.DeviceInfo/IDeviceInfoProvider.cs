namespace Valvilio.DeviceInfo
{
    /// <summary>
    /// Provides facts about the panel device the project runs on.
    /// </summary>
    public interface IDeviceInfoProvider
    {
    }
}
