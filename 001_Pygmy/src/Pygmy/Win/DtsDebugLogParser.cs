using System.Text.Json;
using System.Xml.Linq;

namespace Pygmy.Win;

/// <summary>Converts Pygmy's built-in DTS Debug Host records into existing profile spans and component rows.</summary>
internal sealed class DtsDebugLogParser(
    IReadOnlyList<string> sensitiveValues,
    DtexecReportingOptions reportingOptions = DtexecReportingOptions.Verbose)
{
    /// <summary>
    /// The trailing tab belongs to the marker, so a match needs the tab as well as the text.
    /// </summary>
    public const string EventPrefix = "PYGMY_DEBUG_EVENT\t";
    private readonly Dictionary<(string ScopeId, string BufferName, string Metric), long> _rows = new();

    /// <summary>
    /// Reads one output line of the debug host: EventPrefix followed by an XML record whose child
    /// elements hold the event's fields. Other lines, and records that are not XML, give null.
    /// The line is hidden when the reporting options leave its event type out.
    /// </summary>
    public DtexecOutputLine? ParseLine(string text, DateTimeOffset timestamp)
    {
        if (!text.StartsWith(EventPrefix, StringComparison.Ordinal))
            return null;

        XElement record;
        try
        {
            record = XElement.Parse(text[EventPrefix.Length..]);
        }
        catch (System.Xml.XmlException)
        {
            return null;
        }

        var debugEvent = new DebugExecutionEvent(
            ReadAttribute("Name", ref record),
            ReadAttribute("SourceName", ref record),
            ReadAttribute("SourceGuid", ref record),
            ReadAttribute("ExecutionGuid", ref record),
            ReadAttribute("StartTime", ref record),
            ReadAttribute("EndTime", ref record),
            ReadAttribute("DataCode", ref record),
            Mask(ReadAttribute("Message", ref record)));
        var (severity, reportedBy) = debugEvent.Name switch
        {
            "OnError" or "OnTaskFailed" => (DtexecOutputSeverity.Error, DtexecReportingOptions.Errors),
            "OnWarning" => (DtexecOutputSeverity.Warning, DtexecReportingOptions.Warnings),
            "OnInformation" => (DtexecOutputSeverity.Information, DtexecReportingOptions.Information),
            "OnProgress" => (DtexecOutputSeverity.Normal, DtexecReportingOptions.Progress),
            "OnPipelineRowsSent" => (DtexecOutputSeverity.Normal, DtexecReportingOptions.RowsSent),
            { } name when name.StartsWith("User:", StringComparison.OrdinalIgnoreCase) => (DtexecOutputSeverity.Normal, DtexecReportingOptions.CustomEvents),
            _ => (DtexecOutputSeverity.Normal, DtexecReportingOptions.Verbose)
        };
        string message = debugEvent.Message.Length == 0 ? "" : ": " + debugEvent.Message;
        return new DtexecOutputLine(timestamp, $"[{debugEvent.Name}] {debugEvent.SourceName}{message}", severity)
        {
            IsDebugOutput = true,
            DebugEvent = debugEvent,
            IsHidden = severity != DtexecOutputSeverity.Error
                && !reportingOptions.HasFlag(DtexecReportingOptions.Verbose)
                && !reportingOptions.HasFlag(reportedBy)
        };
    }

    /// <summary>
    /// A missing element reads as an empty string, never null.
    /// </summary>
    private static string ReadAttribute(string name, ref readonly XElement record)
        => (string?)record.Element(name) ?? "";

    private string Mask(string value)
        => DtexecCommandBuilder.MaskSensitiveValues(value, sensitiveValues);
}
