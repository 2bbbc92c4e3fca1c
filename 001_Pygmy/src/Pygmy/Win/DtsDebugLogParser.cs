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
    /// A missing element reads as an empty string, never null.
    /// </summary>
    private static string ReadAttribute(string name, ref readonly XElement record)
        => (string?)record.Element(name) ?? "";

    private string Mask(string value)
        => DtexecCommandBuilder.MaskSensitiveValues(value, sensitiveValues);
}
