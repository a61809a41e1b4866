/*
 * Reads a binary container that bundles several install packages, checks it, and copies single
 * packages out of it. ReadContFile parses the fixed header and the table of start and end offsets,
 * fills a header for each package from its start offset, checks the keys those headers name
 * against SsmInterface, and stores the list reordered by package type; PackageInstallList stays
 * null until it succeeds. ExtractPackfile reopens the container and streams one package's byte
 * range to its own file, reporting progress.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Telbezo.Evdavia.Update.OsInterface;

namespace Telbezo.Evdavia.Update
{
    public class ContainerFile
    {
        private readonly String contFile;

        // File format constants
        private const int MAX_CONTAINER_COMMENT_LENGTH = 0xA1; // Max length is 161 Bytes
        /// <summary>
        /// ReadContFile rejects a container whose first UInt32, read little-endian by BinaryReader,
        /// differs from this value.
        /// </summary>
        private const uint PACKAGE_CONTAINER_MAGIC_NUMBER = 0xDEAFDEAF;
        /// <summary>
        /// Any container version other than 1 makes ReadContFile throw.
        /// </summary>
        private const uint SUPPORTED_PACKAGE_VERSION = 1;

        /// <summary>
        /// ReadContFile sets these header values before checking them, so after a rejected read
        /// they hold the rejected values.
        /// </summary>
        public UInt32 MagicNumber { get; set; }
        public UInt32 Version { get; set; }
        public UInt32 PackageCount { get; set; }
        public String Comment { get; set; }
        public Boolean DeleteOldFontDirectory { get; set; }

        /// <summary>
        /// Assigned only after every header check and the type sort succeed, so a failed read
        /// leaves the previous list in place.
        /// </summary>
        private IEnumerable<PackInstallInfo> packageInstallList;

        public ContainerFile(String contFile)
        {
            this.contFile = contFile;
            DeleteOldFontDirectory = false;
        }

        public IEnumerable<PackInstallInfo> PackageInstallList
        {
            get
            {
                return packageInstallList;
            }
        }

        /// <summary>
        /// Throws UpdaterException at the first package that fails a check, in this order: OEM id
        /// match for OEM-encrypted packages, then a known signature key version, then a known
        /// encryption key type and version.
        /// </summary>
        private static void ValidatePackHeaders(IEnumerable<PackInstallInfo> installList)
        {
            var oemId = SsmInterface.ReadOemId();

            foreach (var pkg in installList)
            {
                var header = pkg.PackHeader;

                if (header.EncryptionKeyType == KeyType.EncryptionOem && header.OemIdentifier != oemId)
                {
                    var debugMessage = string.Format("Invalid PACK header: Wrong OEM ID. Package={0}, Installed={1}", header.OemIdentifier, oemId);

                    // If an OEM encryption key description is installed, the message is replaced
                    // by one naming it; with several matches the last one wins.
                    foreach(var ki in SsmInterface.ReadKeyDescriptions())
                    {
                        if (ki.KeyType == KeyType.EncryptionOem)
                        {
                            debugMessage = "Installed key: '" + ki.Description + "' ID: " + oemId + ", pkg ID: " + header.OemIdentifier;
                        }
                    }

                    throw new UpdaterException(debugMessage);
                }

                if (!SsmInterface.ValidateKeyExists((UInt32)KeyType.Signature, header.SignatureKeyVersion))
                {
                    throw new UpdaterException(String.Format("Invalid PACK header: Unknown signature key version: {0}",
                        header.SignatureKeyVersion));
                }

                if (!SsmInterface.ValidateKeyExists((UInt32)header.EncryptionKeyType,
                                                                  header.EncryptionKeyVersion))
                {
                    throw new UpdaterException(String.Format("Invalid PACK header: Unknown encryption key: KeyType={0}, Version={1}",
                        header.EncryptionKeyType, header.EncryptionKeyVersion));
                }
            }
        }

        /// <summary>
        /// Layout: three UInt32 values (magic, version, package count), a fixed-size comment, then
        /// PackageCount pairs of UInt32 start and end offsets.
        /// </summary>
        public void ReadContFile()
        {
            using (var fileStream = File.OpenRead(contFile))
            {
                var br = new BinaryReader(fileStream);
                MagicNumber = br.ReadUInt32();
                Version = br.ReadUInt32();
                PackageCount = br.ReadUInt32();
                Comment = Utilities.AsciiBytesToString(br.ReadBytes(MAX_CONTAINER_COMMENT_LENGTH), 0, MAX_CONTAINER_COMMENT_LENGTH);

                // A file too short for the three UInt32 fields makes BinaryReader throw before
                // these checks.
                if (MagicNumber != PACKAGE_CONTAINER_MAGIC_NUMBER)
                {
                    throw new UpdaterException("ContFile " + contFile + " error: Invalid Magic Number.");
                }

                if (Version != SUPPORTED_PACKAGE_VERSION)
                {
                    throw new UpdaterException("ContFile " + contFile + " error: Version " + Version + " not supported.");
                }

                // Each table entry takes 8 bytes. Example: with 80 bytes left after the header, at
                // most 10 entries fit, so a count of 11 is rejected before the loop can read past
                // the end.
                if (PackageCount > (fileStream.Length - fileStream.Position) / 8)
                {
                    throw new UpdaterException("ContFile " + contFile + " error: Package count " + PackageCount + " exceeds file size.");
                }

                var installList = new List<PackInstallInfo>();

                for (var i = 0; i < PackageCount; ++i)
                {
                    var pii = new PackInstallInfo();
                    pii.PackStartOffset = br.ReadUInt32();
                    pii.PackEndOffset = br.ReadUInt32();

                    if (!IsValidPackRange(pii, fileStream.Length))
                    {
                        throw new UpdaterException("ContFile " + contFile + " error: Invalid package offsets.");
                    }

                    installList.Add(pii);
                }

                // A second pass is needed because seeking to each package moves the reader away
                // from the offset table, which must be read in full first.
                foreach (var pkg in installList)
                {
                    br.BaseStream.Seek(pkg.PackStartOffset, SeekOrigin.Begin);

                    var header = new InstallPackageHeader();
                    
                    InstallPackage.ReadPackHeaderFromFile(header, br);
                    
                    pkg.PackHeader = header;
                }

                // Key checks run in file order before sorting, so an unknown package type is
                // reported only when every header passes them.
                ValidatePackHeaders(installList);

                packageInstallList = SortPackageInstallList(installList);
            }
        }

        /// <summary>
        /// End must not precede start, must lie within the file, and the length must fit the int
        /// that ExtractPackfile uses. The &amp;&amp; order makes the unsigned subtraction run only
        /// once end &gt;= start is known, so it cannot wrap. Example: start 100, end 60 fails;
        /// start equal to end is an empty package.
        /// </summary>
        private static bool IsValidPackRange(PackInstallInfo pkg, long fileLength)
        {
            return pkg.PackEndOffset >= pkg.PackStartOffset
                && pkg.PackEndOffset <= fileLength
                && pkg.PackEndOffset - pkg.PackStartOffset <= int.MaxValue;
        }

        /// <summary>
        /// Appends every package of packType to sortedInstallList, keeping their order, and returns
        /// the rest as a new list; with checkIfMoreThenOneFile set, two or more of that type throw.
        /// </summary>
        private static ICollection<PackInstallInfo> AddPackfileToPackInstallerList(ICollection<PackInstallInfo> installList, ICollection<PackInstallInfo> sortedInstallList, PackageType packType, bool checkIfMoreThenOneFile)
        {
            var numFiles = 0;
            var filteredList = new List<PackInstallInfo>(installList.Count());

            foreach (var pkg in installList)
            {
                if (pkg.PackHeader.PackageType == packType)
                {
                    numFiles++;
                    sortedInstallList.Add(pkg);
                }
                else
                {
                    filteredList.Add(pkg);
                }
            }

            if (checkIfMoreThenOneFile && numFiles > 1)
            {
                throw new UpdaterException(
                    String.Format("Cont file format error. Found {0} Pack files of type {1} found.",
                                  numFiles, packType));
            }

            return filteredList;
        }

        /// <summary>
        /// Each call peels one type off the shrinking list. Example: Font, OperatingSystem,
        /// ExtensionLibrary, ExtensionLibrary becomes OperatingSystem, ExtensionLibrary,
        /// ExtensionLibrary, Font. Only ExtensionLibrary may repeat, and anything left after the
        /// eight passes has a type outside this sequence.
        /// </summary>
        private static IEnumerable<PackInstallInfo> SortPackageInstallList(ICollection<PackInstallInfo> installList)
        {
            ICollection<PackInstallInfo> sortedInstallList = new List<PackInstallInfo>();

            installList = AddPackfileToPackInstallerList(installList, sortedInstallList, PackageType.OperatingSystem, true);
            installList = AddPackfileToPackInstallerList(installList, sortedInstallList, PackageType.Application, true);
            installList = AddPackfileToPackInstallerList(installList, sortedInstallList, PackageType.ExtensionLibrary, false);
            installList = AddPackfileToPackInstallerList(installList, sortedInstallList, PackageType.Firmware, true);
            installList = AddPackfileToPackInstallerList(installList, sortedInstallList, PackageType.Font, true);
            installList = AddPackfileToPackInstallerList(installList, sortedInstallList, PackageType.PALscripts, true);
            installList = AddPackfileToPackInstallerList(installList, sortedInstallList, PackageType.HostDownload, true);
            installList = AddPackfileToPackInstallerList(installList, sortedInstallList, PackageType.Registry, true);

            if (installList.Any())
            {
                throw new UpdaterException(
                    String.Format("Cont file format error: found unknown package type {0}.",
                                  installList.First().PackHeader.PackageType));
            }

            return sortedInstallList;
        }

        /// <summary>
        /// Uses its own stream and rechecks the range against the current file length, so it works
        /// on any PackInstallInfo with offsets set.
        /// </summary>
        public void ExtractPackfile(PackInstallInfo header, String packFileName)
        {
            var message = String.Format("extract package {0} from container to packfile {1}",
                                        header.PackHeader, packFileName);

            ProgressEvent.InstallationLogTraceMessage(message);
            // Set for the progress reports during the copy and cleared in the finally block, even
            // when the copy throws.
            ProgressEvent.SetInstallPackageHeader(header.PackHeader);

            try
            {
                using (var fileStream = File.OpenRead(contFile))
                {
                    var br = new BinaryReader(fileStream);

                    if (!IsValidPackRange(header, fileStream.Length))
                    {
                        throw new UpdaterException("ContFile " + contFile + " error: Invalid package offsets.");
                    }

                    //  position the reader at the beginning of the pack file
                    br.BaseStream.Seek(header.PackStartOffset, SeekOrigin.Begin);

                    // Calc the size of the pack
                    int packSize = (int)(header.PackEndOffset - header.PackStartOffset);

                    // Read 250kByte at a time
                    int READCOUNT = 250000;

                    int bytesTransferred = 0;
                    int bytesToTransfer = packSize;

                    using (var outFileStream = File.OpenWrite(packFileName))
                    {
                        var bw = new BinaryWriter(outFileStream);

                        // A zero-length range skips the loop, so the percentage below never
                        // divides by zero.
                        while (bytesToTransfer > 0)
                        {
                            // Example: a 600000-byte pack is copied as 250000, 250000 and 100000
                            // bytes, reporting 41, 83 and 100 percent.
                            int sizeToRead = bytesToTransfer > READCOUNT ? READCOUNT : bytesToTransfer;

                            // read the bytes from the reader and write them to the writer
                            bw.Write(br.ReadBytes(sizeToRead));
                            bytesTransferred += sizeToRead;
                            bytesToTransfer -= sizeToRead;

                            message = string.Format("Extract package {0} file from container file", header.PackHeader.PackageType);
                            // The long cast keeps bytesTransferred * 100 from overflowing int
                            // beyond 21474836 bytes.
                            ProgressEvent.ReportProgress(this, message, (int)(((long)bytesTransferred*100)/packSize));
                        }
                    }
                }
            }
            finally
            {
                ProgressEvent.SetInstallPackageHeader(null);
            }
        }

        /// <summary>
        /// Created on PC side. This structure is used to help linking the PIP files to the corresponding PACK files.
        /// </summary>
        public class PackInstallInfo
        {
            public InstallPackageHeader PackHeader { get; set; }
            public Boolean NeedsInstallation { get; set; }
            /// <summary>
            /// Absolute container offsets with end exclusive: ExtractPackfile copies end minus
            /// start bytes beginning at start.
            /// </summary>
            public UInt32 PackStartOffset { get; set; }
            public UInt32 PackEndOffset { get; set; }
            public String PackFile { get; set; }

            public PackInstallInfo()
            {
                NeedsInstallation = false;
                PackStartOffset = 0;
                PackEndOffset= 0;
            }

            /// <summary>
            /// Needs PackHeader, which ReadContFile sets; on an instance with no header this
            /// throws.
            /// </summary>
            public override string ToString()
            {
                return PackHeader.ToShortString();
            }
        }
    }
}
