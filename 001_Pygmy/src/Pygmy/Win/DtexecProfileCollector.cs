/*
 * Turns dtexec output into timed spans per task and into pipeline statistics. AddLine collects
 * fields from structured debug events or from console "Log:" ... "End Log" blocks into one shared
 * field dictionary, then AddEvent acts on them. Pipeline events feed a PipelineProfileData kept
 * per upper-cased source and execution GUID pair. OnPreExecute opens a span and OnPostExecute
 * closes the most recently opened span for the same pair. Statistics and ProfileRun later read the
 * spans.
 */
using System.Globalization;

namespace Pygmy.Win;

/// <summary>
/// The GUIDs keep the spelling they arrived with; every grouping over them is case-insensitive.
/// </summary>
internal sealed record ProfileSpan(
    string SourceGuid,
    string SourceName,
    string ExecutionGuid,
    DateTimeOffset StartedAt,
    DateTimeOffset? EndedAt)
{
    /// <summary>
    /// Null while the span is still open.
    /// </summary>
    public TimeSpan? Duration => EndedAt - StartedAt;
}

internal sealed class DtexecProfileCollector
{
    private bool _inLog;
    /// <summary>
    /// Set after a Message field so that following lines without a known field name are appended to
    /// the message.
    /// </summary>
    private bool _inMessage;
    private readonly IReadOnlyList<DesktopProfileTask> _tasks;
    private readonly List<ProfileSpan> _spans = [];
    /// <summary>
    /// Open spans are stacked by index per upper-cased pair, so repeated pre-execute events for one
    /// pair close last-in-first-out.
    /// </summary>
    private readonly Dictionary<(string Source, string Execution), Stack<int>> _open = new();
    private readonly Dictionary<string, string> _fields = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<(string Source, string Execution), PipelineProfileData> _pipelines = new();

    public DtexecProfileCollector(IReadOnlyList<DesktopProfileTask>? tasks = null)
    {
        _tasks = tasks ?? [];
    }

    /// <summary>
    /// Recomputed on each access. Spans are grouped by source and then execution; an execution with
    /// no pipeline events contributes empty statistics.
    /// </summary>
    public IReadOnlyDictionary<string, ProfileStatistics> Statistics =>
        _spans.GroupBy(span => span.SourceGuid, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => ProfileStatistics.Aggregate(
                group.GroupBy(span => span.ExecutionGuid, StringComparer.OrdinalIgnoreCase)
                    .Select(execution =>
                    {
                        // Keys are upper-cased here because _pipelines was filled with upper-cased
                        // keys, while the group keys keep their first-seen spelling.
                        if (!_pipelines.TryGetValue(
                                (group.Key.ToUpperInvariant(), execution.Key.ToUpperInvariant()),
                                out var pipeline))
                            return new ProfileStatistics(null, null, null, null, null, null, 0, null);

                        // Spans of 2 s and 3 s give 5 s; a single open span makes the total null.
                        TimeSpan? totalRuntime = execution.Any(span => span.Duration is null)
                            ? null
                            : TimeSpan.FromTicks(execution.Sum(span => span.Duration!.Value.Ticks));
                        return pipeline.GetStatistics(totalRuntime);
                    })), StringComparer.OrdinalIgnoreCase);
    public IReadOnlyList<ProfileSpan> Spans => _spans;

    public void AddLine(DtexecOutputLine line)
    {
        if (line.IsPartial)
            return;

        if (line.DebugEvent is { } debugEvent)
        {
            // Fields are cleared before and after so a debug event never mixes with leftovers from
            // a console log block in progress; that block ends here.
            _fields.Clear();
            _inLog = _inMessage = false;
            _fields["Name"] = debugEvent.Name;
            _fields["Source Name"] = debugEvent.SourceName;
            _fields["Source GUID"] = debugEvent.SourceGuid;
            _fields["Execution GUID"] = debugEvent.ExecutionGuid;
            _fields["Start Time"] = debugEvent.StartTime;
            _fields["Message"] = debugEvent.Message;
            AddEvent();
            _fields.Clear();
            return;
        }
        string text = line.Text.Trim();
        // A new "Log:" discards fields from a block that never reached "End Log".
        if (text == "Log:")
        {
            _fields.Clear();
            _inLog = true;
            _inMessage = false;
            return;
        }
        if (!_inLog)
        {
            return;
        }
        if (text == "End Log")
        {
            AddEvent();
            _fields.Clear();
            _inLog = false;
            return;
        }
        // The name is the text before the first colon; a colon at the start leaves it empty.
        int separator = text.IndexOf(':');
        string name = separator > 0 ? text[..separator].Trim() : string.Empty;
        bool known = name is "Name" or "Source Name" or "Source GUID" or "Execution GUID"
            or "Start Time" or "End Time" or "Data Code" or "Message";
        // "Message: Load failed" followed by "column x bad" gives the message "Load failed\ncolumn
        // x bad"; an unknown "Column: x" is appended the same way.
        if (_inMessage && !known)
        {
            _fields["Message"] += "\n" + text;
            return;
        }
        // A known field ends message continuation unless it is Message itself; unknown lines
        // outside a message are dropped.
        if (separator > 0 && known)
        {
            _fields[name] = text[(separator + 1)..].Trim();
            _inMessage = name == "Message";
        }
    }

    private void AddEvent()
    {
        if (!_fields.TryGetValue("Name", out var eventName))
        {
            return;
        }
        if (eventName.StartsWith("User:", StringComparison.OrdinalIgnoreCase))
        {
            // Removes the five-character "User:" prefix so user events match the plain names
            // below.
            eventName = eventName[5..].Trim();
        }
        // Pipeline events need both GUIDs and a Message. Their data object is created on the first
        // event, seeded from the task whose DtsId matches the source, or with nulls when none
        // matches.
        if (_fields.TryGetValue("Source GUID", out var pipelineSource)
            && _fields.TryGetValue("Execution GUID", out var execution)
            && _fields.TryGetValue("Message", out var message)
            && eventName is "OnPipelineRowsSent" or "BufferSizeTuning"
                or "PipelineExecutionPlan" or "PipelineInitialization")
        {
            var pipelineKey = (pipelineSource.ToUpperInvariant(),
                execution.ToUpperInvariant());
            if (!_pipelines.TryGetValue(pipelineKey, out var pipeline))
            {
                var task = _tasks.FirstOrDefault(task =>
                    task.DtsId.Equals(pipelineSource, StringComparison.OrdinalIgnoreCase));
                pipeline = new PipelineProfileData(task?.PipelineXml, task?.DestinationComponentNames);
                _pipelines.Add(pipelineKey, pipeline);
            }
            pipeline.AddEvent(eventName, message);
            return;
        }
        // Spans come only from pre/post events with a parseable Start Time; a post event's Start
        // Time is used as the span's end.
        if (eventName is not ("OnPreExecute" or "OnPostExecute")
            || !_fields.TryGetValue("Source GUID", out var sourceGuid)
            || !_fields.TryGetValue("Execution GUID", out var executionGuid)
            || !_fields.TryGetValue("Start Time", out var startTimeText)
            || !TryParseTime(startTimeText, out var time))
        {
            return;
        }

        var key = (sourceGuid.ToUpperInvariant(), executionGuid.ToUpperInvariant());
        if (eventName == "OnPreExecute")
        {
            // Taken before Add so it is the new span's index.
            var spanIndex = _spans.Count;
            _spans.Add(new ProfileSpan(
                sourceGuid,
                _fields.GetValueOrDefault("Source Name") ?? sourceGuid,
                executionGuid,
                time,
                null));
            if (!_open.TryGetValue(key, out var indices))
            {
                indices = new Stack<int>();
                _open.Add(key, indices);
            }
            indices.Push(spanIndex);
            return;
        }

        // A post event with no open span for its pair is ignored.
        if (!_open.TryGetValue(key, out var stack) || stack.Count == 0)
            return;

        var index = stack.Pop();
        // The index is popped even when the end is earlier than the start; that span then stays
        // open for good.
        if (time >= _spans[index].StartedAt)
            _spans[index] = _spans[index] with { EndedAt = time };
    }

    /// <summary>
    /// Tries the current culture first, then the invariant one; AssumeLocal gives text without an
    /// offset the local offset.
    /// </summary>
    private static bool TryParseTime(string value, out DateTimeOffset time)
    {
        return DateTimeOffset.TryParse(
                   value,
                   CultureInfo.CurrentCulture,
                   DateTimeStyles.AssumeLocal,
                   out time)
               || DateTimeOffset.TryParse(
                   value,
                   CultureInfo.InvariantCulture,
                   DateTimeStyles.AssumeLocal,
                   out time);
    }
}

/// <summary>
/// Pairs one run's number and result with its spans; Statistics is empty unless set on creation.
/// </summary>
internal sealed record ProfileRun(
    int Number,
    DtexecExecutionResult Result,
    IReadOnlyList<ProfileSpan> Spans)
{
    public IReadOnlyDictionary<string, ProfileStatistics> Statistics { get; init; } =
        new Dictionary<string, ProfileStatistics>();

    /// <summary>One timing per task, its spans summed; final once every span of it has ended.</summary>
    public IReadOnlyList<ProfileTaskTiming> Tasks => Spans
        .GroupBy(span => span.SourceGuid, StringComparer.OrdinalIgnoreCase)
        .Select(group => new ProfileTaskTiming(
            group.First().SourceName,
            group.Key,
            TimeSpan.FromTicks(group.Sum(span => span.Duration?.Ticks ?? 0)),
            group.All(span => span.EndedAt is not null)))
        .ToList();
}

/// <summary>
/// When IsFinal is false, ElapsedTime leaves out the still-open spans, which count as zero.
/// </summary>
internal sealed record ProfileTaskTiming(string Task, string SourceGuid, TimeSpan ElapsedTime, bool IsFinal);

internal sealed record SelectedProfileRunExport(int RunNumber, ProfileRun Run);
