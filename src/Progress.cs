/*
 * Declares a copy progress callback that takes an int progress value, and two kinds of progress
 * event message.
 */
namespace Telbezo.Evdavia.Update
{
    public delegate void CopyProgressCallback(int progressPercent);    

    internal enum ProgressEventMessageType
    {
        EventMessageReportProgress,
        EventMessageReportMessage
    }
}
