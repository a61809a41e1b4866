/*
 * Starts an installation from a container file and then hands out its packs one at a time.
 * ReadContainerFile runs only when no valid installer list exists: it consumes the one-shot flag
 * files, finds a single .cont3 file, checks the board, reads the container, rejects unsupported
 * downgrade targets, decides for each pack whether it must be installed and writes the installer
 * list. GetNextPackFileToInstall is then called repeatedly, each call rereading the list from
 * disk, until it returns null and the temp folder is removed. The force flags are fields because
 * the per-pack decision methods read them after ReadContainerFile has set them.
 */
namespace Telbezo.Evdavia.Update
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Telbezo.Evdavia.Update.OsInterface;

    /// <summary>
    /// Represents the installation container.
    /// </summary>
    public class InstallContainer
    {
        /// <summary>
        /// Replaced by a fresh instance in GetNextPackFileToInstall, so it reflects the file on
        /// disk rather than state from an earlier call.
        /// </summary>
        private InstallerList installerList;

        /// <summary>
        /// Data from cont file.
        /// </summary>
        private ContainerFile containerFile;

        /// <summary>
        /// Set to true if installation is forced (Force.txt exists.).
        /// </summary>
        private bool forceInstallation;

        /// <summary>
        /// Set to true if downgrade is forced (ForceDowngrade.txt exists.).
        /// </summary>
        private bool forceDowngrade;

        /// <summary>
        /// Backup field.
        /// </summary>
        private bool isDowngradeWhichWillBeInstalled;

        /// <summary>
        /// Initializes a new instance of the <see cref="InstallContainer"/> class.
        /// </summary>
        public InstallContainer()
        {
            this.installerList = new InstallerList();

            // Created up front because extracted pack files are named under this path.
            if (!Directory.Exists(Constants.WellKnownPaths.InstallationTempPath))
            {
                Directory.CreateDirectory(Constants.WellKnownPaths.InstallationTempPath);
            }
        }

        /// <summary>
        /// Deletes the installer list file.
        /// </summary>
        public void DeleteInstallerListFile()
        {
            this.installerList.DeleteFile();
        }

        /// <summary>
        /// Gets the package install list.
        /// </summary>
        /// <value>The package install list.</value>
        public IEnumerable<ContainerFile.PackInstallInfo> PackageInstallList
        {
            get { return this.containerFile.PackageInstallList; }
        }

        /// <summary>
        /// Reads the cont file.
        /// </summary>
        private void ReadContainerFile(string contFile)
        {
            this.containerFile = new ContainerFile(contFile);
            this.containerFile.ReadContFile();
        }

        private bool CheckForceSystemResetFlag()
        {
            // Like the other flag files, the system reset flag is one-shot: it is deleted as soon
            // as it is seen.
            bool answer = File.Exists(Constants.WellKnownPaths.SystemResetFilePath);
            if (answer)
            {
                File.Delete(Constants.WellKnownPaths.SystemResetFilePath);
            }
            return answer;
        }

        /// <summary>
        /// Reads the cont file from usb.
        /// </summary>
        /// <returns>True if exists a new cont file file</returns>
        public bool ReadContainerFile()
        {
            string OsInstallationFolderMountPoint = Path.Combine("FlashDisk", "Autorun");
            // An existing, valid list means an installation is already under way, so no new
            // container is looked for and the method returns false.
            if (!this.installerList.InstallerListFileExists())
            {
                ProgressEvent.ReportMessage(
                    "check for new cont file on: " + Constants.WellKnownPaths.ContfileSourceFolder,
                    MessageCategory.Message);

                if (Directory.Exists(Constants.WellKnownPaths.ContfileSourceFolder))
                {
                    // The flag files are read and deleted before the container files are counted,
                    // so they are consumed even when no container file is found or a later check
                    // throws.
                    forceInstallation = this.CheckForceFlag();
                    bool forceSystemReset = CheckForceSystemResetFlag();
                    forceDowngrade = this.CheckForceDowngradeFlag();

                    var files = Directory.GetFiles(Constants.WellKnownPaths.ContfileSourceFolder, "*.cont3");

                    // Two or more .cont3 files stop the run with an exception, while none simply
                    // falls through to false.
                    if (files.Length > 1)
                    {
                        throw new UpdaterException("More than one container file found in " + Constants.WellKnownPaths.ContfileSourceFolder);
                    }

                    if (files.Length == 1)
                    {
                        UpdaterLog.Instance.AddLogEntry(UpdaterLogSeverityLevel.Info, String.Format("Found exactly 1 cont3 file. Check if {0} starts with {1}", Constants.WellKnownPaths.ContfileSourceFolder, OsInstallationFolderMountPoint));
                        // Containers under the folder built from FlashDisk and Autorun are
                        // installed only when the allow file also exists; otherwise the method
                        // returns false without touching the board or the container.
                        if (Constants.WellKnownPaths.ContfileSourceFolder.StartsWith(OsInstallationFolderMountPoint))
                        {
                            UpdaterLog.Instance.AddLogEntry(UpdaterLogSeverityLevel.Info, "Installation from Flash will be done");
                            if (!File.Exists(Constants.WellKnownPaths.AllowFwWebInstallationFilePath))
                            {
                                UpdaterLog.Instance.AddLogEntry(UpdaterLogSeverityLevel.Info, String.Format("Installation file found and -flash -c arguments for updater but missing {0}, no installation done", Constants.WellKnownPaths.AllowFwWebInstallationFilePath));
                                return false;
                            }
                        }

                        UpdaterLog.Instance.AddLogEntry(UpdaterLogSeverityLevel.Info, "Installation is continuing...");

                        // SysInitialize and SysTerminate bracket the board query, and the finally
                        // block ends the session even if the read throws.
                        if (!NativeMethods.SysInitialize())
                        {
                            throw new UpdaterException("SysInitialize failed");
                        }

                        int type;
                        int revisionParameter;
                        bool success = false;
                        try
                        {
                            success = NativeMethods.SysReadBoardTypeAndRevision(out type, out revisionParameter);
                        }
                        finally
                        {
                            NativeMethods.SysTerminate();
                        }

                        if (!success)
                        {
                            throw new UpdaterException("SysReadBoardTypeAndRevision failed");
                        }

                        const int ValidType = 1;
                        const int MinRevision = 7;
                        // Only board type 1 with revision 7 or above passes; for example, type 1
                        // with revision 6 and type 2 with revision 9 both throw.
                        if ((ValidType != type) || (MinRevision > revisionParameter))
                        {
                            throw new UpdaterException(String.Format("Installation only on board type 1/rev.>G, current: {0}/{1} (A=1)", type, revisionParameter));
                        }

                        // The reset runs only after the board check succeeds and before the
                        // container is read.
                        if (forceSystemReset)
                        {
                            UpdaterBase.ResetSystem();
                        }

                        string contFile = files[0];

                        ProgressEvent.InstallationLogTraceMessage(
                            string.Format(
                                "{0}Install new contfile {1} ",
                                forceInstallation ? "Force " : string.Empty,
                                contFile));

                        ProgressEvent.ReportMessage("Install new contfile", MessageCategory.Message);
                        
                        this.ReadContainerFile(contFile);

                        // Order matters: CheckVersion rejects unsupported downgrade targets before
                        // any pack is marked, and the list file is written only after every pack
                        // has its NeedsInstallation decision.
                        this.CheckVersion(this.forceDowngrade);
                        this.CheckIfInstallationIsNeccessary(this.containerFile, this.forceInstallation);
                        this.installerList.CreateInstallerListFile(this.containerFile, this.forceInstallation);

                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Gets the next pack file to install.
        /// </summary>
        /// <returns>The path of the next pack file to install</returns>
        public string GetNextPackFileToInstall()
        {
            // A new instance rereads the list file, and InstallerListFileExists deletes that file
            // first if its format version is wrong.
            this.installerList = new InstallerList();

            if (this.installerList.InstallerListFileExists())
            {
                string answer = this.installerList.GetNextPackFileToInstall();
                // Null means the list is exhausted, so the temp folder holding the extracted packs
                // is removed; a failure to delete it is only logged, and the caller still gets
                // null.
                if (answer == null)
                {
                    try
                    {
                        Utilities.DeleteDirectory(Constants.WellKnownPaths.InstallationTempPath);
                    }
                    catch (System.Exception e)
                    {
                        ProgressEvent.InstallationLogTraceMessage("Exception Delete Directory " + Constants.WellKnownPaths.InstallationTempPath + ": " + e.Message);
                    }
                }

                return answer;
            }

            return null;
        }

        /// <summary>
        /// Determines whether the ILS is empty.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if this instance is installation list empty; otherwise, <c>false</c>.
        /// </returns>
        public bool IsInstallationListEmpty()
        {
            // Checking existence also deletes a list with a wrong format version, which then
            // counts as empty.
            return !this.installerList.InstallerListFileExists();
        }

        /// <summary>
        /// Determines whether this instance is downgrade which will be installed.
        /// </summary>
        /// <returns></returns>
        public bool IsDowngradeWhichWillBeInstalled()
        {
            // Set to true only by CheckIfAppNeedsToBeInstalled, when a force flag turns a skipped
            // application into an install; this class never resets it.
            return isDowngradeWhichWillBeInstalled;
        }

        /// <summary>
        /// Checks for the existence of the Force File
        /// </summary>
        /// <returns>true if force is enabled (Force file exists.)</returns>
        private bool CheckForceFlag()
        {
            bool forceFlag = File.Exists(Constants.WellKnownPaths.ForceFilePath);

            if (forceFlag)
            {
                // the Force file is only applicable one time and will be deleted afterwards 
                File.Delete(Constants.WellKnownPaths.ForceFilePath);
            }

            return forceFlag;
        }

        /// <summary>
        /// Checks for the existence of the Force Downgrade File
        /// </summary>
        /// <returns>true if force is enabled (Force file exists.)</returns>
        private bool CheckForceDowngradeFlag()
        {
            bool forceDowngradeFlag = File.Exists(Constants.WellKnownPaths.ForceDowngradeFilePath);

            if (forceDowngradeFlag)
            {
                // the ForceDowngrade file is only applicable one time and will be 
                // deleted afterwards 
                File.Delete(Constants.WellKnownPaths.ForceDowngradeFilePath);
            }

            return forceDowngradeFlag;
        }

        /// <summary>
        /// Checks if the os in the os pack headers has to be installed.
        /// </summary>
        /// <param name="osPackHeader"> The os pack header to check. </param>
        /// <returns>True if the os pack needs to be installed.</returns>
        private bool CheckIfOsNeedsToBeInstalled(InstallPackageHeader osPackHeader)
        {
            var osVersion = OsInterface.OsServicesInterface.GetOsVersion();
            // Installs only a strictly newer OS: equal versions are skipped, and a lower pack
            // version is never chosen here; only the force flag in CheckIfInstallationIsNeccessary
            // can install it.
            var needInstallation = (osPackHeader.ContentVersion > osVersion);

            if (needInstallation)
            {
                ProgressEvent.InstallationLogTraceMessage("OS update from " + osVersion + " to Version " + osPackHeader.ContentVersion);
            }
            else
            {
                ProgressEvent.InstallationLogTraceMessage("OS will not be installed. Use Force.txt to downgrade OS from " + osVersion + " to Version " + osPackHeader.ContentVersion);
            }

            return needInstallation;
        }

        /// <summary>
        /// Checks if the app in the os pack headers has to be installed.
        /// </summary>
        /// <param name="appPackHeader">The application pack header to check.</param>
        /// <returns><c>true</c> if the app pack needs to be installed; otherwise <c>false</c>.</returns>
        private bool CheckIfAppNeedsToBeInstalled(InstallPackageHeader appPackHeader)
        {
            // Starts true so that a missing application, where GetApplicationVersion returns
            // false, leads to installation.
            bool needInstallation = true;

            // An UpdaterException anywhere in this check, for example while reading the installed
            // version, is treated like a missing application and yields true.
            try
            {
                System.Version currentAppVersion;

                if (Utilities.GetApplicationVersion(out currentAppVersion))
                {
                    System.Version newVersion = new System.Version(
                        appPackHeader.ContentVersion.Major,
                        appPackHeader.ContentVersion.Minor,
                        appPackHeader.ContentVersion.Build,
                        appPackHeader.ContentVersion.Revision);

                    System.Version oldVersion = new System.Version(
                        currentAppVersion.Major,
                        currentAppVersion.Minor,
                        Math.Max(0, currentAppVersion.Build),
                        Math.Max(0, currentAppVersion.Revision));

                    needInstallation = newVersion > oldVersion;
                }
                else
                {
                    // If there is no app yet - install it.
                    ProgressEvent.InstallationLogTraceMessage("Application update from none to version " + appPackHeader.ContentVersion);
                }

                if (needInstallation)
                {
                    ProgressEvent.InstallationLogTraceMessage("Application update from version " + currentAppVersion + " to version " + appPackHeader.ContentVersion);
                }
                else if (forceInstallation || forceDowngrade)
                {
                    // The pack is not newer, but Force.txt or ForceDowngrade.txt was present, so
                    // the application is installed anyway and recorded as a downgrade, even when
                    // the versions are equal.
                    ProgressEvent.InstallationLogTraceMessage(
                        String.Format(
                        "Application downgrade from version {0} to version {1}. Reason: forceInstallation: {2}, forceDowngrade: {3}",
                        currentAppVersion,
                        appPackHeader.ContentVersion,
                        forceInstallation,
                        forceDowngrade));

                    isDowngradeWhichWillBeInstalled = true;
                    needInstallation = true;
                }
                else
                {
                    ProgressEvent.InstallationLogTraceMessage("Application will not be installed. Use Force.txt to downgrade application from version " + currentAppVersion + " to version " + appPackHeader.ContentVersion);
                }
            }
            catch (UpdaterException)
            {
                // If there is no app yet - install it.
                return true;
            }

            return needInstallation;
        }

        /// <summary>
        /// Checks the version numbers and throw exception if it isn't supported 
        /// </summary>
        private void CheckVersion(bool forceDowngrade)
        {
            // With ForceDowngrade.txt present, all these checks are skipped and any application
            // version can be installed.
            if (forceDowngrade)
            {
                return;
            }

            foreach (ContainerFile.PackInstallInfo info in this.containerFile.PackageInstallList)
            {
                if (info.PackHeader.PackageType == PackageType.Application)
                {
                    // Application packs for 1.3 below 1.3.12292 and for 1.4 below 1.4.12333 are
                    // refused: for example, 1.3.12000 throws while 1.3.12292, 1.5.0 or 2.0 pass.
                    // Other major and minor numbers are not checked.
                    System.Version firstVersionSupportingDowngrade13 = new System.Version(1, 3, 12292);
                    System.Version firstVersionSupportingDowngrade14 = new System.Version(1, 4, 12333);

                    if (1 == info.PackHeader.ContentVersion.Major)
                    {
                        if ((3 == info.PackHeader.ContentVersion.Minor)
                            && (info.PackHeader.ContentVersion < firstVersionSupportingDowngrade13))
                        {
                            throw new UpdaterException(String.Format("Downgrade to Version {0} is not supported", info.PackHeader.ContentVersion));
                        }

                        if ((4 == info.PackHeader.ContentVersion.Minor)
                            && (info.PackHeader.ContentVersion < firstVersionSupportingDowngrade14))
                        {
                            throw new UpdaterException(String.Format("Downgrade to Version {0} is not supported", info.PackHeader.ContentVersion));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks the version numbers in the package header and set NeedsInstallation to true if the
        /// installed version is lower.
        /// </summary>
        private void CheckIfInstallationIsNeccessary(ContainerFile containerFile, bool forceInstallation)
        {
            // Becomes true when the container holds an application pack; without one, every
            // secondary pack is installed regardless of versions.
            bool appIsAvailable = false;

            if ((containerFile != null) && (containerFile.PackageInstallList != null))
            {
                // Installing os implies installing App
                var info = containerFile.PackageInstallList.FirstOrDefault(info2 => (info2.PackHeader.PackageType == PackageType.OperatingSystem));
                if (info != null)
                {
                    // A forced or newer OS pack is marked, and setting the local forceInstallation
                    // also forces every secondary pack in the loop below.
                    // CheckIfAppNeedsToBeInstalled reads the field of the same name, which this
                    // assignment does not change.
                    if (forceInstallation || this.CheckIfOsNeedsToBeInstalled(info.PackHeader))
                    {
                        info.NeedsInstallation = true;
                        forceInstallation = true;
                    }
                }

                info = containerFile.PackageInstallList.FirstOrDefault(info2 => (info2.PackHeader.PackageType == PackageType.Application));

                if (info != null)
                {
                    appIsAvailable = true;

                    // An application that needs installing, including a forced downgrade, likewise
                    // forces all secondary packs.
                    if (this.CheckIfAppNeedsToBeInstalled(info.PackHeader))
                    {
                        info.NeedsInstallation = true;
                        forceInstallation = true;
                    }
                }

                // Only the first OS pack and the first application pack were evaluated above; any
                // further pack of those types is only logged here and is not re-evaluated.
                foreach (ContainerFile.PackInstallInfo info2 in containerFile.PackageInstallList)
                {
                    switch (info2.PackHeader.PackageType)
                    {
                        case PackageType.OperatingSystem:
                        case PackageType.Application:
                            if (info2.NeedsInstallation)
                            {
                                ProgressEvent.InstallationLogTraceMessage("Add pack " + info2.PackHeader.PackageType + " to installation list");
                            }
                            else
                            {
                                ProgressEvent.InstallationLogTraceMessage("Pack type " + info2.PackHeader.PackageType + " will not be installed.");
                            }

                            break;
                        case PackageType.ExtensionLibrary:
                        case PackageType.Firmware:
                        case PackageType.Font:
                        case PackageType.PALscripts:
                        case PackageType.HostDownload:                        
                        case PackageType.Registry:
                            // Example: a container with application 2.0 and a font pack, with
                            // application 2.0 installed and no flag files, leaves both unmarked.
                            // If it also holds a newer OS pack, the font pack is marked as well,
                            // while the application stays unmarked.
                            if (!appIsAvailable || forceInstallation)
                            {
                                info2.NeedsInstallation = true;
                            }

                            if (info2.NeedsInstallation)
                            {
                                ProgressEvent.InstallationLogTraceMessage("Add pack " + info2.PackHeader.PackageType + " to installation list");
                            }
                            else
                            {
                                ProgressEvent.InstallationLogTraceMessage("Pack type " + info2.PackHeader.PackageType + " will not be installed.");
                            }
                            break;
                        default:
                            // Any other package type aborts before the installer list is written,
                            // because this check runs before CreateInstallerListFile in
                            // ReadContainerFile.
                            throw new UpdaterException(string.Format("CheckIfInstallationIsNeccessary: Can not install pack type {0}", info2.PackHeader.PackageType));
                    }                   
                }
            }
        }

        /// <summary>
        /// Prepares the installation.
        /// </summary>
        private void Cleanup()
        {
            this.installerList.DeleteFile();
        }
    }
}
