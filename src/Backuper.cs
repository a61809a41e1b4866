/*
 * Creates, validates, stages for restore, copies out and streams encrypted backup packages of the
 * installed application and its data. The constructor picks the signing and encryption keys once
 * and keeps the resulting SsmInterface until Dispose; every file encryption, hash and signature
 * during a backup goes through it. CreateUserBackup runs the work on a separate thread and
 * rethrows on the caller's thread whatever the worker recorded. Each backup, validation, restore,
 * copy and chunk operation holds the static BusyRegion lock, so only one runs at a time across all
 * instances, and a concurrent call fails at once with BackuperException instead of waiting.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using Telbezo.Evdavia.DotNetIniFiles;
using Telbezo.Evdavia.Update.OsInterface;
using Ionic.Utils.Zip;

namespace Telbezo.Evdavia.Update
{
    public sealed class Backuper : IDisposable
    {
        /// <summary>
        /// Chunk size in bytes shared by GetNumberOfChunksForBackup and GetBackup, so the count
        /// from one matches the chunks the other serves.
        /// </summary>
        private const int ChunkSize = 512000;

        /// <summary>
        /// Set by the worker thread and read by CreateUserBackup after Join; the Join makes the
        /// worker's write visible to the caller.
        /// </summary>
        private Exception _exceptionThrownInWorkerThread;
        /// <summary>
        /// Created once in the constructor by InitializeSsm and released only through
        /// Dispose(true).
        /// </summary>
        private SsmInterface _ssmInterface;
        private bool _disposed = false;

        /// <summary>
        /// Throws BackuperException from InitializeSsm if no signature key or no encryption key is
        /// available, so a constructed instance holds an SsmInterface.
        /// </summary>
        public Backuper()
        {
            InitializeSsm();

        }

        /// <summary>
        /// Snapshot of the shared busy flag; another thread may enter or leave the region right
        /// after it is read, so callers can still get a BackuperException from a concurrent
        /// operation.
        /// </summary>
        public static bool IsBusy => BusyRegion.IsEntered;

        /// <summary>
        /// Blocks until the backup finishes: the work runs on a below-normal-priority thread and
        /// Join waits for it, so the call is synchronous for the caller while the heavy file work
        /// runs at lower priority.
        /// </summary>
        public void CreateUserBackup(string comment, UserBackupContentType backupContentType)
        {
            // Cleared first so an exception left over from an earlier call on this instance is not
            // rethrown.
            _exceptionThrownInWorkerThread = null;
            Thread backupThread = new Thread(() => WorkCreateUserBackup(comment, backupContentType));
            backupThread.Priority = ThreadPriority.BelowNormal;
            backupThread.Start();
            backupThread.Join();

            // An exception thrown on the worker would not reach this thread, so the worker stores
            // it and it is rethrown here.
            if (_exceptionThrownInWorkerThread != null)
            {
                throw _exceptionThrownInWorkerThread;
            }
        }

        /// <summary>
        /// Runs on the worker thread and records expected failures in
        /// _exceptionThrownInWorkerThread instead of throwing them.
        /// </summary>
        private void WorkCreateUserBackup(string comment, UserBackupContentType backupContentType)
        {
            IDisposable busyRegion;
            try
            {
                // Entered outside the using so a busy failure can be recorded instead of thrown;
                // the region is entered and, through the using, released on this same worker
                // thread, which Monitor.Exit requires.
                busyRegion = BusyRegion.Enter();
            }
            catch (BackuperException e)
            {
                _exceptionThrownInWorkerThread = e;
                return;
            }
            using (busyRegion)
            {
                string msg = string.Format("Creating user backup [{0}] comment={1}", backupContentType, comment);
                UpdaterLog.Instance.AddLogEntry(UpdaterLogSeverityLevel.Info, msg);
                try
                {
                    if (!Directory.Exists(Constants.WellKnownPaths.UserBackupPath))
                    {
                        Directory.CreateDirectory(Constants.WellKnownPaths.UserBackupPath);
                    }

                    // create a unique tempfile name in the user backup folder
                    string backupPath = Path.Combine(Constants.WellKnownPaths.UserBackupPath, Guid.NewGuid() + ".tmp");

                    // Writing to a unique .tmp first means an existing Backup.pack is replaced
                    // only once a package file exists; if CreateBackup returns null or throws, the
                    // move below is skipped.
                    InstallPackageHeader packageHeader = CreateBackup(backupPath, PackageType.UserBackup, comment, backupContentType);
                    if (File.Exists(backupPath))
                    {
                        // The finished package is always renamed to the fixed name Backup.pack,
                        // deleting any previous one, so each new user backup replaces the last.
                        string filenameForExternChip = Path.Combine(Constants.WellKnownPaths.UserBackupPath, "Backup.pack");
                        if (File.Exists(filenameForExternChip))
                        {
                            File.Delete(filenameForExternChip);
                        }
                        File.Move(backupPath, filenameForExternChip);
                    }

                    // A null header means CreateBackup found no installed application; the failure
                    // is recorded as a BackuperException for the caller.
                    if (packageHeader != null)
                    {
                        UpdaterLog.Instance.AddLogEntry(UpdaterLogSeverityLevel.Info, "User backup created: " + packageHeader);
                    }
                    else
                    {
                        _exceptionThrownInWorkerThread = new BackuperException("Backup could not be created since no application is installed.");
                        return;
                    }

                    msg = string.Format("Finished user backup [{0}]", backupContentType);
                    UpdaterLog.Instance.AddLogEntry(UpdaterLogSeverityLevel.Info, msg);
                }
                catch (SystemException e)
                {
                    // Only SystemException-derived failures are caught here; they are logged and
                    // reported as a file system failure with the original as inner exception.
                    msg = string.Format("An exception occured while creating an user backup: {0}", e.Message);
                    UpdaterLog.Instance.AddLogEntry(UpdaterLogSeverityLevel.Error, msg);
                    _exceptionThrownInWorkerThread = new BackuperException("Could not access file system", e);
                }
            }
        }

        /// <summary>
        /// Checks, without extracting it, that the package is a user backup and that its
        /// DataManifest.xml is compatible with the installed system; it returns normally when valid
        /// and throws otherwise.
        /// </summary>
        public void ValidateBackup(string filePath)
        {
            if (!File.Exists(filePath))
            {
                throw new BackuperException("File does not exist");
            }

            // The type check runs before the busy region is entered, so a wrong package type is
            // rejected even while another backup operation is running.
            InstallPackageHeader header = InstallPackage.InstallPackageHeaderFromFile(filePath);
            if (header.PackageType != PackageType.UserBackup)
            {
                throw new BackuperException(string.Format("Only user backup packages can be restored. Found type {0}", header.PackageType));
            }
            using (BusyRegion.Enter())
            {
                try
                {
                    // read data manifest file
                    string filenameInPackage = Path.Combine("Data", "DataManifest.xml");
                    // Read from Data/DataManifest.xml inside the package, which is where
                    // CreateBackup puts it: the manifest is copied into the config data folder
                    // before that folder is archived under Data.
                    using (MemoryStream dataManifestFileContent = InstallPackage.GetFileWithinPackage(filePath, filenameInPackage))
                    {
                        // A null stream means the package has no manifest at that path, which
                        // counts as an invalid backup.
                        if (dataManifestFileContent == null)
                        {
                            throw new BackuperException("Could not validate backup");
                        }
                        DataManifest dataManifest = new DataManifest(dataManifestFileContent);

                        // validate backup against data manifest
                        UpdaterBase.CheckDataCompatibility(dataManifest);
                    }
                }
                catch (SystemException e)
                {
                    string msg = string.Format("A system exception occured while validating a backup: {0}", e.Message);
                    UpdaterLog.Instance.AddLogEntry(UpdaterLogSeverityLevel.Error, msg);
                    throw new BackuperException("Could not access file system", e);
                }
            }
        }

        /// <summary>
        /// Accepts user and installation backups but installs nothing itself: it copies the package
        /// to Backup.pack in the installation temp folder, overwriting any earlier copy, and has
        /// InstallerList write its list file for that staged copy.
        /// </summary>
        public void RestoreBackup(string filePath)
        {
            if (!File.Exists(filePath))
            {
                throw new BackuperException("File does not exist");
            }

            InstallPackageHeader header = InstallPackage.InstallPackageHeaderFromFile(filePath);
            if (header.PackageType != PackageType.InstallationAppBackup && header.PackageType != PackageType.UserBackup)
            {
                throw new BackuperException(string.Format("Only user and installation backup packages can be restored. Found type {0}", header.PackageType));
            }

            using (BusyRegion.Enter())
            {
                try
                {
                    string extractedBackupFile = Path.Combine(Constants.WellKnownPaths.InstallationTempPath, "Backup.pack");
                    File.Copy(filePath, extractedBackupFile, true);
                    InstallerList installerList = new InstallerList();
                    installerList.CreateBackupRestoreInstallerListfile(extractedBackupFile);
                }
                catch (SystemException e)
                {
                    string msg = string.Format("A system exception occured while restoring a backup: {0}", e.Message);
                    UpdaterLog.Instance.AddLogEntry(UpdaterLogSeverityLevel.Error, msg);
                    throw new BackuperException("Could not restore backup", e);
                }
            }
        }
        /// <summary>
        /// Copies a backup package to the external backup location under a name built from its
        /// creation time and kind, choosing a name that does not exist there yet.
        /// </summary>
        public void CopyBackup(string fileName)
        {
            if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
            {
                throw new BackuperException(string.Format(CultureInfo.InvariantCulture, "specified file '{0}' does not exist", fileName));
            }
            using (BusyRegion.Enter())
            {
                try
                {
                    InstallPackageHeader header = InstallPackage.InstallPackageHeaderFromFile(fileName);
                    string prefix = "ConfigurationBackup";
                    // Only a header comment of exactly "Diagnostic Backup" gives the
                    // DiagnosticsBackup prefix; any other comment, including null, keeps
                    // ConfigurationBackup.
                    if (header.Comment == "Diagnostic Backup")
                    {
                        prefix = "DiagnosticsBackup";
                    }
                    FileInfo info = new FileInfo(fileName);
                    // Uses the file system creation time of the package file, not the CreationDate
                    // in its header, formatted as yyyyMMdd_HHmm.
                    string filenamePattern = string.Format("{0:yyyyMMdd_HHmm}_{1}", info.CreationTime, prefix);
                    if (!Directory.Exists(Constants.WellKnownPaths.ExternalBackupLocation))
                    {
                        Directory.CreateDirectory(Constants.WellKnownPaths.ExternalBackupLocation);
                    }
                    int i = 0;
                    // The counter placeholder is appended only after the first string.Format, so
                    // its braces survive to be filled in below; ###000 pads to at least three
                    // digits, giving _000, _007 or _1234.
                    filenamePattern += "_{0:###000}.pack";
                    string fileNameForExternal = string.Format(CultureInfo.InvariantCulture, filenamePattern, i);
                    // Probes _000, _001 and so on until a free name is found, so backups of the
                    // same kind created in the same minute get distinct names.
                    while (File.Exists(Path.Combine(Constants.WellKnownPaths.ExternalBackupLocation, fileNameForExternal)))
                    {
                        i++;
                        fileNameForExternal = string.Format(CultureInfo.InvariantCulture, filenamePattern, i);
                    }

                    File.Copy(fileName, Path.Combine(Constants.WellKnownPaths.ExternalBackupLocation, fileNameForExternal), true);
                }
                catch (SystemException e)
                {
                    string msg = string.Format("while copying a backup a system exception occured: {0}", e.Message);
                    UpdaterLog.Instance.AddLogEntry(UpdaterLogSeverityLevel.Error, msg);
                    throw new BackuperException("could not copy backup file", e);
                }
            }
        }

        /// <summary>
        /// Ceiling division of the file length by ChunkSize: a 1,024,000-byte file gives exactly 2
        /// chunks, a 1,024,001-byte file gives 3, and an empty file gives 0.
        /// </summary>
        public int GetNumberOfChunksForBackup(string fileName)
        {
            if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
            {
                throw new BackuperException(string.Format(CultureInfo.InvariantCulture, "Specified file '{0}' does not exist", fileName));
            }
            using (BusyRegion.Enter())
            {
                try
                {
                    using (FileStream stream = File.OpenRead(fileName))
                    {
                        int nrOfChunks = (int)(stream.Length / ChunkSize);
                        if (stream.Length % ChunkSize != 0)
                        {
                            nrOfChunks++;
                        }
                        return nrOfChunks;
                    }
                }
                catch (SystemException e)
                {
                    // Unlike the other methods, this path does not log the failure before wrapping
                    // it.
                    throw new BackuperException("Could not read backup file", e);
                }
            }
        }

        /// <summary>
        /// Returns one zero-based chunk of the file: every chunk but the last is ChunkSize bytes
        /// and the last holds the remainder, matching the count from GetNumberOfChunksForBackup.
        /// </summary>
        public byte[] GetBackup(string fileName, int requestedChunk)
        {
            if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
            {
                throw new BackuperException(string.Format(CultureInfo.InvariantCulture, "Specified file '{0}' does not exist", fileName));
            }
            using (BusyRegion.Enter())
            {
                try
                {
                    using (FileStream stream = File.OpenRead(fileName))
                    {
                        int nrOfChunks = (int)(stream.Length / ChunkSize);
                        // Example: a 1,200,000-byte file gives 2 full chunks and a remainder of
                        // 176,000, so 3 chunks; requesting chunk 2 seeks to 1,024,000 and returns
                        // those 176,000 bytes.
                        int sizeOfLastChunk = (int)(stream.Length % ChunkSize);
                        if (sizeOfLastChunk != 0)
                        {
                            nrOfChunks++;
                        }
                        else
                        {
                            // No remainder means the last chunk is a full one; for an empty file
                            // the count stays 0, so every non-negative request is rejected below.
                            sizeOfLastChunk = ChunkSize;
                        }
                        if (requestedChunk >= nrOfChunks)
                        {
                            throw new BackuperException("Requested chunk not available!");
                        }
                        // Chunks are contiguous, so chunk n starts at n times ChunkSize.
                        stream.Position = requestedChunk * ChunkSize;
                        if (requestedChunk == nrOfChunks - 1)
                        {
                            byte[] lastChunk = new byte[sizeOfLastChunk];
                            stream.Read(lastChunk, 0, sizeOfLastChunk);
                            return lastChunk;
                        }
                        byte[] chunk = new byte[ChunkSize];
                        stream.Read(chunk, 0, ChunkSize);
                        return chunk;
                    }
                }
                catch (SystemException e)
                {
                    string msg = string.Format("error getting chunk {0} for backup {1}: {2}", requestedChunk, fileName, e.Message);
                    UpdaterLog.Instance.AddLogEntry(UpdaterLogSeverityLevel.Error, msg);
                    throw new BackuperException("could not read backup file", e);
                }
            }
        }

        /// <summary>
        /// Copies the application's DataManifest.xml into the config data folder so it is archived
        /// with the Data folder, where ValidateBackup later looks for it; a missing source is
        /// logged and the backup goes on without it.
        /// </summary>
        private void CopyDataManifestFile(string applicationPath)
        {
            string sourceFilename = Path.Combine(applicationPath, "DataManifest.xml");
            string destFilename = Path.Combine(Constants.WellKnownPaths.ConfigDataPath, "DataManifest.xml");

            // check source file
            if (!File.Exists(sourceFilename))
            {
                UpdaterLog.Instance.AddLogEntry(UpdaterLogSeverityLevel.Error, "No DataManifest.xml file found in application folder");
                return;
            }
            CopyFile(sourceFilename, destFilename);
        }

        /// <summary>
        /// Builds a signed backup package at backupPath and returns its header. It returns null
        /// when no installed application is found, which needs the app folder, Updater.exe and
        /// Base.dll to exist. Content is gathered into a fresh GUID-named temp folder and zipped
        /// into Content.zip. The package is written from that zip together with the Updater.exe
        /// bytes, an encrypted session key, the content hash and their signatures.
        /// </summary>
        private InstallPackageHeader CreateBackup(string backupPath, PackageType packageType, string comment, UserBackupContentType backupContentType)
        {
            string logEntryText = string.Format("Start {0} Backup", backupContentType);
            UpdaterLog.Instance.AddLogEntry(UpdaterLogSeverityLevel.Info, logEntryText);

            string appPath = Constants.WellKnownPaths.ApplicationPath;

            // Debug version runs from full project folder
            if (Debugger.IsAttached)
            {
                // This also moves where Updater.exe and Base.dll are checked and where the
                // temporary log zip is written.
                appPath = Constants.WellKnownPaths.BasePath;
            }
            string contentFile = Path.Combine(Constants.WellKnownPaths.InstallationTempPath, "Content.zip");
            string logZipFileName = "LogContent.zip";

            // copy DataManifest.xml from Application folder
            CopyDataManifestFile(appPath);

            // Check for existence of important files
            string updater = Path.Combine(appPath, "Updater.exe");
            string baseDll = Path.Combine(appPath, "Base.dll");

            // The manifest copy above has already run, so it happens even when the method returns
            // null here.
            if (!Directory.Exists(appPath) || !File.Exists(updater) || !File.Exists(baseDll))
            {
                UpdaterLog.Instance.AddLogEntry(UpdaterLogSeverityLevel.Error, "Backup could not be created since no application is installed.");
                return null;
            }
            // A new GUID per call keeps this run's content apart from any folder left from an
            // earlier run.
            string tempContentDir = Path.Combine(Constants.WellKnownPaths.InstallationTempPath, Guid.NewGuid().ToString());
            try
            {
                Directory.CreateDirectory(tempContentDir);
                // One new session key is requested per backup; its encrypted form and its
                // signature are stored in the package below.
                byte[] encryptedSessionKey = _ssmInterface.CreateNewTemporarySessionKey();

                // Copy the directory for encryption
                DirectoryInfo sourceDir;
                // Full adds the application, firmware and presets folders; DataOnly adds nothing
                // here. Both then take the data, scripts, consumable history, log and dump folders
                // below.
                switch (backupContentType)
                {
                    case UserBackupContentType.Full:
                        // Copy Application - folder and reencrypt if needed
                        sourceDir = new DirectoryInfo(appPath);
                        if (sourceDir.Exists)
                        {
                            DirectoryInfo targetDir = new DirectoryInfo(Path.Combine(tempContentDir, "Application"));
                            // Unlike the folders below, which always go through CopyEncryptFile,
                            // application files keep their plain or encrypted state.
                            Utilities.IterateDirectoryRecursive(sourceDir, targetDir, null, CopyReencryptFile);
                        }
                        // Copy Firmware - folder   -  encrypted
                        sourceDir = new DirectoryInfo(Constants.WellKnownPaths.FirmwarePath);
                        if (sourceDir.Exists)
                        {
                            DirectoryInfo targetDir = new DirectoryInfo(Path.Combine(tempContentDir, "Firmware"));
                            Utilities.IterateDirectoryRecursive(sourceDir, targetDir, null, CopyEncryptFile);

                        }

                        // Copy PAL-presets folder   -  encrypted
                        sourceDir = new DirectoryInfo(Constants.WellKnownPaths.PresetsPath);
                        if (sourceDir.Exists)
                        {
                            // Presets land in Data/Presets, inside the same Data folder the config
                            // data copy writes into below.
                            DirectoryInfo targetDir = new DirectoryInfo(Path.Combine(tempContentDir, "Data", "Presets"));
                            Utilities.IterateDirectoryRecursive(sourceDir, targetDir, null, CopyEncryptFile);
                        }
                        break;
                    case UserBackupContentType.DataOnly:
                        break;
                }

                // Copy the Data - folder
                sourceDir = new DirectoryInfo(Constants.WellKnownPaths.ConfigDataPath);
                if (sourceDir.Exists)
                {
                    DirectoryInfo targetDir = new DirectoryInfo(Path.Combine(tempContentDir, "Data"));
                    // Config data is copied through plain CopyFile, the only folder here copied
                    // without any encryption step.
                    Utilities.IterateDirectoryRecursive(sourceDir, targetDir, null, CopyFile);
                }
                // Copy the script folders into the PALscripts folder    -  encrypted
                sourceDir = new DirectoryInfo(Constants.WellKnownPaths.ScriptsPath);
                if (sourceDir.Exists)
                {
                    DirectoryInfo targetDir = new DirectoryInfo(Path.Combine(tempContentDir, "PALscripts"));
                    Utilities.IterateDirectoryRecursive(sourceDir, targetDir, null, CopyEncryptFile);
                }

                #region Handle consumable history during backup

                // IO and zip failures are logged and swallowed inside this call, so broken
                // consumable history does not stop the backup.
                GenerateZippedConsumableHistoryData(tempContentDir);

                #endregion Handle consumable history during backup

                // check for the Log folder and zip it in a file of it's own
                string logContentDir = Path.Combine(tempContentDir, "Log");
                // create a zip file in the application folder containing the Log folder with its content
                // then copy it in the log folder
                string logContentFile = Path.Combine(appPath, logZipFileName);
                // The log zip is built in the application folder, encrypted into the temp Log
                // folder, and removed in finally, so no LogContent.zip is left behind even when
                // zipping or encryption fails.
                try
                {
                    sourceDir = new DirectoryInfo(Constants.WellKnownPaths.LogPath);
                    if (sourceDir.Exists)
                    {
                        using (FileStream logContent = File.Open(logContentFile, FileMode.Create, FileAccess.Write))
                        {
                            using (ZipFile zip = new ZipFile(logContent))
                            {
                                zip.AddDirectory(Constants.WellKnownPaths.LogPath);
                                zip.Save();
                            }
                        }

                        // create the tempcontent - folder
                        if (!Directory.Exists(logContentDir))
                        {
                            Directory.CreateDirectory(logContentDir);
                        }

                        // copy the zip in the temp folder    -  encrypted
                        CopyEncryptFile(logContentFile, Path.Combine(logContentDir, logZipFileName));
                    }
                }
                finally
                {
                    if (File.Exists(logContentFile))
                    {
                        File.Delete(logContentFile);
                    }
                }

                // Copy SmartInterface (SI) traffic dump temp folder    -  encrypted
                sourceDir = new DirectoryInfo(Constants.WellKnownPaths.TempSmartInterfaceDumpPath);
                if (sourceDir.Exists)
                {
                    DirectoryInfo targetDir = new DirectoryInfo(Path.Combine(tempContentDir, "SmartInterface"));
                    Utilities.IterateDirectoryRecursive(sourceDir, targetDir, null, CopyEncryptFile);
                }
                // Copy PALBUS temp folder    -  encrypted
                sourceDir = new DirectoryInfo(Constants.WellKnownPaths.TempPalbusDumpPath);
                if (sourceDir.Exists)
                {
                    DirectoryInfo targetDir = new DirectoryInfo(Path.Combine(tempContentDir, "Palbus"));
                    Utilities.IterateDirectoryRecursive(sourceDir, targetDir, null, CopyEncryptFile);
                }
                // We zip everything
                using (FileStream tempContent = File.Open(contentFile, FileMode.Create, FileAccess.Write))
                {
                    // DataOnly backups are stored without compression; Full backups leave the
                    // library setting unchanged.
                    using (ZipFile zip = new ZipFile(tempContent))
                    {
                        if (backupContentType == UserBackupContentType.DataOnly)
                        {
                            zip.ForceNoCompression = true;
                        }
                        // The whole temp folder, including Log, ConsumableHistory, SmartInterface
                        // and Palbus, goes into the single Content.zip.
                        zip.AddDirectory(tempContentDir);
                        zip.Save();
                    }
                }

                byte[] binaryUpdater;
                using (FileStream updaterStream = File.OpenRead(updater))
                {
                    binaryUpdater = new byte[updaterStream.Length];
                    updaterStream.Read(binaryUpdater, 0, binaryUpdater.Length);
                }
                byte[] signature = _ssmInterface.CalculateSignature(binaryUpdater);
                // The content hash is computed over the finished Content.zip, so it must follow
                // the zip step above.
                byte[] encryptedContentHash = _ssmInterface.CalculateHash(contentFile);
                Version version;
                if (!Utilities.GetApplicationVersion(out version))
                {
                    UpdaterLog.Instance.AddLogEntry(UpdaterLogSeverityLevel.Error,
                        "Application installed but no version found.");
                    version = new Version(0, 0, 0, 0);
                }
                InstallPackageHeader header = new InstallPackageHeader
                {
                    OemIdentifier = SsmInterface.ReadOemId(),
                    PackageType = packageType,
                    SignatureKeyVersion = _ssmInterface.SignatureKeyVersion,
                    EncryptionKeyType = KeyType.EncryptionOem,
                    EncryptionKeyVersion = _ssmInterface.EncryptionKeyVersion,
                    ContentVersion = version,
                    CreationDate = DateTime.Now,
                    Comment = comment,
                };
                InstallPackage package = new InstallPackage(header)
                {
                    Updater = binaryUpdater,
                    UpdaterSignature = signature,
                    EncryptedSessionKey = encryptedSessionKey,
                    SessionKeySignature = _ssmInterface.CalculateSignature(encryptedSessionKey),
                    EncryptedContentHash = encryptedContentHash,
                    ContentHashSignature = _ssmInterface.CalculateSignature(encryptedContentHash),
                    ContentFile = contentFile
                };
                // File.Create truncates any existing file at backupPath.
                using (FileStream output = File.Create(backupPath))
                {
                    package.Write(new BinaryWriter(output));
                }
                return header;
            }
            finally
            {
                // Runs on success and failure alike, so neither Content.zip in the installation
                // temp folder nor the temp content folder outlives one backup.
                if (File.Exists(contentFile))
                {
                    File.Delete(contentFile);
                }
                if (Directory.Exists(tempContentDir))
                {
                    Utilities.DeleteDirectory(tempContentDir);
                }
            }
        }

        /// <summary>
        /// Packs the consumable history into a ConsumableHistory subfolder of the temp content. IO
        /// and zip errors are logged and swallowed so the backup continues without that data, while
        /// any other exception propagates.
        /// </summary>
        private void GenerateZippedConsumableHistoryData(string tempFolder)
        {
            try
            {
                string historyTempFolder = Path.Combine(tempFolder, "ConsumableHistory");

                if (!Directory.Exists(historyTempFolder))
                {
                    Directory.CreateDirectory(historyTempFolder);
                }

                ConsumableHistoryBackupHelper backupHelper = new ConsumableHistoryBackupHelper(Constants.WellKnownPaths.ConsumableHistoryPath);

                //write all the data to temp folder
                backupHelper.PackEntireHistory(historyTempFolder);
            }
            catch (Exception e) when (e is IOException || e is ZipException)
            {
                string logEntryText = string.Format("Error occured during zipping of consumable history data: {0}", e.Message);
                UpdaterLog.Instance.AddLogEntry(UpdaterLogSeverityLevel.Error, logEntryText);
                return;
            }
        }

        /// <summary>
        /// Static so it can serve both as a directory-iteration callback and for single files. On
        /// UnauthorizedAccessException it clears the read-only attribute on source and destination,
        /// deletes the destination and retries once; a second failure propagates. A missing source
        /// is logged as a warning and skipped. Empty paths throw ArgumentNullException, as null
        /// does.
        /// </summary>
        private static void CopyFile(string sourceFile, string destinationFile)
        {
            if (string.IsNullOrEmpty(sourceFile))
            {
                throw new ArgumentNullException(nameof(sourceFile));
            }

            if (string.IsNullOrEmpty(destinationFile))
            {
                throw new ArgumentNullException(nameof(destinationFile));
            }
            try
            {
                File.Copy(sourceFile, destinationFile, true);
            }
            catch (UnauthorizedAccessException ex)
            {
                string logEntryText = string.Format("while copying the source {0} to destination {1} an exception occured: {2}", sourceFile, destinationFile, ex.Message);
                UpdaterLog.Instance.AddLogEntry(UpdaterLogSeverityLevel.Error, logEntryText);

                // possibly the attributes of the files are at fault --> remove read only attribute from source
                FileInfo info = new FileInfo(sourceFile);
                if ((info.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    info.Attributes &= ~FileAttributes.ReadOnly;
                }
                // remove readonly attribute from destination as well
                if (File.Exists(destinationFile))
                {
                    info = new FileInfo(destinationFile);
                    if ((info.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    {
                        info.Attributes &= ~FileAttributes.ReadOnly;
                    }
                    File.Delete(destinationFile);
                }
                File.Copy(sourceFile, destinationFile, true);
            }
            catch (FileNotFoundException)
            {
                string logEntryText = string.Format("Could not find file {0}. Ignoring file for backup...", sourceFile);
                UpdaterLog.Instance.AddLogEntry(UpdaterLogSeverityLevel.Warning, logEntryText);
            }
        }

        /// <summary>
        /// Used in this class only for the application folder: files whose metadata marks them as
        /// encrypted are reencrypted into the backup via the SSM, and all others go through
        /// CopyFile unchanged.
        /// </summary>
        private void CopyReencryptFile(string sourceFile, string destinationFile)
        {
            // Only null is rejected for the source, while the destination also rejects an empty
            // string.
            if (sourceFile == null)
            {
                throw new ArgumentNullException(nameof(sourceFile));
            }

            if (string.IsNullOrEmpty(destinationFile))
            {
                throw new ArgumentNullException(nameof(destinationFile));
            }

            // If the file is an encrypted file (it's metadata says so), reencrypt it to new backup
            // else copy it 'as is' into backup
            if (Utilities.IsEncrypted(sourceFile))
            {
                _ssmInterface.ReencryptFile(sourceFile, destinationFile);
            }
            else
            {
                CopyFile(sourceFile, destinationFile);
            }
        }

        /// <summary>
        /// Always passes the file through SSM reencryption, then sets Security/Encrypted to true in
        /// the INI file named by Utilities.CreateMetadataFileName for the destination.
        /// </summary>
        private void CopyEncryptFile(string sourceFile, string destinationFile)
        {
            if (string.IsNullOrEmpty(sourceFile))
            {
                throw new ArgumentNullException(nameof(sourceFile));
            }
            if (string.IsNullOrEmpty(destinationFile))
            {
                throw new ArgumentNullException(nameof(destinationFile));
            }
            _ssmInterface.ReencryptFile(sourceFile, destinationFile);
            string iniFileName = Utilities.CreateMetadataFileName(destinationFile);
            IniFile metadataProvider = Utilities.CreateOrGetIniFile(iniFileName);
            metadataProvider["Security"]["Encrypted"] = "true";
            metadataProvider.Save(iniFileName);
        }

        /// <summary>
        /// Picks the highest version of each key type from the key descriptions. A signature key is
        /// required, and the OEM encryption key is used whenever one exists, otherwise the Telbezo
        /// key. Example: signature keys 1 and 3, a Telbezo encryption key 2 and no OEM key give an
        /// SsmInterface with signature version 3 and Telbezo encryption version 2.
        /// </summary>
        private void InitializeSsm()
        {
            // -1 marks that no key of that type has been seen yet.
            int signatureKeyVersion = -1;
            int encryptionKeyVersionTelbezo = -1;
            int encryptionKeyVersionOem = -1;
            foreach (KeyInfo keyInfo in SsmInterface.ReadKeyDescriptions())
            {
                if (keyInfo.KeyType == KeyType.EncryptionTelbezo && keyInfo.KeyVersion > encryptionKeyVersionTelbezo)
                {
                    encryptionKeyVersionTelbezo = (int)keyInfo.KeyVersion;
                }
                if (keyInfo.KeyType == KeyType.EncryptionOem && keyInfo.KeyVersion > encryptionKeyVersionOem)
                {
                    encryptionKeyVersionOem = (int)keyInfo.KeyVersion;
                }
                if (keyInfo.KeyType == KeyType.Signature && keyInfo.KeyVersion > signatureKeyVersion)
                {
                    signatureKeyVersion = (int)keyInfo.KeyVersion;
                }
            }

            if (signatureKeyVersion < 0)
            {
                throw new BackuperException("No signature key available");
            }
            if (encryptionKeyVersionOem < 0 && encryptionKeyVersionTelbezo < 0)
            {
                throw new BackuperException("No encryption key available");
            }
            _ssmInterface = encryptionKeyVersionOem < 0 ? new SsmInterface(KeyType.EncryptionTelbezo, (uint)signatureKeyVersion, (uint)encryptionKeyVersionTelbezo) : new SsmInterface(KeyType.EncryptionOem, (uint)signatureKeyVersion, (uint)encryptionKeyVersionOem);
        }

        #region IDisposable Support

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// With disposing false (from the finalizer) the SsmInterface is not touched, so it is
        /// released only by an explicit Dispose; the flag makes repeated calls harmless.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    _ssmInterface.Dispose();
                }

                _disposed = true;
            }
        }

        ~Backuper()
        {
            Dispose(false);
        }

        #endregion IDisposable Support

        /// <summary>
        /// Process-wide guard built on a static Monitor lock. Enter takes the lock without waiting
        /// and throws BackuperException if another thread holds it, and Dispose releases it once.
        /// Because Monitor.Exit must run on the thread that entered, each region has to be disposed
        /// on the thread that created it, as the using blocks here do.
        /// </summary>
        private class BusyRegion : IDisposable
        {
            private static readonly object Lock = new object();
            private bool _disposed;

            public static IDisposable Enter()
            {
                if (!Monitor.TryEnter(Lock))
                {
                    throw new BackuperException("A backup/restore is already running.");
                }
                IsEntered = true;
                return new BusyRegion();
            }

            /// <summary>
            /// Static, so it reflects the region across all Backuper instances.
            /// </summary>
            public static bool IsEntered { get; private set; }

            public void Dispose()
            {
                if (_disposed)
                {
                    return;
                }
                // Set before exiting so a second Dispose of the same region does not call
                // Monitor.Exit again.
                _disposed = true;
                IsEntered = false;
                Monitor.Exit(Lock);
            }
        }
    }
}
