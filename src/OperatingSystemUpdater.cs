/*
 * Installs an operating system package by flashing its image files to the device. OnInstall
 * compares the running and packaged OS versions, then locates the images in the OperatingSystem
 * folder of the extracted content. It drives a ToradexInterface flasher through optional SPL and
 * boot loader updates, the required OS image, and a splash screen file taken from the device
 * itself. Flash progress returns through OnProgressChanged, which turns native state codes into
 * text for ProgressEvent. A reboot is requested from the caller once flashing has finished.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using Telbezo.Evdavia.Update.OsInterface;

namespace Telbezo.Evdavia.Update
{
    /// <summary>
    /// This is the Operating System and Firmware update manager which handles the
    /// update process for the Windows CE Operating System, the Boot Loader and Colibri firmware.
    /// </summary>
    internal sealed class OperatingSystemUpdater : UpdaterBase
    {
        #region Ctor

        /// <summary>
        /// Creates a new instance of the <see ref="OperatingSystemUpdater"/> class
        /// </summary>
        /// <param name="packagePath">The path to the update package.</param>
        [SuppressMessage("Microsoft.Performance", "CA1804", Justification = "The same package path is logged for each sub updater.")]
        internal OperatingSystemUpdater(string packagePath) : base(packagePath) { }

        #endregion

        #region Methods

        /// <summary>
        /// Body signature checking is delegated entirely to the base class helper for the given
        /// folder.
        /// </summary>
        protected override void ValidateBodySignatures(SsmInterface ssmInterface, string folder)
        {
            ValidateSignatures(ssmInterface, folder);
        }

        protected override void OnInstall(InstallPackage installPackage, DirectoryInfo tempContentFolder, SsmInterface ssmInterface, IRebootHelper rebootHelper)
        {
            // Only major and minor count here. For example, running 6.0 with package 6.0.3 flashes
            // without a reset, while running 6.0 with package 7.0 calls ResetSystem first.
            Version runningOsVersion = OsServicesInterface.GetOsVersion();
            Version newOsVersion = installPackage.Header.ContentVersion;
            if (runningOsVersion.Major != newOsVersion.Major || runningOsVersion.Minor != newOsVersion.Minor)
            {
                ResetSystem();
            }

            // read file.
            DirectoryInfo fileFolder = new DirectoryInfo(Path.Combine(tempContentFolder.FullName, "OperatingSystem"));

            // These are exact file names searched in that folder. A missing file gives no match,
            // so FirstOrDefault yields null.
            const string splfileName = "SPL-colibri";
            const string bootloaderfileName = "eboot.spl";
            const string osfileName = "nk.nbx";
            // This splash file is read from the running system's windows directory, not from the
            // package, so it is flashed only if the device already has it.
            FileInfo linuxSplashScreenfile = new FileInfo(@"\windows\\BootSplash240x320.tss");

            FileInfo splfile = fileFolder.GetFiles(splfileName).FirstOrDefault();
            FileInfo bootloaderfile = fileFolder.GetFiles(bootloaderfileName).FirstOrDefault();
            FileInfo osfile = fileFolder.GetFiles(osfileName).FirstOrDefault();

            // The OS image is the only required file. A missing SPL or boot loader image just
            // skips that step.
            if (osfile == null)
            {
                throw new UpdaterException("OS image file not found");
            }

            // The flasher gets OnProgressChanged as its progress callback. It is disposed when the
            // flash steps end, including when one of them throws.
            using (ToradexInterface flasher = new ToradexInterface(OnProgressChanged))
            {
                // The flash order is SPL, boot loader, OS image, then splash screen. An exception
                // in one step skips the later steps and the reboot request.
                if (splfile != null)
                {
                    UpdaterLog.Instance.AddLogEntry(UpdaterLogSeverityLevel.Info, string.Format("calling UpdateSPL({0})", splfile.FullName));
                    flasher.UpdateSPL(splfile.FullName);
                }

                if (bootloaderfile != null)
                {
                    UpdaterLog.Instance.AddLogEntry(UpdaterLogSeverityLevel.Info, string.Format("calling UpdateBootloader({0})", bootloaderfile.FullName));
                    flasher.UpdateBootloader(bootloaderfile.FullName);
                }

                UpdaterLog.Instance.AddLogEntry(UpdaterLogSeverityLevel.Info, string.Format("calling UpdateOperatingSystem({0})", osfile.FullName));
                flasher.UpdateOperatingSystem(osfile.FullName);

                if (linuxSplashScreenfile.Exists)
                {
                    UpdaterLog.Instance.AddLogEntry(UpdaterLogSeverityLevel.Info, string.Format("calling UpdateSplashScreen({0})", linuxSplashScreenfile.FullName));
                    flasher.UpdateSplashScreen(linuxSplashScreenfile.FullName);
                }
                else
                {
                    UpdaterLog.Instance.AddLogEntry(UpdaterLogSeverityLevel.Info, string.Format("UpdateSplashScreen not called because splash screen file does not exist ({0})", linuxSplashScreenfile.FullName));
                }
            }

            // When the helper is the Updater, this only sets its flag. The actual reboot happens
            // after Updater finishes its pack loop.
            rebootHelper.RequestReboot();
        }


        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This is an external dll and the handling is according to their doc's.")]
        private int OnProgressChanged(uint state, uint progress)
        {
            string message = string.Empty;

            // Unknown state codes leave the message empty, so only the percentage changes on
            // screen.
            switch (state)
            {
                case NativeConstantsAndTypes.UpdateStateFlashErase:
                    message = "Deleting flash memory";
                    break;
                case NativeConstantsAndTypes.UpdateStateFlashWrite:
                    message = "Writing flash memory";
                    break;
                case NativeConstantsAndTypes.UpdateStateReadVerify:
                    message = "Reading and validating image";
                    break;
            }

            // The unsigned progress is cast to int. ReportProgress then clamps it to 0..100 and
            // drops a report whose message and percent both equal the previous one.
            ProgressEvent.ReportProgress(this, message, (int)progress);
            // Every callback returns 1.
            return Convert.ToInt32(true);
        }


        /// <summary>
        /// validate the package Header Type
        /// </summary>
        /// <param name="packageType"></param>
        protected override void ValidatePackageType(PackageType packageType)
        {
            // Any header type other than OperatingSystem is refused with NotSupportedException
            // rather than an UpdaterException.
            if (packageType != PackageType.OperatingSystem)
            {
                throw new NotSupportedException("Not supported package type: " + packageType);
            }
        }


        /// <summary>
        /// Display Package specific warnings and warnings and on screen messages eg switch off caution
        /// </summary>
        protected override void DisplayPackageMessage()
        {
            // As a Warning, this line appears in red on shell row 3 through StatusEventMessage.
            ProgressEvent.ReportMessage("Caution: Do NOT switch off the device now!", MessageCategory.Warning);
        }


        #endregion
    }
}
