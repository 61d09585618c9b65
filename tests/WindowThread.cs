using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Threading;

namespace GenLib.Tests {

    /// <summary> A window's thread, as a form's message loop runs it: what is invoked on it runs there, one at a time. </summary>
    sealed class WindowThread : ISynchronizeInvoke {
        /// <summary>
        /// One thread drains the queue in order, so queued actions never overlap.
        /// </summary>
        private readonly BlockingCollection<Action> m_queue = new BlockingCollection<Action>();
        private readonly Thread m_thread;

        /// <summary> How many calls from other threads have waited on this one. </summary>
        public int Waiting;

        public WindowThread() {
            m_thread = new Thread(() => {
                foreach (var action in m_queue.GetConsumingEnumerable()) {
                    action();
                }
            }) { IsBackground = true };
            m_thread.Start();
        }

        public bool InvokeRequired {
            // True on every thread but the loop's, the test's own included.
            get { return Thread.CurrentThread != m_thread; }
        }

        public void Post(Action action) {
            m_queue.Add(action);
        }

        /// <summary>
        /// Blocks until the call has run on the loop thread. Calling it from that thread would wait
        /// on its own queue.
        /// </summary>
        public object Invoke(Delegate method, object[] args) {
            object result = null;
            var done = new ManualResetEventSlim();
            // Counted before queueing, so a test can see a call crossed threads.
            Interlocked.Increment(ref Waiting);
            Post(() => {
                result = method.DynamicInvoke(args);
                done.Set();
            });
            done.Wait();
            return result;
        }

        /// <summary>
        /// Only the blocking Invoke is served.
        /// </summary>
        public IAsyncResult BeginInvoke(Delegate method, object[] args) {
            throw new NotSupportedException();
        }

        public object EndInvoke(IAsyncResult result) {
            throw new NotSupportedException();
        }

        public void Show(object sender, EventArgs e) { }
    }
}
