/*
 * Reads and sets the device name through native calls, turning a failed call into an
 * UpdaterException that carries the last Win32 error code, and writes the current name back
 * unchanged on request.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Telbezo.Evdavia.Update.OsInterface
{
    public static class SystemControl
    {                                                            
        internal const int MaxDeviceNameLength = 15;

        public static string DeviceName
        {
            get
            {
                // The buffer holds up to 15 characters plus one slot for a terminator, so 16; that
                // capacity is passed by reference as the size the native call may fill.
                StringBuilder name = new StringBuilder(MaxDeviceNameLength + 1);
                int length = name.Capacity;
                if (!NativeMethods.OssInfoGetDeviceName(name, ref length))
                {
                    throw new UpdaterException(string.Format("Error {0} in OssInfoGetDeviceName()", Marshal.GetLastWin32Error()));
                }
                return name.ToString();
            }

            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }

                // The length is checked before any native call, so a 16-character name is rejected
                // here while a 15-character one goes through.
                if (value.Length > MaxDeviceNameLength)
                {
                    throw new ArgumentException(string.Format(System.Globalization.CultureInfo.InvariantCulture, "name must not excite {0} characters", MaxDeviceNameLength), "value");
                }
                
                if (!NativeMethods.OssControlSetDeviceName(value))
                {
                    throw new UpdaterException(string.Format("Error {0} in OssControlSetDeviceName()", Marshal.GetLastWin32Error()));
                }
            }
        }

        public static void SaveRegistryToFlash()
        {
            // Reads the name and assigns it straight back, so the getter runs and then
            // OssControlSetDeviceName receives the same value.
            DeviceName = DeviceName;
        }
    }
}
