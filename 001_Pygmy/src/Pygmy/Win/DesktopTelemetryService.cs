using System.Text.Json;
using Pygmy.Win.Packages;

namespace Pygmy.Win;

/// <summary>
/// Builds the app's telemetry events and, there being no telemetry backend, appends them on flush
/// as JSON lines to telemetry.jsonl in the app's data folder. Nothing here ever throws to a caller.
/// </summary>
internal sealed class DesktopTelemetryService
{
    private readonly object _gate = new();
    private readonly List<Dictionary<string, object?>> _queue = [];
    private readonly PackageTelemetryMetadataExtractor _metadataExtractor = new();
    private readonly string _filePath;

    public DesktopTelemetryService(string? directory = null)
    {
        _filePath = Path.Combine(directory ?? PygmyAppSettings.DataDirectory, "telemetry.jsonl");
    }

    public void TrackException(string phase, Exception exception, string? filePath = null)
    {
        Enqueue("exception", new()
        {
            ["phase"] = phase,
            ["exceptionType"] = exception.GetType().FullName,
            ["message"] = exception.Message,
            ["fileExtension"] = filePath is null ? null : Path.GetExtension(filePath).ToLowerInvariant()
        });
    }

    public Task TrackFileOpenedAsync(string filePath, string sourceKind)
    {
        var properties = new Dictionary<string, object?> { ["sourceKind"] = sourceKind };
        AddFileMetadata(properties, filePath);
        Enqueue("fileOpened", properties);
        return Task.CompletedTask;
    }

    public Task TrackVisualStudioOpenedAsync(string filePath, VisualStudioInstance visualStudio, string? targetServerVersion, bool projectCreated)
    {
        var properties = new Dictionary<string, object?>
        {
            ["visualStudioVersion"] = visualStudio.Version,
            ["targetServerVersion"] = targetServerVersion,
            ["projectCreated"] = projectCreated
        };
        AddFileMetadata(properties, filePath);
        Enqueue("visualStudioOpened", properties);
        return Task.CompletedTask;
    }

    public Task TrackExecutionStartedAsync(Guid executionId, DtexecExecutionRequest request)
    {
        Enqueue("executionStarted", DescribeExecution(executionId, request));
        return Task.CompletedTask;
    }

    public Task TrackExecutionCompletedAsync(
        Guid executionId,
        DtexecExecutionRequest request,
        DtexecExecutionResult result,
        TimeSpan elapsed,
        int? completedRuns = null,
        string? errorType = null)
    {
        var properties = DescribeExecution(executionId, request);
        properties["exitCode"] = result.ExitCode;
        properties["canceled"] = result.Canceled;
        properties["elapsedMilliseconds"] = (long)elapsed.TotalMilliseconds;
        properties["completedRuns"] = completedRuns;
        properties["errorType"] = errorType;
        Enqueue("executionCompleted", properties);
        return Task.CompletedTask;
    }

    public async Task FlushAsync()
    {
        string[] lines;
        lock (_gate)
        {
            lines = _queue.Select(item => JsonSerializer.Serialize(item)).ToArray();
            _queue.Clear();
        }

        if (lines.Length == 0)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            await File.AppendAllLinesAsync(_filePath, lines);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static Dictionary<string, object?> DescribeExecution(Guid executionId, DtexecExecutionRequest request) => new()
    {
        ["executionId"] = executionId,
        ["engine"] = request.Engine.ToString(),
        ["runMode"] = request.RunMode.ToString(),
        ["targetKind"] = request.Target.Kind.ToString(),
        ["fileExtension"] = Path.GetExtension(request.Target.SourcePath).ToLowerInvariant(),
        ["profileRuns"] = request.ProfileRuns,
        ["parameterOverrides"] = request.ParameterOverrides.Count,
        ["connectionOverrides"] = request.ConnectionManagerPropertyOverrides.Count
    };

    private void AddFileMetadata(Dictionary<string, object?> properties, string filePath)
    {
        try
        {
            var metadata = _metadataExtractor.Extract(filePath);
            properties["fileExtension"] = metadata.FileExtension;
            properties["packageFormatVersion"] = metadata.PackageFormatVersion;
            properties["hasCozyRoc"] = metadata.HasCozyRoc;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            properties["fileExtension"] = Path.GetExtension(filePath).ToLowerInvariant();
        }
    }

    private void Enqueue(string name, Dictionary<string, object?> properties)
    {
        properties["event"] = name;
        properties["timestamp"] = DateTimeOffset.UtcNow;
        lock (_gate)
        {
            _queue.Add(properties);
        }
    }
}
