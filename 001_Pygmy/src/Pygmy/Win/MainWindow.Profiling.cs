/*
 * Opens a results window that runs a package one or more times through RunProfileExecutionsAsync
 * and shows its status, progress, per-run results and CSV export. The method builds the header and
 * details rows, then defines local functions for task link cells, run labels, export state and CSV
 * writing, and passes them to the runner with the shared lists that gather runs, views and CSV
 * rows. The running and windowClosed flags are shared between the close handlers and the run's
 * outcome. They decide whether closing the window cancels the token source or disposes it. A
 * successful run wires up export; a cancelled or failed run updates the labels and hides export.
 */
using System.Text.Json;
using System.Text;
using System.Linq;
using System.Xml.Linq;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Pygmy.Win;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using VirtualKey = Windows.System.VirtualKey;
using VirtualKeyModifiers = Windows.System.VirtualKeyModifiers;

#pragma warning disable MVVMTK0034
namespace Pygmy.Win;

public sealed partial class MainWindow
{
    private async void ShowProfileResultsWindow(DtexecExecutionRequest request)
    {
        // Only one results window is kept; the earlier one is closed before a new one replaces it.
        if (_profileResultsWindow is not null)
        {
            try
            {
                _profileResultsWindow.Close();
            }
            catch
            {
                // The window was already closed by the operating system.
            }
        }

        Window window = new() { Title = "Execution Results" };
        window.AppWindow.Resize(new Windows.Graphics.SizeInt32(940, 660));
        Grid body = new();
        Border header = new() { Background = (Brush)Application.Current.Resources["RibbonBackgroundBrush"], Padding = new Thickness(18, 12, 12, 12), BorderThickness = new Thickness(0, 0, 0, 1), BorderBrush = (Brush)Application.Current.Resources["SurfaceStrokeBrush"], Child = new Grid { ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }, new ColumnDefinition { Width = GridLength.Auto } }, ColumnSpacing = 12, Children = { new StackPanel { Children = { CreateText("Execution results", 16, FontWeights.SemiBold), CreateText($"Connection {request.ConnectionName} — {request.RunnerDisplayName} — {request.ProfileRuns} measured executions, {request.ProfileRunRest.TotalSeconds:N1} s rest.") } }, Icon("🗃") } } };
        FontIcon statusIcon = Icon("☕");
        TextBlock title = CreateText($"Execution: '{Path.GetFileName(request.Target.SourcePath)}'", 14, FontWeights.SemiBold);
        // With three runs the status starts as "<runner> profiler - 0 / 3"; a single run reads
        // "validation running..." or "execution running...".
        TextBlock status = CreateText($"{request.RunnerDisplayName} {(request.ProfileRuns > 1 ? $"profiler - 0 / {request.ProfileRuns}" : request.ValidateOnly ? "validation running..." : "execution running...")}");
        ProgressBar progress = new() { IsIndeterminate = true, Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
        Button closeButton = ActionButton("✖", "Close");
        Border details = new() { Padding = new Thickness(18, 9, 12, 9), BorderThickness = new Thickness(0, 0, 0, 1), BorderBrush = (Brush)Application.Current.Resources["SurfaceStrokeBrush"], Child = new Grid { ColumnSpacing = 10, ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }, new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }, new ColumnDefinition { Width = GridLength.Auto } }, Children = { statusIcon, new StackPanel { Children = { title, status, progress } }, closeButton } } };
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The first two rows size to the header and details; the third takes the remaining height.
        body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        // The header keeps the default row 0.
        Grid.SetRow(details, 1);
        body.Children.Add(header);
        body.Children.Add(details);
        window.Content = body;

        CancellationTokenSource cts = new();
        bool windowClosed = false;
        bool running = true;
        TaskCompletionSource<object?> closed = new();
        // During a run the button only cancels; once the run has ended it closes the window.
        closeButton.Click += (_, _) => { if (running) cts.Cancel(); else window.Close(); };
        // Closing mid-run only cancels the token; the run disposes it when it ends. The token is
        // disposed here only when nothing is running any more.
        window.Closed += (_, _) =>
        {
            windowClosed = true;
            // The field is cleared only if it still points at this window, so a newer results
            // window is not lost.
            if (ReferenceEquals(_profileResultsWindow, window)) _profileResultsWindow = null;
            if (running) cts.Cancel();
            else cts.Dispose();
            // Completing closed tells the runner that the window has gone.
            closed.TrySetResult(null);
        };
        _profileResultsWindow = window;
        window.Activate();

        // The profile tasks are copied into an array so later changes to the package context do
        // not affect link lookups; with no context the array is empty.
        DesktopProfileTask[] profileTasks = _currentPackageContext?.ProfileTasks.ToArray() ?? [];
        List<ProfileRun> runs = [];
        string? profiledSourcePath = null;
        List<(StackPanel Panel, StackPanel Rows, RichTextBlock Log, TabView Tabs, ScrollViewer Scroll)> runViews = [];
        StackPanel? performanceRows = null;
        TabView? runTabs = null;
        // The first row is the CSV header, so export needs more than one row to have data.
        List<string[]> performanceCsvRows = [["Run No.", "ComponentGUID", "Component", "Duration", "ExecutionValue", "ExecutableID"]];
        // Rows are keyed by run number starting at 1.
        Dictionary<int, List<string[]>> runCsvRows = [];
        // Export sits in its own panel in the details row, which stays collapsed until a run ends.
        Button exportCsvButton = ActionButton("💾", "Export CSV");
        // The panel is placed in column 3 of the details grid.
        StackPanel exportPanel = new() { Visibility = Visibility.Collapsed, Children = { exportCsvButton } };
        Grid.SetColumn(exportPanel, 3);
        ((Grid)details.Child).Children.Add(exportPanel);
        TextBlock CenterText(string text) => CreateText(text, 13, FontWeights.SemiBold, HorizontalAlignment.Center);
        FrameworkElement ProfileTaskText(TextBlock cell, string sourceGuid)
        {
            // Source GUIDs match without regard to case; a cell with no matching task stays plain
            // text.
            DesktopProfileTask? task = profileTasks.FirstOrDefault(item => string.Equals(item.SourceGuid, sourceGuid, StringComparison.OrdinalIgnoreCase));
            if (task is null) return cell;
            cell.FontFamily = new("Segoe UI Variable Text");
            cell.FontSize = 12;
            cell.FontWeight = FontWeights.Normal;
            cell.Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 15, 111, 204));
            // The text is moved down one pixel so it lines up with the icon.
            cell.RenderTransform = new Microsoft.UI.Xaml.Media.TranslateTransform { Y = 1 };
            Image icon = new() { Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center };
            // The icon loads in the background, and the link is shown before it arrives.
            _ = LoadTaskIconAsync(task, icon);
            Grid.SetColumn(cell, 1);
            HyperlinkButton link = new()
            {
                Padding = new Thickness(0),
                MinHeight = 0,
                Height = 26,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Content = new Grid { ColumnSpacing = 6, ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) } }, Children = { icon, cell } }
            };
            // The rest, pointer-over and pressed backgrounds are all transparent, so only the blue
            // text marks the link.
            link.Resources["HyperlinkButtonBackground"] = link.Resources["HyperlinkButtonBackgroundPointerOver"] = link.Resources["HyperlinkButtonBackgroundPressed"] = new SolidColorBrush(Colors.Transparent);
            ToolTipService.SetToolTip(link, task.ObjectKind == "Package" ? "Locate package in the Package Explorer tab" : task.ObjectKind == "DataFlowComponent" ? $"Locate '{cell.Text}' in the Data Flow tab" : $"Locate '{cell.Text}' in the Control Flow tab");
            // The results window is brought forward again after locating, because locating may
            // move focus to the main window.
            link.Click += async (_, _) => { window.Activate(); await LocateProfileTaskAsync(task); window.Activate(); };
            return link;
        }

        void UpdateRunLabel(int number, string state)
        {
            // Tab items are indexed from 0, so run number 1 maps to the first tab.
            if (runTabs is not null)
                ((TabViewItem)runTabs.TabItems[number - 1]).Header = $"Run {number} - {state}";
            else
                status.Text = $"Run {number} - {state}";
        }
        void UpdateExportButton()
        {
            int selectedRun = runTabs?.SelectedIndex ?? 0;
            // The tab after the run tabs holds performance data: with three runs, tabs 0 to 2 are
            // runs 1 to 3 and tab 3 is performance. Without tabs, run 1's rows are checked.
            bool hasData = runTabs is not null && selectedRun == request.ProfileRuns ? performanceCsvRows.Count > 1 : runCsvRows.TryGetValue(runTabs is null ? 1 : selectedRun + 1, out var rows) && rows.Count > 1;
            exportCsvButton!.IsEnabled = !running && hasData;
            // The button is hidden, not just disabled, whenever there is nothing to export or a
            // run is still going.
            exportCsvButton.Visibility = exportCsvButton.IsEnabled ? Visibility.Visible : Visibility.Collapsed;
        }
        async void ExportCurrentCsv(object _, RoutedEventArgs __)
        {
            if (exportCsvButton is null) return;
            bool performance = runTabs is not null && runTabs.SelectedIndex == request.ProfileRuns;
            // The rows are chosen by the same tab rules as UpdateExportButton.
            List<string[]> rows = performance ? performanceCsvRows : runTabs is null ? runCsvRows[1] : runCsvRows[runTabs.SelectedIndex + 1];
            string baseName = performance ? "Performance Level" : $"Run {runTabs!.SelectedIndex + 1}";
            FileSavePicker picker = new()
            {
                SuggestedFileName = $"{Path.GetFileNameWithoutExtension(request.Target.SourcePath)}-{baseName}".Replace(' ', '-'),
                FileTypeChoices = { { "Comma separated values", new List<string>([".csv"]) } }
            };
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(window));
            StorageFile? file = await picker.PickSaveFileAsync();
            if (file is null) return;
            StringBuilder csv = new();
            foreach (string[] row in rows)
                csv.AppendLine(string.Join(",", row.Select(value => "\"" + value.Replace("\"", "\"\"") + "\"")));
            await FileIO.WriteTextAsync(file, csv.ToString());
        }

        try
        {
            switch (request.Engine)
            {
                default:
                    // The runner gets cts.Cancel and window.Close as callbacks, along with the
                    // shared lists it fills.
                    await RunProfileExecutionsAsync(request, cts, closed, runs, profileTasks, runViews, status, runTabs, performanceRows, performanceCsvRows, runCsvRows, UpdateRunLabel, UpdateExportButton, cts.Cancel, window.Close, CenterText, ProfileTaskText);
                    break;
            }

            running = false;
            // The first tab is selected once all runs are finished.
            runTabs?.SelectedIndex = 0;
            // The export handler is attached only after a successful run, so a cancelled or failed
            // run offers no export.
            exportCsvButton!.Click += ExportCurrentCsv;
            if (runTabs is not null) runTabs.SelectionChanged += (_, _) => UpdateExportButton();
            ((Microsoft.UI.Xaml.UIElement)exportCsvButton.Parent).Visibility = Visibility.Visible;
            // The button's state is set once here; after that it changes only when the tab
            // selection changes.
            UpdateExportButton();
        }
        catch (OperationCanceledException)
        {
            // The token source may already be disposed if the window closed, so that exception is
            // ignored.
            try { _activeExecutionCancellations.Remove(cts); } catch (ObjectDisposedException) { }
            running = false;
            if (!windowClosed)
            {
                status.Text = $"{request.RunnerDisplayName} was canceled.";
                // Without run tabs, the first collected run is dropped before the run is labelled
                // as cancelled.
                if (runTabs is null && runs.Count > 0) runs.RemoveAt(0);
                UpdateRunLabel(1, "Canceled");
                ((Microsoft.UI.Xaml.UIElement)exportCsvButton!.Parent).Visibility = Visibility.Collapsed;
            }
        }
        catch (Exception exception)
        {
            try { _activeExecutionCancellations.Remove(cts); } catch (ObjectDisposedException) { }
            running = false;
            if (!windowClosed)
            {
                statusIcon.Glyph = "✗";
                statusIcon.Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 200, 0, 0));
                title.Text = request.RunnerDisplayName + " failed";
                closeButton.Content = "Close";
                // As with cancellation, the first collected run is dropped when there are no run
                // tabs.
                if (runTabs is null && runs.Count > 0) runs.RemoveAt(0);
                UpdateRunLabel(1, "Failed");
                // Without run tabs the run label goes to the status line, so the error follows it.
                status.Text = exception.Message;
                ((Microsoft.UI.Xaml.UIElement)exportCsvButton!.Parent).Visibility = Visibility.Collapsed;
                // One run is reported as a validation or an execution, and more runs as the count
                // of measured executions.
                string resultTitle = request.ProfileRuns <= 1 ? request.ValidateOnly ? "Validation" : "Execution" : $"{request.ProfileRuns} measured executions";
                title.Text = $"{resultTitle} completed with errors";
                // The error dialog is not awaited, so the finally block runs straight away.
                _ = ShowErrorDialogAsync("Profile run failed", exception);
            }
        }
        finally
        {
            // A window closed mid-run only cancelled the token, so it is disposed once the run ends.
            if (windowClosed) cts.Dispose();
        }
    }
}
