namespace Neo.ApplicationFramework.Interfaces.WindowManagement
{
    /// <summary>
    /// A window that the window service manages, such as the active screen's window.
    /// </summary>
    public interface IWindow
    {
    }
}
