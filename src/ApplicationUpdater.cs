/*
 * Handles update packages of the Application type on top of UpdaterBase. It rejects other package
 * types, checks the signatures of the DLLs in the unpacked content, and installs by copying the
 * application and its configuration files before recording the new version.
 */
using System.IO;

namespace Telbezo.Evdavia.Update
{
    internal sealed class ApplicationUpdater : UpdaterBase
    {
        internal ApplicationUpdater(string packagePath)
            : base(packagePath)
        {
        }

        protected override void ValidatePackageType(PackageType packageType)
        {
            if (packageType != PackageType.Application)
            {
                throw new System.NotSupportedException("Not supported package type: " + packageType);
            }
        }

        protected override void ValidateBodySignatures(OsInterface.SsmInterface ssmInterface, string folder)
        {
            ValidateDLLSignatures(ssmInterface, folder);
        }

        protected override void OnInstall(InstallPackage installPackage, DirectoryInfo tempContentFolder, OsInterface.SsmInterface ssmInterface,
            IRebootHelper rebootHelper)
        {
            InstallApplication(tempContentFolder.FullName, ssmInterface);
            CopyConfigurationFilesUnencrypted(installPackage, tempContentFolder.FullName, ssmInterface);
            // Runs last, so the version is written only after both copy steps have returned
            // without throwing.
            OsInterface.OsServicesInterface.WriteAppVersion(installPackage.Header.ContentVersion);
        }
    }
}
