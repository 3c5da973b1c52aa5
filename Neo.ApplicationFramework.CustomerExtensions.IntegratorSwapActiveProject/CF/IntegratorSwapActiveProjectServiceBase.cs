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
        private volatile Form m_OpenNotification;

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
        /// Shows a topmost notice with the text and returns it once it is shown. Any thread may
        /// call it: while a notice is open, the new one is shown on that notice's UI thread;
        /// otherwise it gets a UI thread of its own. No two notices run on two UI threads.
        /// </summary>
        protected Form ShowNotification(string text)
        {
            Form open = m_OpenNotification;
            if (open != null && !open.IsDisposed)
                return (Form)open.Invoke(new Func<Form>(() =>
                {
                    Form shownOnOpen = CreateNotification(text);
                    shownOnOpen.Show();
                    return shownOnOpen;
                }));

            var shown = new ManualResetEvent(false);
            Form notification = null;
            var uiThread = new Thread(() =>
            {
                notification = CreateNotification(text);
                notification.Shown += (sender, e) => shown.Set();
                Application.Run(notification);
            }) { IsBackground = true };
            uiThread.SetApartmentState(ApartmentState.STA);
            uiThread.Start();
            shown.WaitOne();
            m_OpenNotification = notification;
            return notification;
        }

        private static Form CreateNotification(string text)
        {
            var notification = new Form
            {
                Text = text,
                TopMost = true,
                ShowInTaskbar = false,
                FormBorderStyle = FormBorderStyle.FixedToolWindow,
                StartPosition = FormStartPosition.CenterScreen,
                ClientSize = new Size(400, 80)
            };
            notification.Controls.Add(new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
            return notification;
        }

        protected void HideNotification(Form notification)
        {
            if (notification != null && !notification.IsDisposed)
                notification.Invoke(new Action(notification.Close));
        }
    }
}
