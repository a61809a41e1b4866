namespace Telbezo.Evdavia.Update
{
    using System;
    using System.IO;
    using Telbezo.Evdavia.Update.OsInterface;

    /// <summary>
    /// Updater to update files in root directory (protected)
    /// </summary>
    internal sealed class HostDownloadUpdater : UpdaterBase
    {
        #region Construction
        /// <summary>
        /// Initializes a new instance of the <see cref="HostDownloadUpdater"/> class.
        /// </summary>
        /// <param name="packagePath">The package path.</param>
        internal HostDownloadUpdater(string packagePath)
            : base(packagePath)
        {
        }
        #endregion

        #region Overrides of UpdaterBase
        /// <summary>
        /// Checks if assumptions are fullfilled before that install procedure itself starts.
        /// </summary>
        protected override void ValidatePackageType(PackageType packageType)
        {
            // Check host download package type.
            if (packageType != PackageType.HostDownload)
            {
                // Rejects any pack whose header type is not HostDownload. The message names both
                // the found and the expected type. Signature checking uses the shared base routine
                // unchanged, and installing is only an unencrypted copy with no reboot request.
                throw new NotSupportedException("Not supported package type: " + packageType + ", expected: " + PackageType.HostDownload);
            }
        }

        /// <summary>
        /// Validates the body signatures.
        /// </summary>
        protected override void ValidateBodySignatures(SsmInterface ssmInterface, string folder)
        {
            // Call base-class method.
            this.ValidateSignatures(ssmInterface, folder);
        }

        /// <summary>
        /// Does the actual installation. Relies on the framework to check prerequisites etc.
        /// </summary>
        /// <param name="installPackage">The install package.</param>
        /// <param name="tempContentFolder">The temp content folder.</param>
        protected override void OnInstall(InstallPackage installPackage, DirectoryInfo tempContentFolder, SsmInterface ssmInterface, IRebootHelper rebootHelper)
        {
            // Copy all files unencrypted (no SM support).
            this.CopyHostDownloadUnencrypted(installPackage, tempContentFolder.FullName, ssmInterface);
        }
        #endregion
    }
}
