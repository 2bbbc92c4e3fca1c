/*
 * Classifies complete dtexec output lines into log types and keeps them in arrival order, with
 * static helpers for stepping between error lines. Add types a debug-output line directly, from
 * its severity and then its debug event name. A console line is typed by section state instead: a
 * header such as "Error:" opens a section whose type covers every later line until the matching
 * "End ..." line. Entries, Lines and BuildFilteredText read the stored pairs back.
 * GetErrorNavigationIndices picks the line positions worth jumping to, and GetAdjacentErrorIndex
 * moves from the selected one to the next.
 */
namespace Pygmy.Win;

/// <summary>
/// The type is fixed when Add runs, so later section changes never retype an entry.
/// </summary>
internal sealed record DtexecLogEntry(DtexecOutputLine Line, DtexecLogType Type);

internal sealed class DtexecLogBuffer
{
    private readonly List<DtexecLogEntry> _entries = [];
    /// <summary>
    /// Holds the type of the open console section across Add calls; Other means no section is open
    /// and severity decides instead.
    /// </summary>
    private DtexecLogType _sectionType;

    public IReadOnlyList<DtexecLogEntry> Entries => _entries;

    /// <summary>
    /// Builds a new list on every access, so callers holding one do not see later additions.
    /// </summary>
    public IReadOnlyList<DtexecOutputLine> Lines => _entries.Select(entry => entry.Line).ToList();

    /// <summary>The display text of the entries of one type, or of all entries for null, a line each.</summary>
    public string BuildFilteredText(DtexecLogType? type)
    {
        var builder = new System.Text.StringBuilder();
        foreach (var entry in _entries.Where(entry => type is null || entry.Type == type))
            builder.AppendLine(entry.Line.DisplayText);
        return builder.ToString();
    }

    /// <summary>
    /// Only error-severity lines count, and leading whitespace is ignored before the
    /// case-insensitive prefix test.
    /// </summary>
    public static bool IsStartupFailure(DtexecOutputLine line)
    {
        return line.Severity == DtexecOutputSeverity.Error
            && line.Text.TrimStart()
                .StartsWith("Failed to start ", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the line index to select next, or null when there is none. Moving past either end
    /// gives null and does not wrap; a selection that is not an error jumps to the first error for
    /// a positive direction and to the last otherwise.
    /// </summary>
    public static int? GetAdjacentErrorIndex(
        IReadOnlyList<int> errorIndices,
        int selectedIndex, int direction)
    {
        if (errorIndices.Count == 0)
            return null;
        // A lone error is returned whatever the direction, even when it is already selected.
        if (errorIndices.Count == 1)
            return errorIndices[0];

        var current = -1;
        for (var index = 0; index < errorIndices.Count; index++)
        {
            if (errorIndices[index] != selectedIndex)
                continue;

            current = index;
            break;
        }

        var target = current < 0
            ? direction > 0
                ? 0
                : errorIndices.Count - 1
            : current + direction;
        if (target < 0 || target >= errorIndices.Count)
            return null;

        return errorIndices[target];
    }

    /// <summary>
    /// Two tiers of targets: "Error:" headers and debug error lines that are not failure summaries
    /// come first. Only when there are none does it fall back to error-severity failure lines:
    /// summaries, DTExec return-code lines and startup failures.
    /// </summary>
    public static IReadOnlyList<int> GetErrorNavigationIndices(
        IReadOnlyList<DtexecOutputLine> lines)
    {
        var errorIndices = new List<int>();
        var failureIndices = new List<int>();
        for (var index = 0; index < lines.Count; index++)
        {
            var line = lines[index];
            var text = line.Text.TrimStart();
            if (text.StartsWith("Error:", StringComparison.OrdinalIgnoreCase)
                || (line.IsDebugOutput
                    && line.Severity == DtexecOutputSeverity.Error
                    && !line.IsFailureSummary))
            {
                errorIndices.Add(index);
                continue;
            }

            if (line.Severity != DtexecOutputSeverity.Error)
                continue;

            if (line.IsFailureSummary
                || text.StartsWith(
                    "DTExec: The package execution returned",
                    StringComparison.OrdinalIgnoreCase)
                || text.StartsWith(
                    "DTExec: The package validation returned",
                    StringComparison.OrdinalIgnoreCase)
                || IsStartupFailure(line))
            {
                failureIndices.Add(index);
            }
        }

        // A single "Error:" line therefore hides every failure summary from navigation.
        return errorIndices.Count > 0 ? errorIndices : failureIndices;
    }

    public DtexecLogType Add(DtexecOutputLine line)
    {
        // Partial lines are rejected with ArgumentException, because a fragment could be taken for
        // a section header or end line.
        if (line.IsPartial)
            throw new ArgumentException(
                "Only complete output lines can be added to the log buffer.",
                nameof(line));

        var text = line.Text.Trim();
        // Debug lines never read or change the section state.
        if (line.IsDebugOutput)
        {
            var type = line.Severity switch
            {
                DtexecOutputSeverity.Error => DtexecLogType.Error,
                DtexecOutputSeverity.Warning => DtexecLogType.Warning,
                _ => line.DebugEvent?.Name switch
                {
                    "OnInformation" => DtexecLogType.Information,
                    "OnProgress" => DtexecLogType.Progress,
                    "OnPipelineRowsSent" => DtexecLogType.RowsSent,
                    { } name when name.StartsWith("User:", StringComparison.OrdinalIgnoreCase)
                        => DtexecLogType.CustomEvent,
                    _ => DtexecLogType.Other,
                },
            };
            _entries.Add(new DtexecLogEntry(line, type));
            return type;
        }
        var sectionStart = GetSectionStart(text);
        // A new header replaces an open section even when that section never saw its end line.
        if (sectionStart != DtexecLogType.Other)
            _sectionType = sectionStart;

        // Inside a section the section type wins over severity, so a warning-severity line inside
        // an Error section is stored as Error.
        var effectiveType = _sectionType != DtexecLogType.Other
            ? _sectionType
            : line.Severity switch
            {
                DtexecOutputSeverity.Error => DtexecLogType.Error,
                DtexecOutputSeverity.Warning => DtexecLogType.Warning,
                _ => DtexecLogType.Other,
            };
        _entries.Add(new DtexecLogEntry(line, effectiveType));
        // The end test runs after the line is stored, so "End Error" itself keeps the Error type
        // before the section closes.
        if (IsSectionEnd(text, _sectionType))
            _sectionType = DtexecLogType.Other;

        return effectiveType;
    }

    private static DtexecLogType GetSectionStart(string text)
    {
        if (text.StartsWith("Error:", StringComparison.OrdinalIgnoreCase))
            return DtexecLogType.Error;
        if (text.StartsWith("Warning:", StringComparison.OrdinalIgnoreCase))
            return DtexecLogType.Warning;
        if (text.StartsWith("Info:", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith("Information:", StringComparison.OrdinalIgnoreCase))
            return DtexecLogType.Information;
        if (text.StartsWith("Progress:", StringComparison.OrdinalIgnoreCase))
            return DtexecLogType.Progress;
        if (text.StartsWith("CustomEvent:", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith("Custom Event:", StringComparison.OrdinalIgnoreCase))
            return DtexecLogType.CustomEvent;
        return DtexecLogType.Other;
    }

    /// <summary>
    /// Only the end text for the open section's own type closes it; "End Warning" inside an Error
    /// section leaves it open.
    /// </summary>
    private static bool IsSectionEnd(string text, DtexecLogType type)
    {
        return type switch
        {
            DtexecLogType.Error => text.Equals("End Error", StringComparison.OrdinalIgnoreCase),
            DtexecLogType.Warning => text.Equals("End Warning", StringComparison.OrdinalIgnoreCase),
            DtexecLogType.Information => text.Equals("End Info", StringComparison.OrdinalIgnoreCase)
                || text.Equals("End Information", StringComparison.OrdinalIgnoreCase),
            DtexecLogType.Progress => text.Equals("End Progress", StringComparison.OrdinalIgnoreCase),
            DtexecLogType.CustomEvent => text.Equals("End CustomEvent", StringComparison.OrdinalIgnoreCase)
                || text.Equals("End Custom Event", StringComparison.OrdinalIgnoreCase),
            _ => false,
        };
    }
}
