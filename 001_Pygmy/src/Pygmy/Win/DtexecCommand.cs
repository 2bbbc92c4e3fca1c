/*
 * Immutable records describe a candidate dtexec executable, a package target to run, and a built
 * command that keeps its arguments alongside a list of sensitive values.
 */
namespace Pygmy.Win;

internal sealed record DtexecCandidate(
    string Path,
    string DisplayName,
    string Source,
    string? Version = null,
    string? Architecture = null);

internal sealed record DtexecExecutionTarget(
    DtexecExecutionTargetKind Kind,
    string SourcePath,
    string PackageEntryPath,
    string PackageDisplayName);

internal sealed record DtexecCommand(
    string ExecutablePath,
    IReadOnlyList<string> Arguments,
    IReadOnlyList<string> SensitiveValues)
{
    public PackageExecutionEngine Engine { get; init; }

    public DtexecReportingOptions ReportingOptions { get; init; } = DtexecReportingOptions.Verbose;

    /// <summary>
    /// Parts are quoted with QuoteForDisplay and joined by single spaces; with no arguments the
    /// text ends in a trailing space.
    /// </summary>
    public string DisplayText =>
        DtexecCommandBuilder.QuoteForDisplay(ExecutablePath) + " " +
        string.Join(" ", Arguments.Select(DtexecCommandBuilder.QuoteForDisplay));
}
