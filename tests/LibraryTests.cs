/*
 * Exercises library pieces used alongside the command-line updater. These are Backuper for user
 * backups, DataDecrypter fed with units built through SsmInterface, the zip helpers, the manifest
 * readers, the Arguments parser and SystemControl's device name. Backuper covers creating,
 * validating, copying and restoring backups, reading them in chunks, and refusing to run two
 * operations at once. Most backup tests install an application first, since Backuper refuses to
 * create a backup without one. They then inspect FlashDisk/UserBackup/Backup.pack through
 * InstallPackage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Ionic.Utils.Zip;
using Telbezo.Evdavia.Update.OsInterface;
using Xunit;

namespace Telbezo.Evdavia.Update.Tests
{
    public class LibraryTests : DeviceTest
    {
        /// <summary>
        /// A relative path, so it resolves inside the current test's folder.
        /// </summary>
        private static readonly string BackupPack = Path.Combine("FlashDisk", "UserBackup", "Backup.pack");

        private static void CreateBackup(UserBackupContentType type)
        {
            // Each backup uses its own Backuper, which is disposed as soon as the backup is
            // created.
            using (var backuper = new Backuper())
            {
                backuper.CreateUserBackup("Diagnostic Backup", type);
            }
        }

        private static string FileInBackup(string name)
        {
            using (var stream = InstallPackage.GetFileWithinPackage(BackupPack, name))
            {
                // Decodes the entry as UTF-8 so it can be compared with the text the test wrote.
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        [Fact]
        public void UserBackupIsCreatedValidatedCopiedAndRestoredByTheUpdater()
        {
            InstallApp();
            // A consumable history file is added so the full backup has to carry it, zipped as
            // ConsumableHistory/ink.zip.
            Directory.CreateDirectory(Constants.WellKnownPaths.ConsumableHistoryPath);
            File.WriteAllText(Path.Combine(Constants.WellKnownPaths.ConsumableHistoryPath, "ink.csv"), "ink");

            CreateBackup(UserBackupContentType.Full);

            InstallPackageHeader header = InstallPackage.InstallPackageHeaderFromFile(BackupPack);
            Assert.Equal(PackageType.UserBackup, header.PackageType);
            // The backup's content version equals the installed application version, 1.1.0.0.
            Assert.Equal(new Version(1, 1, 0, 0), header.ContentVersion);
            Assert.Equal("<Settings>1.1.0.0</Settings>", FileInBackup("Data/Settings.xml"));
            // Base.dll is stored in the backup in a form that differs from the installed text.
            Assert.NotEqual("base 1.1.0.0", FileInBackup("Application/Base.dll"));
            Assert.Equal(new[] { "ink.csv" }, ZipEntries(FileInBackupBytes("ConsumableHistory/ink.zip")));
            using (var backuper = new Backuper())
            {
                backuper.ValidateBackup(BackupPack);
                backuper.CopyBackup(BackupPack);
                backuper.RestoreBackup(BackupPack);
            }
            // The copy on the stick is named from the backup file's creation time in yyyyMMdd_HHmm
            // form plus the _DiagnosticsBackup_000 suffix. It must match the original byte for
            // byte.
            string copy = string.Format("{0:yyyyMMdd_HHmm}_DiagnosticsBackup_000.pack", new FileInfo(BackupPack).CreationTime);
            Assert.Equal(File.ReadAllBytes(BackupPack), File.ReadAllBytes(Path.Combine("USBDisk", "Backup", copy)));

            // Changing Settings.xml after RestoreBackup shows that the restore actually happens in
            // the next updater run, which puts back the backed-up text.
            File.WriteAllText(Path.Combine("FlashDisk", "Data", "Settings.xml"), "changed");
            Assert.Equal(0, Run("-c"));

            Assert.Equal("<Settings>1.1.0.0</Settings>", Read("FlashDisk", "Data", "Settings.xml"));
            Assert.Contains("package User backup", Log);
        }

        private static byte[] FileInBackupBytes(string name)
        {
            using (var stream = InstallPackage.GetFileWithinPackage(BackupPack, name))
            {
                return stream.ToArray();
            }
        }

        private static string[] ZipEntries(byte[] zip)
        {
            // ZipFile.Read is given a file name, so the bytes are first written to entries.zip in
            // the test folder, replacing any earlier file there.
            File.WriteAllBytes("entries.zip", zip);
            using (var file = ZipFile.Read("entries.zip"))
            {
                return file.EntryFileNames.ToArray();
            }
        }

        [Fact]
        public void DataOnlyBackupHoldsTheDataButNotTheApplication()
        {
            InstallApp();

            CreateBackup(UserBackupContentType.DataOnly);

            Assert.Equal("<Settings>1.1.0.0</Settings>", FileInBackup("Data/Settings.xml"));
            // In a data-only backup, looking up an application file fails with a missing-manifest
            // error.
            var error = Assert.Throws<UpdaterException>(() => FileInBackup("Application/Base.dll"));
            Assert.StartsWith("Manifest file not available", error.Message);
        }

        [Fact]
        public void NoBackupIsCreatedWithoutAnInstalledApplication()
        {
            // The same Backuper is reused after its refusal, which shows that a failed attempt
            // does not block a later backup.
            using (var backuper = new Backuper())
            {
                Assert.StartsWith("Backup could not be created since no application is installed.", Assert.Throws<BackuperException>(
                    () => backuper.CreateUserBackup("Diagnostic Backup", UserBackupContentType.Full)).Message);
                Assert.False(File.Exists(BackupPack));
                Assert.Contains("Backup could not be created since no application is installed.", Log);

                InstallApp();
                backuper.CreateUserBackup("Diagnostic Backup", UserBackupContentType.Full);
            }
            Assert.True(File.Exists(BackupPack));
        }

        [Fact]
        public void OnlyUserBackupsOfASupportedDataVersionAreValidatedOrRestored()
        {
            InstallApp();
            CreateBackup(UserBackupContentType.DataOnly);
            string app = AppPack("1.1.0.0");
            string manifest = Path.Combine("FlashDisk", "Application", "ApplicationManifest.xml");
            // Narrows the installed application's supported data range to 2.0–2.9, so a backup
            // with data version 1.2 falls outside it.
            File.WriteAllText(manifest, Read(manifest).Replace("Min=\"1.0\" Max=\"1.9\"", "Min=\"2.0\" Max=\"2.9\""));

            using (var backuper = new Backuper())
            {
                // ValidateBackup accepts only user backups, while RestoreBackup also accepts
                // installation backups, as the two messages show.
                Assert.StartsWith("Only user backup packages can be restored. Found type Application",
                    Assert.Throws<BackuperException>(() => backuper.ValidateBackup(app)).Message);
                Assert.StartsWith("Only user and installation backup packages can be restored. Found type Application",
                    Assert.Throws<BackuperException>(() => backuper.RestoreBackup(app)).Message);
                Assert.StartsWith("Data version 1.2 is not compatible with installed Application. MinSupported: 2.0 MaxSupported: 2.9",
                    Assert.Throws<UpdaterException>(() => backuper.ValidateBackup(BackupPack)).Message);
            }
        }

        [Fact]
        public void BackupIsReadInChunksAndNoChunkPastTheEnd()
        {
            Directory.CreateDirectory("USBDisk");
            // 512,010 seeded random bytes are expected to split into exactly two chunks whose
            // concatenation gives back the file. Chunk index 2 lies past the end and is refused.
            byte[] data = new byte[512000 + 10];
            new Random(1).NextBytes(data);
            File.WriteAllBytes(Path.Combine("USBDisk", "big.pack"), data);

            using (var backuper = new Backuper())
            {
                string file = Path.Combine("USBDisk", "big.pack");
                Assert.Equal(2, backuper.GetNumberOfChunksForBackup(file));
                Assert.Equal(data, backuper.GetBackup(file, 0).Concat(backuper.GetBackup(file, 1)));
                Assert.StartsWith("Requested chunk not available!", Assert.Throws<BackuperException>(() => backuper.GetBackup(file, 2)).Message);
            }
        }

        [Fact]
        public void NothingElseRunsWhileABackupIsCreated()
        {
            InstallApp();
            // 30,000,000 random bytes make the data-only backup run long enough for the main
            // thread to act while it is in progress.
            byte[] data = new byte[30000000];
            new Random(1).NextBytes(data);
            File.WriteAllBytes(Path.Combine("FlashDisk", "Data", "Large.bin"), data);
            Exception refused = null;
            Exception secondBackupRefused = null;

            using (var backuper = new Backuper())
            using (var second = new Backuper())
            {
                var backup = new Thread(() => backuper.CreateUserBackup("large", UserBackupContentType.DataOnly));
                backup.Start();
                // IsBusy is static, so it is shared by both Backuper instances. SpinUntil gives up
                // after 10 s, and its result is not checked.
                SpinWait.SpinUntil(() => Backuper.IsBusy, 10000);
                refused = Record.Exception(() => backuper.GetNumberOfChunksForBackup(Path.Combine("FlashDisk", "Data", "Large.bin")));
                secondBackupRefused = Record.Exception(() => second.CreateUserBackup("second", UserBackupContentType.DataOnly));
                // The backup thread is joined before both Backupers are disposed.
                backup.Join();
            }

            foreach (Exception e in new[] { refused, secondBackupRefused })
            {
                Assert.IsType<BackuperException>(e);
                Assert.StartsWith("A backup/restore is already running.", e.Message);
            }
            // The busy flag must be cleared once the backup has finished.
            Assert.False(Backuper.IsBusy);
            Assert.True(File.Exists(BackupPack));
        }

        /// <summary>
        /// Builds a DecryptionUnit from the encrypted bytes, hash, hash signature, session key, key
        /// signature and plain-data signature, and each fault spoils one of them. hashSignature
        /// signs a single zero byte instead of the hash. hash puts 32 zero bytes in place of the
        /// hash and signs those, so only the hash-against-content check fails. data signs a single
        /// byte instead of the plain data.
        /// </summary>
        private static DecryptionUnit Unit(byte[] plain, string fault = null)
        {
            using (var ssm = new SsmInterface(KeyType.EncryptionOem, 1, 1))
            {
                // The temporary session key is created before the file is re-encrypted, and its
                // signature goes into the unit.
                byte[] sessionKey = ssm.CreateNewTemporarySessionKey();
                File.WriteAllBytes("plain.bin", plain);
                ssm.ReencryptFile("plain.bin", "encrypted.bin");
                byte[] hash = ssm.CalculateHash("encrypted.bin");
                byte[] hashSignature = ssm.CalculateSignature(fault == "hashSignature" ? new byte[1] : hash);
                return new DecryptionUnit(File.ReadAllBytes("encrypted.bin"), fault == "hash" ? new byte[32] : hash,
                    fault == "hash" ? ssm.CalculateSignature(new byte[32]) : hashSignature,
                    sessionKey, ssm.CalculateSignature(sessionKey), ssm.CalculateSignature(fault == "data" ? new byte[1] : plain));
            }
        }

        [Fact]
        public void DataDecrypterReturnsThePlainData()
        {
            byte[] plain = Encoding.ASCII.GetBytes("calibration table");

            // The decrypter is built with the builder's OEM ID and key type EncryptionOem version
            // 1, the same as the SsmInterface that produced the unit.
            using (var decrypter = new DataDecrypter(PackageBuilder.OemId, 1, KeyType.EncryptionOem, 1))
            {
                Assert.Equal(plain, decrypter.Decrypt(Unit(plain)));
            }
        }

        [Theory]
        [InlineData("hashSignature", "Signature of hash is wrong")]
        [InlineData("hash", "Hash is wrong")]
        [InlineData("data", "Signature is wrong")]
        [InlineData("oem", "Wrong OEM ID. Script: 1, Installed: 4711")]
        public void DataDecrypterRefusesAFaultyUnit(string fault, string message)
        {
            var error = Assert.Throws<UpdaterException>(() =>
            {
                // Only the oem row gives the decrypter OEM ID 1, which the expected message shows
                // does not match the installed ID.
                using (var decrypter = new DataDecrypter(fault == "oem" ? 1 : PackageBuilder.OemId, 1, KeyType.EncryptionOem, 1))
                {
                    decrypter.Decrypt(Unit(new byte[] { 1, 2, 3 }, fault));
                }
            });
            // Each check is expected to fail with its own message prefix.
            Assert.StartsWith(message, error.Message);
        }

        [Fact]
        public void ZipHelpersZipFilesAndContentToAFileOrAStream()
        {
            Directory.CreateDirectory(Path.Combine("Logs", "a"));
            File.WriteAllText(Path.Combine("Logs", "a", "b.txt"), "b");
            // The first helper writes Out/logs.zip, and true lets it replace an existing file.
            // Passing false while that zip exists throws IOException, as checked below.
            var fileZip = new FileZipHelper("Out", "logs", true);
            var streamZip = new StreamZipHelper(new MemoryStream());
            foreach (ZipHelper helper in new ZipHelper[] { fileZip, streamZip })
            {
                // The entry name is the given folder plus the relative path, giving dump/a/b.txt,
                // with the source read from the Logs folder.
                helper.AddFileToCompress("a/b.txt", "Logs", "dump");
                helper.AddContentToCompress(Encoding.ASCII.GetBytes("note"), "note.txt", "extra");
                helper.Zip();
            }

            Assert.Equal(Path.Combine("Out", "logs.zip"), fileZip.ZipFilePath);
            Assert.Equal(new[] { "dump/a/b.txt", "extra/note.txt" }, ZipEntries(File.ReadAllBytes(fileZip.ZipFilePath)).OrderBy(e => e));
            Assert.Equal(new[] { "dump/a/b.txt", "extra/note.txt" }, ZipEntries(((MemoryStream)streamZip.OutStream).ToArray()).OrderBy(e => e));
            Assert.Throws<IOException>(() => new FileZipHelper("Out", "logs", false));
            var missing = new FileZipHelper("Out", "other", true);
            missing.AddFileToCompress("missing.txt", "Logs");
            // A missing source file is only noticed when Zip runs, not when it is added.
            Assert.Throws<FileNotFoundException>(() => missing.Zip());
        }

        [Fact]
        public void ManifestReadersReadTheirValues()
        {
            File.WriteAllText("Presets.xml", "<Manifest><Presets Version=\"2.1.0.0\"><RequiredAppVersion Version=\"1.1\"/>"
                + "<Preset name=\"Standard\"><Option>rtc</Option><Option>LSI</Option><InfoDescription>Default</InfoDescription>"
                + "<ConfigurationName>Std</ConfigurationName><MachineObjectStoreFilename>pc.log</MachineObjectStoreFilename></Preset>"
                + "<Preset name=\"Service\"><Option>RSI</Option></Preset></Presets></Manifest>");
            File.WriteAllText("Updater.xml", "<Manifest><Updater Version=\"3.2.1.0\"/></Manifest>");
            File.WriteAllText("Bad.xml", "<Manifest><Updater Version=\"three\"/></Manifest>");

            // Option names are matched regardless of case, so "rtc" reads as Rtc.
            var presets = new PresetsManifest("Presets.xml");
            IPresetInfo standard = presets.Presets.First();
            Assert.Equal(new Version(2, 1, 0, 0), presets.PresetsVersion);
            Assert.Equal(new Version(1, 1), presets.RequiredAppVersion);
            Assert.Equal(new[] { "Standard", "Service" }, presets.Presets.Select(p => p.Name));
            Assert.Equal(PresetOption.Rtc | PresetOption.Lsi, standard.Options);
            Assert.Equal(new[] { "Default", "Std", "pc.log" }, new[] { standard.InfoDescription, standard.ConfigurationName, standard.MachineObjectStoreFilename });
            Assert.Equal(new Version(3, 2, 1, 0), new UpdaterManifest("Updater.xml").UpdaterVersion);
            Assert.Equal(new Version(1, 4), new DataManifest(new MemoryStream(Encoding.UTF8.GetBytes("<Manifest><Data Version=\"1.4\"/></Manifest>"))).DataVersion);
            // Malformed versions are reported when the property is read, while a missing file is
            // already reported by the constructor.
            Assert.StartsWith("Format error Updater.Version: three", Assert.Throws<UpdaterException>(() => new UpdaterManifest("Bad.xml").UpdaterVersion).Message);
            File.WriteAllText("Bad.xml", "<Manifest><Updater Version=\"3.x\"/><Application Version=\"1.99999999999\"/></Manifest>");
            Assert.StartsWith("Format error Updater.Version: 3.x", Assert.Throws<UpdaterException>(() => new UpdaterManifest("Bad.xml").UpdaterVersion).Message);
            // 99999999999 is larger than Int32 allows for a version component, so the value is
            // reported as illegal.
            Assert.StartsWith("Undefined or illegal value for Application.Version: 1.99999999999", Assert.Throws<UpdaterException>(() => new ApplicationManifest("Bad.xml").ApplicationVersion).Message);
            Assert.StartsWith("File not found: Missing.xml", Assert.Throws<UpdaterException>(() => new UpdaterManifest("Missing.xml")).Message);

            File.WriteAllText("Presets.xml", Read("Presets.xml").Replace("RSI", "DSI"));
            // An unknown option such as DSI only throws when Presets is read.
            Assert.Throws<ArgumentException>(() => new PresetsManifest("Presets.xml").Presets);
        }

        [Fact]
        public void ArgumentsParseTheParameterForms()
        {
            // Covers "-name value", a bare "--name" that reads as "true", "/name:" with a
            // double-quoted value, "/name=value", a single-quoted value made of dashes and equals
            // signs, and a value containing a backslash and colon.
            var arguments = new Telbezo.Evdavia.Arguments(new[] { "-param1", "value1", "--param2", "/param3:\"Test-:-work\"", "/param4=happy", "-param5", "'--=nice=--'", "-param6", "C:\\value6" });

            Assert.Equal("value1", arguments["param1"]);
            Assert.Equal("true", arguments["param2"]);
            Assert.Equal("Test-:-work", arguments["param3"]);
            Assert.Equal("happy", arguments["param4"]);
            Assert.Equal("--=nice=--", arguments["param5"]);
            Assert.Equal("C:\\value6", arguments["param6"]);
            Assert.False(arguments.Contains("param7"));
        }

        [Fact]
        public void DeviceNameIsSetAndSavedToFlash()
        {
            SystemControl.DeviceName = "Line4";
            SystemControl.SaveRegistryToFlash();

            Assert.Equal("Line4", SystemControl.DeviceName);
            Assert.Contains("DeviceName=Line4", Read("Device.ini"));
            // A 16-character name is rejected, while the 5-character "Line4" is accepted.
            Assert.Throws<ArgumentException>(() => SystemControl.DeviceName = "SixteenCharsLong");
        }
    }
}
