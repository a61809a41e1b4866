/*
 * Installs an extension library package. The package type must be ExtensionLibrary, and DLL
 * signatures in the body are checked through the base class. Installation first verifies every
 * extension DLL in the unpacked content against the installed application, then copies application
 * files with encryption and configuration files without. The compatibility walk throws on the
 * first DLL that has no manifest or whose manifest requires an incompatible application version,
 * so in that case neither copy step runs.
 */
using System;
using System.Globalization;
using System.IO;
using Telbezo.Evdavia.Update.OsInterface;

namespace Telbezo.Evdavia.Update
{
    internal sealed class ExtensionLibraryUpdater : UpdaterBase
    {
        #region constructors

        internal ExtensionLibraryUpdater(string packagePath) : base(packagePath)
        {
        }

        #endregion

        #region overrides

        protected override void ValidatePackageType(PackageType packageType)
        {
            if (packageType != PackageType.ExtensionLibrary)
            {
                throw new NotSupportedException("Not supported package type: " + packageType);
            }
        }

        protected override void ValidateBodySignatures(SsmInterface ssmInterface, string folder)
        {
            this.ValidateDLLSignatures(ssmInterface, folder);
        }

        protected override void OnInstall(InstallPackage installPackage, DirectoryInfo tempContentFolder, SsmInterface ssmInterface, IRebootHelper rebootHelper)
        {
            // check all extensionlibraries for validity with the currently installed application (required app version)
            ProgressEvent.ReportProgress(this, "Validating platform compatibility", 0);
            // Runs before both copy steps so an incompatible package throws before any file is
            // copied.
            this.CheckIfExtensionsAreCompatibleWithCurrentInstalledApplication(installPackage, ssmInterface, tempContentFolder.FullName, tempContentFolder.FullName);

            this.CopyApplicationFilesWithEncryption(tempContentFolder.FullName, ssmInterface);
            this.CopyConfigurationFilesUnencrypted(installPackage, tempContentFolder.FullName, ssmInterface);
        }

        #endregion

        #region privates

        // this method recursivly searches all subfolders for a extensionlibraries that need the current installed application version
        private void CheckIfExtensionsAreCompatibleWithCurrentInstalledApplication(InstallPackage installPackage, SsmInterface ssmInterface, string tempFolder, string rootFolder)
        {
            if (!Directory.Exists(rootFolder))
            {
                return;
            }

            // recursivly search all sub-folders
            string[] folders = Directory.GetDirectories(rootFolder);
            // Subfolders are checked before this folder's own files, so the walk goes depth-first
            // and the deepest folders are checked first.
            foreach (string directory in folders)
            {
                this.CheckIfExtensionsAreCompatibleWithCurrentInstalledApplication(installPackage, ssmInterface, tempFolder, directory);
            }

            // Search for extension library DLLs and check their manifest content for the required installed application version
            string[] files = Directory.GetFiles(rootFolder);
            foreach (string file in files)
            {
                if (file.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                {
                    // Each DLL needs a manifest beside it named after it, for example Foo.dll
                    // needs FooManifest.xml in the same folder; a missing one aborts the install
                    // with UpdaterException.
                    var manifestFilePath = Path.GetFileNameWithoutExtension(file) + "Manifest.xml";
                    var extensionLibraryManifestFilePath = Path.Combine(rootFolder, manifestFilePath);

                    if (File.Exists(extensionLibraryManifestFilePath))
                    {
                        ExtensionLibraryManifest extensionLibraryManifest = new ExtensionLibraryManifest(extensionLibraryManifestFilePath);
                        // Throws if the version required by this manifest does not fit the
                        // installed application for this package, which stops the walk at once.
                        UpdaterBase.CheckApplicationCompatibility(extensionLibraryManifest.RequiredAppVersion, installPackage);
                    }
                    else
                    {
                        throw new UpdaterException(
                            string.Format(
                                CultureInfo.InvariantCulture,
                                "Manifestfile {0} for extension library DLL not found.",
                                extensionLibraryManifestFilePath,
                                file));
                    }
                }
            }
            return;
        }

        #endregion
    }
}
