using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Telbezo.Evdavia.Update.OsInterface
{
    /// <summary>
    /// Wraps the device's native OS services; each failed native call is surfaced as
    /// UpdaterException.
    /// </summary>
    internal static class OsServicesInterface
    {
        private const int sharedApplicationVersionStart = 0x00000060;

        private static bool nativeInterfaceInitialized;

        private static void InitNativeInterface()
        {
            if (!nativeInterfaceInitialized)
            {
                // The flag is set before SysInitialize, so initialization is attempted at most
                // once, even if that call throws.
                nativeInterfaceInitialized = true;
                NativeMethods.SysInitialize();
            }
        }

        public static Version GetOsVersion()
        {
            int major, minor, build, revision;

            if (!NativeMethods.OssInfoGetROMVersion(out major, out minor, out build, out revision))
            {
                throw new UpdaterException("OsServicesInterface.GetOsVersion failed");
            }

            return new Version(major, minor, build, revision);
        }

        public static void Reboot()
        {
            if (!NativeMethods.OssControlReboot(false))
            {
                throw new UpdaterException("OsServicesInterface.Reboot failed");
            }
        }

        /// <summary>
        /// Writes information text in the splash screen shown during boot up (resp. altered at runtime).
        /// </summary>
        /// <param name="slotIndex">The number of the slot to be changed (0-3).</param>
        /// <param name="text">The text to be shown (in blue; up to 31 ASCII characters).</param>
        /// <exception cref="UpdaterException">Thrown on problems with accessing the hardware..</exception>
        public static void WriteShellInfo(int slotIndex, string text)
        {
            if (slotIndex < 0 || slotIndex > 3)
            {
                throw new ArgumentOutOfRangeException("slotIndex", "Slot index must be between 0 and 3.");
            }
            // A null text is written as an empty string.
            text = text ?? string.Empty;
            NativeMethods.ShellWriteSplashScreenInfo(slotIndex, text);
        }

        /// <summary>
        /// Writes information text in the splash screen shown during boot up (resp. altered at runtime).
        /// </summary>
        /// <param name="slotIndex">The number of the slot to be changed (0-3).</param>
        /// <param name="text">The text to be shown (in blue; up to 31 ASCII characters).</param>
        /// <param name="textColor">The (RGB) color to be used (ignored if using older realtime firmware).</param>
        /// <param name="isBold">Determines, whether the text shall be shown in bold (ignored if using older realtime firmware).</param>
        /// <exception cref="UpdaterException">Thrown on problems with accessing the hardware..</exception>
        public static void WriteShellInfo(int slotIndex, string text, Color textColor, bool isBold)
        {
            if (slotIndex < 0 || slotIndex > 3)
            {
                throw new ArgumentOutOfRangeException("slotIndex", "Slot index must be between 0 and 3.");
            }
            text = text ?? string.Empty;
            // Firmware builds before 1.0.11327 have only the plain call, so color and bold are
            // dropped there. Reading the OS version can itself throw UpdaterException, which the
            // overload without color never does.
            if (GetOsVersion() >= new Version(1, 0, 11327, 0))
            {
                NativeMethods.ShellWriteSplashScreenInfoEx(slotIndex, text, textColor.ToWindowsRgb(), isBold);
            }
            else
            {
                Debug.WriteLine("native ShellWriteSplashScreenInfoEx not available => using older firmware function without color support");
                NativeMethods.ShellWriteSplashScreenInfo(slotIndex, text);
            }
        }

       public static void ClearShell()
        {
            NativeMethods.ShellClearSplashScreen();
        }

        public static void WriteAppVersion(Version appVersion)
        {
            // This runs before the null check, so SysInitialize happens even when the argument is
            // null.
            InitNativeInterface();

            if (appVersion == null)
            {
                throw new ArgumentNullException("appVersion");
            }

            int intSize = Marshal.SizeOf(typeof(int));
            byte[] versionData = new byte[4 * intSize];
            int start = 0;
            Array.Copy(BitConverter.GetBytes(appVersion.Major), 0, versionData, start, intSize);
            start += intSize;
            Array.Copy(BitConverter.GetBytes(appVersion.Minor), 0, versionData, start, intSize);
            start += intSize;
            Array.Copy(BitConverter.GetBytes(appVersion.Build), 0, versionData, start, intSize);
            start += intSize;
            Array.Copy(BitConverter.GetBytes(appVersion.Revision), 0, versionData, start, intSize);

            if (!NativeMethods.SysWriteEepromData(sharedApplicationVersionStart, (uint)versionData.Length, versionData))
            {
                throw new UpdaterException("OsServicesInterface.WriteAppVersion failed");
            }
        }

        public static void ClearAppVersion()
        {
            InitNativeInterface();

            int intSize = Marshal.SizeOf(typeof(int));
            // The cleared pattern is the same 16 bytes all set to 0xFF, which reads back as -1 in
            // every field.
            byte[] versionData = new byte[4 * intSize];
            for (int i = 0; i < versionData.Length; i++)
            {
                versionData[i] = 0xFF;
            }

            if (!NativeMethods.SysWriteEepromData(sharedApplicationVersionStart, (uint)versionData.Length, versionData))
            {
                throw new UpdaterException("OsServicesInterface.ClearAppVersion failed");
            }
        }
    }

    internal static class ColorExtensions
    {
        // Convert a System.Drawing.Color to Windows 32bit RGB-Value:
        // 32bit value with 8 bits per color with Blue as the highest byte and Red as the lowest byte,
        public static int ToWindowsRgb(this Color color)
        {
            // Alpha is ignored. For example, R=0x12, G=0x34, B=0x56 gives 0x00563412. The maximum
            // is 0xFFFFFF, so the sum never overflows.
            return color.R + (color.G<<8) + (color.B<<16);
        }
    }
}
