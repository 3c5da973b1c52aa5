namespace Valvilio.IXExtension.TelemetrySender.Providers
{
    /// <summary>
    /// Provides the IoT client that the telemetry sender sends through.
    /// </summary>
    public interface IIoTClientProvider
    {
    }
}
