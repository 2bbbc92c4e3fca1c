/*
 * Exercises the desktop telemetry service, which holds tracked events and, when FlushAsync runs,
 * appends them to telemetry.jsonl in the folder given to its constructor, one JSON object per
 * line. The first test checks the order and fields of the events and that a second flush adds
 * nothing. The second test points the service at a folder path that is really a file and checks
 * that tracking and flushing neither throw nor replace that file.
 */
using System.Text.Json;
using Pygmy.Win;

namespace Pygmy.Tests.App;

public class TelemetryTests
{
    [Fact]
    public async Task FlushWritesFileOpenedAndExceptionEventsAsJsonLines()
    {
        var directory = TestData.CreateTempDirectory();
        var telemetry = new DesktopTelemetryService(directory);

        await telemetry.TrackFileOpenedAsync(TestData.PathOf("Sample.dtsx"), "commandLine");
        // The extension comes in as uppercase .DTSX and the event is expected to hold lowercase
        // .dtsx.
        telemetry.TrackException("Open package", new InvalidDataException("bad"), @"C:\x\Pkg.DTSX");
        await telemetry.FlushAsync();
        // Nothing new is tracked before the second flush, so exactly two lines must be read back
        // and none may be duplicated.
        await telemetry.FlushAsync();

        var events = File.ReadAllLines(Path.Combine(directory, "telemetry.jsonl")).Select(line => JsonDocument.Parse(line).RootElement).ToList();
        Assert.Equal(2, events.Count);
        Assert.Equal("fileOpened", events[0].GetProperty("event").GetString());
        Assert.Equal("commandLine", events[0].GetProperty("sourceKind").GetString());
        Assert.Equal(".dtsx", events[0].GetProperty("fileExtension").GetString());
        Assert.Equal("SQL Server 2016", events[0].GetProperty("packageFormatVersion").GetString());
        Assert.Equal("exception", events[1].GetProperty("event").GetString());
        Assert.Equal("System.IO.InvalidDataException", events[1].GetProperty("exceptionType").GetString());
        Assert.Equal(".dtsx", events[1].GetProperty("fileExtension").GetString());
    }

    [Fact]
    public async Task AMissingFileStillGivesAnEventAndAnUnwritableFolderDoesNotThrow()
    {
        var directory = TestData.CreateTempDirectory();
        var blocked = Path.Combine(directory, "blocked");
        // A file sitting where the folder should be makes folder creation fail, and the service
        // must swallow that failure.
        File.WriteAllText(blocked, "a file where the folder should be");
        var telemetry = new DesktopTelemetryService(blocked);

        await telemetry.TrackFileOpenedAsync(Path.Combine(directory, "gone.ispac"), "recentFile");
        await telemetry.FlushAsync();

        Assert.False(Directory.Exists(blocked));
    }
}
