/*
 * Runs the updater end to end through its command line and checks what it leaves behind: files
 * under FlashDisk, entries in Device.ini, captured display lines and the update log. Most runs go
 * in-process through Run. The failure test starts a separate dotnet process, because a failing
 * updater is expected to halt rather than return. The tests cover a single pack install, and
 * containers found on USBDisk or in the flash Autorun folder. They also cover a two-start install
 * that flashes the OS, reboots and finishes on the next run, the target folder of each package
 * type, argument errors, log rotation and failure handling.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Telbezo.Evdavia.Update.Tests
{
    public class InstallJobTests : DeviceTest
    {
        [Fact]
        public void PackFileInstallsTheApplication()
        {
            // The -gui flag is what makes the "[slot n]" display lines appear that are asserted
            // below.
            Assert.Equal(0, Run("-u", "-file", AppPack("1.1.0.0"), "-gui"));

            Assert.Equal("base 1.1.0.0", Read("FlashDisk", "Application", "Base.dll"));
            Assert.Equal("<Settings>1.1.0.0</Settings>", Read("FlashDisk", "Data", "Settings.xml"));
            // The preset is checked under FlashDisk/Presets, although the pack stores it under
            // Data/Presets.
            Assert.Equal("preset", Read("FlashDisk", "Presets", "Standard.preset"));
            // The whole Eeprom line in Device.ini is compared as a fixed string, so any change to
            // how that record is written breaks this assertion.
            Assert.Contains("Eeprom=" + new string('F', 0x60 * 2) + "01000000010000000000000000000000", Read("Device.ini"));
            Assert.Contains("[slot 3] Updating software. You can now safely remove the external memory device.", Display);
            Assert.Contains("[slot 2] Type: Application, Version: 1.1.0.0", Display);
            Assert.Contains("package Application install package", Log);
        }
    
        [Fact]
        public void ContainerFromUsbStickFlashesTheOsRebootsAndGoesOnAtTheNextStart()
        {
            // 24,000,000 seeded random bytes become a 32,000,000-character Base64 file, which
            // makes the scripts pack large, and seed 1 keeps its content the same on every run.
            byte[] noise = new byte[24000000];
            new Random(1).NextBytes(noise);
            string scripts = PackageBuilder.WritePack(Path.Combine("Packs", "scripts.pack"), PackageType.PALscripts, "1.0.0.0",
                new[] { new PackFile("PALscripts/run.pal", "script", signed: true), new PackFile("PALscripts/big.pal", Convert.ToBase64String(noise), signed: true) });
            // The container holds the application, scripts and OS packs, in that order.
            PackageBuilder.WriteContainer(Path.Combine("USBDisk", "update.cont3"), AppPack("1.1.0.0"), scripts, OsPack("1.0.12000.0"));

            // The first run is expected to flash only the OS and reboot. It leaves the application
            // uninstalled and the installer list in place for the next start.
            Assert.Equal(0, Run("-c", "-gui", "-splash"));

            // "image 1.0.12000.0" is 6 + 11 = 17 characters, which is the size recorded for the
            // flashed OS image.
            Assert.Contains("OperatingSystem=17 bytes", Read("Device.ini"));
            Assert.Contains("[splash] shown", Display);
            Assert.Contains("[device] rebooting", Display);
            Assert.Contains("[slot 3] Caution: Do NOT switch off the device now!", Display);
            // The extraction line must be followed directly by the 100 % progress line, so the
            // newline between them is part of the expected text.
            Assert.Contains("[slot 1] Extract package PALscripts file from container file" + Environment.NewLine + "[slot 0] Progress: 100 %", Display);
            Assert.False(File.Exists(Path.Combine("FlashDisk", "Application", "Base.dll")));
            Assert.True(InstallerListExists);

            // The second start takes up the remaining packs from the installer list and deletes
            // the list when it is done.
            Assert.Equal(0, Run("-c"));

            Assert.Equal("base 1.1.0.0", Read("FlashDisk", "Application", "Base.dll"));
            Assert.Equal("script", Read("FlashDisk", "PALscripts", "run.pal"));
            Assert.False(InstallerListExists);
            Assert.Contains("Installation finished. Reboot Roboter", Log);
        }
    
        [Fact]
        public void FlashContainerIsInstalledOnlyWhereWebInstallationIsAllowed()
        {
            PackageBuilder.WriteContainer(Path.Combine("FlashDisk", "Autorun", "web.cont3"), AppPack("1.1.0.0"));

            // Without the allow file in the configuration data folder, the flash container is only
            // logged as skipped and nothing is created.
            Assert.Equal(0, Run("-flash", "-c"));
            Assert.Contains("missing " + Constants.WellKnownPaths.AllowFwWebInstallationFilePath + ", no installation done", Log);
            Assert.False(Directory.Exists(Constants.WellKnownPaths.ApplicationPath));

            Directory.CreateDirectory(Constants.WellKnownPaths.ConfigDataPath);
            // An empty file is enough: the second run installs, so only the file's presence is
            // needed.
            File.WriteAllText(Constants.WellKnownPaths.AllowFwWebInstallationFilePath, "");
            Assert.Equal(0, Run("-flash", "-c", "-gui"));
            Assert.Equal("base 1.1.0.0", Read("FlashDisk", "Application", "Base.dll"));
            Assert.Contains("[slot 3] Updating software.", Display);
            // The source is flash rather than a removable stick, so the hint about removing the
            // external device must not appear.
            Assert.DoesNotContain("remove the external memory device", Display);
        }

        /// <summary>
        /// Each row gives a package type, the file expected under FlashDisk afterwards, and whether
        /// a reboot is expected.
        /// </summary>
        [Theory]
        [InlineData(PackageType.ExtensionLibrary, "Application/Ext.dll", false)]
        [InlineData(PackageType.Font, "Fonts/Sans.ttf", true)]
        [InlineData(PackageType.Firmware, "Firmware/fw.bin", false)]
        [InlineData(PackageType.HostDownload, "HostDownload/host.bin", false)]
        [InlineData(PackageType.Registry, "Registry/Settings.reg", true)]
        [InlineData(PackageType.InstallationAppBackup, "Firmware/fw.bin", false)]
        public void EachPackageTypeIsInstalledToItsFolder(PackageType type, string installedFile, bool reboots)
        {
            InstallApp();
            var firmware = new[]
            {
                new PackFile("Firmware/FirmwareManifest.xml", "<Manifest><Firmware Version=\"2.0.0.0\"><RequiredAppVersion Version=\"1.1\"/></Firmware></Manifest>"),
                new PackFile("Firmware/fw.bin", "content", signed: true),
            };
            // Pack paths differ from install paths for some types: Font/Sans.ttf ends up in Fonts,
            // Settings.reg in Registry, and HostDnLoad/host.bin in HostDownload.
            // InstallationAppBackup bundles application files with the firmware, and the firmware
            // file is what gets checked.
            var files = type == PackageType.ExtensionLibrary ? new[]
                {
                    new PackFile("Application/Ext.dll", "content", true, true),
                    new PackFile("Application/ExtManifest.xml", "<Manifest><ExtensionLibrary Version=\"1.0.0.0\"><RequiredAppVersion Version=\"1.1\"/></ExtensionLibrary></Manifest>"),
                }
                : type == PackageType.Firmware ? firmware
                : type == PackageType.InstallationAppBackup ? AppFiles("1.1.0.0").Concat(firmware).ToArray()
                : new[] { new PackFile(type == PackageType.Font ? "Font/Sans.ttf" : type == PackageType.Registry ? "Settings.reg" : "HostDnLoad/host.bin", "content", signed: true) };
            string pack = PackageBuilder.WritePack(Path.Combine("Packs", type + ".pack"), type, "1.0.0.0", files);

            Assert.Equal(0, Run("-u", "-file", pack));

            Assert.Equal("content", Read("FlashDisk", installedFile));
            // The reboot flag must match exactly, so an unexpected reboot fails the test just as a
            // missing one does.
            Assert.Equal(reboots, Display.Contains("[device] rebooting"));
        }

        [Fact]
        public void FontContainerOnADeviceWithFontsRebootsBeforeItInstalls()
        {
            // A fonts folder that already exists is what makes this container reboot before
            // installing.
            Directory.CreateDirectory(Constants.WellKnownPaths.FontsPath);
            string font = PackageBuilder.WritePack(Path.Combine("Packs", "font.pack"), PackageType.Font, "1.0.0.0", new[] { new PackFile("Font/Sans.ttf", "font", signed: true) });
            PackageBuilder.WriteContainer(Path.Combine("USBDisk", "fonts.cont3"), font);

            // The first run is expected to rename the old folder to Fonts.del, reboot, and install
            // nothing yet.
            Assert.Equal(0, Run("-c"));
            Assert.Contains("[device] rebooting", Display);
            Assert.True(Directory.Exists(Constants.WellKnownPaths.FontsPath + ".del"));
            Assert.False(Directory.Exists(Constants.WellKnownPaths.FontsPath));

            Assert.Equal(0, Run("-c"));
            Assert.Equal("font", Read("FlashDisk", "Fonts", "Sans.ttf"));
        }

        /// <summary>
        /// The first row passes no arguments at all. The last row shows that repeating the same
        /// conflicting pair is still reported as ambiguous.
        /// </summary>
        [Theory]
        [InlineData("Program called with illegal arguments")]
        [InlineData("Program called with ambiguous arguments", "-c", "-u")]
        [InlineData("Program called with ambiguous arguments", "-c", "-u", "-c", "-u")]
        public void WrongArgumentsAreLoggedAndExitWithMinusOne(string logged, params string[] args)
        {
            // Argument errors end with exit code -1 rather than 0.
            Assert.Equal(-1, Run(args));
            Assert.Contains("ERROR Updater " + logged, Log);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void UpdateLogIsRotatedAtANewInstallationOrWhenItIsFull(bool full)
        {
            Directory.CreateDirectory(Constants.WellKnownPaths.LogPath);
            // The non-full case holds an installation-start marker. The full case is 200,001
            // characters long. Both are expected to be moved unchanged to UpdateLog.001.txt.
            string old = full ? new string('x', 200001) : "; installation started\nold entry";
            File.WriteAllText(Path.Combine(Constants.WellKnownPaths.LogPath, "UpdateLog.txt"), old);

            // The exit code is not checked, since only the log rotation matters here and no
            // container is present.
            Run("-c");

            Assert.Equal(old, Read("FlashDisk", "Log", "UpdateLog.001.txt"));
            // The new log's first entry starts with today's local date in yyyy-MM-dd form.
            Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), Log);
            Assert.Contains("Updater Arguments c", Log);
        }

        [Theory]
        [InlineData("container file installation failed", "Hash of body was wrong", "-c", "-gui")]
        [InlineData("PACK file installation failed", "Package header corrupt: Packs/bad.pack: Wrong magic number", "-u", "-file", "Packs/bad.pack", "-gui")]
        public void FailedInstallationWarnsOnTheDisplayDeletesTheInstallerListAndHalts(string shown, string logged, params string[] args)
        {
            string pack = AppPack("1.1.0.0");
            byte[] bytes = File.ReadAllBytes(pack);
            // Flipping the byte 30 positions from the end corrupts the pack's body after it was
            // written, so its hash no longer matches once the container is read.
            bytes[bytes.Length - 30] ^= 0xFF;
            File.WriteAllBytes(pack, bytes);
            PackageBuilder.WriteContainer(Path.Combine("USBDisk", "update.cont3"), pack);
            // The Packs folder already exists because AppPack created it, and this plain-text file
            // has no valid package header.
            File.WriteAllText(Path.Combine("Packs", "bad.pack"), "not a package");

            var output = new System.Text.StringBuilder();
            // A separate process is used because a failed installation is expected to keep
            // running, which would block an in-process call to Program.Main.
            var start = new System.Diagnostics.ProcessStartInfo("dotnet") { WorkingDirectory = Root, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Updater.dll"));
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            using (var updater = System.Diagnostics.Process.Start(start))
            {
                // The handler runs on another thread, so appends to the shared builder are made
                // under a lock.
                updater.OutputDataReceived += (sender, e) => { lock (output) { output.AppendLine(e.Data); } };
                updater.BeginOutputReadLine();
                // Polls every 100 ms for up to 300 rounds, about 30 s, until the power-off prompt
                // shows up, then waits another 1.5 s. If the process is still alive after that, it
                // counts as halted.
                for (int i = 0; i < 300 && !output.ToString().Contains("Power OFF system"); i++)
                {
                    System.Threading.Thread.Sleep(100);
                }
                System.Threading.Thread.Sleep(1500);
                bool halted = !updater.HasExited;
                // The halted process never ends on its own, so it has to be killed before its
                // output and log can be checked.
                updater.Kill();
                updater.WaitForExit();
                Assert.True(halted);
            }

            // These lines come from the child's redirected standard output, not from this
            // process's captured Display.
            Assert.Contains("[slot 3] " + shown, output.ToString());
            Assert.Contains("[slot 1] Power OFF system and remove USB stick", output.ToString());
            Assert.Contains(logged, Log);
            // The installer list must be deleted after a failure.
            Assert.False(InstallerListExists);
        }
    }
}
