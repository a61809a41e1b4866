/*
 * Defines event arguments that carry screen messages and draw themselves on shell rows 0 to 3
 * through OsServicesInterface.WriteShellInfo. StatusEventMessage holds up to four text lines with
 * a category and maps them onto rows 3 down to 0. ProgressEventMessage holds a message, percent,
 * content version and package type, and lays them out differently for update and non-update
 * display. The abstract DisplayMessage lets a handler of the message event draw either kind
 * without knowing which one it holds.
 */
using System;
using System.Globalization;
using Telbezo.Evdavia.Update.OsInterface;

namespace Telbezo.Evdavia.Update
{
    internal abstract class EventMessageArgs : EventArgs
    {
        protected EventMessageArgs() { }
        public abstract void DisplayMessage(bool isUpdate);
    }

    internal class StatusEventMessage : EventMessageArgs
    {
        private readonly MessageCategory category;
        /// <summary>
        /// This defaults to an empty array. The MessageN getters return an empty string for any
        /// index past the array's length, so a short array shows blank lines.
        /// </summary>
        private readonly string[] message = new string[0];


        /// <summary>
        /// This wraps a single line as Message1, so Message2 to Message4 read as empty.
        /// </summary>
        public StatusEventMessage(string message, MessageCategory category)
        {
            this.message = new string[] { message };
            this.category = category;
        }


        /// <summary>
        /// The caller's array is kept as is, and only its first four entries are ever displayed.
        /// </summary>
        public StatusEventMessage(string[] message, MessageCategory category)
        {
            this.message = message;
            this.category = category;
        }


        /// <summary>
        /// For example, with {"Updater", "1.0"}, Message1 is "Updater", Message2 is "1.0", and
        /// Message3 and Message4 are empty.
        /// </summary>
        public string Message1
        {
            get
            {
                if (message.Length == 0) return "";
                return message[0];
            }
        }
        public string Message2
        {
            get
            {
                if (message.Length <= 1) return "";
                return message[1];
            }
        }
        public string Message3
        {
            get
            {
                if (message.Length <= 2) return "";
                return message[2];
            }
        }
        public string Message4
        {
            get
            {
                if (message.Length <= 3) return "";
                return message[3];
            }
        }
       

        public MessageCategory Category
        {
            get { return category; }
        }

        /// <summary>
        /// Message1 lands on row 3 and Message4 on row 0. Categories other than ClearScreen,
        /// Message and Warning write nothing.
        /// </summary>
        public override void DisplayMessage(bool isUpdate)
        {
            switch(Category)
            {
                // This blanks all four rows in black with the last flag off.
                case MessageCategory.ClearScreen:
                    OsServicesInterface.WriteShellInfo(0, "", System.Drawing.Color.Black, false);
                    OsServicesInterface.WriteShellInfo(1, "", System.Drawing.Color.Black, false);
                    OsServicesInterface.WriteShellInfo(2, "", System.Drawing.Color.Black, false);
                    OsServicesInterface.WriteShellInfo(3, "", System.Drawing.Color.Black, false);
                    break;
                case MessageCategory.Message:
                case MessageCategory.Warning:
                    // A warning differs only in its first line, which is written in red with the
                    // flag set. The other three lines are written exactly as for a plain message.
                    if (Category == MessageCategory.Warning)
                        OsServicesInterface.WriteShellInfo(3, Message1, System.Drawing.Color.Red, true);
                    else
                        OsServicesInterface.WriteShellInfo(3, Message1, System.Drawing.Color.Black, false);
                    OsServicesInterface.WriteShellInfo(2, Message2, System.Drawing.Color.Black, false);
                    OsServicesInterface.WriteShellInfo(1, Message3, System.Drawing.Color.Black, false);
                    OsServicesInterface.WriteShellInfo(0, Message4, System.Drawing.Color.Black, false);
                    break;
            }
           
        }
    }




    /// <summary>
    /// Contains information about the current progress handling event.
    /// </summary>
    internal class ProgressEventMessage : EventMessageArgs
    {
        #region Fields

        private readonly string message;
        private readonly int percent;
        private readonly Version version;
        private readonly ProgressEventMessageType progressEventMessageType;
        /// <summary>
        /// The constructor always overwrites this default with the passed type.
        /// </summary>
        private readonly PackageType packageType = PackageType.Undefined;

        #endregion
        #region Constructor

        /// <summary>
        /// Creates a new instance of the <see cref="ProgressEventMessage"/> class.
        /// </summary>
        /// <param name="progressEventMessageType"></param>
        /// <param name="message">The message for this update progress event.</param>
        /// <param name="percent">The percentage of work already done (0..100).</param>
        public ProgressEventMessage(ProgressEventMessageType progressEventMessageType, string message, int percent, Version version, PackageType type)
            :base()
		{
            
            
            this.progressEventMessageType = progressEventMessageType;
            this.message = message;
			this.percent = percent;
			this.version = version;
			this.packageType = type;
            
		}
        #endregion
        #region Properties

        /// <summary>
        /// Gets the progress event message type
        /// </summary>
        public ProgressEventMessageType ProgressEventMessageType
        {
            get { return progressEventMessageType; }
        }

        /// <summary>
        /// Gets the progress message.
        /// </summary>
        public string Message
        {
            get { return message; }
        }


        /// <summary>
        /// Gets the progress percent.
        /// </summary>
        public int Percent
        {
            get { return percent; }
        }


		/// <summary>
		/// Gets the version of the update image if applicable, empty version otherwise.
		/// </summary>
		public Version Version
		{
			get { return version; }
		}

		public PackageType PackageType
		{
			get { return packageType; }
		}

        #endregion

        public override void DisplayMessage(bool isUpdate)
        {
            bool printVersion = false;
            switch (PackageType)
            {
                case PackageType.OperatingSystem:
                case PackageType.Application:
                case PackageType.PALscripts:
                case PackageType.UserBackup:
                case PackageType.InstallationAppBackup:
                    printVersion = true;
                    break;
                default:
                    printVersion = false;
                    break;
            }

            
            // With isUpdate, the package line goes on row 2, the message on row 1 and progress on
            // row 0. Otherwise the message moves to row 2, progress to row 1, and row 0 is left
            // untouched.
            if (isUpdate)
            {

                string packageTypeMessage = string.Empty;
                // A null Version is printed as "?".
                if (printVersion)
                    packageTypeMessage = string.Format(CultureInfo.InvariantCulture, "Type: {0}, Version: {1}", PackageType,
                                                               Version == null ? "?" : Version.ToString());
                else if (PackageType != PackageType.Undefined)
                        packageTypeMessage = string.Format(CultureInfo.InvariantCulture, "Type: {0}", PackageType);

                OsServicesInterface.WriteShellInfo(2, packageTypeMessage);
                OsServicesInterface.WriteShellInfo(1, Message);

                // A percent of 0 or less blanks the progress row. A percent of 45 prints
                // "Progress: 45 %".
                packageTypeMessage = Percent > 0 ? string.Format(CultureInfo.InvariantCulture, "Progress: {0} %", Percent) : string.Empty;
                OsServicesInterface.WriteShellInfo(0, packageTypeMessage);
            }
            else
            {
                OsServicesInterface.WriteShellInfo(2, Message);
                
                string progress = Percent > 0 ? string.Format(CultureInfo.InvariantCulture, "Progress: {0} %", Percent) : string.Empty;
                OsServicesInterface.WriteShellInfo(1, progress);
            }

        }
    }
}
