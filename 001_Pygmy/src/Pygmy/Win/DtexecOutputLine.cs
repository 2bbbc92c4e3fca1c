/*
 * One captured line of dtexec output, carrying its time, severity and display flags.
 */
using System.Globalization;

namespace Pygmy.Win;

internal sealed record DtexecOutputLine(
    DateTimeOffset Timestamp,
    string Text,
    DtexecOutputSeverity Severity,
    bool IsPartial = false,
    bool IsDtexecFeedback = true)
{
    public bool ShowTimestamp { get; init; }

    /// <summary>
    /// Empty text is never prefixed; otherwise a 24-hour time with hundredths, e.g. 14:05:09.37,
    /// and a space go in front.
    /// </summary>
    public string DisplayText => !ShowTimestamp || Text.Length == 0
        ? Text
        : Timestamp.ToString("HH:mm:ss.ff", CultureInfo.InvariantCulture) + " " + Text;

    public bool IsDebugOutput { get; init; }

    public bool IsHidden { get; init; }

    public bool IsFailureSummary { get; init; }

    public DebugExecutionEvent? DebugEvent { get; init; }
}
