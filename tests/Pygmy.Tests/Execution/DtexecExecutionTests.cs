/*
 * Runs DTEXEC command lines through DtexecExecutionService, using the executable path that
 * TestData provides. The tests check the streamed output lines, the result record, the severity
 * given to each line, password masking and cancellation. DtexecCommandBuilder.Build turns each
 * request into a command, and DtexecExecutionFeedbackAnalyzer then derives an outcome from the
 * collected lines. A second class feeds debug-host event records through a shell script to check
 * how events are parsed, hidden, masked and timed.
 */
using System.Diagnostics;
using Pygmy.Win;

namespace Pygmy.Tests.Execution;

public class DtexecExecutionTests
{
    /// <summary>
    /// Builds a /File request with verbose reporting; ValidateOnly follows RunMode, so Validate
    /// mode sets both.
    /// </summary>
    private static DtexecExecutionRequest FileRequest(string path, string? password = null, DtexecRunMode mode = DtexecRunMode.Execute) => new()
    {
        Target = new DtexecExecutionTarget(DtexecExecutionTargetKind.File, path, "", Path.GetFileName(path)),
        DtexecPath = TestData.DtexecStandIn,
        Password = password,
        RunMode = mode,
        ValidateOnly = mode == DtexecRunMode.Validate,
        ReportingOptions = DtexecReportingOptions.Verbose
    };

    /// <summary>
    /// Runs the built command in the temp folder and forwards each line to an optional observer. It
    /// returns only lines not flagged IsPartial, so the assertions look only at finished lines.
    /// </summary>
    private static async Task<(DtexecExecutionResult Result, List<DtexecOutputLine> Lines)> RunAsync(
        DtexecExecutionRequest request,
        CancellationToken cancellationToken = default,
        Action<DtexecOutputLine>? onLine = null)
    {
        List<DtexecOutputLine> lines = [];
        var result = await new DtexecExecutionService().ExecuteAsync(
            DtexecCommandBuilder.Build(request),
            Path.GetTempPath(),
            line =>
            {
                // The list is locked so that overlapping callbacks cannot corrupt it.
                lock (lines) lines.Add(line);
                onLine?.Invoke(line);
            },
            cancellationToken);
        return (result, lines.Where(line => !line.IsPartial).ToList());
    }

    [Fact]
    public async Task RunsAPackageInOrderClassifiesTheSummaryAndMasksThePassword()
    {
        // The password is also the name of the first task, so masking turns its "Source: Prepare"
        // line into "Source: ********". The order check then shows that the masked line still
        // comes before the Load line.
        var (result, lines) = await RunAsync(FileRequest(TestData.PathOf("Sample.dtsx"), password: "Prepare"));

        Assert.Equal(new DtexecExecutionResult(0, false), result);
        var texts = lines.Select(line => line.Text).ToList();
        Assert.True(texts.FindIndex(text => text.Contains("Source: ********")) < texts.FindIndex(text => text.Contains("Source: Load")));
        // Copy is disabled in the sample package, so it prints no Source line.
        Assert.DoesNotContain(texts, text => text.Contains("Source: Copy"));
        var summary = Assert.Single(lines, line => line.Text.Contains("DTSER_SUCCESS"));
        Assert.Equal(DtexecOutputSeverity.Success, summary.Severity);
        Assert.DoesNotContain(texts, text => text.Contains("Prepare"));
        Assert.Equal(DtexecExecutionOutcome.Succeeded, new DtexecExecutionFeedbackAnalyzer().GetExecutionOutcome(lines));
    }

    [Fact]
    public async Task AProjectEntryRunsFromTheIspac()
    {
        var ispac = Path.Combine(TestData.CreateTempDirectory(), "Sales.ispac");
        using (var archive = System.IO.Compression.ZipFile.Open(ispac, System.IO.Compression.ZipArchiveMode.Create))
        {
            // The entry is stored under a percent-encoded name while the target asks for "Load
            // Sales.dtsx", and the test expects the run to find it and succeed.
            System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(archive, TestData.PathOf("Sample.dtsx"), "Load%20Sales.dtsx");
        }

        var request = FileRequest(ispac);
        var (result, lines) = await RunAsync(new DtexecExecutionRequest
        {
            Target = new DtexecExecutionTarget(DtexecExecutionTargetKind.Project, ispac, "Load Sales.dtsx", "Load Sales"),
            DtexecPath = request.DtexecPath,
            ReportingOptions = DtexecReportingOptions.Progress
        });
        var (missing, _) = await RunAsync(new DtexecExecutionRequest
        {
            Target = new DtexecExecutionTarget(DtexecExecutionTargetKind.Project, ispac, "Other.dtsx", "Other"),
            DtexecPath = request.DtexecPath
        });

        Assert.Equal(0, result.ExitCode);
        Assert.Contains(lines, line => line.Text.Trim() == "Source: Prepare");
        // Asking for an entry name that is not in the archive gives exit code 1.
        Assert.Equal(1, missing.ExitCode);
    }

    [Fact]
    public async Task AMissingPackageFailsWithClassifiedErrorLines()
    {
        var (result, lines) = await RunAsync(FileRequest(Path.Combine(TestData.CreateTempDirectory(), "Missing.dtsx")));

        Assert.Equal(new DtexecExecutionResult(1, false), result);
        // Takes the lines from the first "Error:" line up to, but not including, "End Error"; each
        // of them must be classified as Error.
        var section = lines.SkipWhile(line => !line.Text.StartsWith("Error:")).TakeWhile(line => line.Text != "End Error").ToList();
        Assert.NotEmpty(section);
        Assert.All(section, line => Assert.Equal(DtexecOutputSeverity.Error, line.Severity));
        Assert.Equal(DtexecExecutionOutcome.Failed, new DtexecExecutionFeedbackAnalyzer().GetExecutionOutcome(lines));
        // A plain missing file is not treated as needing a retry with elevation.
        Assert.False(new DtexecExecutionFeedbackAnalyzer().NeedsElevationRetry(lines));
    }

    [Fact]
    public async Task ValidationRunsNoExecutable()
    {
        var (result, lines) = await RunAsync(FileRequest(TestData.PathOf("Sample.dtsx"), mode: DtexecRunMode.Validate));

        Assert.Equal(0, result.ExitCode);
        // Validate mode runs no executables, so no Progress lines appear, and the summary reports
        // validation rather than execution.
        Assert.DoesNotContain(lines, line => line.Text.StartsWith("Progress:"));
        Assert.Contains(lines, line => line.Text.Contains("package validation returned DTSER_SUCCESS"));
    }

    [Fact]
    public async Task CancellationKillsTheProcessAndReportsCanceled()
    {
        var directory = TestData.CreateTempDirectory();
        var path = Path.Combine(directory, "Long.dtsx");
        // 3000 sequence containers make the run long enough that cancelling at the first Progress
        // line happens while the process is still working.
        var tasks = string.Concat(Enumerable.Range(0, 3000).Select(index =>
            $"""<DTS:Executable DTS:ObjectName="Task{index}" DTS:DTSID="{Guid.NewGuid():B}" DTS:ExecutableType="STOCK:SEQUENCE" />"""));
        File.WriteAllText(path, $"""<DTS:Executable xmlns:DTS="www.microsoft.com/SqlServer/Dts" DTS:ObjectName="Long"><DTS:Executables>{tasks}</DTS:Executables></DTS:Executable>""");
        using var cancellation = new CancellationTokenSource();
        var stopwatch = Stopwatch.StartNew();

        var (result, lines) = await RunAsync(FileRequest(path), cancellation.Token,
            line => { if (line.Text.StartsWith("Progress:")) cancellation.Cancel(); });

        // Cancelling gives CanceledExitCode with the canceled flag set, within the time limit, and
        // no success summary is printed.
        Assert.Equal(new DtexecExecutionResult(DtexecExecutionService.CanceledExitCode, true), result);
        Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(20));
        Assert.DoesNotContain(lines, line => line.Text.Contains("DTSER_SUCCESS"));
        // The output window ends the log with its own closing line, which is not DTEXEC's error.
        lines.Add(new DtexecOutputLine(DateTimeOffset.Now, "Execution canceled.", DtexecOutputSeverity.Error, IsDtexecFeedback: false));
        // An Error line that is not flagged as DTEXEC feedback must not turn the outcome into
        // Failed, so the analyzer reports Aborted.
        Assert.Equal(DtexecExecutionOutcome.Aborted, new DtexecExecutionFeedbackAnalyzer().GetExecutionOutcome(lines));
    }

    [Fact]
    public void BuildsArgumentsForAFileAndForAProjectEntry()
    {
        var file = DtexecCommandBuilder.Build(FileRequest(@"C:\p\A.dtsx"));
        // Verbose reporting becomes /Reporting V, which follows the /File pair.
        Assert.Equal(["/File", @"C:\p\A.dtsx", "/Reporting", "V"], file.Arguments);
        Assert.Equal(TestData.DtexecStandIn, file.ExecutablePath);

        var project = DtexecCommandBuilder.Build(new DtexecExecutionRequest
        {
            Target = new DtexecExecutionTarget(DtexecExecutionTargetKind.Project, @"C:\p\Sales.ispac", "Load.dtsx", "Load"),
            DtexecPath = "",
            Password = "pw",
            RunMode = DtexecRunMode.Profile,
            ReportingOptions = DtexecReportingOptions.Errors | DtexecReportingOptions.Progress,
            ParameterOverrides = [new ExecutionParameterOverride { Scope = "Project", Name = "Region", Value = "North" }],
            ConnectionManagerPropertyOverrides =
            [
                new ExecutionConnectionManagerPropertyOverride { ConnectionManagerName = "Source", PropertyName = "Password", Value = "s3" }
            ]
        });

        // An empty DtexecPath falls back to the bare name DTExec.exe.
        Assert.Equal("DTExec.exe", project.ExecutablePath);
        // Arguments come in this order: the target, the package entry and /Decrypt. Then comes
        // each /Par written as $Scope::Name;Value, and each /Set written as a connection property
        // path followed by ;value. Next is /ConsoleLog, which appears for this profile request but
        // not for the file request above. Last is /Reporting, with E and P for the combined flags.
        Assert.Equal(
            ["/Project", @"C:\p\Sales.ispac", "/Package", "Load.dtsx", "/Decrypt", "pw",
             "/Par", "$Project::Region;North",
             "/Set", @"\Package.Connections[Source].Properties[Password];s3",
             "/ConsoleLog", "NSGXMT", "/Reporting", "EP"],
            project.Arguments);
        // The password and the override value are collected as sensitive values in argument order,
        // so MaskSensitiveValues can replace each with eight asterisks in displayed command text.
        Assert.Equal(["pw", "s3"], project.SensitiveValues);
        Assert.Equal("\"DTExec.exe\" \"/Decrypt\" \"********\"",
            DtexecCommandBuilder.MaskSensitiveValues("\"DTExec.exe\" \"/Decrypt\" \"pw\"", project.SensitiveValues));
    }
}

public class DebugHostOutputTests
{
    [Fact]
    public async Task DebugHostRecordsBecomeDebugEventLinesThatTheCollectorTimes()
    {
        // Each record is the marker, a tab, then an Event XML with name, source, execution id,
        // start time and message.
        string Record(string name, string time, string message = "") =>
            $"PYGMY_DEBUG_EVENT\t<Event><Name>{name}</Name><SourceName>Load</SourceName><SourceGuid>{{A1}}</SourceGuid><ExecutionGuid>{{E1}}</ExecutionGuid><StartTime>{time}</StartTime><Message>{message}</Message></Event>";
        // The records are echoed through /bin/sh, so this test needs a POSIX shell. The last
        // record is cut off after <Event> so that it cannot be parsed as an event.
        var script = string.Join("\n", new[]
        {
            Record("OnPreExecute", "2026-01-01T10:00:00"),
            Record("OnInformation", "2026-01-01T10:00:01", "rows ready"),
            Record("OnError", "2026-01-01T10:00:01", "secret failed"),
            Record("OnPostExecute", "2026-01-01T10:00:03"),
            "PYGMY_DEBUG_EVENT\t<Event>"
        }.Select(line => $"echo '{line}'"));
        // "secret" is the only sensitive value, and the engine is set to the debug host so that
        // the marker lines are expected to become debug events.
        var command = new DtexecCommand("/bin/sh", ["-c", script], ["secret"])
        {
            Engine = PackageExecutionEngine.VisualStudioDebug,
            ReportingOptions = DtexecReportingOptions.Errors
        };
        List<DtexecOutputLine> lines = [];

        var result = await new DtexecExecutionService().ExecuteAsync(command, null, line => { lock (lines) lines.Add(line); }, CancellationToken.None);

        Assert.Equal(new DtexecExecutionResult(0, false), result);
        var complete = lines.Where(line => !line.IsPartial).ToList();
        // The truncated record still arrives as a line, but it has no DebugEvent.
        Assert.Equal(["OnPreExecute", "OnInformation", "OnError", "OnPostExecute", null], complete.Select(line => line.DebugEvent?.Name));
        // With reporting limited to errors, the information event is kept but hidden. The error
        // event stays visible with Error severity and is shown as "[Name] Source: message", with
        // the secret masked.
        Assert.True(complete[1].IsHidden);
        Assert.Equal((DtexecOutputSeverity.Error, false), (complete[2].Severity, complete[2].IsHidden));
        Assert.Equal("[OnError] Load: ******** failed", complete[2].Text);
        var collector = new DtexecProfileCollector();
        complete.ForEach(collector.AddLine);
        // The collector pairs the pre- and post-execute events of the same source into one span;
        // their start times differ by three seconds.
        Assert.Equal(TimeSpan.FromSeconds(3), Assert.Single(collector.Spans).Duration);
    }
}
