namespace Neo.ApplicationFramework.Interfaces
{
    /// <summary>
    /// Shows a message to the panel's user.
    /// </summary>
    public interface IMessageBoxServiceCF
    {
        void Show(string text);
    }
}
