/*
 * Declares window-management operations: focusing, ownership, titling, main-form deactivation,
 * layout suspension, and notices when child windows open or close.
 */
using System.Windows;

namespace Neo.ApplicationFramework.Interfaces.WindowManagement
{
    public interface IWindowService
    {
        void SetFocus(object window);
        IWindow ActiveScreenWindow { get; }
        /// <summary>
        /// Takes a WPF Window, whereas SetFocus and the child-window notices accept any object.
        /// </summary>
        void SetOwner(Window window);
        void SetTitle();
        void DeactivateMainForm(bool deactivate);
        bool SuspendLayout { get; set; }
        Window MainWindow { get; }
        void ChildWindowClosed(object window);
        void ChildWindowOpened(object window);
    }
}
