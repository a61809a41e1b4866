/*
 * Installs a font package by replacing the fonts directory. The existing directory is moved to a
 * '.del' sibling, and a new one is created and filled from the package's Font folder. Each .reg
 * file copied in is applied by running WriteFontReg.exe. The registry is then saved to flash and a
 * reboot is requested. PreconditionCheck does the same move ahead of time and asks for a reboot
 * whenever a fonts directory exists.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;

using Telbezo.Evdavia.Update.OsInterface;

namespace Telbezo.Evdavia.Update
{
	[SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "Update object will alive during entire application lifetime.")]
	[SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Reviewed")]
    sealed class FontUpdater : UpdaterBase
    {
        internal FontUpdater(string packagePath) : base(packagePath)
        {
        }

        public override void PreconditionCheck(IRebootHelper rebootHelper)
        {
            if (Directory.Exists(Constants.WellKnownPaths.FontsPath))
            {
                DeleteFontDirectory();
                rebootHelper.RequestReboot();
            }
        }

        /// <summary>
        /// Any earlier '.del' copy is deleted first because Directory.Move fails when the target
        /// already exists. The current fonts directory is then renamed, not deleted, so its removal
        /// is left to a later call.
        /// </summary>
        private static void DeleteFontDirectory()
        {
            var fontTempBackupDir = Constants.WellKnownPaths.FontsPath + ".del";
            if (Directory.Exists(fontTempBackupDir))
            {
                ProgressEvent.InstallationLogTraceMessage("Delete old font directory " + fontTempBackupDir);
                Utilities.DeleteDirectory(fontTempBackupDir);
            }
            if (Directory.Exists(Constants.WellKnownPaths.FontsPath))
            {
                ProgressEvent.InstallationLogTraceMessage("Rename font directory to " + fontTempBackupDir);
                Directory.Move(Constants.WellKnownPaths.FontsPath, fontTempBackupDir);
            }
        }

        protected override void OnInstall(InstallPackage installPackage, DirectoryInfo tempContentFolder, SsmInterface ssmInterface, IRebootHelper rebootHelper)
        {
            DeleteFontDirectory();

            ProgressEvent.InstallationLogTraceMessage(string.Format("Create font directory {0}", Constants.WellKnownPaths.FontsPath));
            Directory.CreateDirectory(Constants.WellKnownPaths.FontsPath);

            // If the package has no Font folder, the new directory stays empty and the .reg loop
            // below finds nothing to apply.
            var sourceFontDir = Path.Combine(tempContentFolder.FullName, "Font");
            if (Directory.Exists(sourceFontDir))
            {
                Utilities.IterateDirectoryRecursive(new DirectoryInfo(sourceFontDir), new DirectoryInfo(Constants.WellKnownPaths.FontsPath), string.Empty,
                                                        (source, dest) => CopyFontFile(ssmInterface, source, dest));
            }

            // Only .reg files at the top level of the fonts directory are applied, with one tool
            // process per file.
            foreach (var regFile in Directory.GetFiles(Constants.WellKnownPaths.FontsPath, "*.reg"))
            {
                ProgressEvent.InstallationLogTraceMessage("Add font registry entries.");
                var regFileName = Path.GetFileName(regFile);
                // Path.Combine returns FontsPath unchanged when it is already rooted; otherwise it
                // is placed under the root, e.g. 'Fonts' becomes '\Fonts'. The same path is used
                // as working directory and as the argument's folder.
                var workingDir = Path.Combine("\\", Constants.WellKnownPaths.FontsPath);
                var regFilePath = Path.Combine(workingDir, regFileName);
                var options = "-s " + regFilePath;

                ProcessStartInfo process = new ProcessStartInfo();
                
                process.WorkingDirectory = workingDir;
                process.FileName = "FlashDisk\\Fonts\\WriteFontReg.exe";
                process.Arguments = options;

                ProgressEvent.InstallationLogTraceMessage(string.Format("calling {0} in working dir: {1}", process.FileName, process.WorkingDirectory));

                Process regeditProcess = null;

                // If the tool cannot be started, the error is only logged and the loop moves on to
                // the next file.
                try
                {
                    regeditProcess = Process.Start(process);
                }
                catch (System.ComponentModel.Win32Exception w32Exc)
                {
                    ProgressEvent.InstallationLogTraceMessage(
                            string.Format("wex.Message: {0}, wex.NativeErrorCode: {1:x8}, wex.InnerException: {2}", w32Exc.Message, w32Exc.NativeErrorCode, w32Exc.InnerException));
                }
                catch (Exception ex)
                {
                    ProgressEvent.InstallationLogTraceMessage(string.Format("ex.Message: {0}, ex.InnerException: {1}", ex.Message, ex.InnerException));
                }

                if (regeditProcess != null)
                {
                    // We can't wait forever, normally waitforexit should return quickly
                    if (!regeditProcess.WaitForExit( 2000))
                    {
                        // Reached only when the 2-second wait timed out; the second WaitForExit
                        // ensures the process has ended before ExitCode is read below.
                        regeditProcess.Kill();
                        regeditProcess.WaitForExit();
                    }

                    ProgressEvent.InstallationLogTraceMessage(string.Format("regeditProcess exit code: {0}", regeditProcess.ExitCode));

                    regeditProcess.Close();
                }
            }

            ProgressEvent.InstallationLogTraceMessage("Save Registry to Flash.");
            // Persists the registry entries written by the tool before the reboot requested next.
            SystemControl.SaveRegistryToFlash();

            rebootHelper.RequestReboot();
        }

        /// <summary>
        /// Logs and copies one source/destination pair produced by the recursive walk over the
        /// package's Font folder.
        /// </summary>
        private void CopyFontFile(SsmInterface ssmInterface, string sourceFile, string destinationFile)
        {
            ProgressEvent.InstallationLogTraceMessage(string.Format("Copy Fontfile from {0} to {1}", sourceFile, destinationFile));
            CopyFileUnencrypted(ssmInterface, sourceFile, destinationFile);
        }

        protected override void ValidatePackageType(PackageType packageType)
        {
            if (packageType != PackageType.Font)
            {
                throw new NotSupportedException("Not supported package type: " + packageType);
            }
        }

        protected override void ValidateBodySignatures(SsmInterface ssmInterface, string folder)
        {
            ValidateSignatures(ssmInterface, folder);
        }
    }
}
