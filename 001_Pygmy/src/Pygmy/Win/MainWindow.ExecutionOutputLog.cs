/*
 * Runs the interactive log view of an execution output window. Complete lines are buffered,
 * filtered by log type and rendered into a rich text block, while a pending partial line shows
 * only in the unfiltered view. Search, issue navigation and the marker rail share the visible line
 * list, the match list and the selected match and issue indices. HighlightMatches rebuilds the
 * whole text from that shared state, then restores or moves the scroll position. Marker redraws
 * and scroll-to-end run as coalesced low-priority dispatcher work, and the closed flag turns
 * queued work into no-ops.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using Windows.UI.Core;
using Windows.UI.Text;
using WinRT.Interop;
using Microsoft.UI.Text;

namespace Pygmy.Win;

public sealed partial class MainWindow : Window
{
    private sealed partial class ExecutionOutputSession
    {
        /// <summary>
        /// Draws one thin colored bar per visible issue line, placed at the same fraction of the
        /// rail's height as the line sits within the scroll extent. For example, a line at Y 500 in
        /// an extent of 2000 on a 302-pixel rail gets a top of 0.25 × 300 = 75.
        /// </summary>
        private void UpdateMarkers()
        {
            // Clearing first means the early return below leaves an empty rail when the window is
            // closed, the rail is not laid out, or no issues remain.
            issueMarkerRail.Children.Clear();
            if (outputWindowClosed || issueMarkerRail.ActualHeight <= 0 || visibleIssueIndices.Count == 0) return;
            // Forces layout so character rectangles and ExtentHeight reflect the paragraphs just
            // appended.
            scrollViewer.UpdateLayout();
            var availableHeight = Math.Max(0, issueMarkerRail.ActualHeight - 2);
            // The floor of 1 avoids dividing by zero before any content has been measured.
            var scrollableHeight = Math.Max(1, scrollViewer.ExtentHeight);
            foreach (var lineIndex in visibleIssueIndices)
            {
                // Skips indices with no matching paragraph or no leading Run, since only a Run
                // gives a character position to measure.
                if (lineIndex >= outputBlock.Blocks.Count || outputBlock.Blocks[lineIndex] is not Paragraph paragraph || paragraph.Inlines.FirstOrDefault() is not Run run) continue;
                var position = run.ContentStart.GetCharacterRect(LogicalDirection.Forward).Y;
                // A line counts as a warning by severity or by text starting with "Warning:";
                // anything else on the rail is drawn as an error.
                var warning = visibleLines[lineIndex].Severity == DtexecOutputSeverity.Warning || visibleLines[lineIndex].Text.TrimStart().StartsWith("Warning:", StringComparison.OrdinalIgnoreCase);
                var label = warning ? "Warning" : "Error";
                var marker = new Border { Width = issueMarkerRail.Width, Height = 2, Background = new SolidColorBrush(warning ? ColorHelper.FromArgb(255, 230, 164, 0) : ColorHelper.FromArgb(255, 209, 52, 56)) };
                Canvas.SetLeft(marker, 0);
                ToolTipService.SetToolTip(marker, LogEntryPresentation.Create(visibleLines[lineIndex].DisplayText, -1).TooltipText);
                AutomationProperties.SetName(marker, $"Go to {label.ToLowerInvariant()} in log");
                // Each loop pass captures its own lineIndex, so a tap selects that line as the
                // current issue and re-renders to scroll it into view.
                marker.Tapped += (_, args) => { selectedIssueIndex = lineIndex; UpdateErrorNavigation(); HighlightMatches(); args.Handled = true; };
                Canvas.SetTop(marker, Math.Clamp(position / scrollableHeight, 0, 1) * availableHeight);
                issueMarkerRail.Children.Add(marker);
            }
        }

        private void ScheduleMarkerUpdate()
        {
            // Coalesces requests: while one refresh is queued, further calls do nothing. It also
            // skips the work when there is nothing to draw and nothing left to clear.
            if (outputWindowClosed || markerRefreshPending || (visibleIssueIndices.Count == 0 && issueMarkerRail.Children.Count == 0)) return;
            markerRefreshPending = true;
            // Low priority lets pending layout run before the markers measure line positions.
            _ = owner.DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
            {
                markerRefreshPending = false;
                UpdateMarkers();
            });
        }

        private void CompleteMarkerUpdate()
        {
            markerRefreshPending = false;
            UpdateMarkers();
        }

        private void OutputSizeChanged(object sender, SizeChangedEventArgs e) => ScheduleMarkerUpdate();
        private void OutputScrollerSizeChanged(object sender, SizeChangedEventArgs e) => ScheduleMarkerUpdate();
        /// <summary>
        /// Wrapping changes where lines fall vertically, so markers are repositioned after either
        /// wrap mode change.
        /// </summary>
        private void WrapRadio_Click(object sender, RoutedEventArgs e) { outputBlock.TextWrapping = TextWrapping.Wrap; scrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled; scrollViewer.HorizontalScrollMode = ScrollMode.Disabled; ScheduleMarkerUpdate(); }
        private void NoWrapRadio_Click(object sender, RoutedEventArgs e) { outputBlock.TextWrapping = TextWrapping.NoWrap; scrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto; scrollViewer.HorizontalScrollMode = ScrollMode.Enabled; ScheduleMarkerUpdate(); }

        /// <summary>
        /// Tick handler for the export feedback timer; stopping it makes the feedback a one-shot
        /// reset.
        /// </summary>
        private void CompleteExportFeedback(Microsoft.UI.Dispatching.DispatcherQueueTimer timer, object? args)
        {
            exportFeedbackTimer?.Stop();
            ResetExportButtons();
        }

        private void ResetExportButtons()
        {
            copyLogIcon.Glyph = "\uE8C8";
            saveLogIcon.Glyph = "\uE74E";
            ToolTipService.SetToolTip(copyLogButton, "Copy filtered log");
            ToolTipService.SetToolTip(saveLogButton, "Save filtered log to file");
        }

        /// <summary>
        /// Produces the text for copy and save: each visible line followed by a newline, plus the
        /// partial line without a trailing newline, but only in the unfiltered view where it is
        /// displayed.
        /// </summary>
        private string VisibleText()
        {
            var builder = new StringBuilder();
            foreach (var line in visibleLines) builder.AppendLine(line.DisplayText);
            if (!selectedLogType.HasValue && partialOutput is not null) builder.Append(partialOutput.DisplayText);
            return builder.ToString();
        }

        private void UpdateExportState()
        {
            // Uses the same condition as VisibleText, so the buttons are enabled exactly when
            // export would produce content.
            var hasContent = visibleLines.Count > 0 || (!selectedLogType.HasValue && partialOutput is not null);
            copyLogButton.IsEnabled = hasContent;
            saveLogButton.IsEnabled = hasContent;
        }

        private void ExportFeedback(Button button, string message)
        {
            // Resetting both buttons first ensures only the button just used shows the
            // confirmation glyph and tooltip.
            ResetExportButtons();
            (button == copyLogButton ? copyLogIcon : saveLogIcon).Glyph = "\uE73E";
            ToolTipService.SetToolTip(button, message);
            // Stopping before starting restarts the interval, so the feedback lasts a full period
            // after the latest export.
            exportFeedbackTimer.Stop();
            exportFeedbackTimer.Start();
        }

        private async void CopyLog_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var package = new DataPackage();
                package.SetText(VisibleText());
                Clipboard.SetContent(package);
                ExportFeedback(copyLogButton, "Copied");
            }
            catch (Exception exception) { await ShowErrorAsync("Could not copy log", exception); }
        }

        private async void SaveLog_Click(object sender, RoutedEventArgs e)
        {
            // The text is captured before the picker is awaited, so lines arriving while the
            // dialog is open are not saved.
            var content = VisibleText();
            try
            {
                // Suggested name is the package display name without its extension plus a UTC
                // timestamp.
                Windows.Storage.Pickers.FileSavePicker picker = new() { SuggestedFileName = $"{Path.GetFileNameWithoutExtension(request.Target.PackageDisplayName)}-log-{DateTime.UtcNow:yyyyMMdd-HHmmss}" };
                picker.FileTypeChoices.Add("Log Files", [".log"]);
                var window = outputWindow;
                // Desktop WinUI pickers need an owner window handle; the output window is used so
                // the dialog belongs to it.
                InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(window));
                var file = await picker.PickSaveFileAsync();
                // A cancelled picker returns null, which ends the save without feedback.
                if (file is null) return;
                await FileIO.WriteTextAsync(file, content);
                ExportFeedback(saveLogButton, "Saved");
            }
            catch (Exception exception) { await ShowErrorAsync("Could not save log", exception); }
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => UpdateMatches();

        private void SearchBox_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key == VirtualKey.Enter)
            {
                // Enter moves to the next match, Shift+Enter to the previous one.
                var direction = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift).HasFlag(CoreVirtualKeyStates.Down) ? -1 : 1;
                MoveMatch(direction);
                e.Handled = true;
            }
            else if (e.Key == VirtualKey.Escape)
            {
                CloseSearch();
                e.Handled = true;
            }
        }

        private void PreviousMatch_Click(object sender, RoutedEventArgs e) => MoveMatch(-1);
        private void NextMatch_Click(object sender, RoutedEventArgs e) => MoveMatch(1);
        private void CloseSearch_Click(object sender, RoutedEventArgs e) => CloseSearch();

        /// <summary>
        /// Rescans every visible line for the search text and selects the first match. It clears
        /// any selected issue so the search match, not the issue, drives scrolling in
        /// HighlightMatches.
        /// </summary>
        private void UpdateMatches()
        {
            selectedIssueIndex = -1;
            matches.Clear();
            for (var line = 0; line < visibleLines.Count; line++) AddMatches(line);
            selectedMatchIndex = matches.Count > 0 ? 0 : -1;
            HighlightMatches();
        }

        private void MoveMatch(int direction)
        {
            if (matches.Count == 0) return;
            // Adding the count before the modulo keeps the result non-negative, so stepping back
            // from the first of 5 matches gives (0 - 1 + 5) % 5 = 4, the last one.
            selectedMatchIndex = (selectedMatchIndex + direction + matches.Count) % matches.Count;
            HighlightMatches();
        }

        private void CloseSearch()
        {
            findOverlay.Visibility = Visibility.Collapsed;
            // Setting the text to empty raises TextChanged, which runs UpdateMatches and clears
            // the matches and highlights.
            findBox.Text = string.Empty;
            scrollViewer.Focus(FocusState.Programmatic);
        }

        private void OutputWindow_KeyDown(object sender, KeyRoutedEventArgs args)
        {
            if (findOverlay.Visibility == Visibility.Visible && args.Key == VirtualKey.Escape) { CloseSearch(); args.Handled = true; }
        }

        /// <summary>
        /// Records non-overlapping, case-insensitive occurrences in the line's display text;
        /// searching "aa" in "aaaa" yields starts 0 and 2. An empty search adds nothing.
        /// </summary>
        private void AddMatches(int lineIndex)
        {
            if (string.IsNullOrEmpty(findBox.Text)) return;
            var text = visibleLines[lineIndex].DisplayText;
            var start = 0;
            while (start < text.Length)
            {
                var index = text.IndexOf(findBox.Text, start, StringComparison.OrdinalIgnoreCase);
                if (index < 0) break;
                matches.Add((lineIndex, index));
                start = index + findBox.Text.Length;
            }
        }

        private void UpdateMatchNavigation()
        {
            // Shows a 1-based position such as "2 of 5", "0 results" when nothing matches, or
            // nothing when the search box is empty.
            matchCountText.Text = string.IsNullOrEmpty(findBox.Text) ? string.Empty : matches.Count == 0 ? "0 results" : $"{selectedMatchIndex + 1} of {matches.Count}";
            previousMatchButton.IsEnabled = matches.Count > 0;
            nextMatchButton.IsEnabled = matches.Count > 0;
        }

        private void UpdateErrorNavigation()
        {
            // The navigation list is recomputed from the visible lines, so it follows the current
            // filter.
            visibleErrorIndices = DtexecLogBuffer.GetErrorNavigationIndices(visibleLines);
            errorNavigationGroup.Visibility = visibleErrorIndices.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            previousIssueButton.Visibility = visibleErrorIndices.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            nextIssueButton.Visibility = visibleErrorIndices.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // When no listed issue is selected the position is -1, which leaves Previous enabled
            // and Next enabled so either button can start navigation.
            var selectedPosition = visibleErrorIndices.ToList().IndexOf(selectedIssueIndex);
            previousIssueButton.IsEnabled = visibleErrorIndices.Count > 1 && selectedPosition != 0;
            // With three errors and the last selected (position 2), Next is disabled; with a
            // single error it stays enabled as "Go to error".
            nextIssueButton.IsEnabled = visibleErrorIndices.Count > 0 && (visibleErrorIndices.Count == 1 || selectedPosition < visibleErrorIndices.Count - 1);
            // With one error the Next button stands alone with all corners rounded; otherwise it
            // joins the Previous button on its left.
            nextIssueButton.CornerRadius = visibleErrorIndices.Count == 1 ? new CornerRadius(3) : new CornerRadius(0, 3, 3, 0);
            nextIssueButton.BorderThickness = visibleErrorIndices.Count == 1 ? new Thickness(1) : new Thickness(0, 1, 1, 1);
            var label = visibleErrorIndices.Count == 1 ? "Go to error" : "Next error ›";
            nextIssueButton.Content = label;
            ToolTipService.SetToolTip(nextIssueButton, visibleErrorIndices.Count == 1 ? "Go to error (Alt+Page Down)" : "Next error (Alt+Page Down)");
            AutomationProperties.SetName(nextIssueButton, visibleErrorIndices.Count == 1 ? "Go to error" : "Next error");
        }

        /// <summary>
        /// Rebuilds every paragraph from the visible lines, then layers highlighters for all
        /// matches, the selected match and the selected issue. The scroll offsets are saved first
        /// because clearing the blocks resets them.
        /// </summary>
        private void HighlightMatches()
        {
            var scrollOffset = scrollViewer.HorizontalOffset;
            var verticalOffset = scrollViewer.VerticalOffset;
            outputBlock.TextHighlighters.Clear();
            outputBlock.Blocks.Clear();
            outputBlock.Tag = false;
            // Only the line holding the selected match receives that match's start when its
            // presentation is built; every other line gets -1.
            var presentations = visibleLines.Select((line, index) => LogEntryPresentation.Create(line.DisplayText, selectedMatchIndex >= 0 && matches[selectedMatchIndex].LineIndex == index ? matches[selectedMatchIndex].Start : -1)).ToArray();
            Run? selectedRun = null;
            Run? currentRun = null;
            for (var index = 0; index < visibleLines.Count; index++)
            {
                if (selectedMatchIndex >= 0 && matches[selectedMatchIndex].LineIndex == index)
                {
                    var match = matches[selectedMatchIndex];
                    (selectedRun, currentRun) = AppendOutputLine(outputBlock, visibleLines[index], match.Start, findBox.Text.Length);
                }
                else AppendOutputLine(outputBlock, visibleLines[index], -1, 0);
            }
            // The partial line goes last and only in the unfiltered view, matching VisibleText.
            if (!selectedLogType.HasValue && partialOutput is not null) AppendOutputLine(outputBlock, partialOutput);
            scrollViewer.UpdateLayout();
            if (matches.Count > 0)
            {
                var selectedHighlighter = new TextHighlighter { Background = new SolidColorBrush(ColorHelper.FromArgb(255, 255, 174, 66)), Foreground = new SolidColorBrush(Colors.Black) };
                var currentHighlighter = new TextHighlighter { Background = new SolidColorBrush(ColorHelper.FromArgb(255, 255, 229, 153)), Foreground = new SolidColorBrush(Colors.Black) };
                // TextHighlighter ranges index the block's text as one stream, so each line's
                // start is the sum of earlier display lengths plus a newline each. With lines of
                // 10 and 5 characters and a two-character newline, the offsets are 0 and 12.
                var displayOffsets = new int[visibleLines.Count];
                var displayOffset = 0;
                for (var index = 0; index < visibleLines.Count; index++)
                {
                    displayOffsets[index] = displayOffset;
                    displayOffset += presentations[index].DisplayLength + Environment.NewLine.Length;
                }
                for (var index = 0; index < matches.Count; index++)
                {
                    var match = matches[index];
                    // Raw match positions are converted to the line's displayed form; a null
                    // result means the match is not displayed and gets no highlight.
                    var mappedMatch = presentations[match.LineIndex].MapMatch(match.Start, findBox.Text.Length);
                    if (mappedMatch is null) continue;
                    var range = new TextRange { StartIndex = displayOffsets[match.LineIndex] + mappedMatch.Value.Start, Length = mappedMatch.Value.Length };
                    (index == selectedMatchIndex ? selectedHighlighter : currentHighlighter).Ranges.Add(range);
                }
                if (currentHighlighter.Ranges.Count > 0) outputBlock.TextHighlighters.Add(currentHighlighter);
                // The selected highlighter is added after the other matches so it draws over them.
                outputBlock.TextHighlighters.Add(selectedHighlighter);
            }
            if (selectedIssueIndex >= 0 && selectedIssueIndex < visibleLines.Count)
            {
                // The issue highlighter is added last and spans the whole display length of the
                // selected line.
                var issueHighlighter = new TextHighlighter { Background = new SolidColorBrush(ColorHelper.FromArgb(255, 255, 232, 185)) };
                var issueOffset = 0;
                for (var index = 0; index < selectedIssueIndex; index++) issueOffset += presentations[index].DisplayLength + Environment.NewLine.Length;
                issueHighlighter.Ranges.Add(new TextRange { StartIndex = issueOffset, Length = presentations[selectedIssueIndex].DisplayLength });
                outputBlock.TextHighlighters.Add(issueHighlighter);
            }
            // Scroll priority: a selected issue is placed a third of the way down the viewport.
            // Without a selected match the saved offsets are restored. Otherwise the match is
            // shown with a 40-pixel margin to its left.
            if (selectedIssueIndex >= 0 && selectedIssueIndex < outputBlock.Blocks.Count && outputBlock.Blocks[selectedIssueIndex] is Paragraph issueParagraph && issueParagraph.Inlines.FirstOrDefault() is Run issueRun)
            {
                var rect = issueRun.ContentStart.GetCharacterRect(LogicalDirection.Forward);
                _ = scrollViewer.ChangeView(0, Math.Max(0, rect.Y - scrollViewer.ViewportHeight / 3), null, true);
            }
            else if (selectedRun is null || currentRun is null) _ = scrollViewer.ChangeView(scrollOffset, verticalOffset, null, true);
            else
            {
                var rect = selectedRun.ContentStart.GetCharacterRect(LogicalDirection.Forward);
                _ = scrollViewer.ChangeView(Math.Max(0, rect.X - 40), Math.Max(0, rect.Y - scrollViewer.ViewportHeight / 3), null, true);
            }
            UpdateMatchNavigation();
            ScheduleMarkerUpdate();
        }

        /// <summary>
        /// Builds the same per-line presentation that HighlightMatches computes inline.
        /// </summary>
        private LogEntryPresentation Presentation(DtexecOutputLine line, int index) => LogEntryPresentation.Create(line.DisplayText, selectedMatchIndex >= 0 && matches[selectedMatchIndex].LineIndex == index ? matches[selectedMatchIndex].Start : -1);
        private void PreviousIssue_Click(object sender, RoutedEventArgs e) => SelectAdjacentIssue(-1);
        private void NextIssue_Click(object sender, RoutedEventArgs e) => SelectAdjacentIssue(1);
        private void SelectAdjacentIssue(int direction)
        {
            // Null means no issue lies in that direction, so the selection and view stay
            // unchanged.
            var issueIndex = DtexecLogBuffer.GetAdjacentErrorIndex(visibleErrorIndices, selectedIssueIndex, direction);
            if (!issueIndex.HasValue) return;
            selectedIssueIndex = issueIndex.Value;
            UpdateErrorNavigation();
            HighlightMatches();
        }

        private void CompleteScrollToEnd()
        {
            scrollToEndPending = false;
            // Auto-scrolling is suppressed while an issue is selected or a search with text is
            // open, so it does not pull the view away from what the user is inspecting.
            if (outputWindowClosed || selectedIssueIndex >= 0 || (findOverlay.Visibility == Visibility.Visible && !string.IsNullOrEmpty(findBox.Text))) return;
            scrollViewer.UpdateLayout();
            _ = scrollViewer.ChangeView(null, scrollViewer.ScrollableHeight, null, true);
        }

        private void ScheduleScrollToEnd()
        {
            // Coalesces requests like ScheduleMarkerUpdate; the conditions are checked again when
            // the queued work runs, since state may change while it waits.
            if (outputWindowClosed || scrollToEndPending) return;
            scrollToEndPending = true;
            _ = owner.DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
            {
                scrollToEndPending = false;
                if (outputWindowClosed || selectedIssueIndex >= 0 || (findOverlay.Visibility == Visibility.Visible && !string.IsNullOrEmpty(findBox.Text))) return;
                scrollViewer.UpdateLayout();
                _ = scrollViewer.ChangeView(null, scrollViewer.ScrollableHeight, null, true);
            });
        }

        /// <summary>
        /// Rebuilds the visible line list and issue indices from every buffered entry under the
        /// current filter. It resets the issue selection, and UpdateMatches re-renders the text.
        /// </summary>
        private void RefreshVisibleOutput()
        {
            visibleLines.Clear();
            visibleIssueIndices.Clear();
            foreach (var entry in logBuffer!.Entries)
            {
                if (selectedLogType is { } selectedType && entry.Type != selectedType) continue;
                // Recording the index before adding the line makes it equal to that line's
                // position in the visible list.
                if (ShouldLogEntryAppearInMainLog(entry)) visibleIssueIndices.Add(visibleLines.Count);
                visibleLines.Add(entry.Line);
            }
            selectedIssueIndex = -1;
            UpdateErrorNavigation();
            UpdateMatches();
            UpdateExportState();
        }

        /// <summary>
        /// Handles one incoming line on the UI thread. Complete lines are appended directly, and
        /// the whole view is rebuilt only when the line adds search matches.
        /// </summary>
        private void AddLine(DtexecOutputLine line)
        {
            if (outputWindowClosed) return;
            if (line.IsHidden) return;
            // Debug runs always show timestamps on their lines.
            if (request!.Engine == PackageExecutionEngine.VisualStudioDebug) line = line with { ShowTimestamp = true };
            if (line.IsPartial)
            {
                // A partial line replaces the previous one and is not buffered, so it never
                // reaches filtered views or RefreshVisibleOutput.
                partialOutput = line;
                UpdateExportState();
                if (!selectedLogType.HasValue)
                {
                    AppendOutputLine(outputBlock, line);
                    if (findOverlay.Visibility == Visibility.Collapsed || string.IsNullOrEmpty(findBox.Text)) ScheduleScrollToEnd();
                }
                return;
            }

            partialOutput = null;
            // The line is buffered before the filter check, so lines hidden now still appear when
            // the filter changes.
            var type = logBuffer!.Add(line);
            if (selectedLogType is { } selectedType && selectedType != type) return;
            if (ShouldLogEntryAppearInMainLog(logBuffer.Entries[^1])) visibleIssueIndices.Add(visibleLines.Count);
            visibleLines.Add(line);
            if (ShouldLogEntryAppearInMainLog(logBuffer.Entries[^1])) UpdateErrorNavigation();
            UpdateExportState();
            AppendOutputLine(outputBlock, line);
            ScheduleMarkerUpdate();

            var previousMatchCount = matches.Count;
            AddMatches(visibleLines.Count - 1);
            // New matches need a full rebuild to place highlighters; otherwise only the counter
            // changes and the view may follow the end of the log.
            if (matches.Count > previousMatchCount)
            {
                // The first match found while results were empty becomes the selected one.
                if (selectedMatchIndex < 0) selectedMatchIndex = 0;
                HighlightMatches();
            }
            else
            {
                UpdateMatchNavigation();
                if (findOverlay.Visibility == Visibility.Collapsed || string.IsNullOrEmpty(findBox.Text)) ScheduleScrollToEnd();
            }
        }

        private void FilterSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            exportFeedbackTimer?.Stop();
            ResetExportButtons();
            // The selected item's Tag holds the log type to show; any other Tag means no filter,
            // so every entry is shown.
            selectedLogType = (filterSelector.SelectedItem as ComboBoxItem)?.Tag is DtexecLogType type ? type : null;
            RefreshVisibleOutput();
        }

        private void ElapsedTimer_Tick(Microsoft.UI.Dispatching.DispatcherQueueTimer sender, object? args)
        {
            // The timer stops itself on the first tick after the run ends, leaving the last status
            // text in place.
            if (!running)
            {
                elapsedTimer?.Stop();
                return;
            }
            // Whole minutes keep counting past an hour, so 1 h 5 min 9 s reads 65:09.
            var elapsed = DateTime.Now - startedAt;
            // Until command is set the status reads as preparing rather than running.
            executionStatusText.Text = $"{(command is null ? "Preparing launcher..." : "Running...")} {(int)elapsed.TotalMinutes:00}:{elapsed:ss}";
        }

        /// <summary>
        /// Lets lines produced off the UI thread reach AddLine through the owner's dispatcher
        /// queue.
        /// </summary>
        private void QueueLogLine(DtexecOutputLine line) => owner.DispatcherQueue.TryEnqueue(() => AddLine(line));

        private void CaptionButton_Click(object sender, RoutedEventArgs e)
        {
            // While a run is active the button cancels it instead of closing; once finished it
            // closes the window.
            if (running) cts?.Cancel();
            else outputWindow.Close();
        }

        private void OutputWindow_Closed(object sender, WindowEventArgs e)
        {
            // Set first so queued AddLine, marker and scroll work return early after the window is
            // gone.
            outputWindowClosed = true;
            elapsedTimer?.Stop();
            exportFeedbackTimer?.Stop();
            // While running, closing only cancels; the token source is disposed and the completion
            // signaled only when no run is active.
            if (running) cts?.Cancel();
            else
            {
                cts?.Dispose();
                closedCompletion!.TrySetResult(null);
            }
        }
    }
}
