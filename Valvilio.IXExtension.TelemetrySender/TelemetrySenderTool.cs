namespace Valvilio.IXExtension.TelemetrySender
{
    /// <summary>
    /// The runtime tool that sends the cloud tags' telemetry; the panel runtime creates it from
    /// the runtime tool provider's list.
    /// </summary>
    public sealed class TelemetrySenderTool
    {
    }
}
