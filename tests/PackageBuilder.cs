/*
 * Builds package and container files for tests. PackFile holds one content file as UTF-8 bytes
 * plus its encryption, signing and version settings. WritePack lays those files out in a temporary
 * folder, encrypts the marked ones and adds .meta ini files beside them, then zips the folder. It
 * wraps the zip in an InstallPackage whose hashes and signatures come from a single SsmInterface,
 * and then overwrites the package type in the written header. WriteContainer takes packs already
 * written to disk and joins them behind a header and an offset table, so the packs are normally
 * built first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Ionic.Utils.Zip;
using Telbezo.Evdavia.DotNetIniFiles;
using Telbezo.Evdavia.Update.OsInterface;

namespace Telbezo.Evdavia.Update.Tests
{
    /// <summary>
    /// One file of a package's content, as the packaging tool on the PC lays it out.
    /// </summary>
    public sealed class PackFile
    {
        /// <summary>
        /// The text is stored as UTF-8 bytes; a null version means the file gets no version entry.
        /// </summary>
        public PackFile(string path, string text, bool encrypted = false, bool signed = false, string version = null)
        {
            Path = path;
            Data = Encoding.UTF8.GetBytes(text);
            Encrypted = encrypted;
            Signed = signed;
            Version = version;
        }

        public string Path { get; }
        public byte[] Data { get; }
        public bool Encrypted { get; }
        public bool Signed { get; }
        public string Version { get; }
    }

    /// <summary>
    /// Writes the .pack and .cont3 formats for the stand-in's keys. Signatures, hashes, the session key and the
    /// encrypted files come from the project's own <see cref="SsmInterface"/>, as the Backuper gets them.
    /// </summary>
    internal static class PackageBuilder
    {
        public const uint OemId = 4711;

        public static string WritePack(string packPath, PackageType type, string version, IEnumerable<PackFile> files,
            uint oemId = OemId, uint signatureKeyVersion = 1, uint encryptionKeyVersion = 1)
        {
            // A fresh GUID-named folder keeps parallel builds apart; the finally block removes it.
            string work = Path.Combine(Path.GetTempPath(), "pack-" + Guid.NewGuid());
            string contentDir = Path.Combine(work, "content");
            string contentFile = Path.Combine(work, "Content.zip");
            Directory.CreateDirectory(contentDir);
            try
            {
                // One instance supplies the session key, the encryption, every signature and the
                // hash, so all of them belong to the same keys.
                using (var ssm = new SsmInterface(KeyType.EncryptionOem, 1, 1))
                {
                    byte[] encryptedSessionKey = ssm.CreateNewTemporarySessionKey();
                    foreach (PackFile file in files)
                    {
                        string target = Path.Combine(contentDir, file.Path);
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        File.WriteAllBytes(target, file.Data);
                        if (file.Encrypted)
                        {
                            // Encryption writes to a side file, which then replaces the plain one
                            // because overwrite is set.
                            ssm.ReencryptFile(target, target + ".plain");
                            File.Move(target + ".plain", target, true);
                        }
                        // A .meta file is written only when at least one setting differs from the
                        // default, so plain unversioned files have none.
                        if (file.Encrypted || file.Signed || file.Version != null)
                        {
                            IniFile meta = IniFile.FromFile(target + ".meta");
                            meta["Security"]["Encrypted"] = file.Encrypted ? "true" : "false";
                            // The signature covers the plaintext bytes in Data, not the encrypted
                            // file now on disk.
                            meta["Security"]["Signature"] = file.Signed ? Convert.ToBase64String(ssm.CalculateSignature(file.Data)) : "";
                            meta["Versioning"]["Version"] = file.Version ?? "";
                            meta.Save(target + ".meta");
                        }
                    }

                    using (var output = File.Create(contentFile))
                    using (var zip = new ZipFile(output))
                    {
                        // The whole folder is zipped, .meta files included.
                        zip.AddDirectory(contentDir);
                        zip.Save();
                    }

                    byte[] updater = Encoding.ASCII.GetBytes("updater");
                    // The hash is taken after the zip stream is disposed, so it covers the
                    // finished archive.
                    byte[] hash = ssm.CalculateHash(contentFile);
                    var header = new InstallPackageHeader
                    {
                        PackageType = PackageType.UserBackup,
                        OemIdentifier = oemId,
                        SignatureKeyVersion = signatureKeyVersion,
                        EncryptionKeyType = KeyType.EncryptionOem,
                        EncryptionKeyVersion = encryptionKeyVersion,
                        ContentVersion = new Version(version),
                        Comment = type + " " + version,
                    };
                    var package = new InstallPackage(header)
                    {
                        Updater = updater,
                        UpdaterSignature = ssm.CalculateSignature(updater),
                        EncryptedSessionKey = encryptedSessionKey,
                        SessionKeySignature = ssm.CalculateSignature(encryptedSessionKey),
                        EncryptedContentHash = hash,
                        ContentHashSignature = ssm.CalculateSignature(hash),
                        ContentFile = contentFile,
                    };
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(packPath)));
                    using (var output = File.Create(packPath))
                    using (var writer = new BinaryWriter(output))
                    {
                        // InstallPackage writes backup packages only: write one, then set the real type.
                        package.Write(writer);
                        // The Seek flushes the writer and then moves to byte 8, where the
                        // following Write replaces the four-byte type field.
                        writer.Seek(8, SeekOrigin.Begin);
                        writer.Write((uint)type);
                    }
                }
            }
            finally
            {
                // The temporary folder is deleted recursively on success or exception; packPath
                // lies outside it and stays.
                Directory.Delete(work, true);
            }
            return packPath;
        }

        public static string WriteContainer(string containerPath, params string[] packs)
        {
            // Uses the default magic value and container format version 1.
            return WriteContainer(containerPath, 0xDEAFDEAF, 1, packs);
        }

        public static string WriteContainer(string containerPath, uint magic, uint version, params string[] packs)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(containerPath)));
            // Layout: magic, version and count as three uints, then 0xA1 zero bytes, then a start
            // and end offset for each pack, then the pack bytes.
            using (var writer = new BinaryWriter(File.Create(containerPath)))
            {
                writer.Write(magic);
                writer.Write(version);
                writer.Write((uint)packs.Length);
                writer.Write(new byte[0xA1]);
                // The first pack starts after the header and the table. With two packs that is 12
                // + 161 + 16 = 189, so a 1000-byte first pack spans 189 to 1189 and the second
                // starts at 1189.
                uint offset = (uint)(12 + 0xA1 + 8 * packs.Length);
                foreach (string pack in packs)
                {
                    uint length = (uint)new FileInfo(pack).Length;
                    writer.Write(offset);
                    // The end offset is exclusive: start plus length.
                    writer.Write(offset + length);
                    offset += length;
                }
                foreach (string pack in packs)
                {
                    // Packs are written in the same order as the table, so each offset points at
                    // its own pack.
                    writer.Write(File.ReadAllBytes(pack));
                }
            }
            return containerPath;
        }
    }
}
