/*
 * Checks the rules that make the updater refuse or change an installation. These include malformed
 * or foreign containers and packs, wrong hashes, signatures or encryption, version conflicts
 * between OS, application, data and firmware, and downgrades. The downgrade cases also cover their
 * Force.txt, ForceDowngrade.txt and SystemReset.txt overrides placed on the USB stick. Refusals
 * are checked by calling InstallContainer or UpdaterFactory directly and catching
 * UpdaterException. The downgrade cases run the whole updater and read its log, Device.ini and
 * FlashDisk.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Telbezo.Evdavia.Update.Tests
{
    public class InstallRuleTests : DeviceTest
    {
        public InstallRuleTests()
        {
            // This runs after the base constructor has made the test folder current, so each test
            // starts from the same install-root setting.
            Constants.WellKnownPaths.SetInstallRoot(false);
        }

        /// <summary>
        /// Every call writes the same USBDisk/update.cont3, replacing the previous container.
        /// </summary>
        private static string Container(params string[] packs)
        {
            return PackageBuilder.WriteContainer(Path.Combine("USBDisk", "update.cont3"), packs);
        }

        [Theory]
        [InlineData("magic", "Invalid Magic Number")]
        [InlineData("version", "Version 2 not supported")]
        [InlineData("offsets", "Invalid package offsets")]
        [InlineData("oem", "Installed key: 'OEM key' ID: 4711, pkg ID: 1")]
        [InlineData("signatureKey", "Unknown signature key version: 2")]
        [InlineData("encryptionKey", "Unknown encryption key: KeyType=EncryptionOem, Version=3")]
        [InlineData("twoContainers", "More than one container file found")]
        [InlineData("boardRevision", "Installation only on board type 1/rev.>G, current: 1/6")]
        [InlineData("1.3.12291.0", "Downgrade to Version 1.3.12291.0 is not supported")]
        [InlineData("1.4.12332.0", "Downgrade to Version 1.4.12332.0 is not supported")]
        public void ContainerThatMustNotBeInstalledIsRefused(string fault, string message)
        {
            string app = AppPack("1.1.0.0");
            switch (fault)
            {
                case "magic":
                    // Writes the container header with the given magic value and format version in
                    // place of the builder's defaults.
                    PackageBuilder.WriteContainer(Path.Combine("USBDisk", "update.cont3"), 0xDEADBEEF, 1, app);
                    break;
                case "version":
                    PackageBuilder.WriteContainer(Path.Combine("USBDisk", "update.cont3"), 0xDEAFDEAF, 2, app);
                    break;
                case "offsets":
                    // Dropping the last byte makes the recorded package offsets point past the end
                    // of the file.
                    byte[] bytes = File.ReadAllBytes(Container(app));
                    File.WriteAllBytes(Path.Combine("USBDisk", "update.cont3"), bytes.Take(bytes.Length - 1).ToArray());
                    break;
                case "oem":
                    // Overwrites the application pack at the same path with OEM ID 1, which the
                    // expected message shows does not match the installed key's ID.
                    Container(PackageBuilder.WritePack(app, PackageType.Application, "1.1.0.0", AppFiles("1.1.0.0"), oemId: 1));
                    break;
                case "signatureKey":
                    Container(PackageBuilder.WritePack(app, PackageType.Application, "1.1.0.0", AppFiles("1.1.0.0"), signatureKeyVersion: 2));
                    break;
                case "encryptionKey":
                    Container(PackageBuilder.WritePack(app, PackageType.Application, "1.1.0.0", AppFiles("1.1.0.0"), encryptionKeyVersion: 3));
                    break;
                case "twoContainers":
                    Container(app);
                    PackageBuilder.WriteContainer(Path.Combine("USBDisk", "second.cont3"), app);
                    break;
                case "boardRevision":
                    // Board revision 6 is expected to fall below the required revision for board
                    // type 1.
                    File.WriteAllText("Device.ini", "[Device]\nBoardRevision=6\n");
                    Container(app);
                    break;
                default:
                    // In the two version rows the fault text is itself the pack version, and both
                    // are expected to be refused as downgrades even though no application was
                    // installed here.
                    Container(AppPack(fault));
                    break;
            }

            var installContainer = new InstallContainer();
            // ThrowsAny also accepts subclasses of UpdaterException, so the specific refusal type
            // does not matter.
            var error = Assert.ThrowsAny<UpdaterException>(() => installContainer.ReadContainerFile());

            Assert.Contains(message, error.Message);
            // A refused container must not leave an installer list behind.
            Assert.False(InstallerListExists);
        }

        [Theory]
        [InlineData("changedByte", "Install:Hash of body was wrong")]
        [InlineData("unencryptedDll", "Base.dll is a dll- or exe-File and is not encrypted")]
        [InlineData("unsignedDll", "Signature of file")]
        [InlineData("otherOs", "Application is not compatible with installed OS. Required: 2.0")]
        [InlineData("otherApp", "Install Package type Firmware is not compatible with installed Application. Required: 2.0 Found: 1.1.0.0")]
        [InlineData("dataVersion", "Data version 3.0 is not compatible with installed Application. MinSupported: 1.0 MaxSupported: 1.9")]
        public void PackageThatMustNotBeInstalledIsRefused(string fault, string message)
        {
            InstallApp();
            string pack = Path.Combine("Packs", "faulty.pack");
            // Only the argument tied to the current fault changes: required OS 2.0, data version
            // 3.0, or an unencrypted Base.dll.
            var files = AppFiles("1.2.0.0", fault == "otherOs" ? "2.0" : "1.0", fault == "dataVersion" ? "3.0" : "1.2", fault != "unencryptedDll");
            if (fault == "unsignedDll")
            {
                // Replaces Base.dll with an encrypted but unsigned file.
                files[0] = new PackFile("Application/Base.dll", "base", encrypted: true);
            }
            if (fault == "dataVersion")
            {
                files.Add(new PackFile("Data/MachineObjectStore/store.bin", "store"));
            }
            if (fault == "otherApp")
            {
                // A firmware file is put in place before the incompatible firmware pack is tried,
                // so the test can confirm the refusal leaves it untouched.
                File.WriteAllText(Path.Combine(Directory.CreateDirectory(Constants.WellKnownPaths.FirmwarePath).FullName, "fw.bin"), "installed");
                PackageBuilder.WritePack(pack, PackageType.Firmware, "1.0.0.0", new[] { new PackFile("Firmware/FirmwareManifest.xml",
                    "<Manifest><Firmware Version=\"1.0.0.0\"><RequiredAppVersion Version=\"2.0\"/></Firmware></Manifest>") });
            }
            else
            {
                PackageBuilder.WritePack(pack, PackageType.Application, "1.2.0.0", files);
            }
            if (fault == "changedByte")
            {
                byte[] bytes = File.ReadAllBytes(pack);
                // Corrupts the body 30 bytes from the end, the same way as in the container
                // failure test.
                bytes[bytes.Length - 30] ^= 0xFF;
                File.WriteAllBytes(pack, bytes);
            }

            // The pack is installed directly through UpdaterFactory, with an Updater built from
            // null arguments, so there is no container step.
            var error = Assert.ThrowsAny<UpdaterException>(() => UpdaterFactory.CreateUpdater(pack).Install(new Updater(new Arguments(null))));

            Assert.Contains(message, error.Message);
            // fw.bin exists only in the otherApp case, because no other case creates it and none
            // of the refused packs may install it.
            Assert.Equal(fault == "otherApp", File.Exists(Path.Combine("FlashDisk", "Firmware", "fw.bin")));
        }

        private void InstallContainerOverApp(string flagFile)
        {
            InstallApp("1.2.0.0");
            Container(AppPack("1.1.0.0", "older.pack"), OsPack("1.0.11000.0"));
            if (flagFile != null)
            {
                File.WriteAllText(Path.Combine("USBDisk", flagFile), "");
            }
            Assert.Equal(0, Run("-c"));
        }

        [Fact]
        public void OlderApplicationAndOsAreNotInstalled()
        {
            InstallContainerOverApp(null);

            Assert.Equal("base 1.2.0.0", Read("FlashDisk", "Application", "Base.dll"));
            Assert.Contains("Application will not be installed. Use Force.txt to downgrade application from version 1.2.0.0 to version 1.1.0.0", Log);
            Assert.Contains("OS will not be installed. Use Force.txt to downgrade OS from 1.0.11327.0 to Version 1.0.11000.0", Log);
        }

        [Theory]
        [InlineData("1.2.3.0")]
        [InlineData("1.2.3")]
        public void ApplicationOfAnOlderBuildIsNotInstalled(string installed)
        {
            Assert.Equal(0, Run("-u", "-file", PackageBuilder.WritePack(Path.Combine("Packs", "app.pack"), PackageType.Application, "1.2.3.0", AppFiles(installed))));
            Container(AppPack("1.2.2.5", "older.pack"));

            // Skipping the older application is not an error: ReadContainerFile still returns
            // true.
            Assert.True(new InstallContainer().ReadContainerFile());

            Assert.Contains("Application will not be installed. Use Force.txt to downgrade application from version " + installed + " to version 1.2.2.5", Log);
        }

        [Fact]
        public void ForceInstallsOlderOsAndApplicationAndMarksTheDowngrade()
        {
            InstallContainerOverApp("Force.txt");

            // With Force.txt the older OS is flashed as well.
            Assert.Contains("OperatingSystem=", Read("Device.ini"));
            Assert.True(File.Exists(Path.Combine("FlashDisk", "Data", "DowngradeDone.txt")));
            // Force.txt is removed after use, so the forced downgrade applies only once.
            Assert.False(File.Exists(Path.Combine("USBDisk", "Force.txt")));
            // The application is installed on the next start after the OS reboot.
            Assert.Equal(0, Run("-c"));
            Assert.Equal("base 1.1.0.0", Read("FlashDisk", "Application", "Base.dll"));
        }

        [Fact]
        public void ForceDowngradeInstallsAnOlderApplicationBelowTheDowngradeFloor()
        {
            // 1.3.12300.0 and 1.3.12000.0 are used here for the ForceDowngrade.txt case.
            InstallApp("1.3.12300.0");
            Container(AppPack("1.3.12000.0", "older.pack"));
            File.WriteAllText(Path.Combine("USBDisk", "ForceDowngrade.txt"), "");

            Assert.Equal(0, Run("-c"));

            Assert.Equal("base 1.3.12000.0", Read("FlashDisk", "Application", "Base.dll"));
            Assert.True(File.Exists(Path.Combine("FlashDisk", "Data", "DowngradeDone.txt")));
            // The container has no OS pack, so no OperatingSystem entry is recorded.
            Assert.DoesNotContain("OperatingSystem=", Read("Device.ini"));
        }

        [Fact]
        public void SystemResetDeletesApplicationAndDataBeforeTheInstallation()
        {
            // A file put in the configuration data folder beforehand must be gone once the reset
            // has run.
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Constants.WellKnownPaths.ConfigDataPath).FullName, "Old.xml"), "");
            InstallContainerOverApp("SystemReset.txt");

            Assert.Equal("base 1.1.0.0", Read("FlashDisk", "Application", "Base.dll"));
            Assert.False(File.Exists(Path.Combine("FlashDisk", "Data", "Old.xml")));
            Assert.Contains("Reset System. Delete all application folders, configuration and data store.", Log);
        }
    }
}
