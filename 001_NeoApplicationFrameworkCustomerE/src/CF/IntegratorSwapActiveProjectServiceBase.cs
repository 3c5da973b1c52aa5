using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using log4net;

namespace Neo.ApplicationFramework.CustomerExtensions.IntegratorSwapActiveProjectCF
{
    /// <summary>
    /// Runs a swap action off the UI thread while the UI is blocked, and shows notices meanwhile.
    /// </summary>
    public abstract class IntegratorSwapActiveProjectServiceBase
    {
        private static readonly ILog s_Log = LogManager.GetLogger(typeof(IntegratorSwapActiveProjectServiceBase));

        /// <summary>
        /// Runs the action on a worker thread and blocks the calling thread until it has ended,
        /// showing a notice with the text meanwhile. An exception from the action is logged.
        /// </summary>
        protected void RunAsyncBlockUI(Action action, string text)
        {
            Form notification = ShowNotification(text);
            try
            {
                var worker = new Thread(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception exception)
                    {
                        s_Log.Error(text, exception);
                    }
                }) { IsBackground = true };
                worker.Start();
                worker.Join();
            }
            finally
            {
                HideNotification(notification);
            }
        }

        /// <summary>
        /// Shows a topmost notice with the text on a UI thread of its own, so that any thread may
        /// call it, and returns it once it is shown.
        /// </summary>
        protected Form ShowNotification(string text)
        {
            var shown = new ManualResetEvent(false);
            Form notification = null;
            var uiThread = new Thread(() =>
            {
                notification = new Form
                {
                    Text = text,
                    TopMost = true,
                    ShowInTaskbar = false,
                    FormBorderStyle = FormBorderStyle.FixedToolWindow,
                    StartPosition = FormStartPosition.CenterScreen,
                    ClientSize = new Size(400, 80)
                };
                notification.Controls.Add(new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
                notification.Shown += (sender, e) => shown.Set();
                Application.Run(notification);
            }) { IsBackground = true };
            uiThread.SetApartmentState(ApartmentState.STA);
            uiThread.Start();
            shown.WaitOne();
            return notification;
        }

        protected void HideNotification(Form notification)
        {
            if (notification != null && !notification.IsDisposed)
                notification.Invoke(new Action(notification.Close));
        }
    }
}
