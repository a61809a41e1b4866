using System;
using System.IO;
using Ionic.Utils.Zip;
using System.Linq;
using Telbezo.Evdavia.Update.OsInterface;
using System.Globalization;

namespace Telbezo.Evdavia.Update
{
    /// <summary>
    /// Default base implementation of device independent part of update
    /// </summary>
    abstract class UpdaterBase:IUpdater
    {
        private bool disposed;
        private readonly string packagePath;

        /// <summary>
        /// Install of package content
        /// </summary>
        /// <param name="installPackage">install package</param>
        /// <param name="tempContentFolder">temporary folder with extracted content</param>
        /// <param name="ssmInterface">crypto interface for extracted content</param>
        /// <param name="rebootHelper">reboot handler to call after update is finished</param>
        protected abstract void OnInstall(
            InstallPackage installPackage, DirectoryInfo tempContentFolder, SsmInterface ssmInterface, IRebootHelper rebootHelper);

        /// <summary>
        /// Validate package type.
        /// </summary>
        /// <param name="packageType">package type</param>
        protected abstract void ValidatePackageType(PackageType packageType);

        /// <summary>
        /// Validate signature of firmware and update in the temporary folder.
        /// </summary>
        /// <param name="ssmInterface">crypto interface for extracted content</param>
        /// <param name="folder">folder to validate</param>
        protected abstract void ValidateBodySignatures(SsmInterface ssmInterface, string folder);

        /// <summary>
        /// Create instance with specific path to install package
        /// </summary>
        /// <param name="packagePath">full path to install package (.bin)</param>
        protected UpdaterBase(string packagePath)
        {
            if (String.IsNullOrEmpty(packagePath))
            {
                // An empty path is rejected as well as null, and both are reported as
                // ArgumentNullException.
                throw new ArgumentNullException("packagePath");
            }
            this.packagePath = packagePath;
        }
        #region IDisposable Members
        /// <summary>
        /// Destructor
        /// </summary>
        ~UpdaterBase()
        {
            Dispose(false);
        }
        /// <summary>
        /// Dispose resources
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // After an explicit Dispose the finalizer is not needed, because Dispose(true) has
            // already run.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose resources
        /// </summary>
        /// <param name="disposing">true to also dispose managed resources</param>
        protected virtual void Dispose(bool disposing)
        {
            // Makes repeated Dispose calls, and the finalizer after an explicit Dispose, into
            // no-ops.
            if (disposed)
            {
                return;
            }
            disposed = true;
            // currently nothing to do
        }
        #endregion

        #region IUpdater Members

        /// <summary>
        /// Precondition check before install. Does nothing here.
        /// </summary>
        public virtual void PreconditionCheck(IRebootHelper rebootHelper)
        {
            // nothing to do here
        }

        /// <summary>
        /// Install of software package as specified when creating the object
        /// </summary>
        /// <param name="rebootHelper">Handler to call for rebooting</param>
        public void Install(IRebootHelper rebootHelper)
        {
            // Install refuses to run once the object has been disposed.
            if (disposed)
            {
                throw new ObjectDisposedException("Application updater");
            }
            if (rebootHelper == null)
            {
                throw new UpdaterException("RebootHelper must not be null");
            }

            // Each run extracts into a new GUID-named folder, so leftover folders from earlier
            // runs are never mixed in.
            string tempContentFolder = Path.Combine(
                Constants.WellKnownPaths.InstallationTempPath, Guid.NewGuid().ToString());
            Directory.CreateDirectory(tempContentFolder);

            // Content.zip has a fixed name. FileMode.Create below truncates any file left from an
            // earlier run.
            string tempContentPackage = Path.Combine(Constants.WellKnownPaths.InstallationTempPath, "Content.zip");

            SsmInterface ssmInterface = null;
            try
            {
                if (Constants.WellKnownPaths.FromUSB)
                {
                    ProgressEvent.ReportMessage(
                        "Updating software. You can now safely remove the external memory device.", MessageCategory.Message);
                }
                else
                {
                    ProgressEvent.ReportMessage("Updating software.", MessageCategory.Message);
                }
                // read install package
                InstallPackage installPackage = InstallPackage.FromFile(this.packagePath);
                // validate package type
                ValidatePackageType(installPackage.Header.PackageType);

                // update progress event class with install package header contents
                ProgressEvent.SetInstallPackageHeader(installPackage.Header);
                ProgressEvent.ReportProgress(this, @"Read install package", 0);

                // display package messages
                DisplayPackageMessage();

                ProgressEvent.ReportProgress(this, @"ExtractPackfile install package content", 0);

                // copy encrypted packfile into file
                using (FileStream packOutStream = File.Open(tempContentPackage, FileMode.Create, FileAccess.Write))
                {
                    using (BinaryWriter packOutWriter = new BinaryWriter(packOutStream))
                    {
                        using (FileStream packInStream = File.OpenRead(this.packagePath))
                        {
                            // Skips the header bytes so that only the content region,
                            // Content.Length bytes from Content.Start, ends up in Content.zip, and
                            // the hash is computed over exactly that region.
                            packInStream.Seek(installPackage.Content.Start, SeekOrigin.Begin);
                            Utilities.CopyDataChunkwise(
                                packInStream,
                                packOutWriter,
                                installPackage.Content.Length,
                                delegate(int progress)
                                {
                                    ProgressEvent.ReportProgress(
                                        this, "ExtractPackfile install package content", progress);
                                }
                            );

                        }

                    }
                }
                
                // The SSM is created only after the content has been copied, and with the key
                // types and versions from the package header.
                ssmInterface = new SsmInterface(installPackage.Header.EncryptionKeyType, installPackage.Header.SignatureKeyVersion, installPackage.Header.EncryptionKeyVersion);

                ProgressEvent.ReportProgress(this, @"Validating hash signature", 0);
                // validate hash signature
                if (!ssmInterface.VerifySignature(installPackage.EncryptedContentHash, installPackage.ContentHashSignature))
                {
                    throw new UpdaterException(@"Install:Signature of body hash was wrong (" + this.packagePath + ")");
                }

                ProgressEvent.ReportProgress(this, @"Validating content hash", 0);
                // validate hash
                if (!ssmInterface.VerifyHash(tempContentPackage, 0, (uint)new FileInfo(tempContentPackage).Length,
                    installPackage.EncryptedContentHash))
                {
                    throw new UpdaterException("Install:Hash of body was wrong (" + tempContentPackage + ")");
                }
                // Extraction starts only after both the hash signature and the content hash have
                // passed, so an altered package is never unzipped.
                using (ZipFile zipFile = ZipFile.Read(tempContentPackage))
                {
                    int progressInPercent = 0;
                    int currentEntry = 1;
                    // These are starting values that are used until the first ExtractProgress
                    // event updates them.
                    int entriesTotal = zipFile.EntryFileNames.Count;

                    ProgressEvent.ReportProgress(this, @"Un-zipping install package", 0);
                    zipFile.ExtractProgress +=
                        delegate(object sender, ExtractProgressEventArgs arg)
                        {
                            // EntriesExtracted counts finished entries, so adding 1 gives the
                            // one-based number of the entry being unzipped now. For example, after
                            // 2 of 5 entries the file progress reads "entry 3 of 5".
                            currentEntry = arg.EntriesExtracted + 1;
                            entriesTotal = arg.EntriesTotal;
                            ProgressEvent.ReportProgress(
                                this,
                                string.Format(CultureInfo.InvariantCulture, "Un-zipped entry {0} of {1} : 100 %", arg.EntriesExtracted, entriesTotal),
                                0);
                        };

                    zipFile.ExtractFileProgress +=
                        delegate(object sender, ExtractFileProgressEventArgs arg)
                        {
                            // Multiplying by 100 before dividing keeps integer precision. For
                            // example, 512 of 2048 bytes gives 51200 / 2048 = 25 %. A message is
                            // sent only when the whole percent changes, so each entry produces at
                            // most about 101 messages.
                            int newProgressInPercent = (int)((arg.BytesUnzipped * 100) / arg.TotalBytesToUnzip);
                            if (newProgressInPercent != progressInPercent)
                            {
                                progressInPercent = newProgressInPercent;
                                ProgressEvent.ReportProgress(
                                    this,
                                    string.Format(CultureInfo.InvariantCulture, "Un-zipping entry {0} of {1} : {2} %",
                                        currentEntry, entriesTotal, progressInPercent),
                                    0);
                            }
                        };
                    // The second argument lets extraction overwrite files that already exist in
                    // the target folder.
                    zipFile.ExtractAll(tempContentFolder, true);
                }
                // Only files at the top level of the extracted folder are scanned. Each nested zip
                // is unpacked into a sibling folder named after it, so "Firmware.zip" becomes
                // "Firmware", and the zip is then deleted so later validation and copying see only
                // the unpacked files. The extension comparison is case-sensitive, and zips inside
                // subfolders are not unpacked.
                foreach (string zipFile in Directory.GetFiles(tempContentFolder))
                {
                    if (Path.GetExtension(zipFile) == ".zip")
                    {
                        using (ZipFile zFile = new ZipFile(zipFile))
                        {
                            ProgressEvent.ReportProgress(this, "Un-zipping " + Path.GetFileName(zipFile), 0);
                            string subFolder = Path.Combine(tempContentFolder, Path.GetFileNameWithoutExtension(zipFile));
                            zFile.ExtractAll(subFolder, true);
                        }
                        File.Delete(zipFile);
                    }
                }

                // The session key is accepted only after its signature matches. It is handed to
                // the SSM after extraction and before any body signature check or install step.
                if (!ssmInterface.VerifySignature(installPackage.EncryptedSessionKey, installPackage.SessionKeySignature))
                {
                    throw new UpdaterException("Signature of session key was wrong");
                }
                ssmInterface.SetTempSessionKey(installPackage.EncryptedSessionKey);
                
                // actual install
                ValidateBodySignatures(ssmInterface, tempContentFolder);
                // Runs only after ValidateBodySignatures has returned without throwing, so no
                // content is installed unless every signature check passed.
                OnInstall(installPackage, new DirectoryInfo(tempContentFolder), ssmInterface, rebootHelper);
            }
            finally
            {
                // free install package resources, e.g. remove temporary files
                if (ssmInterface != null)
                {
                    // Stays null if the failure happened before the SSM was created, for example
                    // while reading or copying the package.
                    ssmInterface.Dispose();
                }
                // This cleanup runs on success and after any exception. The temporary folder and
                // the content zip are removed even when the install fails part way through.
                if (Directory.Exists(tempContentFolder))
                {
                    Utilities.DeleteDirectory(tempContentFolder);
                }
                if (File.Exists(tempContentPackage))
                {
                    File.Delete(tempContentPackage);
                }
                // Resetting the header keeps later progress reports from carrying the header of
                // this package.
                ProgressEvent.SetInstallPackageHeader(null);
            }
        }
        #endregion

        /// <summary>
        /// Display package messages.
        /// </summary>
        protected virtual void DisplayPackageMessage()
        {
            // nothing to do here
        }

        /// <summary>
        /// Copy file to final destination. Encrypted files are copied using the 
        /// SSM file store interface with encryption.
        /// </summary>
        /// <param name="ssmInterface">crypto interface for extracted content</param>
        /// <param name="sourceFile">path of source file</param>
        /// <param name="destinationFile">path of destination file</param>
        protected void CopyFileWithEncryption(SsmInterface ssmInterface, string sourceFile, string destinationFile)
        {
            if (String.IsNullOrEmpty(sourceFile))
            {
                throw new ArgumentNullException("sourceFile");
            }
            if (String.IsNullOrEmpty(destinationFile))
            {
                throw new ArgumentNullException("destinationFile");
            }

            ProgressEvent.ReportProgress(this, "Install " + Path.GetFileName(sourceFile), 0);

            // only need to encrypt sourceFile if encryption flag is set
            if (Utilities.IsEncrypted(sourceFile))
            {
                
                ssmInterface.StoreFile(sourceFile, destinationFile);
            }
            else
            {
                // When source and destination are the same path, the copy is skipped, so a file is
                // never copied onto itself.
                if (sourceFile != destinationFile)
                {
                    File.Copy(sourceFile, destinationFile, true);
                }
            }
        }

        /// <summary>
        /// Copy files to final destination in unencrypted format.
        /// Encrypted source files are decrypted, too.
        /// Encrypted files are copied using the SSM file store interface if available. 
        /// </summary>
        /// <param name="ssmInterface">crypto interface for extracted content</param>
        /// <param name="sourceFile">path of source file</param>
        /// <param name="destinationFile">path of destination file</param>
        protected void CopyFileUnencrypted(SsmInterface ssmInterface, string sourceFile, string destinationFile)
        {
            if (String.IsNullOrEmpty(sourceFile))
            {
                throw new ArgumentNullException("sourceFile");
            }
            if (String.IsNullOrEmpty(destinationFile))
            {
                throw new ArgumentNullException("destinationFile");
            }

            // Metadata files are skipped only when unencrypted storing is supported. In the other
            // branch they are copied like any other file.
            if (ssmInterface.IsStoreFileUnencryptedSupported)
            {
                if (Utilities.IsMetadataFile(sourceFile))
                {
                    return;
                }
                ProgressEvent.ReportProgress(this, "Install " + Path.GetFileName(sourceFile), 0);
                if (Utilities.IsEncrypted(sourceFile))
                {
                    ssmInterface.StoreFileUnencrypted(sourceFile, destinationFile);
                }
                else
                {
                    File.Copy(sourceFile, destinationFile, true);
                }
            }
            else
            {
                ProgressEvent.ReportProgress(this, "Install " + Path.GetFileName(sourceFile), 0);

                // only need to encrypt sourceFile if encryption flag is set
                if (Utilities.IsEncrypted(sourceFile))
                {
                    ssmInterface.StoreFile(sourceFile, destinationFile);
                }
                else
                {
                    File.Copy(sourceFile, destinationFile, true);
                }
            }
        }
        
        /// <summary>
        /// Validate that installed application is compatible with installpackage.
        /// </summary>
        /// <param name="requiredVersion">Application version read from installpackage header.</param>
        /// <param name="package">Package to be installed</param>
        public static void CheckApplicationCompatibility(Version requiredVersion, InstallPackage package)
        {
            // get app-version of installed app
            string appManifestPath = Path.Combine(Constants.WellKnownPaths.ApplicationPath, "ApplicationManifest.xml");
            ApplicationManifest appManifest = new ApplicationManifest(appManifestPath);
            Version appVersion = appManifest.ApplicationVersion;
            bool compatible = true;
            if (requiredVersion.Major != -1)
            {
                compatible = requiredVersion.Major == appVersion.Major;
            }
            if (requiredVersion.Minor != -1)
            {
                compatible = compatible && requiredVersion.Minor == appVersion.Minor;
            }
            if (requiredVersion.Build != -1)
            {
                compatible = compatible && requiredVersion.Build == appVersion.Build;
            }
            if (requiredVersion.Revision != -1)
            {
                compatible = compatible && requiredVersion.Revision == appVersion.Revision;
            }
            if (!compatible)
            {
                throw new UpdaterException(string.Format(CultureInfo.InvariantCulture,
                    @"Install Package type {0} is not compatible with installed Application. Required: {1} Found: {2}",
                    package.Header.PackageType, requiredVersion, appVersion));
            }
        }

        /// <summary>
        /// Check Data compatibility with installed Application.
        /// </summary>
        /// <param name="dataManifest">Data manifest to check.</param>
        /// <exception cref="UpdaterException">if check failed</exception>
        public static void CheckDataCompatibility(DataManifest dataManifest)
        {
            string appManifestPath = Path.Combine(Constants.WellKnownPaths.ApplicationPath, "ApplicationManifest.xml");
            ApplicationManifest appManifest = new ApplicationManifest(appManifestPath);
            Version appVersion = appManifest.ApplicationVersion;
            // Only major and minor take part in the comparison, and both bounds are inclusive. For
            // example, data 3.2.7 against the range 3.0 to 3.2 is compared as 3.2 and passes.
            Version dataVersion = new Version(dataManifest.DataVersion.Major, dataManifest.DataVersion.Minor);
            Version minSupportedVersion = new Version(appManifest.MinSupportedDataVersion.Major, appManifest.MinSupportedDataVersion.Minor);
            Version maxSupportedVersion = new Version(appManifest.MaxSupportedDataVersion.Major, appManifest.MaxSupportedDataVersion.Minor);
            // Build and revision of all three versions are dropped above, so they cannot cause a
            // rejection. The exception message still prints the full versions.
            if (dataVersion < minSupportedVersion || dataVersion > maxSupportedVersion)
            {
                throw new UpdaterException(string.Format(CultureInfo.InvariantCulture,
                    @"Data version {0} is not compatible with installed Application. MinSupported: {1} MaxSupported: {2}",
                    dataManifest.DataVersion, appManifest.MinSupportedDataVersion, appManifest.MaxSupportedDataVersion));
            }
        }

        /// <summary>
        /// Check OS compatibility with update
        /// </summary>
        /// <param name="ssmInterface">crypto interface for extracted content</param>
        /// <param name="tempFolder">temporary folder with extracted content</param>
        public static void CheckOsCompatibility(SsmInterface ssmInterface, string tempFolder)
        {
            // get OS-version required by app
            string appManifestPath = 
                Path.Combine(Path.Combine(tempFolder, "Application"), "ApplicationManifest.xml");
            // Reads the manifest from the Application folder of the extracted package, not from
            // the installed application. The check therefore has to run while the temporary folder
            // still exists.
            ApplicationManifest appManifest = new ApplicationManifest(appManifestPath);
            Version appVersion = appManifest.ApplicationVersion;
            Version requiredOsVersion = appManifest.RequiredOsVersion;

            // get current OS version
            Version osVersion = OsServicesInterface.GetOsVersion();

            // compare versions
            bool compatible = true;
            // Uses the same -1 wildcard rule as CheckApplicationCompatibility. Every component
            // that the manifest specifies must equal the running OS version.
            if (requiredOsVersion.Major != -1)
            {
                compatible = requiredOsVersion.Major == osVersion.Major;
            }
            if (requiredOsVersion.Minor != -1)
            {
                compatible = compatible && requiredOsVersion.Minor == osVersion.Minor;
            }
            if (requiredOsVersion.Build != -1)
            {
                compatible = compatible && requiredOsVersion.Build == osVersion.Build;
            }
            if (requiredOsVersion.Revision != -1)
            {
                compatible = compatible && requiredOsVersion.Revision == osVersion.Revision;
            }
            if (!compatible)
            {
                throw new UpdaterException(string.Format(CultureInfo.InvariantCulture,
                    @"Application is not compatible with installed OS. Required: {0} Found: {1}", requiredOsVersion, osVersion));
            }
        }
        
        /// <summary>
        /// Validate DLL signatures in folder and subfolder. Firmware only.
        /// </summary>
        /// <param name="ssmInterface">crypto interface for extracted content</param>
        /// <param name="folder">folder to validate</param>
        protected void ValidateDLLSignatures(SsmInterface ssmInterface, string folder)
        {
            // Subfolders are checked before the files of the current folder. The first failing
            // file aborts the whole check with an exception.
            foreach (string subFolder in Directory.GetDirectories(folder))
            {
                ValidateDLLSignatures(ssmInterface, subFolder);
            }
            foreach (string fileToValidate in Directory.GetFiles(folder))
            {
                // only dll and exe files are checked
                if (fileToValidate.EndsWith(".dll", StringComparison.Ordinal) ||
                    fileToValidate.EndsWith(".exe", StringComparison.Ordinal))
                {
                    ProgressEvent.ReportProgress(this, "Validating signature of " + Path.GetFileName(fileToValidate), 0);
                    // error if signed byt not encrypted
                    if (!Utilities.IsEncrypted(fileToValidate))
                    {
                        throw new UpdaterException(
                            "File " + fileToValidate + " is a dll- or exe-File and is not encrypted.");
                    }
                    if (!ssmInterface.VerifySignatureEncrypted(fileToValidate))
                    {
                        throw new UpdaterException("Signature of file " + fileToValidate + " is wrong");
                    }
                }
            }
        }

        /// <summary>
        /// Validate file signatures in folder and subfolder.
        /// </summary>
        /// <param name="ssmInterface">crypto interface for extracted content</param>
        /// <param name="folder">folder to validate</param>
        protected void ValidateSignatures(SsmInterface ssmInterface, string folder)
        {
            foreach (string subFolder in Directory.GetDirectories(folder))
            {
                ValidateSignatures(ssmInterface, subFolder);
            }
            // Only files that Utilities.IsSigned accepts are verified. Encrypted files are checked
            // with VerifySignatureEncrypted, and plain files with VerifySignature.
            foreach (string fileToValidate in 
                Directory.GetFiles(folder).Where<string>(Utilities.IsSigned))
            {
                ProgressEvent.ReportProgress(this, "Validating signature of " + Path.GetFileName(fileToValidate), 0);
                if (Utilities.IsEncrypted(fileToValidate))
                {
                    if (!ssmInterface.VerifySignatureEncrypted(fileToValidate))
                    {
                        throw new UpdaterException("Signature of file " + fileToValidate + " is wrong");
                    }
                }
                else
                {
                    if (!ssmInterface.VerifySignature(fileToValidate))
                    {
                        throw new UpdaterException("Signature of file " + fileToValidate + " is wrong");
                    }
                }
            }
        }

        /// <summary>
        /// Copy Firmware files in unencrypted format to the firmware update 
        /// folder. The update folder is just a repesentation and not a source
        /// for actual firmware installation.
        /// </summary>
        /// <param name="installPackage">install package</param>
        /// <param name="tempFolder">temporary folder with extracted content</param>
        /// <param name="ssmInterface">crypto interface for extracted content</param>
        protected void CopyFirmwareFilesUnencrypted(
            InstallPackage installPackage, string tempFolder, SsmInterface ssmInterface)
        {
            string firmwareFolder = Path.Combine(tempFolder, "Firmware");
            // The firmware manifest is checked before any folder is deleted, so an incompatible
            // package leaves the existing UpdatePath and FirmwarePath untouched.
            if (Directory.Exists(firmwareFolder))
            {
                // get firmware package and check compatibility and signature
                string firmwareManifestPath = Path.Combine(firmwareFolder, "FirmwareManifest.xml");
                FirmwareManifest firmwareManifest = new FirmwareManifest(firmwareManifestPath);
                CheckApplicationCompatibility(firmwareManifest.RequiredAppVersion, installPackage);
            }

            // UpdatePath and FirmwarePath are removed even when the package has no Firmware
            // folder. In that case FirmwarePath is recreated empty.
            if (Directory.Exists(Constants.WellKnownPaths.UpdatePath))
            {
                Utilities.DeleteDirectory(Constants.WellKnownPaths.UpdatePath);
            }
            if (Directory.Exists(Constants.WellKnownPaths.FirmwarePath))
            {
                Utilities.DeleteDirectory(Constants.WellKnownPaths.FirmwarePath);
            }


            // create new firmware folder
            Directory.CreateDirectory(Constants.WellKnownPaths.FirmwarePath);

            if (Directory.Exists(firmwareFolder))
            {
                Utilities.IterateDirectoryRecursive(new DirectoryInfo(firmwareFolder), new DirectoryInfo(Constants.WellKnownPaths.FirmwarePath),
                                                    string.Empty, delegate(string source, string dest)
                                                    {
                                                        CopyFileUnencrypted(ssmInterface, source, dest);
                                                    });
            }
        }

        /// <summary>
        /// Copy PALScript files in unencrypted format to the Palscript folder.
        /// </summary>
        /// <param name="installPackage">install package</param>
        /// <param name="tempFolder">temporary folder with extracted content</param>
        /// <param name="ssmInterface">crypto interface for extracted content</param>
        protected void CopyScriptFilesUnencrypted(
            InstallPackage installPackage, string tempFolder, SsmInterface ssmInterface)
        {
            // Old scripts are removed even when the package has no PALscripts folder, which leaves
            // ScriptsPath empty.
            if (Directory.Exists(Constants.WellKnownPaths.ScriptsPath))
            {
                Utilities.DeleteDirectory(Constants.WellKnownPaths.ScriptsPath);
            }
            // create new script folder
            Directory.CreateDirectory(Constants.WellKnownPaths.ScriptsPath);
            string scriptFolder = Path.Combine(tempFolder, "PALscripts");
            if (Directory.Exists(scriptFolder))
            {
                Utilities.IterateDirectoryRecursive(new DirectoryInfo(scriptFolder), 
                    new DirectoryInfo(Constants.WellKnownPaths.ScriptsPath),
                    string.Empty, delegate(string source, string dest)
                    {
                        CopyFileUnencrypted(ssmInterface, source, dest);
                    });
            }
        }

        /// <summary>
        /// Copy HostDNL files in unencrypted format to the HostDownload folder.
        /// </summary>
        /// <param name="installPackage">install package</param>
        /// <param name="tempFolder">temporary folder with extracted content</param>
        /// <param name="ssmInterface">crypto interface for extracted content</param>
        protected void CopyHostDownloadUnencrypted(
            InstallPackage installPackage, string tempFolder, SsmInterface ssmInterface)
        {
            // Old host download files are removed even when the package has no HostDnLoad folder,
            // which leaves HostDownloadPath empty.
            if (Directory.Exists(Constants.WellKnownPaths.HostDownloadPath))
            {
                Utilities.DeleteDirectory(Constants.WellKnownPaths.HostDownloadPath);
            }
            // create new host download folder
            Directory.CreateDirectory(Constants.WellKnownPaths.HostDownloadPath);
            string hostDownloadFolder = Path.Combine(tempFolder, "HostDnLoad");
            if (Directory.Exists(hostDownloadFolder))
            {
                Utilities.IterateDirectoryRecursive(new DirectoryInfo(hostDownloadFolder),
                    new DirectoryInfo(Constants.WellKnownPaths.HostDownloadPath),
                    string.Empty, delegate(string source, string dest)
                    {
                        CopyFileUnencrypted(ssmInterface, source, dest);
                    });
            }
        }

        /// <summary>
        /// Copy configuration files. There may be presets in Data or Presets folder. Both are supported,
        /// </summary>
        /// <param name="installPackage">install package</param>
        /// <param name="tempFolder">temporary folder with extracted content</param>
        /// <param name="ssmInterface">crypto interface for extracted content</param>
        protected void CopyConfigurationFilesUnencrypted(
            InstallPackage installPackage, string tempFolder, SsmInterface ssmInterface)
        {
            string dataFolder = Path.Combine(tempFolder, "Data");
            if (Directory.Exists(dataFolder))
            {
                string presetsFolder = Path.Combine(tempFolder, "Data", "Presets");
                // The presets manifest is checked before anything is copied, so an incompatible
                // presets set aborts before PresetsPath or ConfigDataPath is touched.
                if (Directory.Exists(presetsFolder))
                {
                    // get presets package and check compatibility and signature
                    string manifestPath = Path.Combine(presetsFolder, "PresetsManifest.xml");
                    PresetsManifest presetManifest = new PresetsManifest(manifestPath);
                    CheckApplicationCompatibility(presetManifest.RequiredAppVersion, installPackage);
                }
                // check data folder
                if (Directory.Exists(Path.Combine(tempFolder, "Data", "MachineObjectStore")))
                {
                    CheckDataCompatibility(new DataManifest(Path.Combine(dataFolder, "DataManifest.xml")));
                }
               
                Utilities.IterateDirectoryRecursive(new DirectoryInfo(presetsFolder), new DirectoryInfo(Constants.WellKnownPaths.PresetsPath),
                                                    string.Empty, delegate(string source, string dest)
                                                    {
                                                        CopyFileUnencrypted(ssmInterface, source, dest);
                                                    });
                // Presets are removed from the extracted Data folder after copying, so the data
                // copy below does not place them under ConfigDataPath as well.
                Utilities.DeleteDirectory(presetsFolder);
                Utilities.DeleteDirectory(Constants.WellKnownPaths.OldPresetsPath);
                // copy data folder
                Utilities.IterateDirectoryRecursive(new DirectoryInfo(dataFolder), new DirectoryInfo(Constants.WellKnownPaths.ConfigDataPath),
                                                    string.Empty, delegate(string source, string dest)
                                                    {
                                                       CopyFileUnencrypted(ssmInterface, source, dest);
                                                    });
            }
        }

        /// <summary>
        /// Delete old content of application folder and move new content from temporary folder into application folder.
        /// Encrypt preset or data files while moving. Presets and Data are not deleted because they might not be included
        /// in sotware package.
        /// </summary>
        /// <param name="tempFolder">temporary folder with extracted content</param>
        /// <param name="ssmInterface">crypto interface for extracted content</param>
        protected void InstallApplication(string tempFolder, SsmInterface ssmInterface)
        {
            ProgressEvent.ReportProgress(this, @"Validating OS compatibility", 0);
            // The OS check runs before anything is deleted, so an incompatible package leaves the
            // current application in place.
            CheckOsCompatibility(ssmInterface, tempFolder);
            
            // only clear existing app-version-file
            OsServicesInterface.ClearAppVersion();

            // delete previous application
            Utilities.DeleteDirectory(Constants.WellKnownPaths.ApplicationPath);
            // ConfigDataPath, ScriptsPath and HostDownloadPath are not deleted here. Those are
            // handled by their own copy methods or by ResetSystem.
            Utilities.DeleteDirectory(Constants.WellKnownPaths.ExtensionPath);
            Utilities.DeleteDirectory(Constants.WellKnownPaths.UpdatePath);
            Utilities.DeleteDirectory(Constants.WellKnownPaths.FirmwarePath);
            Utilities.DeleteDirectory(Constants.WellKnownPaths.PresetsPath);

            // generate new session key
            ssmInterface.CreateNewSessionKey();
            // The new session key exists before this copy, so every StoreFile call made during it
            // runs after the key has been created.
            CopyApplicationFilesWithEncryption(tempFolder, ssmInterface);
        }

        /// <summary>
        /// Copy application files with encryption.
        /// </summary>
        /// <param name="tempFolder">temporary folder with extracted content</param>
        /// <param name="ssmInterface">crypto interface for extracted content</param>
        protected void CopyApplicationFilesWithEncryption(string tempFolder, SsmInterface ssmInterface)
        {
            string applicationFolder = Path.Combine(tempFolder, "Application");
            // Without an Application folder in the package, nothing is copied, and ApplicationPath
            // stays deleted after InstallApplication.
            if (Directory.Exists(applicationFolder))
            {
                // ApplicationPath is recreated here because InstallApplication deleted it before
                // calling this method.
                Directory.CreateDirectory(Constants.WellKnownPaths.ApplicationPath);
                Utilities.IterateDirectoryRecursive(
                    new DirectoryInfo(applicationFolder), new DirectoryInfo(Constants.WellKnownPaths.ApplicationPath),
                    string.Empty, delegate(string source, string dest)
                                      {
                                          CopyFileWithEncryption(ssmInterface, source, dest);
                                      });
            }
        }

        /// <summary>
        /// Deleting presets folder from install folder as they have been already copied to presets folder
        /// or newer presets have been found in install package.
        /// </summary>
        /// <param name="tempFolder">temporary folder with extracted content</param>
        protected void DeletePresetsFolderFromInstallFolder(string tempFolder)
        {
            // Deletes only the Presets subfolder of the extracted Data folder. The rest of the
            // Data content stays.
            string dataFolder = Path.Combine(tempFolder, "Data", "Presets");
            Utilities.DeleteDirectory(dataFolder);
        }

        /// <summary>
        /// Resets the system.
        /// </summary>
        public static void ResetSystem()
        {
            // The warning is logged before any deletion, so the log holds the entry even if a
            // later delete fails.
            UpdaterLog.Instance.AddLogEntry(
                UpdaterLogSeverityLevel.Warning, 
                "Reset System. Delete all application folders, configuration and data store.");
            Utilities.DeleteDirectory(Constants.WellKnownPaths.ApplicationPath);
            Utilities.DeleteDirectory(Constants.WellKnownPaths.ExtensionPath);
            // Unlike InstallApplication, this also removes configuration data, scripts and host
            // download content.
            Utilities.DeleteDirectory(Constants.WellKnownPaths.ConfigDataPath);
            Utilities.DeleteDirectory(Constants.WellKnownPaths.UpdatePath);
            Utilities.DeleteDirectory(Constants.WellKnownPaths.FirmwarePath);
            Utilities.DeleteDirectory(Constants.WellKnownPaths.PresetsPath);
            Utilities.DeleteDirectory(Constants.WellKnownPaths.ScriptsPath);
            Utilities.DeleteDirectory(Constants.WellKnownPaths.HostDownloadPath);
            // The app version is cleared last, after all folders have been removed.
            OsServicesInterface.ClearAppVersion();
        }
    }
}
