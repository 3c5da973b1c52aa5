namespace Neo.ApplicationFramework.Interfaces
{
    /// <summary>
    /// A screen of the panel project.
    /// </summary>
    public interface IScreen
    {
        /// <summary>
        /// True while the screen is kept in the cache and not shown.
        /// </summary>
        bool IsCachedDeactivated { get; }
    }

    /// <summary>
    /// What a project's code holds of a screen: opening it goes through the adapter.
    /// </summary>
    public interface IScreenAdapter
    {
        void Show();
    }

    public enum ScreenBorderStyle
    {
        BorderLess
    }
}
