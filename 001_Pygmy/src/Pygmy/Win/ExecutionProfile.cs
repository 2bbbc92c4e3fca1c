/*
 * Holds the options of one package run: the run mode, the engine, DTEXEC reporting flags, the log
 * and output categories, and the per-package ExecutionProfile. ApplyRunMode sets RunMode,
 * ValidateOnly and ProfileRuns together so they stay consistent. The override lists start empty
 * rather than null, so callers can add to them without checking.
 */
namespace Pygmy.Win;

internal enum DtexecRunMode
{
    Execute,
    Validate,
    Profile
}

/// <summary>Stored by name in settings and profiles.</summary>
internal enum PackageExecutionEngine
{
    DtexecExe,
    Dtexec,
    VisualStudioDebug
}

internal enum DtexecExecutionTargetKind
{
    File,
    Project
}

internal enum DtexecOutputSeverity
{
    Normal,
    Information,
    Success,
    Warning,
    Error
}

internal enum DtexecLogType
{
    Other = 0,
    Error,
    Warning,
    Information,
    Progress,
    CustomEvent,
    RowsSent
}

/// <summary>The event types DTEXEC's /Rep switch reports; Verbose is its own switch letter.</summary>
[Flags]
internal enum DtexecReportingOptions
{
    /// <summary>
    /// Flags combine by bitwise OR, for example Errors | Warnings | Progress = 1 + 2 + 8 = 11.
    /// </summary>
    None = 0,
    Errors = 1,
    Warnings = 2,
    CustomEvents = 4,
    Progress = 8,
    Information = 16,
    RowsSent = 32,
    Verbose = 64
}

/// <summary>The settings of the execute dialog, stored per package by ExecutionProfileStore.</summary>
internal sealed class ExecutionProfile
{
    /// <summary>
    /// Kept as the enum value; the dialog's engine selector maps only to DtexecExe or
    /// VisualStudioDebug.
    /// </summary>
    public PackageExecutionEngine Engine { get; set; }
    public string? VisualStudioInstanceId { get; set; }
    public string? TargetServerVersion { get; set; }
    public string? DtexecPath { get; set; }
    /// <summary>
    /// Derived from RunMode by ApplyRunMode: true only for Validate.
    /// </summary>
    public bool ValidateOnly { get; set; }
    public DtexecRunMode RunMode { get; set; }
    /// <summary>
    /// Defaults to 1, so a profile that was never set up still asks for one run.
    /// </summary>
    public int ProfileRuns { get; set; } = 1;
    /// <summary>
    /// Null when no reporting choice has been saved.
    /// </summary>
    public DtexecReportingOptions? ReportingOptions { get; set; }
    public int ReportingOptionsVersion { get; set; }
    public List<ExecutionParameterOverride> ParameterOverrides { get; set; } = [];
    public List<ExecutionConnectionManagerPropertyOverride> ConnectionManagerPropertyOverrides { get; set; } = [];

    // DTEXEC options the execute dialog has no control for: it resets them on every run.
    public int MaxConcurrentExecutables { get; set; }
    public bool DisableConfiguration { get; set; }
    public bool DisableIncrementalReports { get; set; }
    public bool SaveConfigurationOnLocationWrite { get; set; }
    public bool ShowWorkingAndOptimizedQueries { get; set; }
    public bool WriteScriptFile { get; set; }
    public bool ExportApp { get; set; }
    public bool MergeScriptWithOutput { get; set; }
    public bool AutoTuneAppendAtEndMappings { get; set; }
    /// <summary>
    /// Text value, "None" by default.
    /// </summary>
    public string ConnectionSwitchMode { get; set; } = "None";
    public bool NoSynchronization { get; set; }
    public bool PromptForPassword { get; set; }
    public string? ObfuscationPassword { get; set; }

    /// <summary>
    /// Example: ApplyRunMode(Profile, 3) gives RunMode Profile, ValidateOnly false and ProfileRuns
    /// 3. ApplyRunMode(Validate, 1) gives ValidateOnly true.
    /// </summary>
    public void ApplyRunMode(DtexecRunMode mode, uint profileRuns)
    {
        RunMode = mode;
        ValidateOnly = mode == DtexecRunMode.Validate;
        ProfileRuns = (int)profileRuns;
    }
}
