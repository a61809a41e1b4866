/*
 * Applies a user backup package through the shared updater flow. Only UserBackup packages are
 * accepted, and DLL signatures in the body are checked. Installing runs
 * DeletePresetsFolderFromInstallFolder on the unpacked content folder, then copies only the
 * configuration files from it.
 */
using System;
using System.IO;
using Telbezo.Evdavia.Update.OsInterface;

namespace Telbezo.Evdavia.Update
{
    internal sealed class BackupUpdater : UpdaterBase
    {
        internal BackupUpdater(string packagePath) : base(packagePath)
        {
        }

        #region overrides

        protected override void ValidatePackageType(PackageType packageType)
        {
            if (packageType != PackageType.UserBackup)
            {
                throw new NotSupportedException("Not supported package type: " + packageType);
            }
        }

        protected override void OnInstall(InstallPackage installPackage, DirectoryInfo tempContentFolder, SsmInterface ssmInterface, IRebootHelper rebootHelper)
        {
            // remove PALPresets folder from install folder. Otherwise preset templates would be deleted when they are not present
            // in the config package
            DeletePresetsFolderFromInstallFolder(tempContentFolder.FullName);
            // Runs after the presets deletion; this override installs neither application nor
            // firmware files.
            CopyConfigurationFilesUnencrypted(installPackage, tempContentFolder.FullName, ssmInterface);
        }

        protected override void ValidateBodySignatures(SsmInterface ssmInterface, string folder)
        {
            ValidateDLLSignatures(ssmInterface, folder);
        }

        #endregion

    }
}
