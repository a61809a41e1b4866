/*
 * Exception type for failures in backup components. The message-only constructor appends the
 * thread's last recorded Win32 error code, while the other constructors pass their arguments
 * through unchanged.
 */
using System;
using System.Runtime.InteropServices;

namespace Telbezo.Evdavia.Update
{
	/// <summary>
	/// An exception thrown by any component called by the updater.
	/// </summary>
	public class BackuperException : Exception
	{
        #region Ctor

        public BackuperException()
        {}


        public BackuperException(string message)
            : base(AddWin32ErrCode(message))
        { }


        public BackuperException(string message, Exception innerException)
            : base(message, innerException)
        { }

        #endregion
        #region private methods
        private static string AddWin32ErrCode(string message)
        {
            // This is the last error set by a P/Invoke call, which may be unrelated to the failure
            // being reported.
            int err = Marshal.GetLastWin32Error();
            return string.Format("{0}, Win32Err:{1}", message, err);
        }
        #endregion
    }
}
