using System;

namespace Telbezo.Evdavia.Update
{
	/// <summary>
	/// This class contains the static <see cref="MessageHandler"/> event for the updates. 
	/// </summary>
	internal static class ProgressEvent
	{
		#region Fields

		public static event EventHandler<EventMessageArgs> MessageHandler;
		/// <summary>
		/// Starting at -1 means the first report is always raised, because a clamped percent can
		/// never equal -1.
		/// </summary>
		private static int lastProgress = -1;
		private static string lastMessage = string.Empty;
		private static InstallPackageHeader packageHeader;

		#endregion
		#region Methods

		public static void SetInstallPackageHeader(InstallPackageHeader header)
		{
			packageHeader = header;
		}

		/// <summary>
		/// This method fire the <see cref="MessageHandler"/> event with the specified sender and message.
		///  It performs some basic validation and filtering tips. Only messages not duplicating the last message
		///  are processed.
		/// </summary>
		/// <param name="sender">The object which sends this event.</param>
		/// <param name="message">The message.</param>
        /// <param name="percent">The progress percent.</param>
		public static void ReportProgress(object sender, string message, int percent)
		{
            // Clamping happens before the duplicate check, so 150 and 100 count as the same
            // report; for example, -5 is reported as 0.
            percent = percent > 100 ? 100 : percent;
            percent = percent < 0 ? 0 : percent;                

            // A report is dropped only when both the message and the percent match the previous
            // one. The stored values update even when no handler is attached.
            if (message != lastMessage || percent != lastProgress)
            {
                lastMessage = message;
                lastProgress = percent;
                
                // Taking a local copy prevents a null call if the last handler unsubscribes
                // between the check and the call.
                EventHandler<EventMessageArgs> messageEvent = MessageHandler; // save on the local thread stack

                if (messageEvent != null)
                {
                    // The version and type come from the header last passed to
                    // SetInstallPackageHeader; without a header, null and Undefined are sent.
                    Version version = packageHeader != null ? packageHeader.ContentVersion : null;
                    PackageType type = packageHeader != null ? packageHeader.PackageType : PackageType.Undefined;


                    ProgressEventMessage eventArgs = new ProgressEventMessage(ProgressEventMessageType.EventMessageReportProgress,
                                                                   message, percent, version, type);
                    messageEvent(sender, eventArgs);
                }
            }
		}


        /// <summary>
        /// Status messages skip the duplicate check and leave lastMessage and lastProgress
        /// unchanged.
        /// </summary>
        private static void ReportMessage(object sender, string[] message, MessageCategory category)
        {
            EventHandler<EventMessageArgs> messageEvent = MessageHandler; // save on the local thread stack

            if (messageEvent != null)
            {

                StatusEventMessage eventArgs = new StatusEventMessage(message, category);                               
                messageEvent(sender, eventArgs);
            }
        }


        private static void ReportMessage(object sender, string message1, MessageCategory category)
        {
            ReportMessage(sender, new[] {message1}, category);
        }


        /// <summary>
        /// A fresh object is used as the sender, so handlers cannot tell callers apart by sender.
        /// </summary>
        public static void ReportMessage(string message, MessageCategory category)
        {
            ReportMessage(new object(), message, category);
        }

        public static void ReportMessage(string[] message, MessageCategory category)
        {
            ReportMessage(new object(), message, category);
        }


        public static void ClearScreen()
        {
            ReportMessage(new object(), "", MessageCategory.ClearScreen);
        }

	    public static void InstallationLogTraceMessage(string message)
	    {
	        UpdaterLog.Instance.AddLogEntry(UpdaterLogSeverityLevel.Info, message);
	    }

        public static void InstallationLogErrorMessage(string message)
        {
            UpdaterLog.Instance.AddLogEntry(UpdaterLogSeverityLevel.Error, message);
        }

	    public static void InstallationLogSuccessMessage(string message)
        {
            UpdaterLog.Instance.AddLogEntry(UpdaterLogSeverityLevel.Info, message);
	    }


        #endregion
    }
}
