/*
 * Reads and writes the binary install package format: a 256-byte header, a 128-byte table of
 * contents, six byte blobs in fixed slot order, then the content body. FromFile parses a whole
 * package; it keeps the blobs in memory but records only the body's byte range.
 * InstallPackageHeaderFromFile reads just the header. Write emits the same layout for backup
 * packages, taking the blobs from the setters and the body from ContentFile. GetFileWithinPackage
 * copies the body to a temporary zip, verifies it through SsmInterface and extracts one entry into
 * memory.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Telbezo.Evdavia.Update
{
    public class InstallPackage
    {
        /// <summary>
        /// Occupies the first four bytes of every package; ReadPackHeaderFromFile rejects any file
        /// whose first uint differs.
        /// </summary>
        public const uint MagicNumber = 0xdeafdeaf;
        /// <summary>
        /// Header size in bytes: 52 bytes of fixed fields, a 161-byte comment field and 43 bytes of
        /// zero padding.
        /// </summary>
        protected const int HeaderLength = 256;
        /// <summary>
        /// Table of contents size: seven start/end uint pairs (six blobs plus the body) take 56
        /// bytes, and the remaining 72 are padding.
        /// </summary>
        protected const int TableOfContentLength = 128;
        protected const int MaxCommentLength = 160;
        /// <summary>
        /// ParseContent accepts only packages whose header carries this value, and WriteContent
        /// always writes it.
        /// </summary>
        private const uint version = 4;    //The version of the package header

        /// <summary>
        /// Slots in table order: 0 Updater, 1 UpdaterSignature, 2 EncryptedSessionKey, 3
        /// SessionKeySignature, 4 EncryptedContentHash, 5 ContentHashSignature. Write requires all
        /// six to be non-null.
        /// </summary>
        private readonly byte[][] binaryDataList = new byte[dataLength][];
	    private const int dataLength = 6;
		/// <summary>
		/// Path of the body file that WriteContent copies; it is set only through ContentFile.
		/// </summary>
		private string bodyFile;
        /// <summary>
        /// Byte range of the body inside the package file; it is set only by ParseContent.
        /// </summary>
        private DataSegment content;
        private InstallPackageHeader header;

        /// <summary>
        /// Used by FromFile, which then fills header, blobs and content range through ParseContent.
        /// </summary>
        protected internal InstallPackage()
        {
        }

        /// <summary>
        /// Creates a package to be filled through the setters and written with Write. Content is
        /// never set on this path, so its getter throws.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods")]
        public InstallPackage(InstallPackageHeader header)
        {
            this.header = header;
        }

        public InstallPackageHeader Header
        {
            get { return header; }
        }

        /// <summary>
        /// Each blob setter rejects null, so once a slot is assigned it cannot be cleared. The
        /// getters return null until a slot is set or parsed.
        /// </summary>
        public byte[] Updater
        {
            get { return binaryDataList[0]; }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                binaryDataList[0] = value;
            }
        }

        public byte[] UpdaterSignature
        {
            get { return binaryDataList[1]; }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                binaryDataList[1] = value;
            }
        }

        public byte[] EncryptedSessionKey
        {
            get { return binaryDataList[2]; }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                binaryDataList[2] = value;
            }
        }

        public byte[] SessionKeySignature
        {
            get { return binaryDataList[3]; }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                binaryDataList[3] = value;
            }
        }

        public byte[] EncryptedContentHash
        {
            get { return binaryDataList[4]; }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                binaryDataList[4] = value;
            }
        }

        public byte[] ContentHashSignature
        {
            get { return binaryDataList[5]; }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                binaryDataList[5] = value;
            }
        }

        /// <summary>
        /// Throws until ParseContent has run; packages built from a header alone have no content
        /// range.
        /// </summary>
        public DataSegment Content
        {
            get
            {
                if (content == null)
                {
                    throw new InvalidOperationException("Content has not been initialized");
                }
                return content;
            }
        }

        /// <summary>
        /// Both getter and setter treat null and empty alike, and the setter reports either as
        /// ArgumentNullException.
        /// </summary>
        public string ContentFile
        {
            get
            {
                if (string.IsNullOrEmpty(bodyFile))
                {
                    throw new InvalidOperationException("Content file has not been set");
                }
                return bodyFile;
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentNullException("value");
                }
                bodyFile = value;
            }
        }

        /// <summary>
        /// Checks all six blobs and the body path, then writes the package. Only IOException is
        /// wrapped in UpdaterException; InvalidOperationException from the checks or from
        /// WriteContent reaches the caller unchanged.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods")]
        public void Write(BinaryWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }
            try
            {
                if (binaryDataList.Any(entry => entry == null))
                {
                    throw new InvalidOperationException("Some of the required content has not been set");
                }
                if (string.IsNullOrEmpty(ContentFile))
                {
                    throw new InvalidOperationException("Content file has not been set");
                }
                WriteContent(writer);
            }
            catch (IOException e)
            {
                throw new UpdaterException("Error when writing to stream", e);
            }
        }

        /// <summary>
        /// Writes header, table, blobs and body in one pass. Table offsets are computed from blob
        /// lengths before any blob is written, so both loops over binaryDataList must visit the
        /// slots in the same order.
        /// </summary>
        private void WriteContent(BinaryWriter writer)
        {
            // Only backup types are accepted, and any other type is rejected before a byte is
            // written.
            if (header.PackageType != PackageType.UserBackup && header.PackageType != PackageType.InstallationAppBackup)
            {
                throw new InvalidOperationException("Only backup packages can be written on device. Requested type: " + header.PackageType);
            }
            writer.Write(MagicNumber);
            // Writes this class's own format version rather than header.PackageVersion.
            writer.Write(PackageVersion);
            writer.Write((uint)header.PackageType);
            writer.Write(header.OemIdentifier);
            writer.Write(header.SignatureKeyVersion);
            writer.Write((uint)header.EncryptionKeyType);
            writer.Write(header.EncryptionKeyVersion);
            // ContentVersion must be assigned beforehand, since its four parts are read here.
            writer.Write((uint)header.ContentVersion.Major);
            writer.Write((uint)header.ContentVersion.Minor);
            writer.Write((uint)header.ContentVersion.Build);
            writer.Write((uint)header.ContentVersion.Revision);
            // Stored as a Windows file time (100 ns ticks since 1601 UTC); ReadPackHeaderFromFile
            // converts it back with FromFileTime.
            writer.Write(header.CreationDate.ToFileTime());
            var comment = header.Comment ?? string.Empty;
            // The comment field has a fixed size of 161 bytes, so the offsets that follow never
            // shift.
            writer.Write(comment.ToNullTerminatedAsciiBytes(MaxCommentLength + 1));
            // 256 - 52 - 161 = 43 zero bytes pad the header to exactly HeaderLength.
            var unusedBytes = new byte[HeaderLength - 52 - (MaxCommentLength + 1)];
            writer.Write(unusedBytes);

            // Blobs start right after header and table, at 256 + 128 = 384. Each entry is a start
            // then an end, and the end becomes the next start; e.g. a 100-byte Updater gets
            // 384..484 and the next slot starts at 484.
            var pos = (uint)(HeaderLength + TableOfContentLength);
            var length = 0;
            foreach (var data in binaryDataList)
            {
                writer.Write(pos);
                pos += (uint)data.Length;
                writer.Write(pos);
                length += 8;
            }

            // The body entry follows the six blob entries and spans the current size of
            // ContentFile.
            writer.Write(pos);
            pos += (uint)new FileInfo(ContentFile).Length;
            writer.Write(pos);

            length += 8;
            // 128 - 56 = 72 bytes of padding complete the table.
            var unused = new byte[TableOfContentLength - length];
            writer.Write(unused);

            foreach (var data in binaryDataList)
            {
                writer.Write(data);
            }

            // The body goes last, so it begins exactly where the final blob entry ended.
            using (var contentStream = File.Open(ContentFile, FileMode.Open, FileAccess.Read))
            {
                contentStream.CopyDataChunkwise(writer, (int)contentStream.Length, null);
            }
        }

        /// <summary>
        /// Reads the header, the table, then the six blobs in slot order from the current stream
        /// position. Each entry's start is used only for checks and for the length, so the blobs
        /// must follow the table back to back in slot order. The body is not read; only its range
        /// is recorded.
        /// </summary>
        private void ParseContent(BinaryReader reader)
        {
            header = new InstallPackageHeader();
            ReadPackHeaderFromFile(header, reader);
            // Header versions other than 4 are rejected here; the header reader itself does not
            // check the version.
            if (Header.PackageVersion != PackageVersion)
            {
                throw new InstallerPackageException(string.Format(CultureInfo.InvariantCulture, "Wrong package version. Expected: {0}, Found: {1}",
                                                   PackageVersion, Header.PackageVersion));
            }

            var tocData = reader.ReadBytes(TableOfContentLength);
            // ReadBytes returns fewer bytes at end of stream instead of throwing, hence the length
            // check.
            if (tocData.Length != TableOfContentLength)
            {
                throw new InstallerPackageException("Invalid format of Install Packet");
            }
            var streamLength = reader.BaseStream.Length;
            uint start, end;
            var tocPos = 0;
            for (uint i = 0; i < dataLength; i++)
            {
                start = BitConverter.ToUInt32(tocData, tocPos);
                tocPos += 4;
                end = BitConverter.ToUInt32(tocData, tocPos);
                tocPos += 4;
                // An all-zero entry marks a missing slot, which makes the package invalid.
                if(end == 0 && start == 0)
                {
                    throw new InstallerPackageException("Invalid format of Install Packet");
                }
                if (start > end)
                {
                    throw new InstallerPackageException("Invalid format of Install Packet");
                }
                // Rejects ranges past the end of the file or longer than the bytes left to read.
                // Because start <= end was checked above, end - start cannot wrap.
                if (end > streamLength || (long)(end - start) > streamLength - reader.BaseStream.Position)
                {
                    throw new InstallerPackageException("Invalid format of Install Packet");
                }
                var packetdata = reader.ReadBytes((int)(end - start));
                if(start != 0 && end != 0)
                    binaryDataList[i] = packetdata;
            }

            start = BitConverter.ToUInt32(tocData, tocPos);
            tocPos += 4;
            end = BitConverter.ToUInt32(tocData, tocPos);
            tocPos += 4;
            if (end == 0 && start == 0)
            {
                throw new InstallerPackageException("Invalid format of Install Packet");
            }
            if (start > end)
            {
                throw new InstallerPackageException("Invalid format of Install Packet");
            }
            // Bounding end by int.MaxValue keeps the int casts below from overflowing. Unlike the
            // blobs, the body range is not read here, only recorded.
            if (end > streamLength || end > int.MaxValue)
            {
                throw new InstallerPackageException("Invalid format of Install Packet");
            }
            content = new DataSegment();
            content.Start = (int)start;
            content.End = (int)end;
        }

        [SuppressMessage("Microsoft.Security", "CA2104:DoNotDeclareReadOnlyMutableReferenceTypes")]
        private uint PackageVersion
        {
            get { return version; }
        }

        /// <summary>
        /// Reads only the header fields, with no table parsing and no version check. An empty path
        /// throws ArgumentNullException inside the try; being an ArgumentException, it comes back
        /// wrapped in InstallerPackageException. The same happens to FileNotFoundException, which
        /// is an IOException.
        /// </summary>
        public static InstallPackageHeader InstallPackageHeaderFromFile(string pathToInstallPacketFile)
        {
            try
            {
                if (string.IsNullOrEmpty(pathToInstallPacketFile))
                {
                    throw new ArgumentNullException("pathToInstallPacketFile");
                }
                if (!File.Exists(pathToInstallPacketFile))
                {
                    throw new FileNotFoundException("File does not exist: " + pathToInstallPacketFile);
                }
                using (var fileStream = File.OpenRead(pathToInstallPacketFile))
                {
                    var fileReader = new BinaryReader(fileStream);

                    var header = new InstallPackageHeader();
                    ReadPackHeaderFromFile(header, fileReader);
                    return header;
                }
            }
            catch (FormatException e)
            {
                throw new InstallerPackageException(string.Format(CultureInfo.InvariantCulture, "Invalid format of Install Packet: {0}", pathToInstallPacketFile), e);
            }
            catch (ArgumentException e)
            {
                throw new InstallerPackageException(string.Format(CultureInfo.InvariantCulture, "Invalid format of Install Packet: {0}", pathToInstallPacketFile), e);
            }
            catch (IOException e)
            {
                throw new InstallerPackageException(string.Format(CultureInfo.InvariantCulture, "Could not access Install Packet: {0}", pathToInstallPacketFile), e);
            }
        }

        /// <summary>
        /// Reads the fields in the order WriteContent writes them and leaves the reader at byte
        /// 256, the start of the table. Values are checked only by the conversions: negative
        /// version parts or an out-of-range file time throw ArgumentOutOfRangeException.
        /// </summary>
        public static void ReadPackHeaderFromFile(InstallPackageHeader header, BinaryReader reader)
        {
            var magicNumber = reader.ReadUInt32();
            if (magicNumber != MagicNumber)
            {
                throw new InstallerPackageException(
                    string.Format(
                        CultureInfo.InvariantCulture, "Wrong magic number. Expected: {0}, Found: {1}", MagicNumber,
                        magicNumber));
            }

            header.PackageVersion = reader.ReadUInt32();
            // Cast without validation, so a numeric type with no matching member passes through
            // and is shown as unknown by InstallPackageHeader.ToString.
            header.PackageType = (PackageType)reader.ReadUInt32();
            header.OemIdentifier = reader.ReadUInt32();
            header.SignatureKeyVersion = reader.ReadUInt32();
            header.EncryptionKeyType = (KeyType)reader.ReadUInt32();
            header.EncryptionKeyVersion = reader.ReadUInt32();
            header.ContentVersion = new Version(
                reader.ReadInt32(),
                reader.ReadInt32(),
                reader.ReadInt32(),
                reader.ReadInt32());
            header.CreationDate = DateTime.FromFileTime(reader.ReadInt64());
            header.Comment = reader.ReadBytes(MaxCommentLength + 1).AsciiBytesToString(0, MaxCommentLength + 1);
            // Skips the 43 padding bytes so the next read starts at the table.
            reader.ReadBytes(HeaderLength - 52 - (MaxCommentLength + 1));
        }

        /// <summary>
        /// Unlike InstallPackageHeaderFromFile, the existence check sits outside the try, so a
        /// missing file raises an unwrapped FileNotFoundException. Format, argument and IO errors
        /// while parsing become InstallerPackageException, and InstallerPackageException from
        /// ParseContent's checks passes through as is.
        /// </summary>
        public static InstallPackage FromFile(string pathToInstallPackageFile)
        {
            if (!File.Exists(pathToInstallPackageFile))
            {
                throw new FileNotFoundException("File does not exist");
            }
            try
            {
                using (var fileStream = File.OpenRead(pathToInstallPackageFile))
                {
                    var package = new InstallPackage();
                    package.ParseContent(new BinaryReader(fileStream));
                    return package;
                }
            }
            catch (FormatException e)
            {
                throw new InstallerPackageException(string.Format(CultureInfo.InvariantCulture, "Invalid format of Install Packet: {0}", pathToInstallPackageFile), e);
            }
            catch (ArgumentException e)
            {
                throw new InstallerPackageException(string.Format(CultureInfo.InvariantCulture, "Invalid format of Install Packet: {0}", pathToInstallPackageFile), e);
            }
            catch (IOException e)
            {
                throw new InstallerPackageException(string.Format(CultureInfo.InvariantCulture, "Could not access Install Packet: {0}", pathToInstallPackageFile), e);
            }
        }

        /// <summary>
        /// Returns a MemoryStream positioned at 0 that holds one zip entry from the package body.
        /// The body is first written to a fixed temporary Content.zip. The finally block deletes
        /// that file whether or not verification succeeds, and disposes the SsmInterface if one was
        /// created.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times")]
        public static MemoryStream GetFileWithinPackage(string pathToInstallPackageFile, string pathToFileWithinPackage)
        {
            OsInterface.SsmInterface ssmInterface = null;
            var pathToTempPacket = Path.Combine(Constants.WellKnownPaths.InstallationTempPath, "Content.zip");

            try
            {
                var package = FromFile(pathToInstallPackageFile);

                Directory.CreateDirectory(Path.GetDirectoryName(pathToTempPacket));
                using (var packetStream = File.Open(pathToTempPacket, FileMode.Create, FileAccess.Write))
                using (var packetWriter = new BinaryWriter(packetStream))
                using (var origPacketStream = File.OpenRead(pathToInstallPackageFile))
                {
                    // Seeks to the body start recorded by ParseContent and copies exactly
                    // Content.Length bytes.
                    origPacketStream.Seek(package.Content.Start, SeekOrigin.Begin);
                    origPacketStream.CopyDataChunkwise(packetWriter, package.Content.Length, null);
                }

                //Check signature
                ssmInterface = new OsInterface.SsmInterface(
                    package.Header.EncryptionKeyType,
                    package.Header.SignatureKeyVersion,
                    package.Header.EncryptionKeyVersion);

                // The signature over the encrypted hash is checked first, then the extracted body
                // is checked against that hash. A body that matches a hash without a valid
                // signature therefore still fails at the first step.
                if (!ssmInterface.VerifySignature(package.EncryptedContentHash, package.ContentHashSignature))
                {
                    throw new UpdaterException("GetFileWithinPackage:Signature of body hash was wrong (" + pathToInstallPackageFile + ")");
                }
                if (!ssmInterface.VerifyHash(pathToTempPacket, 0, (uint)new FileInfo(pathToTempPacket).Length, package.EncryptedContentHash))
                {
                    throw new UpdaterException("GetFileWithinPackage:Hash of body was wrong (" + pathToTempPacket + ")");
                }

                MemoryStream stream = null;

                using (var zipfile = Ionic.Utils.Zip.ZipFile.Read(pathToTempPacket))
                {
                    try
                    {
                        stream = new MemoryStream();
                        // Entry names must match in letter case exactly.
                        zipfile.CaseSensitiveRetrieval = true;
                        zipfile.Extract(pathToFileWithinPackage, stream);
                        stream.Seek(0, SeekOrigin.Begin);

                    }
                    catch (Ionic.Utils.Zip.ZipException)
                    {
                        // Any ZipException during extraction, such as an entry not found, is
                        // reported with this message.
                        throw new UpdaterException("Manifest file not available");
                    }


                }
                return stream;
            }
            finally
            {
                if (ssmInterface != null)
                {
                    ssmInterface.Dispose();
                }
                if (File.Exists(pathToTempPacket))
                {
                    File.Delete(pathToTempPacket);
                }
            }
        }
    }
}
