/*
 * Gives each updater test a fresh temporary folder that acts as the device root. The constructor
 * makes that folder the process's working directory and sends console output into a buffer, so
 * relative paths such as FlashDisk, USBDisk and Packs, and the display lines, all land inside it.
 * Dispose puts back the earlier directory and console writer and then deletes the folder. Because
 * the working directory and Console.Out are process-wide, the assembly attribute below turns off
 * parallel test runs. The helpers run the updater in-process through Program.Main and build
 * application and OS packs with PackageBuilder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telbezo.Evdavia.Update.Tests
{
    /// <summary>
    /// Each test runs in its own empty folder that stands for the device's root, with the display's lines captured.
    /// </summary>
    public abstract class DeviceTest : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so these hold the working directory
        /// and console writer from before the test changed them.
        /// </summary>
        private readonly string previousDirectory = Directory.GetCurrentDirectory();
        private readonly TextWriter previousOut = Console.Out;
        private readonly StringWriter display = new StringWriter();

        protected DeviceTest()
        {
            // A new GUID for every instance keeps each test's folder separate, even when an
            // earlier folder could not be deleted.
            Root = Path.Combine(Path.GetTempPath(), "evdavia-" + Guid.NewGuid());
            Directory.CreateDirectory(Root);
            Directory.SetCurrentDirectory(Root);
            // From here on, anything the updater writes to Console is collected here and read back
            // through Display.
            Console.SetOut(display);
        }

        protected string Root { get; }

        protected string Display => display.ToString();

        /// <summary>
        /// The path is relative, so it only resolves while the test's root is the current
        /// directory, and it throws if the updater has not written a log yet.
        /// </summary>
        protected static string Log => File.ReadAllText(Path.Combine("FlashDisk", "Log", "UpdateLog.txt"));

        protected static bool InstallerListExists => File.Exists(Constants.WellKnownPaths.InstallationListFilePath);

        public void Dispose()
        {
            // The root is left before it is removed, because Windows refuses to delete the current
            // working directory.
            Console.SetOut(previousOut);
            Directory.SetCurrentDirectory(previousDirectory);
            Directory.Delete(Root, true);
        }

        protected static int Run(params string[] args)
        {
            return Program.Main(args);
        }

        protected static string Read(params string[] path)
        {
            return File.ReadAllText(Path.Combine(path));
        }

        protected static List<PackFile> AppFiles(string version, string requiredOs = "1.0", string dataVersion = "1.2", bool encryptDll = true)
        {
            string dataManifest = "<Manifest><Data Version=\"" + dataVersion + "\"/></Manifest>";
            return new List<PackFile>
            {
                new PackFile("Application/Base.dll", "base " + version, encryptDll, true, version),
                new PackFile("Application/Updater.exe", "updater " + version, true, true),
                new PackFile("Application/ApplicationManifest.xml", "<Manifest><Application Version=\"" + version + "\">"
                    + "<RequiredOsVersion Version=\"" + requiredOs + "\"/><SupportedDataVersion Min=\"1.0\" Max=\"1.9\"/></Application></Manifest>"),
                new PackFile("Application/DataManifest.xml", dataManifest),
                new PackFile("Data/DataManifest.xml", dataManifest),
                new PackFile("Data/Settings.xml", "<Settings>" + version + "</Settings>"),
                new PackFile("Data/Presets/PresetsManifest.xml", "<Manifest><Presets Version=\"1.0.0.0\"><RequiredAppVersion Version=\"" + new Version(version).ToString(2) + "\"/>"
                    + "<Preset name=\"Standard\"><Option>RTC</Option><Option>LSI</Option><InfoDescription>Default</InfoDescription></Preset></Presets></Manifest>"),
                new PackFile("Data/Presets/Standard.preset", "preset"),
            };
        }

        /// <summary>
        /// Writes into Packs under the given name, overwriting any earlier pack of that name, and
        /// returns the pack's path.
        /// </summary>
        protected static string AppPack(string version, string name = "app.pack")
        {
            return PackageBuilder.WritePack(Path.Combine("Packs", name), PackageType.Application, version, AppFiles(version));
        }

        protected static string OsPack(string version)
        {
            return PackageBuilder.WritePack(Path.Combine("Packs", "os.pack"), PackageType.OperatingSystem, version,
                new[] { new PackFile("OperatingSystem/nk.nbx", "image " + version, signed: true), new PackFile("OperatingSystem/eboot.spl", "boot", signed: true) });
        }

        /// <summary>
        /// Fails the test at once if the updater's exit code is not 0.
        /// </summary>
        protected static void InstallApp(string version = "1.1.0.0")
        {
            Assert.Equal(0, Run("-u", "-file", AppPack(version)));
        }
    }
}
