/*
 * Wraps the native update routines for bootloader, operating system, splash screen and SPL images,
 * and allows one live instance at a time. The constructor initializes the native side and
 * registers the progress callback. Dispose or the finalizer unregisters the callback and
 * terminates the native side, which frees the slot for a new instance.
 */
using System;

namespace Telbezo.Evdavia.Update.OsInterface
{
    internal sealed class ToradexInterface : IDisposable
    {
        private static readonly object lockObject = new object();
        private static int instances;
        private bool disposed;
        /// <summary>
        /// Holding the delegate in a field keeps it reachable for as long as this object lives,
        /// while native code may still call it.
        /// </summary>
        private readonly ProgressCallback toradexCallback;

        public ToradexInterface(ProgressCallback callback)
        {
            lock (lockObject)
            {
                if (instances > 0)
                {
                    throw new UpdaterException("Only one instance of 'ToradexInterface' is allowed");
                }
                instances++;

                if (!NativeMethods.RuuInitialize())
                {
                    // Dispose clears the callback, terminates the native side and releases the
                    // instance slot before the exception leaves, so a later constructor call is
                    // not blocked.
                    Dispose();
                    throw new UpdaterException("ToradexInterface.Constructor (RuuInitialize) failed");
                }

                toradexCallback = callback;
                if (!NativeMethods.RuuSetCallback(toradexCallback))
                {
                    Dispose();
                    throw new UpdaterException("ToradexInterface.Constructor (RuuSetCallback) failed");
                }
            }
        }

        public void UpdateBootloader(string file)
        {
            // Each update method passes the file path to its native routine and throws an
            // UpdaterException naming the file when that routine returns false.
            if (!NativeMethods.RuuUpdateBootloader(file))
            {
                throw new UpdaterException("ToradexInterface.UpdateBootloader failed (" + file + ")");
            }
        }

        public void UpdateOperatingSystem(string file)
        {
            if (!NativeMethods.RuuUpdateOperatingSystem(file, true))
            {
                throw new UpdaterException("ToradexInterface.UpdateOperatingSystem failed (" + file + ")");
            }
        }

        public void UpdateSplashScreen(string file)
        {
            if (!NativeMethods.RuuUpdateSplashScreen(file))
            {
                throw new UpdaterException("ToradexInterface.RuuUpdateSplashScreen failed (" + file + ")");
            }
        }

        public void UpdateSPL(string file)
        {
            if (!NativeMethods.RuuUpdateSPL(file))
            {
                throw new UpdaterException("ToradexInterface.RuuUpdateSPL failed (" + file + ")");
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                NativeMethods.RuuSetCallback(null);
                NativeMethods.RuuTerminate();
                instances--;
            }

            this.disposed = true;
        }

        ~ToradexInterface()
        {
            Dispose(false);
        }
    }
}
