/*
 * Holds a named mutex for as long as the guard lives; TryAcquire returns a guard when it gets
 * ownership and null otherwise, and Dispose releases and closes the mutex.
 */
using System;
using System.Threading;

namespace FenraTor.Startup
{
    internal sealed class SingleInstanceGuard : IDisposable
    {
        private Mutex _mutex;

        private SingleInstanceGuard(Mutex mutex)
        {
            _mutex = mutex;
        }

        public static SingleInstanceGuard TryAcquire(string name)
        {
            var mutex = new Mutex(false, name);
            bool acquired = false;

            try
            {
                try
                {
                    // A timeout of 0 tests without waiting; a mutex abandoned by a holder that
                    // ended without releasing it still passes ownership.
                    acquired = mutex.WaitOne(0);
                }
                catch (AbandonedMutexException)
                {
                    acquired = true;
                }

                return acquired ? new SingleInstanceGuard(mutex) : null;
            }
            finally
            {
                // Disposed here only on failure; on success the guard owns the mutex.
                if (!acquired)
                {
                    mutex.Dispose();
                }
            }
        }

        public void Dispose()
        {
            var mutex = _mutex;
            if (mutex is null)
            {
                return;
            }

            // Cleared first, so a second Dispose call does nothing.
            _mutex = null;

            try
            {
                mutex.ReleaseMutex();
            }
            finally
            {
                mutex.Dispose();
            }
        }
    }
}
