using System;

namespace Telbezo.Evdavia.Update
{
    //
    // Kind of content held by an update package
    //
    public enum PackageType : uint
    {
        OperatingSystem = 0,
        Application = 1,
        ExtensionLibrary = 2,
        Firmware = 3,
        Font = 4,
        PALscripts = 5,
        HostDownload = 6,
        Registry = 7,
        /// <summary>
        /// Backup kinds start at 0x10, apart from the content kinds 0 to 7.
        /// </summary>
        UserBackup = 0x10,
        InstallationAppBackup = 0x11,
        /// <summary>
        /// Undefined is the largest uint value, so the uint base is required.
        /// </summary>
        Undefined = 0xFFFFFFFF,
    }

    //
    // Kind of key used for package signature or encryption
    //
    public enum KeyType : uint
    {
        Signature = 0,
        EncryptionTelbezo = 1,
        EncryptionOem = 2,
    }

    //
    // Content stored by a user backup
    //
    public enum UserBackupContentType
    {
        Full = 0,
        DataOnly = 1,
    }
}
