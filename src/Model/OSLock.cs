/*
 * Wraps a named system-wide mutex so that only one holder at a time can own a lock named by a
 * string. A local lock object guards the acquired and disposed flags against concurrent calls on
 * the same instance. Acquire and AcquireWithoutWait set the flag only when the wait succeeds,
 * Release clears it and releases the mutex, and Dispose releases a held mutex before disposing it.
 * Calling Acquire again on an instance that already holds the lock throws instead of nesting.
 */
using System;
using System.Threading;

namespace PortableLumberGrader.Model
{
    public class OSLock : IDisposable
    {
        readonly string name;
        readonly Mutex mutex;

        bool _isMutexAcquired;
        bool _isDisposed;

        readonly object processLock = new object();

        public OSLock(string uniqueId) 
        {
            // An empty id, or one with a backslash (which would split the mutex name), is rejected.
            if (string.IsNullOrEmpty(uniqueId) || uniqueId.IndexOf('\\') != -1)
                throw new ArgumentException("Invalid parameter: \"uniqueId\"!");

            name = uniqueId;
            // The Global\ prefix puts the name in the machine-wide namespace, visible across
            // sessions; initiallyOwned false means creating the object does not take the lock.
            mutex = new Mutex(false, @"Global\" + uniqueId);
        }

        public bool IsMutexAcquired { get { lock (processLock) return _isMutexAcquired; } }

        public bool AcquireWithoutWait()
        {
            return Acquire(TimeSpan.Zero);
        }

        public bool Acquire(TimeSpan timeout)
        {
            ThrowIfDisposed();

            lock (processLock)
            {
                // IsMutexAcquired locks processLock again, which works because Monitor locks can
                // be taken again by the thread that holds them.
                if (IsMutexAcquired)
                    throw new InvalidOperationException("The lock is already acquired!");

                bool acquiredMutex;
                try
                {
                    acquiredMutex = mutex.WaitOne(timeout, false);
                }
                catch (AbandonedMutexException)
                {
                    // After this exception the calling thread owns the mutex, so it counts as
                    // acquired.
                    acquiredMutex = true; // due to MSDN documentation: AbandonedMutexException thrown in the next wait call in the same thread if previous mutex was not released
                }

                if (acquiredMutex)
                    _isMutexAcquired = true;
                return acquiredMutex;
            }
        }

        /// <summary>
        /// Mutex ownership belongs to a thread, so ReleaseMutex throws if it is called from a
        /// thread other than the one that acquired it. Releasing while not holding the lock does
        /// nothing.
        /// </summary>
        public void Release()
        {
            ThrowIfDisposed();
            Release_WithoutDisposeCheck();
        }

        private void Release_WithoutDisposeCheck()
        {
            lock (processLock)
            {
                if (!IsMutexAcquired)
                    return;

                // The flag is cleared before ReleaseMutex, so if that call throws, the instance
                // still reports the lock as not acquired.
                _isMutexAcquired = false;
                mutex.ReleaseMutex();
            }
        }

        public bool IsDisposed { get { lock (processLock) return _isDisposed; } }
        void ThrowIfDisposed() { if (IsDisposed) throw new ObjectDisposedException(null); }

        public void Dispose()
        {
            lock (processLock)
            {
                // A second Dispose returns without doing anything.
                if (IsDisposed)
                    return;

                _isDisposed = true;

                // If releasing throws, the mutex is still disposed and the release exception is
                // rethrown; any error from disposing is swallowed so that it does not replace the
                // first one.
                try
                {
                    Release_WithoutDisposeCheck();
                }
                catch
                {
                    try
                    {
                        mutex.Dispose();
                    }
                    catch
                    {
                        // whatever
                    }
                    throw;
                }

                mutex.Dispose();
            }
        }
    }
}
