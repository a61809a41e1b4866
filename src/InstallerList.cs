/*
 * Keeps the list of pack files still to install in an INI file at a fixed path, so the queue
 * survives restarts of the updater. CreateInstallerListFile extracts every pack marked for
 * installation to a temporary file and records its path under a section for each package type.
 * GetNextPackFileToInstall then hands out one path per call in a fixed type order, removing each
 * entry as it is returned, and deletes the whole file once nothing is left. A version section
 * marks the file format, and InstallerListFileExists treats any file without the current version
 * as stale and deletes it.
 */
namespace Telbezo.Evdavia.Update
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// Represents the Installer List. List with pack files to install.
    /// </summary>
    public class InstallerList
    {
        /// <summary>
        /// Only a file whose version section holds exactly this value is accepted by
        /// InstallerListFileExists.
        /// </summary>
        private const int CurrentILSFileFormatVersion = 1;
        private readonly Inifile inifile;

        private const string ILSFileVersionSection = "ILSFileFormatVersion";
        private const string OSInstallSection = "OperatingSystem";
        private const string FontInstallSection = "Font";
        private const string ApplicationInstallSection = "Application";
        private const string ExtensionInstallSection = "Extension";
        private const string FirmwareInstallSection = "Firmware";
        private const string BackupInstallSection = "Backup";
        private const string PALscriptsInstallSection = "PALscripts";
        private const string HostDownloadInstallSection = "HostDownload";
        private const string RegistryInstallSection = "Registry";

        private const string VersionKey = "Version";
        private const string PackPathKey = "Path";
        /// <summary>
        /// Extension and registry sections can hold several packs: Count holds how many there are,
        /// and the paths are stored as Path1, Path2 and so on.
        /// </summary>
        private const string NumberOfPacksKey = "Count";

        /// <summary>
        /// Initializes a new instance of the <see cref="InstallerList"/> class.
        /// </summary>
        public InstallerList()
        {
            inifile = new Inifile(Constants.WellKnownPaths.InstallationListFilePath);
        }

        /// <summary>
        /// Createss the backup restore installer listfile.
        /// </summary>
        /// <param name="filename">The pack filename.</param>
        public void CreateBackupRestoreInstallerListfile(string filename)
        {
            // The old file is removed first, so the new list holds only the version entry and the
            // single backup pack.
            inifile.DeleteFile();
            inifile.WriteValue(ILSFileVersionSection, VersionKey, string.Format("{0}", CurrentILSFileFormatVersion));
            inifile.WriteValue(BackupInstallSection, PackPathKey, filename);
        }

        /// <summary>
        /// Checks if the ILS exists.
        /// </summary>
        /// <returns>true if the file exists and is good</returns>
        public bool InstallerListFileExists()
        {
            if (inifile.Exists())
            {
                string version = inifile.ReadValue(ILSFileVersionSection, VersionKey);
                if (!string.IsNullOrEmpty(version))
                {
                    int ilsFileFormatVersion = 0;

                    try
                    {
                        // A non-numeric value is swallowed and leaves 0, which fails the check
                        // below just like a wrong version.
                        ilsFileFormatVersion = int.Parse(version);
                    }
                    catch (FormatException)
                    {
                    }

                    // till now only format version 1 is accepted. Otherwise, delete the old file.
                    if (ilsFileFormatVersion == CurrentILSFileFormatVersion)
                    {
                        return true;
                    }
                }

                // Reached for an existing file with an empty, unparsable or different version; the
                // file is deleted so a stale list is never processed.
                UpdaterLog.Instance.AddLogEntry(UpdaterLogSeverityLevel.Info, "Delete old ILS File");
                DeleteFile();
            }

            return false;
        }

        /// <summary>
        /// Deletes the installer list file.
        /// </summary>
        public void DeleteFile()
        {
            inifile.DeleteFile();
        }

        /// <summary>
        /// Createss the temp filename.
        /// </summary>
        /// <returns>temp filename</returns>
        private static string CreateTempFilename()
        {
            string filename = Path.Combine(Constants.WellKnownPaths.InstallationTempPath, "pack");

            int i = 0;

            string filename2;

            // Probes pack1.pack, pack2.pack and so on under the temp path and returns the first
            // name not on disk; with pack1 and pack2 present, it returns pack3.pack.
            do
            {
                i++;
                filename2 = filename + i + ".pack";
            }
            while (File.Exists(filename2));

            return filename2;
        }

        /// <summary>
        /// Creates the InstallerListFile
        /// </summary>
        /// <param name="containerFile">The container file.</param>
        /// <param name="forceInstallation">if set to <c>true</c> [force installation].</param>
        public void CreateInstallerListFile(ContainerFile containerFile, bool forceInstallation)
        {
            int packCountExtension = 0;
            int packCountRegistry = 0;

            // Packs not marked NeedsInstallation are skipped; if none are marked, nothing is
            // written at all.
            foreach (var header in containerFile.PackageInstallList.Where(header => header.NeedsInstallation))
            {
                // Rewritten for each pack so the file carries the format marker that
                // InstallerListFileExists requires.
                inifile.WriteValue(ILSFileVersionSection, VersionKey, string.Format("{0}", CurrentILSFileFormatVersion));
                var tempFilename = CreateTempFilename();

                containerFile.ExtractPackfile(header, tempFilename);
                // The pack info remembers where its pack was extracted.
                header.PackFile = tempFilename;

                switch (header.PackHeader.PackageType)
                {
                    case PackageType.OperatingSystem:
                        // Single-pack sections keep one Path value, so a second pack of the same
                        // type would overwrite the first.
                        inifile.WriteValue(OSInstallSection, PackPathKey, tempFilename);
                        break;
                    case PackageType.Application:
                        inifile.WriteValue(ApplicationInstallSection, PackPathKey, tempFilename);
                        break;
                    case PackageType.ExtensionLibrary:
                        // Count is rewritten with each extension pack, so after two packs it reads
                        // 2, with keys Path1 and Path2.
                        packCountExtension++;
                        string key = PackPathKey + packCountExtension;
                        inifile.WriteValue(ExtensionInstallSection, NumberOfPacksKey, packCountExtension.ToString(CultureInfo.InvariantCulture));
                        inifile.WriteValue(ExtensionInstallSection, key, tempFilename);
                        break;
                    case PackageType.Firmware:
                        inifile.WriteValue(FirmwareInstallSection, PackPathKey, tempFilename);
                        break;
                    case PackageType.Font:
                        inifile.WriteValue(FontInstallSection, PackPathKey, tempFilename);
                        containerFile.DeleteOldFontDirectory = true;
                        break;
                    case PackageType.PALscripts:
                        inifile.WriteValue(PALscriptsInstallSection, PackPathKey, tempFilename);
                        break;
                    case PackageType.HostDownload:
                        inifile.WriteValue(HostDownloadInstallSection, PackPathKey, tempFilename);
                        break;
                    case PackageType.Registry:
                        packCountRegistry++;
                        string keyRegistry = PackPathKey + packCountRegistry;
                        inifile.WriteValue(RegistryInstallSection, NumberOfPacksKey, packCountRegistry.ToString(CultureInfo.InvariantCulture));
                        inifile.WriteValue(RegistryInstallSection, keyRegistry, tempFilename);
                        break;
                    default:
                        // A package type without a section here stops list creation with an
                        // exception; entries already written for earlier packs stay in the file.
                        throw new UpdaterException(string.Format("CreateInstallerListFile: Can not install pack type {0}", header.PackHeader.PackageType));
                }
            }
        }

        /// <summary>
        /// Gets the next pack file to install.
        /// </summary>
        /// <returns>path of the nextPackFile</returns>
        public string GetNextPackFileToInstall()
        {
            // Sections are checked in a fixed order: operating system, application, extensions,
            // firmware, font, backup, PAL scripts, host download, then registry. Each entry found
            // is removed from the file before its path is returned, so a restarted updater
            // continues with the next pack instead of repeating this one.
            string tempFilePath = inifile.ReadValue(OSInstallSection, PackPathKey);
            if (!string.IsNullOrEmpty(tempFilePath))
            {
                inifile.DeleteSection(OSInstallSection);
                return tempFilePath;
            }

            tempFilePath = inifile.ReadValue(ApplicationInstallSection, PackPathKey);
            if (!string.IsNullOrEmpty(tempFilePath))
            {
                inifile.DeleteSection(ApplicationInstallSection);
                return tempFilePath;
            }

            string counter = inifile.ReadValue(ExtensionInstallSection, NumberOfPacksKey);

            if (!string.IsNullOrEmpty(counter))
            {
                // A Count value that is not a number makes int.Parse throw FormatException.
                int numberOfExtensions = int.Parse(counter);

                // Returns the lowest numbered key still present. With Count 2, the first call
                // returns Path1 and deletes that key; the second returns Path2 and, because 2
                // equals Count, deletes the whole section.
                for (int i = 1; i <= numberOfExtensions; i++)
                {
                    string key = PackPathKey + i;

                    tempFilePath = inifile.ReadValue(ExtensionInstallSection, key);
                    if (!string.IsNullOrEmpty(tempFilePath))
                    {
                        inifile.DeleteSectionKey(ExtensionInstallSection, key);
                        if (i == numberOfExtensions)
                        {
                            inifile.DeleteSection(ExtensionInstallSection);
                        }

                        return tempFilePath;
                    }
                }
            }

            tempFilePath = inifile.ReadValue(FirmwareInstallSection, PackPathKey);
            if (!string.IsNullOrEmpty(tempFilePath))
            {
                inifile.DeleteSection(FirmwareInstallSection);
                return tempFilePath;
            }

            tempFilePath = inifile.ReadValue(FontInstallSection, PackPathKey);
            if (!string.IsNullOrEmpty(tempFilePath))
            {
                inifile.DeleteSection(FontInstallSection);
                return tempFilePath;
            }

            tempFilePath = inifile.ReadValue(BackupInstallSection, PackPathKey);
            if (!string.IsNullOrEmpty(tempFilePath))
            {
                inifile.DeleteSection(BackupInstallSection);
                return tempFilePath;
            }

            tempFilePath = inifile.ReadValue(PALscriptsInstallSection, PackPathKey);
            if (!string.IsNullOrEmpty(tempFilePath))
            {
                inifile.DeleteSection(PALscriptsInstallSection);
                return tempFilePath;
            }

            tempFilePath = inifile.ReadValue(HostDownloadInstallSection, PackPathKey);
            if (!string.IsNullOrEmpty(tempFilePath))
            {
                inifile.DeleteSection(HostDownloadInstallSection);
                return tempFilePath;
            }

            counter = inifile.ReadValue(RegistryInstallSection, NumberOfPacksKey);
            if (!string.IsNullOrEmpty(counter))
            {
                int numberOfRegistries = int.Parse(counter);

                for (int i = 1; i <= numberOfRegistries; i++)
                {
                    string key = PackPathKey + i;

                    tempFilePath = inifile.ReadValue(RegistryInstallSection, key);
                    if (!string.IsNullOrEmpty(tempFilePath))
                    {
                        inifile.DeleteSectionKey(RegistryInstallSection, key);
                        if (i == numberOfRegistries)
                        {
                            inifile.DeleteSection(RegistryInstallSection);
                        }

                        return tempFilePath;
                    }
                }
            }

            // Nothing is left to hand out, so any section other than the version marker is one
            // this method does not handle, and it is logged as an error.
            bool printOutError = false;
            List<string> sectionNames = inifile.GetSectionNames();
            foreach (var sectionName in sectionNames)
            {
                if (sectionName != ILSFileVersionSection)
                {
                    ProgressEvent.InstallationLogErrorMessage("unknown installation section " + sectionName);
                    printOutError = true;
                }
            }

            // delete file if possible to avoid repeatedly execution of updater.
            DeleteFile();

            // The file is already deleted when this exception is raised, so the next run starts
            // with no list.
            if (printOutError)
            {
                throw new UpdaterException("Unhandled install section");
            }
            
            return null;
        }
    }
}
