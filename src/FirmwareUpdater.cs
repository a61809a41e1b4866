/*
 * Updater for firmware packages. It accepts only PackageType.Firmware, checks the body signatures
 * with the shared ValidateSignatures helper, and installs by copying the firmware files from the
 * unpacked temporary folder without encryption.
 */
using System;
using System.IO;

using Telbezo.Evdavia.Update.OsInterface;

namespace Telbezo.Evdavia.Update
{
    sealed class FirmwareUpdater : UpdaterBase
    {
        internal FirmwareUpdater(string packagePath) : base(packagePath)
        {
        }

        /// <summary>
        /// Any other package type throws NotSupportedException naming that type.
        /// </summary>
        protected override void ValidatePackageType(PackageType packageType)
        {
            if (packageType != PackageType.Firmware)
            {
                throw new NotSupportedException("Not supported package type: " + packageType);
            }
        }

        protected override void ValidateBodySignatures(SsmInterface ssmInterface, string folder)
        {
            ValidateSignatures(ssmInterface, folder);
        }

        protected override void OnInstall(InstallPackage installPackage, DirectoryInfo tempContentFolder, SsmInterface ssmInterface, IRebootHelper rebootHelper)
        {
            CopyFirmwareFilesUnencrypted(installPackage, tempContentFolder.FullName, ssmInterface);
        }
    }
}
