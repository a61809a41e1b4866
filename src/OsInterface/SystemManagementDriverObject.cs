/*
 * Counts live instances of every subclass under one shared lock. The first construction starts the
 * native SSM, and the disposal that brings the count back to zero stops it.
 */
using System;

namespace Telbezo.Evdavia.Update.OsInterface
{
    internal abstract class SystemManagementDriverObject : IDisposable
    {
        private static int liveInstances = 0;
        private static readonly object lockTarget = new Object();
        private bool disposed;

        protected SystemManagementDriverObject()
        {
            lock (lockTarget)
            {
                liveInstances++;
                if (liveInstances == 1 && !NativeMethods.SsmInit())
                {
                    // Rolls the count back so that a later construction calls SsmInit again.
                    liveInstances--;
                    throw new UpdaterException("Could not initialize the SSM");
                }
            }
        }

        ~SystemManagementDriverObject()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            lock (lockTarget)
            {
                // The flag keeps a second Dispose, or the finalizer after Dispose, from
                // decrementing the shared count twice.
                if (disposed)
                {
                    return;
                }
                disposed = true;
                liveInstances--;
                if (liveInstances == 0)
                {
                    NativeMethods.SsmDestroy();
                }
            }
        }
    }
}
