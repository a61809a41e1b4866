/*
 * Installs a registry package. The precondition step removes the existing registry directory;
 * OnInstall then recreates it, copies the package contents into it, imports each top-level .reg
 * file by running regedit silently, saves the registry to flash and requests a reboot. Package
 * type and body signature checks follow the UpdaterBase pattern shared by the other updaters,
 * accepting only Registry packages.
 */
namespace Telbezo.Evdavia.Update
{
    using System.Diagnostics;
    using System.IO;
    using System;
    using ComponentModel = System.ComponentModel;
    using Telbezo.Evdavia.Update.OsInterface;

    internal sealed class RegistryUpdater : UpdaterBase
    {
        internal RegistryUpdater(string packagePath)
            : base(packagePath)
        {
        }

        /// <summary>
        /// Checks if assumptions are fullfilled before the install procedure itself starts.
        /// This is especially useful if a reboot is required.
        /// </summary>
        /// <param name="rebootHelper">Rebooter to request a reboot in case.</param>
        public override void PreconditionCheck(IRebootHelper rebootHelper)
        {
            // Clearing the directory before installing keeps .reg files from an earlier package
            // from being imported again, since OnInstall imports every .reg file it finds there.
            if (Directory.Exists(Constants.WellKnownPaths.RegistryPath))
            {
                ProgressEvent.InstallationLogTraceMessage("Delete registry directory " + Constants.WellKnownPaths.RegistryPath + ".");
                Utilities.DeleteDirectory(Constants.WellKnownPaths.RegistryPath);
            }
        }

        protected override void OnInstall(InstallPackage installPackage, DirectoryInfo tempContentFolder, SsmInterface ssmInterface, IRebootHelper rebootHelper)
        {
            // create new registry directory
            ProgressEvent.InstallationLogTraceMessage(string.Format("Create registry directory {0}.", Constants.WellKnownPaths.RegistryPath));
            Directory.CreateDirectory(Constants.WellKnownPaths.RegistryPath);

            // Mirrors the unpacked package tree into the registry directory, copying each file
            // through CopyRegistryFile.
            Utilities.IterateDirectoryRecursive(
                    tempContentFolder,
                    new DirectoryInfo(Constants.WellKnownPaths.RegistryPath), 
                    string.Empty,
                    (source, dest) => this.CopyRegistryFile(ssmInterface, source, dest));

            // Do it.
            foreach (string file in Directory.GetFiles(Constants.WellKnownPaths.RegistryPath, "*.reg"))
            {
                // Only .reg files directly in the registry directory are imported, because
                // GetFiles is called without a recursive search option; files copied into
                // subfolders are left alone.
                ProgressEvent.InstallationLogTraceMessage("Add registry file: " + file + ".");

                Process regeditProcess = null;
                // The /S switch makes regedit import without prompting, and the path is quoted so
                // a name with spaces stays one argument.
                var args = "/S \"" + file + "\"";
                var startInfo = new ProcessStartInfo();
                startInfo.WorkingDirectory = @"\Windows";
                startInfo.FileName = @"\Windows\regedit.exe";
                startInfo.Arguments = args;
                ProgressEvent.InstallationLogTraceMessage(string.Format("Calling {0} in working dir: {1} with args: {2}.", startInfo.FileName, startInfo.WorkingDirectory, startInfo.Arguments));

                try
                {
                    regeditProcess = Process.Start(startInfo);
                }
                catch (Exception ex)
                {
                    // A failed start is logged with its inner exceptions, and the file is skipped
                    // below, so one bad file does not stop the remaining imports.
                    this.RecordExceptions(ex);
                }

                if (regeditProcess == null)
                {
                    continue;
                }

                // Each import gets two seconds. A process still running after that is killed, and
                // the second wait makes sure it has exited before ExitCode is read, since reading
                // ExitCode would otherwise throw.
                bool processExitedInTime = regeditProcess.WaitForExit(2000);
                if (!processExitedInTime)
                {
                    regeditProcess.Kill();
                    regeditProcess.WaitForExit();
                }

                if (regeditProcess.ExitCode == 0)
                {
                    ProgressEvent.InstallationLogTraceMessage(string.Format("RegeditProcess exit code: {0}.", regeditProcess.ExitCode));
                }
                else
                {
                    // A non-zero exit code is only logged as an error; the install continues and
                    // still reboots.
                    ProgressEvent.InstallationLogErrorMessage(string.Format("RegeditProcess exit code: {0}.", regeditProcess.ExitCode));
                }

                regeditProcess.Close();
            }

            ProgressEvent.InstallationLogTraceMessage("Saving registry to flash.");
            // The registry is saved to flash after all imports and before the reboot is requested.
            SystemControl.SaveRegistryToFlash();

            ProgressEvent.InstallationLogTraceMessage("Request reboot.");
            rebootHelper.RequestReboot();
        }

        protected override void ValidatePackageType(PackageType packageType)
        {
            // Check registry package type(s).
            if (packageType != PackageType.Registry)
            {
                throw new System.NotSupportedException("Not supported package type: " + packageType);
            }
        }

        protected override void ValidateBodySignatures(SsmInterface ssmInterface, string folder)
        {
            this.ValidateSignatures(ssmInterface, folder);
        }

        private void CopyRegistryFile(SsmInterface ssmInterface, string sourceFile, string destinationFile)
        {
            ProgressEvent.InstallationLogTraceMessage(string.Format("Copy registry file from {0} to {1}", sourceFile, destinationFile));

            this.CopyFileUnencrypted(ssmInterface, sourceFile, destinationFile);
        }

        private void RecordExceptions(Exception ex)
        {
            // Walks the InnerException chain so that each nested cause gets its own log line.
            while (ex != null)
            {
                string message = string.Format("    Message: {0}", ex.Message);

                ComponentModel.Win32Exception win32Exception = ex as ComponentModel.Win32Exception;
                if (win32Exception != null)
                {
                    // Win32 errors add the native code as eight hex digits; for example, 2 is
                    // written as 00000002.
                    message += string.Format(", NativeErrorCode: {0:x8}", win32Exception.NativeErrorCode);
                }

                ProgressEvent.InstallationLogErrorMessage(message);    
                ex = ex.InnerException;
            }
        }
    }
}
