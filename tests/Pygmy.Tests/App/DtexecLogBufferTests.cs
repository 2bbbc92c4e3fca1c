/*
 * Checks that the log buffer labels each line by the section it falls in, keeps the text in order,
 * filters by type, and rejects partial lines. Also checks how error-navigation targets are picked
 * and stepped through.
 */
using Pygmy.Win;

namespace Pygmy.Tests.App;

public class DtexecLogBufferTests
{
    /// <summary>
    /// Builds a line stamped with the current time, with Normal severity unless another is given.
    /// </summary>
    private static DtexecOutputLine Line(string text, DtexecOutputSeverity severity = DtexecOutputSeverity.Normal) =>
        new(DateTimeOffset.Now, text, severity);

    [Fact]
    public void SectionsGiveTheirTypeToEveryLineUpToTheirEnd()
    {
        var buffer = new DtexecLogBuffer();
        // "Error:" and "Progress:" lines open sections that run through their "End Error" or "End
        // Progress" line, while the lines before and after are Other.
        string[] lines = ["Started: 10:00", "Error: 2026-01-01", "   Description: broken", "End Error", "Progress: 1", "   50%", "End Progress", "Done"];
        var types = lines.Select(text => buffer.Add(Line(text))).ToList();

        Assert.Equal(
            [DtexecLogType.Other, DtexecLogType.Error, DtexecLogType.Error, DtexecLogType.Error,
             DtexecLogType.Progress, DtexecLogType.Progress, DtexecLogType.Progress, DtexecLogType.Other],
            types);
        Assert.Equal(lines, buffer.Lines.Select(line => line.Text));
        // Filtering by Error yields just the three lines of that section, each ending with the
        // platform newline; a null filter yields every line.
        Assert.Equal("Error: 2026-01-01\n   Description: broken\nEnd Error\n".ReplaceLineEndings(), buffer.BuildFilteredText(DtexecLogType.Error));
        Assert.Equal(string.Concat(lines.Select(text => text + Environment.NewLine)), buffer.BuildFilteredText(null));
        // Partial lines are refused with ArgumentException rather than stored.
        Assert.Throws<ArgumentException>(() => buffer.Add(Line("part") with { IsPartial = true }));
    }

    [Fact]
    public void ErrorNavigationPrefersErrorLinesOverFailureSummaries()
    {
        var withError = new[] { Line("Error: x"), Line("DTExec: The package execution returned DTSER_FAILURE (1).", DtexecOutputSeverity.Error) };
        var summaryOnly = new[] { Line("ok"), Line("DTExec: The package execution returned DTSER_FAILURE (1).", DtexecOutputSeverity.Error) };

        // When an "Error:" line exists, the failure summary line is not a target; with no such
        // line, the summary at index 1 becomes the only target.
        Assert.Equal([0], DtexecLogBuffer.GetErrorNavigationIndices(withError));
        Assert.Equal([1], DtexecLogBuffer.GetErrorNavigationIndices(summaryOnly));
        // Forward from 2 gives 4, forward from the last index 6 gives null, and backward from 3,
        // which is not itself a listed index, is expected to give 6.
        Assert.Equal(4, DtexecLogBuffer.GetAdjacentErrorIndex([2, 4, 6], 2, 1));
        Assert.Null(DtexecLogBuffer.GetAdjacentErrorIndex([2, 4, 6], 6, 1));
        Assert.Equal(6, DtexecLogBuffer.GetAdjacentErrorIndex([2, 4, 6], 3, -1));
    }
}
