/*
 * Appends timestamped lines to UpdateLog.txt under the log path through a lazily created
 * singleton. Each entry reopens the file. It first rotates the file to UpdateLog.001.txt when it
 * is larger than 200000 bytes or when its first line starts with a semicolon. A SystemException
 * raised while logging is swallowed, so file-system failures in logging do not reach the caller.
 */
using System;
using System.IO;

namespace Telbezo.Evdavia.Update
{
	class UpdaterLog
	{
        private static readonly object syncObject = new object();

	    private static readonly string filePath = Path.Combine(Constants.WellKnownPaths.LogPath, "UpdateLog.txt");
	    private static readonly string backupFilePath = Path.Combine(Constants.WellKnownPaths.LogPath, "UpdateLog.001.txt");
        private static readonly string logFileDirectory = Path.GetDirectoryName(filePath);

        private static UpdaterLog instance;
	    private const string loggerName = "Updater";
        /// <summary>
        /// The lock covers only the lazy creation. AddLogEntry itself runs without a lock.
        /// </summary>
        public static UpdaterLog Instance
        {
            get
            {
                lock (syncObject)
                {
                    if (instance == null)
                    {
                        instance = new UpdaterLog();
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Creates the directory and an empty file if needed, decides on rotation, and then appends
        /// the entry followed by a line break.
        /// </summary>
        private static void AddLogEntry(string logEntry)
        {
            if (!Directory.Exists(logFileDirectory))
            {
                Directory.CreateDirectory(logFileDirectory);
            }

            if (File.Exists(filePath) == false)
            {
                File.CreateText(filePath).Close();
            }

            bool backupRequired = false;

            using (StreamReader reader = File.OpenText(filePath))
            {
                string firstLine = reader.ReadLine();
                // When the first line starts with ";", the whole file is rotated away, so the new
                // file begins with this entry.
                if (!string.IsNullOrEmpty(firstLine) && firstLine.StartsWith(";"))
                {
                    //backup log file each new installation
                    backupRequired = true;
                }
            }

            FileInfo fileInfo = new FileInfo(filePath);
            // The size is measured in bytes. Either this condition or the semicolon test alone is
            // enough to rotate.
            if (fileInfo.Length > 200000)
            {
                backupRequired = true;
            }

            if (backupRequired)
            {
                // File.Delete does not throw when the backup is absent. Only one previous log is
                // kept, and its older content is lost.
                File.Delete(backupFilePath);
                File.Move(filePath,backupFilePath);
                File.CreateText(filePath).Close();
            }

            using (StreamWriter logFile = File.AppendText(filePath))
            {
                logFile.WriteLine(logEntry);
            }
        }

        public void AddLogEntry(UpdaterLogSeverityLevel level, string logMessage)
        {
            
            try
            {
                // Entries look like "<local time> INFO Updater <message>", with four
                // fractional-second digits in the time.
                string timeAsIsoFormat = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ffff");
                string strLevel = level.ToString();
                // The three known levels get short upper-case tags. Any other level keeps its enum
                // name.
                switch(level)
                {
                    case UpdaterLogSeverityLevel.Info:
                        strLevel = "INFO";
                        break;
                    case UpdaterLogSeverityLevel.Warning:
                        strLevel = "WARN";
                        break;
                    case UpdaterLogSeverityLevel.Error:
                        strLevel = "ERROR";
                        break;
                }
                string[] logItems = new[] { timeAsIsoFormat, strLevel, loggerName, logMessage };
                AddLogEntry(string.Join(" ", logItems));
            }
            catch (SystemException)
            {
                //unfortunately our log seems to be broken. We just ignore the exception, because we 
                //do not want to crash the whole appplication only by logging things.

            }
            
        }
    }
}
