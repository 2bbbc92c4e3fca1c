/*
 * Renders one profiling run as a table of per-task rows and records the same data as CSV rows.
 * RenderProfileRun groups the run's spans by source GUID, ranks the groups by average completed
 * duration, and builds each visual row through CreateProfileTableRow. That method lays the cells
 * out in a star-sized Grid, can attach a comparison arrow or a buffer tooltip to a cell, and wraps
 * the row in a bordered, hover-highlighted Border. The CSV rows gain an extra Occurrences column
 * and are stored in runCsvRows under its lock before PersistCsv runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Pygmy;

namespace Pygmy.Win
{
    // Main window controller
    public sealed partial class MainWindow : Window
    {
        private sealed partial class ProfileRunPresenter
        {
            internal FrameworkElement CreateProfileTableRow(IReadOnlyList<string> values, bool isHeader, string? sourceGuid = null,
                IReadOnlyList<ProfileDurationComparison>? comparisons = null, string? bufferTooltip = null)
            {
                // Exactly eight values selects the run-table layout (fixed minimum width, tighter
                // spacing); any other count gets the generic layout.
                var isRunTable = values.Count == 8;
                var grid = new Grid
                {
                    MinWidth = isRunTable ? 740 : 0,
                    MinHeight = 24,
                    ColumnSpacing = isRunTable ? 6 : 16,
                };
                // In the run table the star weights are 1.8 for the name, 0.8 for Duration and
                // 1.25 for each of the six metrics. That totals 10.1, so the name column gets
                // about 18% of the width.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(isRunTable ? 1.8 : 2, GridUnitType.Star) });
                for (var column = 1; column < values.Count; column++)
                {
                    grid.ColumnDefinitions.Add(new ColumnDefinition
                    {
                        Width = new GridLength(isRunTable ? (column == 1 ? 0.8 : 1.25) : 1, GridUnitType.Star),
                    });
                }

                for (var column = 0; column < values.Count; column++)
                {
                    var text = new TextBlock
                    {
                        Text = values[column],
                        VerticalAlignment = VerticalAlignment.Center,
                        TextTrimming = column == 0 ? TextTrimming.CharacterEllipsis : TextTrimming.None,
                        TextAlignment = column == 0 ? TextAlignment.Left : TextAlignment.Right,
                        TextWrapping = isHeader & isRunTable ? TextWrapping.Wrap : TextWrapping.NoWrap,
                        FontWeight = isHeader ? FontWeights.SemiBold : FontWeights.Normal,
                    };
                    if (isHeader)
                    {
                        text.FontSize = 13;
                    }

                    FrameworkElement cell = text;
                    // Only data cells in the first column become task links, and only when a
                    // source GUID is given.
                    if (column == 0 && !isHeader && sourceGuid != null)
                    {
                        cell = CreateTaskLink(text, sourceGuid);
                    }

                    if (!isHeader)
                    {
                        // The comparisons list is indexed by column position, so a non-null list
                        // needs an entry for every column. A null entry or a zero difference
                        // leaves the plain text cell.
                        var comparison = comparisons != null ? comparisons[column] : null;
                        if (comparison != null && comparison.Difference != TimeSpan.Zero)
                        {
                            // A negative difference means this run was faster and gets a green
                            // down arrow; a positive one gets a red up arrow.
                            var sign = Math.Sign(comparison.Difference.Ticks);
                            var arrow = new TextBlock
                            {
                                Text = sign < 0 ? "↓" : "↑",
                                FontSize = 16,
                                FontWeight = FontWeights.SemiBold,
                                VerticalAlignment = VerticalAlignment.Center,
                                Foreground = new SolidColorBrush(sign < 0
                                    ? ColorHelper.FromArgb(255, 16, 124, 16)
                                    : ColorHelper.FromArgb(255, 196, 43, 28)),
                            };
                            var panel = new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                HorizontalAlignment = HorizontalAlignment.Right,
                                Spacing = 6,
                            };
                            panel.Children.Add(text);
                            panel.Children.Add(arrow);
                            // For example, a difference of -1.5 s against run 2 gives "1.5 s
                            // faster than Run 2."; "0.##" keeps at most two decimals and drops
                            // trailing zeros.
                            var description = $"{Math.Abs(comparison.Difference.TotalSeconds):0.##} s {(sign < 0 ? "faster" : "slower")} than Run {comparison.PreviousRunNumber}.";
                            ToolTipService.SetToolTip(panel, description);
                            AutomationProperties.SetName(panel, values[column] + ". " + description);
                            cell = panel;
                        }
                    }

                    // Column 4 is Rows/Buffer in the run layout. The transparent Border is
                    // hit-testable across the whole cell, so its tooltip shows even when the
                    // pointer is not over the text.
                    if (isRunTable && !isHeader && column == 4 && bufferTooltip != null)
                    {
                        cell = new Border
                        {
                            MinHeight = 24,
                            Background = new SolidColorBrush(Colors.Transparent),
                            Child = cell,
                        };
                        ToolTipService.SetToolTip(cell, bufferTooltip);
                        AutomationProperties.SetName(cell, "Rows per buffer. " + bufferTooltip);
                    }

                    Grid.SetColumn(cell, column);
                    grid.Children.Add(cell);
                }

                // Only a bottom border is drawn, which gives one divider line between stacked
                // rows.
                var tableRow = new Border
                {
                    Padding = new Thickness(isRunTable ? 8 : 12, 1, isRunTable ? 8 : 12, 1),
                    Background = new SolidColorBrush(isHeader ? ColorHelper.FromArgb(255, 228, 237, 247) : Colors.White),
                    BorderBrush = new SolidColorBrush(ColorHelper.FromArgb(48, 90, 110, 140)),
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Child = grid,
                };
                // Header rows get no hover effect. On exit, data rows return to white, the same
                // background they start with.
                if (!isHeader)
                {
                    tableRow.PointerEntered += (_, _) =>
                        tableRow.Background = new SolidColorBrush(ColorHelper.FromArgb(255, 245, 249, 254));
                    tableRow.PointerExited += (_, _) =>
                        tableRow.Background = new SolidColorBrush(Colors.White);
                }

                return tableRow;
            }

            internal void RenderProfileRun(ProfileRun run)
            {
                // runViews is indexed from zero while run numbers start at 1. Clearing first lets
                // a re-render replace the old rows instead of appending to them.
                var table = runViews[run.Number - 1].TaskView;
                table.Children.Clear();
                string[] headers = ["Task / Container", "Duration", "Rows In/sec", "Rows Out/sec", "Rows/Buffer", "Est. Bytes/Row", "KB In/sec", "KB Out/sec"];
                table.Children.Add(CreateProfileTableRow(headers, true, null, null, null));

                // The CSV header repeats the display headers and adds an Occurrences column,
                // because the display folds the count into the Duration text.
                List<string[]> csvRows = [[.. headers, "Occurrences"]];

                // Spans are grouped by GUID without regard to case. Groups are sorted by the mean
                // of their recorded durations, so spans of 2 s and 4 s (mean 3 s) rank above a
                // single 2.5 s span. A group with no recorded duration averages to 0 through
                // DefaultIfEmpty and sinks to the bottom.
                var groups = run.Spans
                    .GroupBy(span => span.SourceGuid, StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(group => group
                        .Where(span => span.Duration.HasValue)
                        .Select(span => span.Duration!.Value.Ticks)
                        .DefaultIfEmpty()
                        .Average());

                foreach (var group in groups)
                {
                    var spans = group.ToList();
                    var name = spans[0].SourceName;
                    // One span without a duration marks the whole group "Incomplete"; otherwise
                    // the group shows the sum of all its occurrences.
                    var duration = spans.Any(span => !span.Duration.HasValue)
                        ? "Incomplete"
                        : FormatProfileDuration(TimeSpan.FromTicks(spans.Sum(span => span.Duration!.Value.Ticks)));

                    // When a task has no statistics entry, an all-null placeholder still produces
                    // the six metric cells.
                    var statistics = run.Statistics.GetValueOrDefault(group.Key)
                        ?? new ProfileStatistics(null, null, null, null, null, null, 0, null);
                    double?[] metrics =
                    [
                        statistics.InboundRowsPerSecond,
                        statistics.OutboundRowsPerSecond,
                        statistics.RowsPerBuffer,
                        statistics.EstimatedBytesPerRow,
                        statistics.InboundKBPerSecond,
                        statistics.OutboundKBPerSecond,
                    ];
                    // This only decides whether the last tooltip fallback below is shown or left
                    // out.
                    var hasPipeline = profileTasks.Any(task =>
                        string.Equals(task.DtsId, group.Key, StringComparison.OrdinalIgnoreCase) &&
                        !string.IsNullOrWhiteSpace(task.PipelineXml));

                    // Tooltip text is chosen in order of preference: the reported capacity, then
                    // the configured default, then a note for tasks that have pipeline XML.
                    string? bufferTooltip;
                    if (statistics.RowsPerBuffer.HasValue)
                    {
                        bufferTooltip = "Reported row capacity shared by the task's mapped buffers.";
                    }
                    else if (statistics.DefaultRowsPerBuffer.HasValue)
                    {
                        bufferTooltip = $"Actual buffer capacity unavailable. Configured default: {statistics.DefaultRowsPerBuffer.Value:N0} rows.";
                    }
                    else
                    {
                        bufferTooltip = hasPipeline ? "A common buffer capacity could not be determined from the logging information." : null;
                    }

                    // Three spans show as "(x3)" after the duration. Passing no comparisons means
                    // these rows never show arrows, and eight values select the run layout.
                    table.Children.Add(CreateProfileTableRow(
                        [name, duration + (spans.Count > 1 ? $" (x{spans.Count})" : string.Empty), .. metrics.Select(FormatInteger)],
                        false, group.Key, null, bufferTooltip));

                    // The CSV keeps the bare duration, formats metrics with FormatRate rather than
                    // FormatInteger, and writes the span count with invariant culture.
                    csvRows.Add([name, duration, .. metrics.Select(FormatRate), spans.Count.ToString(CultureInfo.InvariantCulture)]);
                }

                // The run's CSV rows are swapped in under runCsvRows' lock and keyed by the
                // 1-based run number, so any code locking the same object sees the complete list.
                lock (runCsvRows)
                {
                    runCsvRows[run.Number] = csvRows;
                }

                // PersistCsv runs after the store, so it can include this run's new rows.
                PersistCsv();
                // A count of one means only the header was added, so no spans were grouped.
                if (table.Children.Count == 1)
                {
                    table.Children.Add(new TextBlock
                    {
                        Text = "No task events were captured. Check this run's Output view for DTExec errors or logging differences.",
                    });
                }
            }
        }
    }
}
