namespace Neo.ApplicationFramework.Interfaces
{
    /// <summary>
    /// Hands out the panel's devices.
    /// </summary>
    public interface IDeviceManagerServiceCF
    {
        /// <summary>
        /// The output device of the given kind, such as the printer.
        /// </summary>
        T GetOutputDevice<T>();
    }

    public interface IPrinterDevice
    {
    }

    public enum ComPort
    {
        COM1,
        COM2
    }

    public enum PortMode
    {
        RS232,
        RS422,
        RS485
    }
}
