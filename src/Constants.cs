using System.IO;

namespace Telbezo.Evdavia.Update
{
    /// <summary>
    /// Constants shared by the updater and the application.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// The device's well known folders and files. All paths are relative to the device's root
        /// (the working directory of the process).
        /// </summary>
        public static class WellKnownPaths
        {
            /// <summary>
            /// The device root names. Every path below is built from these, relative to the process
            /// working directory.
            /// </summary>
            private const string FlashDisk = "FlashDisk";
            private const string UsbDisk = "USBDisk";

            public static readonly string BasePath = FlashDisk;
            public static readonly string ApplicationPath = Path.Combine(FlashDisk, "Application");
            public static readonly string ExtensionPath = Path.Combine(FlashDisk, "Extension");
            public static readonly string ConfigDataPath = Path.Combine(FlashDisk, "Data");
            public static readonly string PresetsPath = Path.Combine(FlashDisk, "Presets");
            /// <summary>
            /// Static readonly fields initialise in textual order. ConfigDataPath must stay above
            /// this line and above AllowFwWebInstallationFilePath, or they would combine a null
            /// base.
            /// </summary>
            public static readonly string OldPresetsPath = Path.Combine(ConfigDataPath, "Presets");
            public static readonly string FirmwarePath = Path.Combine(FlashDisk, "Firmware");
            public static readonly string UpdatePath = Path.Combine(FlashDisk, "Update");
            public static readonly string ScriptsPath = Path.Combine(FlashDisk, "PALscripts");
            public static readonly string HostDownloadPath = Path.Combine(FlashDisk, "HostDownload");
            public static readonly string FontsPath = Path.Combine(FlashDisk, "Fonts");
            public static readonly string RegistryPath = Path.Combine(FlashDisk, "Registry");
            public static readonly string LogPath = Path.Combine(FlashDisk, "Log");
            public static readonly string InstallationTempPath = Path.Combine(FlashDisk, "InstallTemp");
            public static readonly string InstallBackupPath = Path.Combine(FlashDisk, "InstallBackup");
            public static readonly string InstallationListFilePath = Path.Combine(FlashDisk, "InstallerList.ini");
            public static readonly string InstallPackfileFilePath = Path.Combine(FlashDisk, "InstallPackfile.txt");
            public static readonly string AllowFwWebInstallationFilePath = Path.Combine(ConfigDataPath, "AllowFwWebInstallation.txt");
            /// <summary>
            /// Three-part combine. With the Windows separator this gives "FlashDisk\Temp\Scripts".
            /// </summary>
            public static readonly string ScriptTempPath = Path.Combine(FlashDisk, "Temp", "Scripts");
            public static readonly string TempSmartInterfaceDumpPath = Path.Combine(FlashDisk, "Temp", "SmartInterface");
            public static readonly string TempPalbusDumpPath = Path.Combine(FlashDisk, "Temp", "Palbus");
            public static readonly string UserBackupPath = Path.Combine(FlashDisk, "UserBackup");
            public static readonly string ConsumableHistoryPath = Path.Combine(FlashDisk, "ConsumableHistory");
            public static readonly string ExternalBackupLocation = Path.Combine(UsbDisk, "Backup");

            /// <summary>
            /// True when containers are installed from the USB stick.
            /// </summary>
            public static bool FromUSB { get; private set; } = true;

            /// <summary>
            /// Folder that holds the container file and the Force, ForceDowngrade and SystemReset files.
            /// </summary>
            public static string ContfileSourceFolder { get; private set; } = UsbDisk;

            /// <summary>
            /// These are computed on each access, so they follow the latest SetInstallRoot call.
            /// Caching them would keep the default USB folder.
            /// </summary>
            public static string ForceFilePath => Path.Combine(ContfileSourceFolder, "Force.txt");
            public static string ForceDowngradeFilePath => Path.Combine(ContfileSourceFolder, "ForceDowngrade.txt");
            public static string SystemResetFilePath => Path.Combine(ContfileSourceFolder, "SystemReset.txt");

            /// <summary>
            /// Selects where containers are taken from: the flash disk's Autorun folder or the USB stick.
            /// </summary>
            public static void SetInstallRoot(bool flash)
            {
                // FromUSB and ContfileSourceFolder are always set together. Until this is called,
                // both point to the USB stick.
                FromUSB = !flash;
                ContfileSourceFolder = flash ? Path.Combine(FlashDisk, "Autorun") : UsbDisk;
            }
        }
    }
}
