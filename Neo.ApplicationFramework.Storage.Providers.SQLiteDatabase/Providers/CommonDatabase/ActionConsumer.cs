using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Neo.ApplicationFramework.Storage.Providers.CommonDatabase
{
    /// <summary>
    /// Runs queued actions one after the other on a worker thread of its own, each followed by
    /// its done-action. A failing action is logged and the worker goes on.
    /// </summary>
    public sealed class ActionConsumer : IDisposable
    {
        private readonly LinkedList<KeyValuePair<Action, Action>> m_Queue = new LinkedList<KeyValuePair<Action, Action>>();
        private Thread m_Worker;
        private bool m_IsDisposed;

        /// <summary>
        /// The number of actions queued and not yet started.
        /// </summary>
        public int Count
        {
            get
            {
                lock (m_Queue)
                {
                    return m_Queue.Count;
                }
            }
        }

        /// <summary>
        /// Queues the action at the end, or with prioritize at the head of the queue.
        /// </summary>
        public void Enqueue(Action action, Action actionWhenDone, bool prioritize)
        {
            lock (m_Queue)
            {
                if (m_IsDisposed)
                {
                    throw new ObjectDisposedException(GetType().Name);
                }

                var entry = new KeyValuePair<Action, Action>(action, actionWhenDone);
                if (prioritize)
                {
                    m_Queue.AddFirst(entry);
                }
                else
                {
                    m_Queue.AddLast(entry);
                }

                if (m_Worker == null)
                {
                    m_Worker = new Thread(Run) { IsBackground = true, Name = "StorageActionConsumer" };
                    m_Worker.Start();
                }

                Monitor.Pulse(m_Queue);
            }
        }

        /// <summary>
        /// Queues the action and waits until it has run; an exception it throws is thrown here.
        /// Called from the worker itself, it runs the action at once.
        /// </summary>
        public void EnqueueSync(Action action)
        {
            if (Thread.CurrentThread == m_Worker)
            {
                action();
                return;
            }

            Exception error = null;
            using (var done = new ManualResetEvent(false))
            {
                Enqueue(
                    () =>
                    {
                        try
                        {
                            action();
                        }
                        catch (Exception exception)
                        {
                            error = exception;
                        }
                    },
                    () => done.Set(),
                    false);
                done.WaitOne();
            }

            if (error != null)
            {
                ExceptionDispatchInfo.Capture(error).Throw();
            }
        }

        private void Run()
        {
            while (true)
            {
                KeyValuePair<Action, Action> entry;
                lock (m_Queue)
                {
                    while (m_Queue.Count == 0 && !m_IsDisposed)
                    {
                        Monitor.Wait(m_Queue);
                    }

                    if (m_Queue.Count == 0)
                    {
                        return;
                    }

                    entry = m_Queue.First.Value;
                    m_Queue.RemoveFirst();
                }

                RunLogged(entry.Key);
                RunLogged(entry.Value);
            }
        }

        private static void RunLogged(Action action)
        {
            try
            {
                action?.Invoke();
            }
            catch (Exception exception)
            {
                Log.Error("Queued storage action failed.", exception);
            }
        }

        /// <summary>
        /// Lets the worker run what is queued, then stops it.
        /// </summary>
        public void Dispose()
        {
            Thread worker;
            lock (m_Queue)
            {
                m_IsDisposed = true;
                worker = m_Worker;
                Monitor.Pulse(m_Queue);
            }

            if (worker != null && worker != Thread.CurrentThread)
            {
                worker.Join();
            }
        }
    }
}
