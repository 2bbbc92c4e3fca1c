/*
 * Shows the progress and results of a profile that runs several times, one view per run. The
 * performance table groups task spans from all completed runs, shows each run's duration and a
 * median, and fills CSV rows that go to PersistCsv. Each run also gets a timeline of duration bars
 * scaled to that run's time range, plus a live log. Log lines and run starts are queued onto the
 * window's dispatcher. BeginRun records the active run number, which MarkProfileCanceled reads
 * later. CompleteProfile clears the running flag and unregisters the cancellation source.
 */
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace Pygmy.Win;

public sealed partial class MainWindow : Window
{
    private sealed partial class ProfileRunPresenter
    {
        /// <summary>
        /// Rebuilds the whole table from scratch on each call, so calling it repeatedly is
        /// harmless. When the panel does not exist yet, the CSV rows are not rebuilt either.
        /// </summary>
        internal void RefreshPerformanceRows(IReadOnlyList<ProfileRun> completedRuns)
        {
            if (performanceRows is null) return;
            performanceRows.Children.Clear();
            var runHeaders = Enumerable.Range(1, request.ProfileRuns).Select(number => $"Run {number}");
            performanceRows.Children.Add(CreateProfileTableRow(["Task / container", .. runHeaders, "Median"], true, null, null, null));
            List<string[]> csvRows = [["Task / container", .. runHeaders, "Median", "Occurrences"]];
            // Spans are grouped by task GUID, ignoring case. Groups are ordered by the average
            // tick count of their finished spans. A group with no finished span averages 0 through
            // DefaultIfEmpty and sorts last.
            foreach (var group in completedRuns
                .SelectMany(run => run.Spans.Select(span => (Number: run.Number, Span: span)))
                .GroupBy(item => item.Span.SourceGuid, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(group => group.Where(item => item.Span.Duration.HasValue).Select(item => item.Span.Duration!.Value.Ticks).DefaultIfEmpty().Average()))
            {
                // A task can occur more than once in a run. Spans of 2 s and 3 s in one run show
                // their summed total followed by "(x2)". If any span in that run is unfinished,
                // the cell shows "Incomplete" instead of a partial sum.
                var cells = Enumerable.Range(1, request.ProfileRuns).Select(number =>
                {
                    var spans = group.Where(item => item.Number == number).Select(item => item.Span).ToList();
                    if (spans.Count == 0) return "Not run";
                    if (spans.Any(span => !span.Duration.HasValue)) return "Incomplete";
                    var total = FormatProfileDuration(TimeSpan.FromTicks(spans.Sum(span => span.Duration!.Value.Ticks)));
                    return spans.Count <= 1 ? total : $"{total} (x{spans.Count})";
                }).ToArray();
                // The median only uses runs that exited with code 0 and were not canceled. A run
                // counts only if every one of its spans for this task finished. Each run adds its
                // summed seconds to a sorted array.
                var durations = group
                    .Where(item => completedRuns.Any(run => run.Number == item.Number && run.Result.ExitCode == 0 && !run.Result.Canceled))
                    .GroupBy(item => item.Number)
                    .Where(perRun => perRun.All(item => item.Span.Duration.HasValue))
                    .Select(perRun => TimeSpan.FromTicks(perRun.Sum(item => item.Span.Duration!.Value.Ticks)).TotalSeconds)
                    .OrderBy(value => value)
                    .ToArray();
                // Averages the two middle entries. For [1, 2, 4] both indexes are 1, so the median
                // is 2. For [1, 2, 4, 8] the indexes are 1 and 2, so the median is 3.
                double? median = durations.Length != 0 ? (durations[(durations.Length - 1) / 2] + durations[durations.Length / 2]) / 2 : null;
                var medianText = median is null ? "—" : FormatProfileDuration(TimeSpan.FromSeconds(median.Value));
                // Lines up with the row's cells, with null for the name and median columns. For
                // run 1, the "previous" lookup searches for run 0. FirstOrDefault finds no such
                // run and passes null.
                ProfileDurationComparison?[] comparisons =
                [
                    null,
                    .. Enumerable.Range(1, request.ProfileRuns).Select(number => ProfileDurationComparison.Compare(
                        completedRuns.FirstOrDefault(run => run.Number == number - 1),
                        completedRuns.FirstOrDefault(run => run.Number == number),
                        group.Key)),
                    null
                ];
                // The display name comes from the group's first span, so differing names under one
                // GUID show only the first.
                performanceRows.Children.Add(CreateProfileTableRow([group.First().Span.SourceName, .. cells, medianText], false, group.Key, comparisons, null));
                // Counts are kept per run because the CSV puts occurrences in their own column.
                // This is why the CSV duration cells omit the "(xN)" suffix.
                var occurrences = Enumerable.Range(1, request.ProfileRuns).Select(number => group.Count(item => item.Number == number)).ToArray();
                var csvCells = Enumerable.Range(1, request.ProfileRuns).Select(number =>
                {
                    var spans = group.Where(item => item.Number == number).Select(item => item.Span).ToList();
                    if (spans.Count == 0) return "Not run";
                    if (spans.Any(span => !span.Duration.HasValue)) return "Incomplete";
                    return FormatProfileDuration(TimeSpan.FromTicks(spans.Sum(span => span.Duration!.Value.Ticks)));
                });
                // Equal counts collapse to a single number. Counts of 2, 3 and 2 are written as "2
                // / 3 / 2".
                var occurrenceText = occurrences.Distinct().Count() == 1
                    ? occurrences[0].ToString(CultureInfo.InvariantCulture)
                    : string.Join(" / ", occurrences.Select(count => count.ToString(CultureInfo.InvariantCulture)));
                csvRows.Add([group.First().Span.SourceName, .. csvCells, medianText, occurrenceText]);
            }
            // The rows are stored before PersistCsv so that the save sees this refresh.
            performanceCsvRows = csvRows;
            PersistCsv();
            // A count of one means only the header row was added, so no spans were captured.
            if (performanceRows.Children.Count == 1)
                performanceRows.Children.Add(new TextBlock { Text = "No task events were captured in the completed runs." });
        }

        internal void RenderRunTimeline(int number)
        {
            var panel = runViews[number - 1].TimelineView;
            panel.Children.Clear();
            var profileRun = runs.FirstOrDefault(run => run.Number == number);
            if (profileRun is null || profileRun.Spans.Count == 0)
            {
                panel.Children.Add(new TextBlock { Text = "No task events in this run." });
                return;
            }
            // The time range runs from the earliest start to the latest end. If no span has ended,
            // the end is one second after the start. Clamping to at least 1 second keeps the
            // divisions below from using zero.
            var start = profileRun.Spans.Min(span => span.StartedAt);
            var end = profileRun.Spans.Where(span => span.EndedAt.HasValue).Select(span => span.EndedAt!.Value).DefaultIfEmpty(start.AddSeconds(1)).Max();
            var totalSeconds = Math.Max(1, (end - start).TotalSeconds);
            foreach (var span in profileRun.Spans.OrderBy(item => item.StartedAt))
            {
                var row = new Grid { Height = 30, ColumnSpacing = 8 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star), MaxWidth = 230 });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5, GridUnitType.Star) });
                row.Children.Add(CreateTaskLink(new TextBlock { Text = span.SourceName, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center }, span.SourceGuid));
                var chart = new Canvas { Height = 28, HorizontalAlignment = HorizontalAlignment.Stretch };
                // Clamped to 0–1 so that a start outside the computed range cannot place the bar
                // off the chart.
                var startFraction = Math.Clamp((span.StartedAt - start).TotalSeconds / totalSeconds, 0, 1);
                var seconds = span.Duration?.TotalSeconds ?? 0;
                var durationText = span.Duration.HasValue ? FormatProfileDuration(span.Duration.Value) : "Incomplete";
                var durationLabel = new TextBlock { Text = durationText, FontSize = 12, Foreground = new SolidColorBrush(Microsoft.UI.Colors.White), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                // The label is measured at unbounded size to get its natural width, plus 12 for
                // padding. It stays collapsed until a resize shows that the bar is wide enough.
                durationLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                var minimumLabelWidth = durationLabel.DesiredSize.Width + 12;
                durationLabel.Visibility = Visibility.Collapsed;
                var bar = new Border
                {
                    Child = durationLabel,
                    Height = 18,
                    Background = new SolidColorBrush(span.Duration.HasValue ? Microsoft.UI.Colors.SteelBlue : Microsoft.UI.Colors.DarkOrange),
                    CornerRadius = new CornerRadius(3)
                };
                ToolTipService.SetToolTip(bar, durationText);
                // The chart's real width is unknown until layout, so the bar is placed on each
                // resize. Take a width of 400, a range of 10 s, and a span starting at 9 s that
                // lasts 3 s. Left is min(360, 396) = 360. Width is min(40, max(4, 120)) = 40, so
                // the bar stops at the chart's edge. The minimum bar width is 4, or the chart
                // width if that is smaller.
                chart.SizeChanged += (_, _) =>
                {
                    var width = chart.ActualWidth;
                    var minimumWidth = Math.Min(4, width);
                    var left = Math.Min(startFraction * width, Math.Max(0, width - minimumWidth));
                    Canvas.SetLeft(bar, left);
                    bar.Width = Math.Min(width - left, Math.Max(minimumWidth, seconds / totalSeconds * width));
                    // Unfinished spans never show a label, only the orange bar and its tooltip.
                    durationLabel.Visibility = span.Duration.HasValue && bar.Width >= minimumLabelWidth ? Visibility.Visible : Visibility.Collapsed;
                };
                Canvas.SetTop(bar, 5);
                chart.Children.Add(bar);
                Grid.SetColumn(chart, 1);
                row.Children.Add(chart);
                panel.Children.Add(row);
            }
        }

        /// <summary>
        /// Can be called from outside the UI thread, because the work is queued to the dispatcher.
        /// Lines arriving after the window closes, and hidden lines, are dropped.
        /// </summary>
        internal void AppendRunOutput(int number, DtexecOutputLine line)
        {
            owner.DispatcherQueue.TryEnqueue(() =>
            {
                if (windowClosed || line.IsHidden) return;
                AppendOutputLine(runViews[number - 1].LogView, line, -1, 0);
                var scroll = runViews[number - 1].LogScrollViewer;
                // Layout is forced so that ScrollableHeight includes the new line before scrolling
                // to the bottom without animation.
                scroll.UpdateLayout();
                scroll.ChangeView(null, scroll.ScrollableHeight, null, true);
            });
        }

        internal void BeginRun(int number)
        {
            // Set before queuing, so a cancellation handled before the queued update runs still
            // sees this run.
            activeRunNumber = number;
            owner.DispatcherQueue.TryEnqueue(() =>
            {
                if (windowClosed) return;
                // When the tab at index ProfileRuns is selected, the selection is left alone.
                // Otherwise the tabs follow the running run.
                if (runTabs is not null && runTabs.SelectedIndex != request.ProfileRuns)
                    runTabs.SelectedIndex = number - 1;
                SetRunStatus(number, "in progress");
                status.Text = $"Run {number} of {request.ProfileRuns} is running...";
                status.Visibility = Visibility.Visible;
            });
        }

        internal void MarkProfileCanceled()
        {
            if (windowClosed) return;
            // Zero means no run has begun, and that case is treated as run 1. The result is
            // clamped into the range of existing run views.
            var number = Math.Clamp(activeRunNumber == 0 ? 1 : activeRunNumber, 1, runViews.Count);
            SetRunStatus(number, "canceled");
            status.Text = "Profile canceled.";
            status.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The cancellation source is disposed only when the window has already closed. The
        /// open-window path returns before that.
        /// </summary>
        internal void CompleteProfile()
        {
            running = false;
            owner._activeExecutionCancellations.Remove(cts);
            if (!windowClosed)
            {
                progress.IsIndeterminate = false;
                progress.Visibility = Visibility.Collapsed;
                closeButton.Content = "Close";
                PersistCsv();
                return;
            }
            cts.Dispose();
        }
    }
}
