/*
 * Restores an installation backup package: only InstallationAppBackup packages are accepted, and
 * DLL signatures in the body are checked. Installing copies the application, then the
 * configuration, then the firmware files, and finally records the package's content version as the
 * application version.
 */
using System;
using System.IO;
using Telbezo.Evdavia.Update.OsInterface;

namespace Telbezo.Evdavia.Update
{
    internal sealed class InstallBackupUpdater : UpdaterBase
    {
        internal InstallBackupUpdater(string packagePath) : base(packagePath)
        {
        }

        #region overrides

        protected override void ValidatePackageType(PackageType packageType)
        {
            if (packageType != PackageType.InstallationAppBackup)
            {
                throw new NotSupportedException("Not supported package type: " + packageType);
            }
        }

        protected override void ValidateBodySignatures(SsmInterface ssmInterface, string folder)
        {
            ValidateDLLSignatures(ssmInterface, folder);
        }

        protected override void OnInstall(InstallPackage installPackage, DirectoryInfo tempContentFolder, SsmInterface ssmInterface, IRebootHelper rebootHelper)
        {
            this.InstallApplication(tempContentFolder.FullName, ssmInterface);
            this.CopyConfigurationFilesUnencrypted(installPackage, tempContentFolder.FullName, ssmInterface);
            this.CopyFirmwareFilesUnencrypted(installPackage, tempContentFolder.FullName, ssmInterface);
            // Written last, so the version is recorded only after all three copy steps returned
            // without throwing.
            OsServicesInterface.WriteAppVersion(installPackage.Header.ContentVersion);
        }

        #endregion
    }
}
