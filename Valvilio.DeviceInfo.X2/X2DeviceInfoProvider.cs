namespace Valvilio.DeviceInfo.X2
{
    /// <summary>
    /// The device info provider of the X2 panel type.
    /// </summary>
    public sealed class X2DeviceInfoProvider : IDeviceInfoProvider
    {
    }
}
