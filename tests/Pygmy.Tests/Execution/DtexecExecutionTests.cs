using System.Diagnostics;
using Pygmy.Win;

namespace Pygmy.Tests.Execution;

public class DtexecExecutionTests
{
    private static DtexecExecutionRequest FileRequest(string path, string? password = null, DtexecRunMode mode = DtexecRunMode.Execute) => new()
    {
        Target = new DtexecExecutionTarget(DtexecExecutionTargetKind.File, path, "", Path.GetFileName(path)),
        DtexecPath = TestData.DtexecStandIn,
        Password = password,
        RunMode = mode,
        ValidateOnly = mode == DtexecRunMode.Validate,
        ReportingOptions = DtexecReportingOptions.Verbose
    };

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
                lock (lines) lines.Add(line);
                onLine?.Invoke(line);
            },
            cancellationToken);
        return (result, lines.Where(line => !line.IsPartial).ToList());
    }

    [Fact]
    public async Task RunsAPackageInOrderClassifiesTheSummaryAndMasksThePassword()
    {
        var (result, lines) = await RunAsync(FileRequest(TestData.PathOf("Sample.dtsx"), password: "Prepare"));

        Assert.Equal(new DtexecExecutionResult(0, false), result);
        var texts = lines.Select(line => line.Text).ToList();
        Assert.True(texts.FindIndex(text => text.Contains("Source: ********")) < texts.FindIndex(text => text.Contains("Source: Load")));
        Assert.DoesNotContain(texts, text => text.Contains("Source: Copy"));
        var summary = Assert.Single(lines, line => line.Text.Contains("DTSER_SUCCESS"));
        Assert.Equal(DtexecOutputSeverity.Success, summary.Severity);
        Assert.DoesNotContain(texts, text => text.Contains("Prepare"));
        Assert.Equal(DtexecExecutionOutcome.Succeeded, new DtexecExecutionFeedbackAnalyzer().GetExecutionOutcome(lines));
    }

    [Fact]
    public async Task AMissingPackageFailsWithClassifiedErrorLines()
    {
        var (result, lines) = await RunAsync(FileRequest(Path.Combine(TestData.CreateTempDirectory(), "Missing.dtsx")));

        Assert.Equal(new DtexecExecutionResult(1, false), result);
        var section = lines.SkipWhile(line => !line.Text.StartsWith("Error:")).TakeWhile(line => line.Text != "End Error").ToList();
        Assert.NotEmpty(section);
        Assert.All(section, line => Assert.Equal(DtexecOutputSeverity.Error, line.Severity));
        Assert.Equal(DtexecExecutionOutcome.Failed, new DtexecExecutionFeedbackAnalyzer().GetExecutionOutcome(lines));
        Assert.False(new DtexecExecutionFeedbackAnalyzer().NeedsElevationRetry(lines));
    }

    [Fact]
    public async Task ValidationRunsNoExecutable()
    {
        var (result, lines) = await RunAsync(FileRequest(TestData.PathOf("Sample.dtsx"), mode: DtexecRunMode.Validate));

        Assert.Equal(0, result.ExitCode);
        Assert.DoesNotContain(lines, line => line.Text.StartsWith("Progress:"));
        Assert.Contains(lines, line => line.Text.Contains("package validation returned DTSER_SUCCESS"));
    }

    [Fact]
    public async Task CancellationKillsTheProcessAndReportsCanceled()
    {
        var directory = TestData.CreateTempDirectory();
        var path = Path.Combine(directory, "Long.dtsx");
        var tasks = string.Concat(Enumerable.Range(0, 3000).Select(index =>
            $"""<DTS:Executable DTS:ObjectName="Task{index}" DTS:DTSID="{Guid.NewGuid():B}" DTS:ExecutableType="STOCK:SEQUENCE" />"""));
        File.WriteAllText(path, $"""<DTS:Executable xmlns:DTS="www.microsoft.com/SqlServer/Dts" DTS:ObjectName="Long"><DTS:Executables>{tasks}</DTS:Executables></DTS:Executable>""");
        using var cancellation = new CancellationTokenSource();
        var stopwatch = Stopwatch.StartNew();

        var (result, lines) = await RunAsync(FileRequest(path), cancellation.Token,
            line => { if (line.Text.StartsWith("Progress:")) cancellation.Cancel(); });

        Assert.Equal(new DtexecExecutionResult(DtexecExecutionService.CanceledExitCode, true), result);
        Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(20));
        Assert.DoesNotContain(lines, line => line.Text.Contains("DTSER_SUCCESS"));
        Assert.Equal(DtexecExecutionOutcome.Aborted, new DtexecExecutionFeedbackAnalyzer().GetExecutionOutcome(lines));
    }

    [Fact]
    public void BuildsArgumentsForAFileAndForAProjectEntry()
    {
        var file = DtexecCommandBuilder.Build(FileRequest(@"C:\p\A.dtsx"));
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

        Assert.Equal("DTExec.exe", project.ExecutablePath);
        Assert.Equal(
            ["/Project", @"C:\p\Sales.ispac", "/Package", "Load.dtsx", "/Decrypt", "pw",
             "/Par", "$Project::Region;North",
             "/Set", @"\Package.Connections[Source].Properties[Password];s3",
             "/ConsoleLog", "NSGXMT", "/Reporting", "EP"],
            project.Arguments);
        Assert.Equal(["pw", "s3"], project.SensitiveValues);
        Assert.Equal("\"DTExec.exe\" \"/Decrypt\" \"********\"",
            DtexecCommandBuilder.MaskSensitiveValues("\"DTExec.exe\" \"/Decrypt\" \"pw\"", project.SensitiveValues));
    }
}
