/*
 * Decides from the command line which installation mode to run, drives it to the end, reports
 * failures on screen, and reboots when asked. HandleCommandLineOptions requires exactly one of the
 * c, u and b switches. It then installs either every pending pack listed in the container file or
 * a single pack file named by the file parameter. Sub-updaters receive this object as their
 * IRebootHelper. A reboot request only sets a flag, which stops the pack loop and is acted on when
 * HandleCommandLineOptions finishes. Marker files on disk record an unfinished pack installation
 * and a performed downgrade across runs.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Threading;
using Telbezo.Evdavia.Update.OsInterface;
using System.Globalization;

namespace Telbezo.Evdavia.Update
{
	/// <summary>
	/// Evaluates the command line and routes the installation work to the package specific updaters.
	/// </summary>
	public class Updater : IRebootHelper
	{
		#region Fields

		/// <summary>
		/// Set by RequestReboot. It ends the pack loop early, and OsServicesInterface.Reboot is
		/// called once HandleCommandLineOptions completes without error.
		/// </summary>
		private bool rebootRequested;

		private readonly Arguments args;
		
		#endregion

        #region Properties

	    /// <summary>
	    /// Makes DisplayUpdaterVersion show the version screen only once per Updater instance.
	    /// </summary>
	    private bool UpdaterVersionHasBeenDisplayed { get; set; }

        #endregion

        #region Constructor

        /// <summary>
		/// Creates a new instance of the <see cref="Updater"/> class.
		/// </summary>
        /// <param name="args">The command line arguments</param>
        public Updater(Arguments args)
		{
		    this.args = args;
            // A null args is logged here as an empty string. HandleCommandLineOptions rejects it
            // later.
            UpdaterLog.Instance.AddLogEntry(UpdaterLogSeverityLevel.Info, "Updater Arguments " + args);
        }

		#endregion

		#region Methods

        /// <summary>
        /// This never returns. It removes the installer list file and shows the caption, message
        /// and power-off instruction as a red warning. It then sleeps in a loop until the device is
        /// powered off.
        /// </summary>
        private void ShowUpdaterErrorMessage(String caption, String message)
		{
            //Delete Pack File List
            InstallContainer installContainer = new InstallContainer();
            installContainer.DeleteInstallerListFile();

			ProgressEvent.ClearScreen();

			// The four entries land on shell rows 3, 2, 1 and 0. The trailing empty string blanks
			// row 0.
			ProgressEvent.ReportMessage(new[] {caption, message, "Power OFF system and remove USB stick", ""}, MessageCategory.Warning);

			// infinite loop
			while (true)
			{
				Thread.Sleep(1000);
			}
		}


        private void DisplayUpdaterVersion()
        {
            if (!UpdaterVersionHasBeenDisplayed)
            {
                UpdaterVersionHasBeenDisplayed = true;
                // The executing assembly's version is shown and logged, followed by a half-second
                // pause.
                Version version = Assembly.GetExecutingAssembly().GetName().Version;
                ProgressEvent.ClearScreen();
                ProgressEvent.ReportMessage(new[] { "Updater", version.ToString() }, MessageCategory.Message);
                UpdaterLog.Instance.AddLogEntry(UpdaterLogSeverityLevel.Info, "Updater Version " + version.ToString());  
                Thread.Sleep(500);
            }
        }

		/// <summary>
		/// Evaluates command line options and routes the work to the specific installer implementations.
		/// </summary>
		/// <returns>success return 0 or error return value </returns>
		public int HandleCommandLineOptions()
		{
            // This runs before the try, so a failure here does not lead to the error screen.
            Utilities.DeleteDirectory(Constants.WellKnownPaths.InstallBackupPath); // delete backup path completely otherwise updater could run into an endless update loop problem
            string exceptionSource = ""; // Used to identify problem soure of an exception

			try
			{
				// Verify  arguments
				if(args == null)
				{
					UpdaterLog.Instance.AddLogEntry(UpdaterLogSeverityLevel.Error, "Program called without arguments");
					return -1;
				}

			    // For example, "-c" alone passes, "-c -u" fails as ambiguous, and no mode switch
			    // fails as illegal. Both failures return -1 without the error screen.
			    if (ValidateArguments() == false)
			    {
			        return -1;
			    }

                // This is set before either mode runs, because both of them work through
                // Constants.WellKnownPaths.
                Constants.WellKnownPaths.SetInstallRoot(args.Contains("flash"));

                
                if (args.Contains("c")) // Cont-file handling with optional or cont file mode
				{
                    // exceptionSource is set before the work starts, so the catch blocks can
                    // report which mode and arguments were running.
                    exceptionSource = string.Format("container file installation failed: {0}", args);
					HandleUpdateFromContFile();
				}
				else if (args.Contains("u")) // Pack-file handling with specific pack file
				{
                    exceptionSource = string.Format("PACK file installation failed: {0}", args);
					// The Arguments indexer throws KeyNotFoundException when no file parameter was
					// given. The generic catch below turns that into the error screen.
					string packFile = args["file"];
                    UpdaterLog.Instance.AddLogEntry(UpdaterLogSeverityLevel.Info, "-u -file=" + packFile + " -> Install Pack File.");
					InstallPackFile(packFile);
				}
				else
				{
					// This branch is reached for the b switch, which passes validation but has no
					// handler here.
					UpdaterLog.Instance.AddLogEntry(UpdaterLogSeverityLevel.Info,"command line argument ignored: " + args);
				}
				
			}
            catch (UpdaterException ex)
			{
                string logmessage = "Updater Exception: " + exceptionSource + ex.Message;
                UpdaterLog.Instance.AddLogEntry(UpdaterLogSeverityLevel.Error, logmessage);
                ShowUpdaterErrorMessage(exceptionSource, ex.Message);
			    return -1;
			}
            catch (IOException ex)
            {
                // Only the IOException handler also logs the stack trace.
                var logmessage = string.Format("IOException : src:{0} msg:{1}, stack:{2}", exceptionSource, ex.Message, ex.StackTrace);
                UpdaterLog.Instance.AddLogEntry(UpdaterLogSeverityLevel.Error, logmessage);
                ShowUpdaterErrorMessage(exceptionSource, ex.Message);
                return -1;
            }
			catch (Exception ex)
			{
                string logmessage = "Generic Exception : " + exceptionSource + ex.Message;
                UpdaterLog.Instance.AddLogEntry(UpdaterLogSeverityLevel.Error, logmessage);
                ShowUpdaterErrorMessage(exceptionSource, ex.Message);
			    return -1;
			}

			// This is reached only on success, so a reboot requested before a failure is not
			// performed.
			if (rebootRequested)
			{
                OsServicesInterface.Reboot();
			}

            return 0;
		}


	    /// <summary>
	    /// Counts the mode switches c, u and b. Exactly one of them must be present.
	    /// </summary>
	    private bool ValidateArguments()
        {
            int count = 0;

            if (args.Contains("c"))
            {
                ++count;
            }

            if (args.Contains("u"))
            {
                ++count;
            }

            if (args.Contains("b"))
            {
                ++count;
            }

            if (count == 0)
            {
                UpdaterLog.Instance.AddLogEntry(UpdaterLogSeverityLevel.Error, "Program called with illegal arguments: " + args);
                return false;
            }

            if(count > 1)
            {
                UpdaterLog.Instance.AddLogEntry(UpdaterLogSeverityLevel.Error, "Program called with ambiguous arguments: " + args);
                return false;
            }
	        
            return true;
        }


        /// <summary>
        /// Creates or truncates the empty marker for a pack installation in progress.
        /// PreconditionCheck finds it on the next run if this run did not reach the matching
        /// delete.
        /// </summary>
        private void CreateInstallPackfileMarkerFile()
        {
            using (File.CreateText(Constants.WellKnownPaths.InstallPackfileFilePath))
            { }
        }


        private void DeleteInstallPackfileMarkerFile()
        {
            if (File.Exists(Constants.WellKnownPaths.InstallPackfileFilePath))
            {
                File.Delete(Constants.WellKnownPaths.InstallPackfileFilePath);
            }
        }

        /// <summary>
        /// Creates ConfigDataPath if needed, leaves an empty DowngradeDone.txt in it, and logs the
        /// file's path.
        /// </summary>
        private void CreateDowngradeDoneMarkerFile()
        {
            if (!Directory.Exists(Constants.WellKnownPaths.ConfigDataPath))
            {
                Directory.CreateDirectory(Constants.WellKnownPaths.ConfigDataPath);
            }

            File.CreateText(Path.Combine(Constants.WellKnownPaths.ConfigDataPath, "DowngradeDone.txt")).Close();
            ProgressEvent.InstallationLogTraceMessage(String.Format("IsDowngrade: File {0} was created to indicate downgrade was done", Path.Combine(Constants.WellKnownPaths.ConfigDataPath, "DowngradeDone.txt")));
        }

        /// <summary>
        /// UpdaterException calls this during its cleanup. It does nothing when the file is absent.
        /// </summary>
        public static void DeleteDowngradeDoneMarkerFile()
        {
            if (File.Exists(Path.Combine(Constants.WellKnownPaths.ConfigDataPath, "DowngradeDone.txt")))
            {
                File.Delete(Path.Combine(Constants.WellKnownPaths.ConfigDataPath, "DowngradeDone.txt"));
            }
        }

        #region Automatic Software Update
        /// <summary>
        /// Runs the precondition check of every pack in the container that still needs
        /// installation, before any pack is installed. A marker left from an earlier run is cleared
        /// first, together with the installer list file.
        /// </summary>
        private void PreconditionCheck(InstallContainer installContainer)
        {
            if (File.Exists(Constants.WellKnownPaths.InstallPackfileFilePath)) 
            {
                //if last run was not successful: 
                //remove the installer list file and the marker file
                installContainer.DeleteInstallerListFile();
                File.Delete(Constants.WellKnownPaths.InstallPackfileFilePath);
            }

            CreateInstallPackfileMarkerFile();

            // If the container file cannot be read, no check runs, and the marker is simply
            // recreated and deleted.
            if (installContainer.ReadContainerFile())
            {
                DisplayUpdaterVersion();
                foreach (ContainerFile.PackInstallInfo packInstallInfo in installContainer.PackageInstallList)
                {
                    if(packInstallInfo.NeedsInstallation)
                    {                        
                        // Each check receives this Updater, and HandleUpdateFromContFile tests
                        // rebootRequested right after this method returns.
                        UpdaterFactory.CreateUpdater(packInstallInfo.PackHeader, packInstallInfo.PackFile).PreconditionCheck(this);
                    }
                }
            }
            // This is reached only when every check returned normally. An exception leaves the
            // marker for the next run.
            DeleteInstallPackfileMarkerFile();
        }
        #endregion

        /// <summary>
        /// Tries to install all specified update packages from their specified paths in the CONT file.
        /// CONT-Files can contain multiple packages
        /// Contfile installation is searched in the well known path.
        /// </summary>
	    private void HandleUpdateFromContFile()
        {
            // Read the "well known CONT" file.
            InstallContainer installContainer = new InstallContainer(); 

            //Start Automatic Software Update
            this.PreconditionCheck(installContainer);

            //if downgrade -> create Downgraded file
            if (installContainer.IsDowngradeWhichWillBeInstalled())
            {
                // The downgrade marker is written before the reboot test, so it exists even when
                // the precondition stage requests a reboot.
                this.CreateDowngradeDoneMarkerFile();
            }
            
            //if ASU -> reboot
            if(rebootRequested)
            {
                // Returning with rebootRequested set skips all installation, and
                // HandleCommandLineOptions then reboots.
                ProgressEvent.InstallationLogTraceMessage("Reboot Roboter after Precondition Check");
                ProgressEvent.ReportProgress(this, "Reboot!", 0);
                Thread.Sleep(2000);
                return;
            }

            //End Automatic Software Update
            CreateInstallPackfileMarkerFile();
            // Records whether at least one pack was installed. Only this flag decides whether a
            // reboot is requested after the loop.
            bool packfileInstalled = false;
            do
            {
                // Each pass takes the next pack from the container. A null or empty result ends
                // the loop, as does a reboot request set during InstallPackFile.
                string currentPackFile = installContainer.GetNextPackFileToInstall();
                if (string.IsNullOrEmpty(currentPackFile))
                {
                    break;
                }
                
                DisplayUpdaterVersion();
                InstallPackFile(currentPackFile);
                packfileInstalled = true;

            } while (!rebootRequested);

            // This is not reached if InstallPackFile throws, so the marker then survives for
            // PreconditionCheck on the next run.
            DeleteInstallPackfileMarkerFile();

            if (packfileInstalled)
            {
                // Only the log text depends on whether packs remain. Either way, a reboot is
                // requested below.
                if (installContainer.IsInstallationListEmpty())
                {
                    ProgressEvent.InstallationLogTraceMessage("Installation finished. Reboot Roboter");
                }
                else
                {
                    ProgressEvent.InstallationLogTraceMessage("Reboot Roboter");
                }

                // Progress 0 makes ProgressEventMessage show "Reboot!" with an empty progress
                // line.
                ProgressEvent.ReportProgress(this, "Reboot!", 0);
                Thread.Sleep(2000);
                RequestReboot();
            }
	    }


        /// <summary>
        /// Every failure leaves as an UpdaterException: a missing name or file, an unreadable
        /// header, or any exception from the sub-updater. A Win32Exception also adds its ErrorCode
        /// to the text.
        /// </summary>
        private void InstallPackFile(string packFileName)
        {
            ProgressEvent.InstallationLogTraceMessage("Install pack file " + packFileName);

            if (string.IsNullOrEmpty(packFileName))
                throw new UpdaterException("Install package file was not specified");

            if (!File.Exists(packFileName))
                throw new UpdaterException("Specified install package does not exist: " + packFileName);

            InstallPackageHeader installPackageHeader = null;
            try
            {
                // The header is used only in messages. The updater itself is created from the file
                // name.
                installPackageHeader = InstallPackage.InstallPackageHeaderFromFile(packFileName); 
            }
            catch(Exception exc)
            {
                throw new UpdaterException(string.Format(CultureInfo.InvariantCulture, "Package header corrupt: {0}: {1}", packFileName, exc.Message), exc);
            }


            try
            {
                ProgressEvent.InstallationLogTraceMessage("Install package " + installPackageHeader);
                var updater = UpdaterFactory.CreateUpdater(packFileName); 
                updater.Install(this);
            }
            catch (Win32Exception exc)
            {
                throw new UpdaterException(string.Format(CultureInfo.InvariantCulture, "Installation failed for {0}: {1}, Win32Exception ErrorCode: {2}", installPackageHeader, exc.Message, exc.ErrorCode), exc); 
            }
            catch (Exception exc)
            {
                // An UpdaterException from the sub-updater is also caught and wrapped here, so the
                // cleanup in the UpdaterException constructors runs again for the new exception.
                throw new UpdaterException(string.Format(CultureInfo.InvariantCulture, "Installation failed for {0}: {1}", installPackageHeader, exc.Message), exc); 
            }
            
            // This is logged only when Install returned without throwing.
            ProgressEvent.InstallationLogSuccessMessage(string.Format(CultureInfo.InvariantCulture, "package {0} installed.", installPackageHeader));   
        }


	    /// <summary>
	    /// IRebootHelper member. It only records the request, and the reboot itself happens at the
	    /// end of HandleCommandLineOptions.
	    /// </summary>
	    public void RequestReboot()
		{
			rebootRequested = true;
		}


		#endregion
	}
}
