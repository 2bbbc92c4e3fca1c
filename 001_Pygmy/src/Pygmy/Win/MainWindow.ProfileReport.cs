using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;

namespace Pygmy.Win;

/// <summary>
/// The members of the finished-run report (ShowDtexecProfileDialogAsync) and of the older results
/// window (ShowProfileResultsWindow): their controls, find in log, copy, and the builders they use.
/// </summary>
public sealed partial class MainWindow
{
    private RichTextBlock? _profileResultsOutputBlock;
    private Button? _profileResultsErrorsButton;
    private Flyout? _profileResultsErrorsFlyout;
    private ListView? _profileResultsErrorsRowsContainer;
    private readonly Dictionary<DtexecOutputLine, string> _profileErrorsRowCache = [];
    private TextBox? _profileResultsLogFindTextBox;
    private Panel? _profileResultsLogFindPanel;
    private TextBlock? _profileResultsLogMatchStatusTextBlock;
    private Button? _profileResultsLogFindPreviousButton;
    private Button? _profileResultsLogFindNextButton;
    private Button? _profileResultsLogClearButton;
    private FrameworkElement? _lastProfileResultsProgressHost;
    private Button? _lastProfileResultsWarningsButton;
    private Flyout? _lastProfileResultsWarningsFlyout;
    private ListView? _lastProfileResultsWarningsRowsContainer;
    private Button? _lastProfileResultsDtexecButton;
    private ScrollViewer? _profileResultsLogScrollViewer;
    private int? _profileResultsActiveLogMatch;
    private string? _lastProfileResultsExportText;
    private Expander? _lastProfileResultsErrorsExpander;
    private readonly List<Expander> _lastProfileResultsExpanders = [];
    private readonly List<Paragraph> _lastProfileResultsLogParagraphs = [];
    private readonly List<(int Paragraph, int Start)> _lastProfileResultsLogFindMatches = [];

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetClientRect(IntPtr hWnd, out NativeRect rect);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ClientToScreen(IntPtr hWnd, ref NativePoint point);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetWindowRect(IntPtr hWnd, out NativeRect rect);

    private static double? JsonNumber(JsonObject profile, string name) =>
        profile[name] is JsonValue value && value.TryGetValue(out double number) ? number : null;

    private static string? FormatLabeledCount(string label, string count) => string.IsNullOrEmpty(count) ? null : $"{label}: {count}";

    private static string GetProfileResultTitle(DtexecExecutionRequest request, bool succeeded) =>
        (request.ValidateOnly ? "Validation " : "") + (succeeded ? "successfully" : "with errors");

    private static string BuildProfilePackageToolTip(DtexecExecutionRequest request) =>
        $"{request.Target.PackageDisplayName} ({request.Target.SourcePath}) - {request.RunnerDisplayName}";

    private static StackPanel BuildExpanderHeader(string title, string glyph, string count, string? toolTip, Brush? badgeBrush, bool emphasize)
    {
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 }.WithChildren(
            new TextBlock { Text = glyph },
            new TextBlock { Text = title, FontWeight = emphasize ? FontWeights.SemiBold : FontWeights.Normal },
            new TextBlock { Text = count, Opacity = 0.7, Foreground = badgeBrush });
        ToolTipService.SetToolTip(header, toolTip);
        return header;
    }

    /// <summary>The display text of the run's lines in one section type (Error, Warning), each formatted once.</summary>
    private static List<string> BuildDetailedOutputRows(DtexecExecutionRequest request, string kind, Dictionary<DtexecOutputLine, string> cache)
    {
        var buffer = new DtexecLogBuffer();
        var wanted = Enum.Parse<DtexecLogType>(kind);
        List<string> rows = [];
        foreach (var line in request.OutputLines.Where(line => !line.IsPartial))
        {
            if (buffer.Add(line) == wanted)
            {
                if (!cache.TryGetValue(line, out var text))
                {
                    cache[line] = text = line.DisplayText;
                }

                rows.Add(text);
            }
        }

        return rows;
    }

    private static ListView CreateDetailedOutputRowsContainer(IReadOnlyList<string> rows, bool adaptiveHeight) => new()
    {
        ItemsSource = rows,
        SelectionMode = ListViewSelectionMode.None,
        MaxHeight = adaptiveHeight ? Math.Min(420, 28 * Math.Max(1, rows.Count)) : 420
    };

    private FrameworkElement CreateDetailedOutputErrorsFlyoutContent(ListView rows, string tag)
    {
        _profileResultsErrorsRowsContainer = rows;
        return new StackPanel { Spacing = 8, Tag = tag, MinWidth = 480 }.WithChildren(
            new TextBlock { Text = "Errors", FontWeight = FontWeights.SemiBold },
            rows);
    }

    private Expander CreateExpander(string header, UIElement content, bool isExpanded)
    {
        var expander = new Expander
        {
            Header = header,
            Content = content,
            IsExpanded = isExpanded,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        _lastProfileResultsExpanders.Add(expander);
        return expander;
    }

    private static Button CreateScrollButton(string glyph, string toolTip, RoutedEventHandler click)
    {
        var button = new Button { Content = new FontIcon { Glyph = glyph, FontSize = 12 }, Width = 32, Height = 32, Padding = new Thickness(0) };
        ToolTipService.SetToolTip(button, toolTip);
        button.Click += click;
        return button;
    }

    private void ScrollProfileResultsTo(FrameworkElement? target)
    {
        if (target is not null && _profileResultsLogScrollViewer is { } scroll)
        {
            target.StartBringIntoView(new BringIntoViewOptions { VerticalAlignmentRatio = 0 });
            scroll.UpdateLayout();
        }
    }

    private void ScrollProfileResultsToBottom() =>
        _profileResultsLogScrollViewer?.ChangeView(null, _profileResultsLogScrollViewer.ScrollableHeight, null);

    private static StackPanel CreateMetricPanel(string label, FrameworkElement value)
    {
        var panel = CreateMetricPanel();
        panel.Children.Add(new TextBlock { Text = label, Opacity = 0.7, FontSize = 12 });
        panel.Children.Add(value);
        return panel;
    }

    private static FrameworkElement CreateReportMetricsCard(IEnumerable<(string? Label, string Value)> metrics, FrameworkElement extra)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 24 };
        foreach (var (label, value) in metrics.Where(metric => !string.IsNullOrEmpty(metric.Label)))
        {
            row.Children.Add(CreateMetricPanel(label!, new TextBlock { Text = value, FontWeight = FontWeights.SemiBold }));
        }

        row.Children.Add(extra);
        return row;
    }

    /// <summary>The report's summary: the run's title, its package and the profile values; the metrics card goes in at index 3.</summary>
    private static StackPanel CreateProfileReportSummary(JsonObject profile, string durationText, string resultTitle, Brush resultBrush, string? warningsText, string? errorsText)
    {
        var summary = new StackPanel { Spacing = 8 }.WithChildren(
            new TextBlock { Text = "Profile execution results", FontSize = 18, FontWeight = FontWeights.SemiBold },
            new TextBlock { Text = resultTitle, Foreground = resultBrush },
            new TextBlock { Text = $"Duration {durationText}" });
        foreach (var (name, value) in profile)
        {
            summary.Children.Add(new TextBlock { Text = $"{name}: {value}", Opacity = 0.8, TextWrapping = TextWrapping.Wrap });
        }

        foreach (var text in new[] { warningsText, errorsText }.OfType<string>())
        {
            summary.Children.Add(new TextBlock { Text = text });
        }

        return summary;
    }

    private FrameworkElement CreateLastProgressHost(bool isPreview) => new Grid
    {
        Tag = isPreview ? "profile-results-progress-preview" : "profile-results-progress",
        Children = { new TextBlock { Opacity = 0.75, TextTrimming = TextTrimming.CharacterEllipsis } }
    };

    private void AppendRichOutputLines(RichTextBlock outputBlock, List<DtexecOutputLine> lines)
    {
        outputBlock.Blocks.Clear();
        _lastProfileResultsLogParagraphs.Clear();
        foreach (var line in lines.Where(line => !line.IsHidden))
        {
            AppendOutputLine(outputBlock, line);
            _lastProfileResultsLogParagraphs.Add((Paragraph)outputBlock.Blocks[^1]);
        }

        if (_lastProfileResultsProgressHost is Grid { Children: [TextBlock progress] })
        {
            progress.Text = lines.LastOrDefault(line => line.Text.TrimStart().StartsWith("Progress:", StringComparison.OrdinalIgnoreCase))?.Text ?? string.Empty;
        }
    }

    private static string BuildProfileResultsExportText(DtexecExecutionRequest request)
    {
        var text = new StringBuilder()
            .AppendLine($"{request.RunnerDisplayName}: {request.Target.PackageDisplayName} ({request.Target.SourcePath})")
            .AppendLine($"Exit code {request.ExitCode}, {request.DurationSeconds:0.##} s");
        foreach (var line in request.OutputLines.Where(line => !line.IsPartial))
        {
            text.AppendLine(line.DisplayText);
        }

        return text.ToString();
    }

    private async void ProfileResultsCopyButton_Click(object sender, RoutedEventArgs e)
    {
        if (_lastProfileResultsExportText is { } text && await CopyTextToClipboardAsync(text) && sender is Button button)
        {
            ApplyButtonSuccessBrush(button);
        }
    }

    /// <summary>The copy button shows while the pointer is over the log.</summary>
    private static void DtexecOutputBlock_PointerEntered(object sender, PointerRoutedEventArgs e) => SetLogCopyButtonVisibility(sender, Visibility.Visible);

    private static void DtexecOutputBlock_PointerExited(object sender, PointerRoutedEventArgs e) => SetLogCopyButtonVisibility(sender, Visibility.Collapsed);

    private static void SetLogCopyButtonVisibility(object sender, Visibility visibility)
    {
        for (var element = sender as DependencyObject; element is not null; element = VisualTreeHelper.GetParent(element))
        {
            if (element is Grid { Tag: "profile-results-log-copy" } grid)
            {
                foreach (var button in grid.Children.OfType<Button>())
                {
                    button.Visibility = visibility;
                }

                return;
            }
        }
    }

    private static void HookGenericTextBoxContextMenu(TextBox textBox) => textBox.ContextFlyout = new TextCommandBarFlyout();

    private static void ClearLogFindTextBox(TextBox textBox) => textBox.Text = string.Empty;

    private void ProfileResultsLogFindTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        ReapplyLogFind();
        RefreshLogFindPanel();
    }

    private void ProfileResultsLogFindTextBox_PreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Enter)
        {
            var shift = Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Shift)
                .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
            NavigateLogFindMatch(shift ? -1 : 1);
            e.Handled = true;
        }
        else if (e.Key == Windows.System.VirtualKey.Escape && sender is TextBox textBox)
        {
            ClearLogFindTextBox(textBox);
            e.Handled = true;
        }
    }

    /// <summary>Finds the query in the log's paragraphs and highlights every match.</summary>
    private void ReapplyLogFind()
    {
        _lastProfileResultsLogFindMatches.Clear();
        _profileResultsActiveLogMatch = null;
        var query = _profileResultsLogFindTextBox?.Text ?? string.Empty;
        if (_profileResultsOutputBlock is not { } outputBlock)
        {
            return;
        }

        outputBlock.TextHighlighters.Clear();
        if (query.Length == 0)
        {
            return;
        }

        var highlighter = new TextHighlighter { Background = new SolidColorBrush(Microsoft.UI.Colors.PaleGoldenrod) };
        var offset = 0;
        for (var index = 0; index < _lastProfileResultsLogParagraphs.Count; index++)
        {
            var text = string.Concat(_lastProfileResultsLogParagraphs[index].Inlines.OfType<Run>().Select(run => run.Text));
            for (var start = text.IndexOf(query, StringComparison.OrdinalIgnoreCase); start >= 0; start = text.IndexOf(query, start + query.Length, StringComparison.OrdinalIgnoreCase))
            {
                _lastProfileResultsLogFindMatches.Add((index, start));
                highlighter.Ranges.Add(new TextRange { StartIndex = offset + start, Length = query.Length });
            }

            offset += text.Length;
        }

        outputBlock.TextHighlighters.Add(highlighter);
    }

    private void NavigateLogFindMatch(int direction)
    {
        var count = _lastProfileResultsLogFindMatches.Count;
        if (count == 0)
        {
            return;
        }

        _profileResultsActiveLogMatch = ((_profileResultsActiveLogMatch ?? (direction > 0 ? -1 : 0)) + direction + count) % count;
        var (paragraph, _) = _lastProfileResultsLogFindMatches[_profileResultsActiveLogMatch.Value];
        var rect = _lastProfileResultsLogParagraphs[paragraph].ContentStart.GetCharacterRect(LogicalDirection.Forward);
        _profileResultsLogScrollViewer?.ChangeView(null, Math.Max(0, rect.Y - 40), null);
        RefreshLogFindPanel();
    }

    private void RefreshLogFindPanel()
    {
        var count = _lastProfileResultsLogFindMatches.Count;
        var hasQuery = !string.IsNullOrEmpty(_profileResultsLogFindTextBox?.Text);
        if (_profileResultsLogFindPreviousButton is { } previous) previous.IsEnabled = count > 0;
        if (_profileResultsLogFindNextButton is { } next) next.IsEnabled = count > 0;
        if (_profileResultsLogClearButton is { } clear) clear.Visibility = hasQuery ? Visibility.Visible : Visibility.Collapsed;
        if (_profileResultsLogMatchStatusTextBlock is { } status)
        {
            status.Text = !hasQuery ? string.Empty
                : count == 0 ? "No matches"
                : _profileResultsActiveLogMatch is { } active ? $"{active + 1} of {count}" : $"{count} matches";
        }
    }

    // The older results window's small builders.
    private static TextBlock CreateText(string text, double fontSize = 13, Windows.UI.Text.FontWeight? weight = null, HorizontalAlignment alignment = HorizontalAlignment.Left) => new()
    {
        Text = text,
        FontSize = fontSize,
        FontWeight = weight ?? FontWeights.Normal,
        HorizontalAlignment = alignment,
        TextWrapping = TextWrapping.Wrap
    };

    private static FontIcon Icon(string glyph) => new() { Glyph = glyph, FontFamily = new FontFamily("Segoe UI Emoji"), FontSize = 20 };

    private static Button ActionButton(string glyph, string text) => new()
    {
        Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 }.WithChildren(new TextBlock { Text = glyph }, new TextBlock { Text = text })
    };

    /// <summary>Shows the task in the viewer when it shows the package the task belongs to.</summary>
    private async Task LocateProfileTaskAsync(DesktopProfileTask task)
    {
        if (_currentPackageContext is null || ViewerWebView.CoreWebView2 is null)
        {
            await ShowMessageDialogAsync("Locate task", "Open the profiled project or package first.");
            return;
        }

        await ViewerWebView.CoreWebView2.ExecuteScriptAsync(
            $"window.dtsxViewer.locateProfileTask({System.Text.Json.JsonSerializer.Serialize(_currentPackageContext.PackageEntryPath)}, {System.Text.Json.JsonSerializer.Serialize(task.DtsId)})");
    }

    /// <summary>The older results window's run loop: the runs one after another through DtexecProfileRunner, reported through its callbacks.</summary>
    private async Task RunProfileExecutionsAsync(
        DtexecExecutionRequest request,
        CancellationTokenSource cts,
        TaskCompletionSource<object?> closed,
        List<ProfileRun> runs,
        DesktopProfileTask[] profileTasks,
        List<(StackPanel Panel, StackPanel Rows, RichTextBlock Log, TabView Tabs, ScrollViewer Scroll)> runViews,
        TextBlock status,
        TabView? runTabs,
        StackPanel? performanceRows,
        List<string[]> performanceCsvRows,
        Dictionary<int, List<string[]>> runCsvRows,
        Action<int, string> updateRunLabel,
        Action updateExportButton,
        Action cancel,
        Action closeWindow,
        Func<string, TextBlock> centerText,
        Func<TextBlock, string, FrameworkElement> taskText)
    {
        _activeExecutionCancellations.Add(cts);
        using var prepared = request.Engine == PackageExecutionEngine.VisualStudioDebug
            ? await VisualStudioDebugService.PrepareAsync(request, cts.Token)
            : null;
        var command = prepared?.Command ?? DtexecCommandBuilder.Build(request);
        var completed = await new DtexecProfileRunner(_dtexecExecutionService, profileTasks).RunAsync(
            command,
            request.Target.SourcePath,
            Path.GetDirectoryName(request.Target.SourcePath)!,
            request.ProfileRuns,
            (number, line) => DispatcherQueue.TryEnqueue(() =>
            {
                if (number <= runViews.Count && !line.IsHidden)
                {
                    AppendOutputLine(runViews[number - 1].Log, line);
                }
            }),
            run => DispatcherQueue.TryEnqueue(() =>
            {
                runs.Add(run);
                runCsvRows[run.Number] = [["Task", "Source GUID", "Duration (ms)"],
                    .. run.Spans.Select(span => new[] { span.SourceName, span.SourceGuid, span.Duration?.TotalMilliseconds.ToString("0", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty })];
                if (run.Number <= runViews.Count)
                {
                    var rows = runViews[run.Number - 1].Rows;
                    rows.Children.Clear();
                    foreach (var span in run.Spans)
                    {
                        rows.Children.Add(taskText(centerText(span.SourceName), span.SourceGuid));
                    }
                }

                updateRunLabel(run.Number, run.Result.ExitCode == 0 ? "Succeeded" : run.Result.Canceled ? "Canceled" : "Failed");
                updateExportButton();
            }),
            CancellationToken.None,
            cts.Token,
            number => DispatcherQueue.TryEnqueue(() => status.Text = $"Run {number} of {request.ProfileRuns}..."));
        _activeExecutionCancellations.Remove(cts);
        status.Text = $"{completed.Count} of {request.ProfileRuns} runs finished.";
    }
}
