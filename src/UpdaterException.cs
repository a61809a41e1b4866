/*
 * Exception for updater failures that cleans up on construction. Every constructor deletes the
 * downgrade marker file and the installation temp directory, so just creating one has file-system
 * side effects. The message-only constructor also appends the thread's last Win32 error code to
 * the text.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Telbezo.Evdavia.Update
{
	/// <summary>
	/// An exception thrown by any component called by the updater.
	/// </summary>
	public class UpdaterException : Exception
	{
		#region Ctor

		public UpdaterException()
		{
            ClearAfterException();
		}


		public UpdaterException(string message)
			: base(AddWin32ErrCode(message))
		{
            ClearAfterException();
		}


		public UpdaterException(string message, Exception innerException)
			: base(message, innerException)
        {
            ClearAfterException();
		}


		#endregion
        #region private methods
        private static string AddWin32ErrCode(string message)
        {
            // For example, "Hash is wrong" becomes "Hash is wrong, Win32Err:5" when the last
            // recorded P/Invoke error was 5. The code may come from an unrelated earlier call.
            int err = Marshal.GetLastWin32Error();
            return string.Format("{0}, Win32Err:{1}", message, err);
        }

        /// <summary>
        /// Only IOException is caught and logged. Any other exception from the deletion leaves the
        /// constructor.
        /// </summary>
        private void ClearAfterException()
        {
            //Clear DowngradeDone file & directory content (if exists) when an UpdaterException is thrown
            try
            {
                UpdaterLog.Instance.AddLogEntry(UpdaterLogSeverityLevel.Info, String.Format("calling DeleteDowngradeDoneMarkerFile() and deleting content of {0}", Constants.WellKnownPaths.InstallationTempPath));
                Updater.DeleteDowngradeDoneMarkerFile();
                Utilities.DeleteDirectory(Constants.WellKnownPaths.InstallationTempPath);
            }
            catch (IOException ex)
            {
                UpdaterLog.Instance.AddLogEntry(UpdaterLogSeverityLevel.Error, String.Format("ClearAfterException failed with message {0} while accessing the file system!", ex.Message));
            } 
        }
        #endregion
    }
}
