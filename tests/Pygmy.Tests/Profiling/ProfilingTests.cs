/*
 * Checks package profiling: a private copy of the sample is run several times through
 * DtexecProfileRunner, each run giving spans, statistics and tasks, and DtexecProfileCollector is
 * also fed console lines directly. ProfileDurationComparison pairs runs by task GUID, and the CSV
 * and Word builders export runs. CopySample, ProfileCommand and ProfileAsync chain together: the
 * first copies the package, the second builds a profile command for it, and the third runs that
 * command count times.
 */
using System.IO.Compression;
using System.Xml.Linq;
using Pygmy.Win;

namespace Pygmy.Tests.Profiling;

public class ProfilingTests
{
    /// <summary>
    /// The command always carries ProfileRuns 2, but the number of runs actually made comes from
    /// the count that ProfileAsync passes to RunAsync alongside it.
    /// </summary>
    private static DtexecCommand ProfileCommand(string packagePath) => DtexecCommandBuilder.Build(new DtexecExecutionRequest
    {
        Target = new DtexecExecutionTarget(DtexecExecutionTargetKind.File, packagePath, "", Path.GetFileName(packagePath)),
        DtexecPath = TestData.DtexecStandIn,
        RunMode = DtexecRunMode.Profile,
        ProfileRuns = 2
    });

    /// <summary>
    /// Each call uses a new temporary folder, so a test that edits its copy never touches the
    /// shared data file or another test's copy.
    /// </summary>
    private static string CopySample()
    {
        var path = Path.Combine(TestData.CreateTempDirectory(), "Sample.dtsx");
        File.Copy(TestData.PathOf("Sample.dtsx"), path);
        return path;
    }

    /// <summary>
    /// Runs in the package's own folder, ignores the arguments of the first callback, forwards each
    /// finished run to onRunCompleted when one is given, and never cancels either token.
    /// </summary>
    private static Task<IReadOnlyList<ProfileRun>> ProfileAsync(string path, int count, Action<ProfileRun>? onRunCompleted = null) =>
        new DtexecProfileRunner(new DtexecExecutionService()).RunAsync(
            ProfileCommand(path), path, Path.GetDirectoryName(path)!, count,
            (_, _) => { }, run => onRunCompleted?.Invoke(run), CancellationToken.None, CancellationToken.None);

    [Fact]
    public async Task TwoRunsGiveOneTimedSpanPerExecutablePerRun()
    {
        var runs = await ProfileAsync(CopySample(), 2);

        Assert.Equal([1, 2], runs.Select(run => run.Number));
        foreach (var run in runs)
        {
            Assert.Equal(0, run.Result.ExitCode);
            // Each run has one span per executable in this order, with the package first, and no
            // span may have a negative duration.
            Assert.Equal(["Sample", "Load", "Prepare"], run.Spans.Select(span => span.SourceName));
            Assert.All(run.Spans, span => Assert.True(span.Duration >= TimeSpan.Zero));
            Assert.Equal(3, run.Statistics.Count);
            Assert.All(run.Tasks, task => Assert.True(task.IsFinal));
        }

        var packageGuid = "{11111111-1111-1111-1111-111111111111}";
        Assert.Equal(1, ProfileDurationComparison.Compare(runs[0], runs[1], packageGuid)!.PreviousRunNumber);
    }

    [Fact]
    public async Task AChangedPackageStopsTheRemainingRuns()
    {
        var path = CopySample();

        // Appending text after each finished run changes the file, so the runner throws instead of
        // completing all three runs.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            ProfileAsync(path, 3, run => File.AppendAllText(path, "<!-- changed -->")));

        Assert.Contains("changed during profiling", error.Message);
    }

    [Fact]
    public async Task AFailingRunStopsFurtherRuns()
    {
        var path = Path.Combine(TestData.CreateTempDirectory(), "Broken.dtsx");
        // The unterminated tag makes the first run exit with code 1, and no further run of the
        // three follows.
        File.WriteAllText(path, "<not a package");

        var runs = await ProfileAsync(path, 3);

        Assert.Equal(1, Assert.Single(runs).Result.ExitCode);
        Assert.Empty(runs[0].Spans);
    }

    [Fact]
    public void CollectorReadsPipelineEventsIntoStatistics()
    {
        // Output 10 has one i4 column and the path links it to input 20, so rows sent to input 20
        // count for both the Source and the Target component.
        const string pipeline = """
            <pipeline><components>
              <component name="Source"><outputs><output id="10" name="Out"><outputColumns><outputColumn dataType="i4" /></outputColumns></output></outputs></component>
              <component name="Target"><inputs><input id="20" name="In" /></inputs></component>
            </components><paths><path startId="10" endId="20" /></paths></pipeline>
            """;
        var collector = new DtexecProfileCollector([new DesktopProfileTask("{AAAA}", "dft", "", "Executable", pipeline)]);
        // Pre-execute at 10:00:00 and post-execute at 10:00:02 give a 2-second span. The GUIDs
        // vary in case ({aaaa}, {AAAA}, {e1}), so matching must ignore case. The rows-sent line
        // reports 500 rows, and 500 rows over 2 seconds gives 250 rows per second.
        string[] console =
        [
            "Log:", "Name: OnPreExecute", "Source Name: Copy", "Source GUID: {aaaa}", "Execution GUID: {E1}", "Message:", "Start Time: 2026-01-01 10:00:00", "End Log",
            "Log:", "Name: User:PipelineInitialization", "Source GUID: {AAAA}", "Execution GUID: {E1}", "Message: Buffers will have 1000 rows by default", "End Log",
            "Log:", "Name: OnPipelineRowsSent", "Source GUID: {AAAA}", "Execution GUID: {e1}",
            "Message: Rows were provided to a data flow component as input. :  : 7 : Path : 20 : Target : 20 : In : 500", "End Log",
            "Log:", "Name: OnPostExecute", "Source Name: Copy", "Source GUID: {AAAA}", "Execution GUID: {E1}", "Message:", "Start Time: 2026-01-01 10:00:02", "End Log"
        ];
        foreach (var text in console)
        {
            // The collector must trim the two leading spaces on each line before it can recognise
            // the block keywords.
            collector.AddLine(new DtexecOutputLine(DateTimeOffset.Now, "  " + text, DtexecOutputSeverity.Normal));
        }

        var span = Assert.Single(collector.Spans);
        Assert.Equal(TimeSpan.FromSeconds(2), span.Duration);
        var statistics = collector.Statistics["{aaaa}"];
        Assert.Equal(250, statistics.InboundRowsPerSecond);
        Assert.Equal(250, statistics.OutboundRowsPerSecond);
        Assert.Equal(10, statistics.EstimatedBytesPerRow);
        Assert.Equal(1000, statistics.DefaultRowsPerBuffer);
    }

    [Fact]
    public void ADebugEventEndsTheConsoleLogBlockItInterrupts()
    {
        var collector = new DtexecProfileCollector();
        DtexecOutputLine Line(string text) => new(DateTimeOffset.Now, text, DtexecOutputSeverity.Normal);

        collector.AddLine(Line("Log:"));
        collector.AddLine(Line("Name: OnInformation"));
        collector.AddLine(Line("Message: first line"));
        // A debug event that arrives inside an open OnInformation block closes that block, so the
        // only span that results is the debug event's span for Load.
        collector.AddLine(Line("") with { DebugEvent = new DebugExecutionEvent("OnPreExecute", "Load", "{B}", "{E}", "2026-01-01 10:00:00", "", "", "") });
        collector.AddLine(Line("second line"));
        collector.AddLine(Line("End Log"));

        Assert.Equal("Load", Assert.Single(collector.Spans).SourceName);
    }

    [Fact]
    public void DurationComparisonPairsTasksByGuidAndSkipsFailedOrUnevenRuns()
    {
        var start = new DateTimeOffset(2026, 1, 1, 10, 0, 0, TimeSpan.Zero);
        ProfileSpan Span(string guid, double seconds) => new(guid, "T", "E", start, start.AddSeconds(seconds));
        ProfileRun Run(int number, int exitCode, params ProfileSpan[] spans) => new(number, new DtexecExecutionResult(exitCode, false), spans);

        var previous = Run(1, 0, Span("{A}", 2), Span("{A}", 2));
        // GUIDs match regardless of case. The previous run totals 2 + 2 = 4 seconds and the
        // current run 3 + 2 = 5 seconds, a 1-second difference against run 1. A failed exit code,
        // an uneven span count, an unfinished span or a missing previous run each give null.
        Assert.Equal(new ProfileDurationComparison(TimeSpan.FromSeconds(1), 1), ProfileDurationComparison.Compare(previous, Run(2, 0, Span("{a}", 3), Span("{A}", 2)), "{A}"));
        Assert.Null(ProfileDurationComparison.Compare(previous, Run(2, 1, Span("{A}", 3), Span("{A}", 2)), "{A}"));
        Assert.Null(ProfileDurationComparison.Compare(previous, Run(2, 0, Span("{A}", 3)), "{A}"));
        Assert.Null(ProfileDurationComparison.Compare(previous, Run(2, 0, Span("{A}", 3) with { EndedAt = null }, Span("{A}", 2)), "{A}"));
        Assert.Null(ProfileDurationComparison.Compare(null, previous, "{A}"));
    }

    [Fact]
    public void CsvQuotesEveryValueAndDoublesQuotes()
    {
        // Every value is quoted, embedded quotes are doubled, an empty value becomes a bare pair
        // of quotes, and each row ends with CRLF.
        Assert.Equal("\"Run 1\",\"5\"\"x\",\"\"\r\n\"a,b\"\r\n", ProfileCsvFormatter.Format([["Run 1", "5\"x", ""], ["a,b"]]));
    }

    [Fact]
    public void TheWordDocumentIsAZipPackageHoldingTheRows()
    {
        var start = new DateTimeOffset(2026, 1, 1, 10, 0, 0, TimeSpan.Zero);
        var run = new ProfileRun(1, new DtexecExecutionResult(0, false),
            [new ProfileSpan("{A}", "Load <Customers>", "E", start, start.AddMilliseconds(1500))]);

        var bytes = ProfileResultsDocumentBuilder.CreateProfileResultsDocx([new SelectedProfileRunExport(1, run)], [(1, run.Tasks.ToArray())]);

        using var archive = new ZipArchive(new MemoryStream(bytes));
        Assert.NotNull(archive.GetEntry("[Content_Types].xml"));
        Assert.NotNull(archive.GetEntry("_rels/.rels"));
        var document = XDocument.Load(archive.GetEntry("word/document.xml")!.Open());
        XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        // Each table row becomes the array of its text runs in order, so whole rows can be matched
        // at once.
        var rows = document.Descendants(w + "tr").Select(row => row.Descendants(w + "t").Select(text => text.Value).ToArray()).ToList();
        // The name keeps its angle brackets through XML escaping, the start time carries
        // milliseconds, and the 1.5-second duration appears as 1500 in both the detail row and the
        // summary row.
        Assert.Contains(["Load <Customers>", "{A}", "2026-01-01 10:00:00.000", "1500"], rows);
        Assert.Contains(["1", "Load <Customers>", "1500"], rows);
    }
}
