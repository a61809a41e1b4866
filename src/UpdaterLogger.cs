/*
 * Declares enums that sort updater messages, including a request to clear the screen, and that
 * rank log severity.
 */
using System.Diagnostics;            // Trace object

namespace Telbezo.Evdavia.Update
{
    internal enum MessageCategory
    {
        Message,
        Warning,
        ClearScreen
    }

    internal enum UpdaterLogSeverityLevel
    {
        Info,
        Warning,
        Error
    }
}
