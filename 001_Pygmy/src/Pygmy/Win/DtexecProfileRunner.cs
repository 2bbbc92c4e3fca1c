/*
 * Runs one dtexec command up to five times in sequence for profiling, feeding each run's output
 * lines both to a fresh span collector and to the caller. The source file's SHA-256 hash is taken
 * once and rechecked before every run. The series ends early on cancellation, on a stop request,
 * or on a cancelled or nonzero-exit result.
 */
using System.IO;
using System.Security.Cryptography;

namespace Pygmy.Win;

// IMPORTANT ZONE: Sequential profiling must remain separate from concurrent execution for
// predictable CPU, disk, and timing measurements; source changes must abort remaining runs.
internal sealed class DtexecProfileRunner(
    DtexecExecutionService service,
    IReadOnlyList<DesktopProfileTask>? tasks = null)
{
    public async Task<IReadOnlyList<ProfileRun>> RunAsync(
        DtexecCommand command,
        string sourcePath,
        string workingDirectory,
        int count,
        Action<int, DtexecOutputLine> onOutput,
        Action<ProfileRun> onRunCompleted,
        CancellationToken stopAfterCurrentRun,
        CancellationToken cancellationToken,
        Action<int>? onRunStarted = null)
    {
        if (count is < 1 or > 5) throw new ArgumentOutOfRangeException(nameof(count));
        List<ProfileRun> runs = new(count);
        byte[] sourceHash = HashSource(sourcePath);
        for (int number = 1; number <= count; number++)
        {
            // Both tokens are checked only between runs, so stopAfterCurrentRun lets the active
            // run finish, while cancellationToken is also passed into the execution itself.
            if (cancellationToken.IsCancellationRequested || stopAfterCurrentRun.IsCancellationRequested) break;
            if (!sourceHash.SequenceEqual(HashSource(sourcePath)))
                throw new InvalidOperationException("The package or project changed during profiling. Remaining runs were not started.");
            onRunStarted?.Invoke(number);
            DtexecProfileCollector collector = new(tasks);
            DtexecExecutionResult result = await service.ExecuteAsync(
                command,
                workingDirectory,
                line =>
                {
                    collector.AddLine(line);
                    onOutput(number, line);
                },
                cancellationToken);
            ProfileRun run = new(number, result, collector.Spans.ToArray()) { Statistics = collector.Statistics };
            runs.Add(run);
            onRunCompleted(run);
            // The failing run is already in the list and already reported, so callers still see
            // its output and spans.
            if (result.Canceled || result.ExitCode != 0) break;
        }
        return runs;
    }

    private static byte[] HashSource(string path)
    {
        using FileStream stream = File.OpenRead(path);
        return SHA256.HashData(stream);
    }
}
