namespace Dormevan.LPort.OpcServer
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    /// <summary>
    /// A blocking mutex keyed by string. Only one holder per id at a time, and others wait in
    /// Capture.
    /// </summary>
    public class CaptureManager
    {
        /// <summary>
        /// The bool value is always true. Only the presence of the key matters.
        /// </summary>
        private Dictionary<string, bool> captures = new Dictionary<string, bool>();
        private object captures_locker = new object();

        private class CaptureHolder : IDisposable
        {
            private CaptureManager manager;
            private string id;

            public CaptureHolder(CaptureManager manager, string id)
            {
                this.manager = manager;
                this.id = id;
            }

            /// <summary>
            /// Safe to call more than once: id is cleared after the first release. The finalizer
            /// frees a capture that was never disposed.
            /// </summary>
            public void Dispose()
            {
                if (id != null)
                {
                    manager.Release(id);
                    id = null;
                }

                GC.SuppressFinalize(this);
            }

            ~CaptureHolder()
            {
                // This may run on the finalizer thread and block there on captures_locker.
                Dispose();
            }
        }

        /// <summary>
        /// Capture waits with no timeout, and a null id throws from the dictionary. It is not
        /// reentrant: a thread capturing an id it already holds waits forever.
        /// </summary>
        public IDisposable Capture(string id)
        {
            lock (captures_locker)
            {
                // A loop rather than a single wait, because PulseAll wakes waiters that may want a
                // different id or may lose the race.
                while (captures.ContainsKey(id))
                {
                    Monitor.Wait(captures_locker);
                }

                // The id is claimed while the lock is still held, so no thread can take it between
                // the wait and this line.
                captures[id] = true;

                return new CaptureHolder(this, id);
            }
        }

        /// <summary>
        /// Any caller can release any id. Removing an id that is not present does nothing but still
        /// wakes all waiters.
        /// </summary>
        public void Release(string id)
        {
            lock (captures_locker)
            {
                captures.Remove(id);
                // Wakes all waiters. Those waiting for another id go back to waiting.
                Monitor.PulseAll(captures_locker);
            }
        }
    }
}
