/*
 * Describes a package run and keeps per-package run profiles in the app settings.
 * ExecutionProfileStore.Load returns a profile for a source path and entry path, and the
 * DtexecExecutionRequest constructor copies that profile's settings into a request. Save writes a
 * sanitized copy: it drops sensitive overrides and clamps the run count, then records the engine
 * as the preferred one. DesktopPackageContextPayload turns JSON into a DesktopPackageContext.
 * LogEntryPresentation shrinks long log text to a short preview and maps search-match offsets from
 * the full text into that preview.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Pygmy.Win;

internal sealed record DebugExecutionEvent(string Name, string SourceName, string SourceGuid, string ExecutionGuid, string StartTime, string EndTime, string DataCode, string Message);
internal sealed record DtexecExecutionResult(int ExitCode, bool Canceled);

/// <summary>
/// Holds the settings for one run and, once the run has finished, its results: duration, exit code
/// and output lines.
/// </summary>
internal sealed class DtexecExecutionRequest
{
    public required DtexecExecutionTarget Target { get; init; }
    public required string DtexecPath { get; init; }
    public bool UseCustomDtexec { get; init; }
    public string? Password { get; init; }
    public bool ValidateOnly { get; init; }
    public DtexecRunMode RunMode { get; init; }
    /// <summary>
    /// Defaults to one run; the profile constructor replaces this with the profile's own count.
    /// </summary>
    public int ProfileRuns { get; init; } = 1;
    public PackageExecutionEngine Engine { get; init; }
    public VisualStudioInstance? VisualStudio { get; init; }
    public string? TargetServerVersion { get; init; }
    public DtexecReportingOptions? ReportingOptions { get; init; }
    public IReadOnlyList<ExecutionParameterOverride> ParameterOverrides { get; init; } = Array.Empty<ExecutionParameterOverride>();
    public IReadOnlyList<ExecutionConnectionManagerPropertyOverride> ConnectionManagerPropertyOverrides { get; init; } = Array.Empty<ExecutionConnectionManagerPropertyOverride>();
    /// <summary>
    /// Every engine other than VisualStudioDebug is shown as DTEXEC.
    /// </summary>
    public string RunnerDisplayName => Engine == PackageExecutionEngine.VisualStudioDebug ? "Visual Studio Debug" : "DTEXEC";

    // What a finished run reports (ShowDtexecProfileDialogAsync) and the profile window's extras.
    public string? ConnectionName { get; init; }
    public TimeSpan ProfileRunRest { get; init; }
    public System.Text.Json.Nodes.JsonObject? ExecutionProfile { get; init; }
    public double DurationSeconds { get; init; }
    public int ExitCode { get; init; }
    public IReadOnlyList<DtexecOutputLine> OutputLines { get; init; } = Array.Empty<DtexecOutputLine>();
    /// <summary>A query whose single value counts the rows the profiled data flow reads; run before the runs.</summary>
    public string? PreExecutionCountSql { get; init; }
    public string? PreExecutionCountDescription { get; init; }

    public DtexecExecutionRequest()
    {
    }

    /// <summary>A request for the target with the settings of its saved profile.</summary>
    [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    public DtexecExecutionRequest(DtexecExecutionTarget target, DesktopPackageContext context, ExecutionProfile profile)
    {
        Target = target;
        // With no saved path this falls back to the default executable, and UseCustomDtexec stays
        // false, so that flag records whether the path came from the profile.
        DtexecPath = profile.DtexecPath ?? DtexecCommandBuilder.DefaultExecutable;
        UseCustomDtexec = profile.DtexecPath is not null;
        ValidateOnly = profile.ValidateOnly;
        RunMode = profile.RunMode;
        ProfileRuns = profile.ProfileRuns;
        Engine = profile.Engine;
        TargetServerVersion = profile.TargetServerVersion;
        ReportingOptions = profile.ReportingOptions;
        ParameterOverrides = profile.ParameterOverrides;
        ConnectionManagerPropertyOverrides = profile.ConnectionManagerPropertyOverrides;
        // Takes the first connection manager's name, or null when the context has none. This
        // constructor leaves Password and VisualStudio unset.
        ConnectionName = context.ConnectionManagers.FirstOrDefault()?.Name;
    }
}

/// <summary>
/// Matches the camelCase JSON shape of a package context; ToContext converts it to the record the
/// rest of the code uses.
/// </summary>
internal sealed class DesktopPackageContextPayload
{
    [System.Text.Json.Serialization.JsonPropertyName("packageIndex")]
    public int PackageIndex { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("packageEntryPath")]
    public string? PackageEntryPath { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("packageDisplayName")]
    public string? PackageDisplayName { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("protectionLevel")]
    public string? ProtectionLevel { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("parameters")]
    public List<ExecutionParameter> Parameters { get; set; } = new();

    [System.Text.Json.Serialization.JsonPropertyName("connectionManagers")]
    public List<ExecutionConnectionManager> ConnectionManagers { get; set; } = new();

    [System.Text.Json.Serialization.JsonPropertyName("profileTasks")]
    public List<DesktopProfileTask> ProfileTasks { get; set; } = new();

    public DesktopPackageContext ToContext()
    {
        // A blank entry path becomes the empty string, the same value the store's standalone
        // overloads pass. A blank display name becomes "Package".
        return new DesktopPackageContext(
            PackageIndex,
            string.IsNullOrWhiteSpace(PackageEntryPath) ? string.Empty : PackageEntryPath,
            string.IsNullOrWhiteSpace(PackageDisplayName) ? "Package" : PackageDisplayName,
            ProtectionLevel,
            Parameters,
            ConnectionManagers)
        {
            ProfileTasks = ProfileTasks
        };
    }
}

internal static class SensitiveValueClassifier
{
    private static readonly string[] SensitiveNameParts =
    {
        "password", "pwd", "secret", "token", "key", "credential", "clientsecret", "accesskey", "sas"
    };

    /// <summary>
    /// Removes underscores, hyphens and spaces, lowercases the result, then looks for each listed
    /// part as a substring. For example, "Client_Secret" becomes "clientsecret" and matches. Any
    /// name that contains "key", such as "SortKey", also matches.
    /// </summary>
    public static bool IsSensitiveName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        string normalized = name
            .Replace("_", string.Empty, StringComparison.Ordinal)
            .Replace("-", string.Empty, StringComparison.Ordinal)
            .Replace(" ", string.Empty, StringComparison.Ordinal)
            .ToLowerInvariant();
        return SensitiveNameParts.Any(normalized.Contains);
    }
}

/// <summary>
/// Stores each profile as indented JSON under a hashed settings key, and separately keeps the most
/// recently saved engine.
/// </summary>
internal sealed class ExecutionProfileStore
{
    private const string SettingsKeyPrefix = "ExecutionProfile:";
    private const string PreferredEngineSettingsKey = "PreferredExecutionEngine";

    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.General)
    {
        WriteIndented = true
    };

    private readonly PygmyAppSettings _settings;

    public ExecutionProfileStore(PygmyAppSettings settings)
    {
        _settings = settings;
    }

    public PackageExecutionEngine? LoadPreferredEngine()
    {
        // Enum.TryParse also accepts numeric strings such as "42", so IsDefined rejects numbers
        // outside the enum. A missing or unparsable setting also yields null.
        if (!Enum.TryParse(_settings.GetString(PreferredEngineSettingsKey), out PackageExecutionEngine engine)
            || !Enum.IsDefined(engine))
        {
            return null;
        }

        return engine;
    }

    public void SavePreferredEngine(PackageExecutionEngine engine)
    {
        if (!Enum.IsDefined(engine))
        {
            throw new ArgumentOutOfRangeException(nameof(engine));
        }

        _settings.SetString(PreferredEngineSettingsKey, engine.ToString());
    }

    /// <summary>The profile of a standalone package, which has no entry path.</summary>
    public ExecutionProfile Load(string sourcePath) => Load(sourcePath, string.Empty);

    public void Save(string sourcePath, ExecutionProfile profile) => Save(sourcePath, string.Empty, profile);

    /// <summary>
    /// A missing or blank setting, malformed JSON, or a JSON null all yield a fresh default
    /// profile, so callers never get null.
    /// </summary>
    public ExecutionProfile Load(string sourcePath, string packageEntryPath)
    {
        string? json = _settings.GetString(BuildSettingsKey(sourcePath, packageEntryPath));
        if (string.IsNullOrWhiteSpace(json))
        {
            return new ExecutionProfile();
        }

        try
        {
            return JsonSerializer.Deserialize<ExecutionProfile>(json, SerializerOptions) ?? new ExecutionProfile();
        }
        catch (JsonException)
        {
            return new ExecutionProfile();
        }
    }

    public void Save(string sourcePath, string packageEntryPath, ExecutionProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ExecutionProfile sanitized = Sanitize(profile);
        _settings.SetString(BuildSettingsKey(sourcePath, packageEntryPath), JsonSerializer.Serialize(sanitized, SerializerOptions));
        // Every save also updates the preferred engine. An undefined engine throws here, after the
        // profile has already been written.
        SavePreferredEngine(profile.Engine);
    }

    /// <summary>
    /// Builds a new profile rather than changing the caller's. ProfileRuns is clamped to 1..5, so 0
    /// becomes 1 and 9 becomes 5, and the reporting options version is stamped 1. An override is
    /// dropped when it is flagged sensitive or its name looks sensitive; the overrides that are
    /// kept are copied with IsSensitive false.
    /// </summary>
    private static ExecutionProfile Sanitize(ExecutionProfile source)
    {
        return new ExecutionProfile
        {
            Engine = source.Engine,
            VisualStudioInstanceId = source.VisualStudioInstanceId,
            TargetServerVersion = source.TargetServerVersion,
            DtexecPath = source.DtexecPath,
            ValidateOnly = source.ValidateOnly,
            RunMode = source.RunMode,
            ProfileRuns = Math.Clamp(source.ProfileRuns, 1, 5),
            ReportingOptions = source.ReportingOptions,
            ReportingOptionsVersion = 1,
            ParameterOverrides = source.ParameterOverrides
                .Where(value => !value.IsSensitive && !SensitiveValueClassifier.IsSensitiveName(value.Name))
                .Select(value => new ExecutionParameterOverride
                {
                    Scope = value.Scope,
                    Name = value.Name,
                    Value = value.Value,
                    IsSensitive = false
                })
                .ToList(),
            ConnectionManagerPropertyOverrides = source.ConnectionManagerPropertyOverrides
                .Where(value => !value.IsSensitive && !SensitiveValueClassifier.IsSensitiveName(value.PropertyName))
                .Select(value => new ExecutionConnectionManagerPropertyOverride
                {
                    IsProjectConnectionManager = value.IsProjectConnectionManager,
                    ConnectionManagerName = value.ConnectionManagerName,
                    PropertyName = value.PropertyName,
                    Value = value.Value,
                    IsSensitive = false
                })
                .ToList()
        };
    }

    /// <summary>
    /// Joins the full path, a "|" and the entry path, then uppercases them, so relative paths and
    /// case differences map to one key. The SHA-256 hex digest gives a fixed-length key. A relative
    /// path is resolved against the current directory.
    /// </summary>
    private static string BuildSettingsKey(string sourcePath, string packageEntryPath)
    {
        string identity = (Path.GetFullPath(sourcePath) + "|" + packageEntryPath).ToUpperInvariant();
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(identity));
        return SettingsKeyPrefix + Convert.ToHexString(hash);
    }
}

/// <summary>
/// OriginalStart is where the preview begins in the full text, ContentStart is where it begins in
/// Body, and ContentLength is the preview's length.
/// </summary>
internal sealed record LogEntryPresentation(
    string Body,
    bool IsCollapsed,
    int OriginalStart,
    int ContentStart,
    int ContentLength)
{
    public const int CollapseThreshold = 2000;
    private const int PreviewLength = 80;

    public static LogEntryPresentation Create(string text, int matchStart = -1)
    {
        // Text of up to 2000 characters is shown whole, with an identity mapping.
        if (text.Length <= CollapseThreshold)
        {
            return new LogEntryPresentation(text, false, 0, 0, text.Length);
        }

        // Starts the window 40 characters before the match, clamped so 80 characters still fit.
        // For 5000 characters, a match at 3000 gives start 2960, and a match at 4990 clamps to
        // 4920. With no match the window starts at 0.
        int start = matchStart >= 0
            ? Math.Clamp(matchStart - 40, 0, text.Length - PreviewLength)
            : 0;
        // Steps back one character so the window does not begin in the middle of a surrogate pair.
        if (start > 0 && char.IsLowSurrogate(text[start]) && char.IsHighSurrogate(text[start - 1])) start--;
        int length = Math.Min(PreviewLength, text.Length - start);
        // Drops a trailing high surrogate whose low half would be cut off, which can leave 79
        // characters.
        if (char.IsHighSurrogate(text[start + length - 1]) && start + length < text.Length) length--;
        // The ellipsis appears only when text is skipped before the preview; its length, 0 or 2,
        // becomes ContentStart.
        string prefix = start == 0 ? "" : "… ";
        // Line breaks become spaces one for one, so offsets stay aligned with the full text.
        string preview = text.Substring(start, length).Replace('\r', ' ').Replace('\n', ' ');
        // Gives, for example, "… preview … (5,000 characters) · ". The digit grouping follows the
        // current culture, and DetailsLabel is appended after it when displayed.
        return new LogEntryPresentation(prefix + preview + $" … ({text.Length:N0} characters) · ", true, start, prefix.Length, length);
    }

    public string DetailsLabel => IsCollapsed ? "View details" : "";
    public int DisplayLength => Body.Length + DetailsLabel.Length;
    /// <summary>
    /// Trims the trailing spaces and the "·" separator from a collapsed body.
    /// </summary>
    public string TooltipText => IsCollapsed ? Body.TrimEnd(' ', '·') : Body.Trim();

    public (int Start, int Length)? MapMatch(int start, int length)
    {
        // Returns null when the match starts outside the preview or has no length; otherwise it
        // shifts the match and clips it to the preview's end. With OriginalStart 2960,
        // ContentStart 2 and ContentLength 80, a match at 3000 of length 100 maps to start 42 and
        // length 40.
        if (start < OriginalStart || start >= OriginalStart + ContentLength || length <= 0) return null;
        return (ContentStart + start - OriginalStart, Math.Min(length, OriginalStart + ContentLength - start));
    }

    public (int Start, int Length)? GetEmphasisRange(DtexecOutputLine line)
    {
        string text = line.DisplayText;
        int start = 0;
        int length = 0;
        // Debug lines emphasize their first bracketed span. With no '[' the start is -1 and
        // MapMatch rejects it; with no ']' the length stays 0.
        if (line.IsDebugOutput && line.DebugEvent is not null)
        {
            start = text.IndexOf('[');
            int end = start < 0 ? -1 : text.IndexOf(']', start + 1);
            if (end >= 0) length = end - start + 1;
        }
        else
        {
            // Other lines emphasize a leading prefix, compared case-insensitively; only one of
            // these distinct prefixes can match.
            foreach (string prefix in new[] { "CustomEvent:", "Info:", "Progress:" })
            {
                if (text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) length = prefix.Length;
            }
        }

        var range = MapMatch(start, length);
        // The emphasis is returned only when the whole range lies inside the preview; a range
        // clipped by MapMatch yields null.
        return range is { Length: > 0 } && range.Value.Length == length ? range : null;
    }
}

internal sealed record LogDetailsRow(int Number, string Text, int Offset);
