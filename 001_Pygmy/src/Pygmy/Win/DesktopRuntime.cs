/*
 * Describes an SSIS package prepared for a desktop run: its parameters, its connection managers
 * and the tasks offered for profiling. It also compares one task's total duration across two
 * profile runs. Compare returns null whenever the runs cannot be set side by side, so a difference
 * appears only when both runs succeeded and timed the task equally often.
 */
namespace Pygmy.Win;

internal sealed record DesktopPackageContext(
    int PackageIndex,
    string PackageEntryPath,
    string PackageDisplayName,
    string ProtectionLevel,
    IReadOnlyList<ExecutionParameter> Parameters,
    IReadOnlyList<ExecutionConnectionManager> ConnectionManagers)
{
    public IReadOnlyList<DesktopProfileTask> ProfileTasks { get; init; } = Array.Empty<DesktopProfileTask>();
}

internal sealed record DesktopProfileTask(
    string DtsId,
    string IconKey,
    string IconSvg,
    string ObjectKind = "Executable",
    string? PipelineXml = null,
    IReadOnlyList<string>? DestinationComponentNames = null)
{
    public string SourceGuid => DtsId;
}

internal sealed record ExecutionParameter(
    string Scope,
    string Name,
    string Type,
    bool Required,
    bool Sensitive,
    string Value);

internal sealed record ProfileDurationComparison(TimeSpan Difference, int PreviousRunNumber)
{
    // SAFETY: Pair by DTS object GUID rather than annotation text so task renames still compare
    // the same SSIS task; aborted or failed runs are excluded rather than mixing their timestamps.
    public static ProfileDurationComparison? Compare(ProfileRun? previous, ProfileRun? current, string sourceGuid)
    {
        if (previous is null || current is null || previous.Result.ExitCode != 0 || current.Result.ExitCode != 0 ||
            previous.Result.Canceled || current.Result.Canceled) return null;
        ProfileSpan[] previousSpans = previous.Spans.Where(span => span.SourceGuid.Equals(sourceGuid, StringComparison.OrdinalIgnoreCase)).ToArray();
        ProfileSpan[] currentSpans = current.Spans.Where(span => span.SourceGuid.Equals(sourceGuid, StringComparison.OrdinalIgnoreCase)).ToArray();
        // A task that ran a different number of times in each run is not compared, for example
        // inside a loop. Neither is a task with no spans, or one with any span missing its
        // duration or below zero.
        if (previousSpans.Length == 0 || previousSpans.Length != currentSpans.Length ||
            previousSpans.Concat(currentSpans).Any(span => span.Duration is null || span.Duration < TimeSpan.Zero)) return null;
        // Spans summing 5 s before and 8 s now give +3 s, and a negative difference means the task
        // got faster.
        return new ProfileDurationComparison(
            TimeSpan.FromTicks(currentSpans.Sum(span => span.Duration!.Value.Ticks) - previousSpans.Sum(span => span.Duration!.Value.Ticks)),
            previous.Number);
    }
}
