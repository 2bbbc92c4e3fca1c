/*
 * Opens a separate profiling window for one package execution request and runs the profiling in
 * the background while that window stays open. RunAsync builds one view per requested run, each
 * with task timings, timeline and output tabs. When more than one run is requested, those views go
 * into an outer tab view that ends with a performance summary tab. It then wires up cancel, close
 * and export, and starts a thread-pool task that may first record a baseline row count and then
 * profiles the package. Background work reaches the UI only through the owner's dispatcher queue.
 * Per-run CSV rows live in a dictionary that the export handler and the count callback both use
 * under a lock on that dictionary.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Text;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using DtsxParser;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.Win32;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Web.WebView2.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.ApplicationModel;
using Windows.Graphics;
using Windows.Networking;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;
using WinRT.Interop;
using static Pygmy.Win.ProfileResultsDocumentBuilder;

using Path = System.IO.Path;

namespace Pygmy.Win;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Each call builds a new presenter, so every profiling session gets its own window and state;
    /// the returned task completes only after that window has closed and its background work has
    /// ended.
    /// </summary>
    private Task StartProfilingAsync(DtexecExecutionRequest request) => new ProfileRunPresenter(this, request).RunAsync();

    /// <summary>
    /// The state of one profile window and its runs: run tabs with task timings, timeline and
    /// output, the performance summary, the CSV rows and the run itself.
    /// </summary>
    private sealed partial class ProfileRunPresenter
    {
        private readonly MainWindow owner;
        private readonly DtexecExecutionRequest request;
        /// <summary>
        /// Stays null for the Visual Studio debug engine; for any other engine it holds the dtexec
        /// command built from the request.
        /// </summary>
        private DtexecCommand? command;
        /// <summary>
        /// A snapshot of the current package context's profile tasks, taken when RunAsync starts;
        /// it is empty when there is no package context, and then no baseline count is measured.
        /// </summary>
        private DesktopProfileTask[] profileTasks = null!;
        /// <summary>
        /// Captured from the owner when RunAsync starts; it goes into the CSV statement rows and is
        /// the base of the suggested export file name.
        /// </summary>
        private string? profiledSourcePath;
        private List<ProfileRun> runs = null!;
        /// <summary>
        /// Rows keyed by run number. The dictionary is also the lock object that guards these lists
        /// between the UI thread and the background count callback.
        /// </summary>
        private Dictionary<int, List<string[]>> runCsvRows = null!;
        private List<string[]> performanceCsvRows = null!;
        private TabView? runTabs;
        /// <summary>
        /// One entry per run in run order, so index i describes run i + 1; runHosts is filled in
        /// the same order.
        /// </summary>
        private List<(StackPanel TaskView, StackPanel TimelineView, RichTextBlock LogView, TabView? InnerTabs, ScrollViewer LogScrollViewer)> runViews = null!;
        private List<Grid> runHosts = null!;
        /// <summary>
        /// Exists only when there is more than one run; while it is null, the document export gets
        /// no performance results.
        /// </summary>
        private StackPanel? performanceRows;
        private TextBlock status = null!;
        private ProgressBar progress = null!;
        private Button closeButton = null!;
        private Button exportCsvButton = null!;
        private FrameworkElement resultsContent = null!;
        private Grid body = null!;
        private Window profileWindow = null!;
        private CancellationTokenSource cts = null!;
        /// <summary>
        /// Completed by the window's Closed handler; RunAsync awaits it so the presenter outlives
        /// the window.
        /// </summary>
        private TaskCompletionSource<object?> closed = null!;
        /// <summary>
        /// True from setup until the background task's finally block runs on the UI thread;
        /// CancelProfiling uses it to choose between cancelling and closing.
        /// </summary>
        private bool running;
        /// <summary>
        /// Set by the Closed handler so that CancelProfiling, called from that handler, does not
        /// close the window a second time.
        /// </summary>
        private bool windowClosed;
        private int activeRunNumber;
        private Task profileTask = null!;

        /// <summary>
        /// Only stores its arguments; every field marked null! stays unset until RunAsync assigns
        /// it.
        /// </summary>
        public ProfileRunPresenter(MainWindow owner, DtexecExecutionRequest request)
        {
            this.owner = owner;
            this.request = request;
        }

            private void PersistCsv()
            {
                // Export is shown and enabled only once some run or summary row exists. The lock is
                // the one the read-count callback takes while it adds rows in the background.
                lock (runCsvRows)
                {
                    exportCsvButton.IsEnabled = runCsvRows.Values.Any(rows => rows.Count > 0) || performanceCsvRows.Count > 0;
                }

                // Visibility follows IsEnabled, so the export button stays collapsed until the
                // first row appears.
                exportCsvButton.Visibility = exportCsvButton.IsEnabled ? Visibility.Visible : Visibility.Collapsed;
            }

        /// <summary>
        /// Builds the window, starts the background profiling, then waits first for the window to
        /// close and then for the background task to end.
        /// </summary>
        public async Task RunAsync()
        {
            command = request.Engine == PackageExecutionEngine.VisualStudioDebug
                ? null
                : DtexecCommandBuilder.Build(request);
            profileTasks = owner._currentPackageContext?.ProfileTasks.ToArray() ?? Array.Empty<DesktopProfileTask>();
            profiledSourcePath = owner._currentFilePath;
            runs = new List<ProfileRun>();
            runCsvRows = new Dictionary<int, List<string[]>>();
            performanceCsvRows = new List<string[]>();
            // With ProfileRuns at 1 or less there is no outer tab view, and the single run host
            // becomes the window content. ProfileRuns = 3, for example, gives three run tabs plus
            // a Performance Summary tab.
            runTabs = request.ProfileRuns <= 1
                ? null
                : new TabView
                {
                    IsAddTabButtonVisible = false,
                    Margin = new Thickness(0),
                    KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden
                };
            runViews = new List<(StackPanel TaskView, StackPanel TimelineView, RichTextBlock LogView, TabView? InnerTabs, ScrollViewer LogScrollViewer)>();
            runHosts = new List<Grid>(request.ProfileRuns);
            performanceRows = null;
            // Run numbers start at 1 so they match the tab headers and the dictionary keys in
            // runCsvRows.
            for (var runNumber = 1; runNumber <= request.ProfileRuns; runNumber++)
            {
                var taskView = CreateMetricPanel();
                taskView.Children.Add(new TextBlock { Text = "Task timings will appear when execution finishes." });
                // Task timings are fitted to the available space, while the performance summary
                // further down is created with fitStatistics false.
                var taskScrollViewer = CreateStatisticsScrollViewer(taskView, fitStatistics: true);
                var timelineView = new StackPanel { Spacing = 6, Margin = new Thickness(0, 0, 20, 0) };
                // Horizontal scrolling is disabled so timeline rows stretch to the viewport width
                // instead of growing sideways.
                var timelineScrollViewer = new ScrollViewer
                {
                    Content = timelineView,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    HorizontalScrollMode = ScrollMode.Disabled
                };
                var timelineHost = new Grid();
                timelineHost.Children.Add(timelineScrollViewer);
                var logView = new RichTextBlock
                {
                    FontFamily = new FontFamily("Consolas"),
                    FontSize = 12,
                    IsTextSelectionEnabled = true,
                    TextWrapping = TextWrapping.NoWrap
                };
                // The built-in vertical bar is hidden; a separate scrollbar in the 16-pixel second
                // column of logHost drives vertical scrolling instead.
                var logScrollViewer = new ScrollViewer
                {
                    Content = logView,
                    Padding = new Thickness(0, 0, 0, 20),
                    VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
                    VerticalScrollMode = ScrollMode.Enabled,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollMode = ScrollMode.Enabled,
                    Visibility = Visibility.Visible
                };
                // The run number in the accessible name tells screen-reader users which run's
                // output the scrollbar belongs to.
                var logScrollbar = CreateLogVerticalScrollBar(logScrollViewer, $"Scroll profiling Run {runNumber} output vertically");
                var logHost = new Grid();
                logHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                logHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
                logHost.Children.Add(logScrollViewer);
                logHost.Children.Add(logScrollbar);
                Grid.SetColumn(logScrollbar, 1);
                var innerTabs = new TabView
                {
                    IsAddTabButtonVisible = false,
                    KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden
                };
                innerTabs.TabItems.Add(new TabViewItem
                {
                    Header = "Task timings",
                    Content = taskScrollViewer,
                    IsClosable = false
                });
                innerTabs.TabItems.Add(new TabViewItem
                {
                    Header = "Timeline",
                    Content = timelineHost,
                    IsClosable = false
                });
                innerTabs.TabItems.Add(new TabViewItem
                {
                    Header = "Output",
                    Content = logHost,
                    IsClosable = false
                });
                // Index 2 is the Output tab. It is selected first because task timings and the
                // timeline only fill in once execution finishes.
                innerTabs.SelectedIndex = 2;
                timelineView.Children.Add(new TextBlock { Text = "Timeline will appear when execution finishes." });
                var runHost = new Grid();
                runHost.Children.Add(innerTabs);
                // Added in the same order as runHosts, so the same index in both lists refers to
                // the same run.
                runViews.Add((taskView, timelineView, logView, innerTabs, logScrollViewer));
                runHosts.Add(runHost);
                if (runTabs is not null)
                {
                    // Each run tab starts with a "pending" header.
                    runTabs.TabItems.Add(new TabViewItem
                    {
                        Header = $"Run {runNumber} - pending",
                        Content = runHost,
                        IsClosable = false,
                        KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden
                    });
                }
            }

            // The summary tab is added after all run tabs, so run tab index i still belongs to run
            // i + 1 and the summary is always the last tab.
            if (runTabs is not null)
            {
                performanceRows = CreateMetricPanel();
                performanceRows.Children.Add(new TextBlock { Text = "Performance results will appear as runs finish." });
                runTabs.TabItems.Add(new TabViewItem
                {
                    Header = "Performance Summary",
                    Content = new Grid
                    {
                        Children =
                        {
                            new Border
                            {
                                Padding = new Thickness(0, 10, 0, 0),
                                Child = CreateStatisticsScrollViewer(performanceRows, fitStatistics: false)
                            }
                        }
                    },
                    IsClosable = false,
                    KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden
                });
            }

            if (runTabs is not null)
            {
                // Opens on the first run's tab rather than the summary.
                runTabs.SelectedIndex = 0;
            }

            status = new TextBlock { Text = "Starting profiling...", TextWrapping = TextWrapping.Wrap };
            progress = new ProgressBar { IsIndeterminate = true, MinHeight = 4 };
            closeButton = new Button { Content = "Cancel", MinWidth = 110 };
            // Starts disabled and collapsed; PersistCsv shows it once any run or summary row
            // exists.
            exportCsvButton = new Button
            {
                Content = new FontIcon { Glyph = "\uE74E", FontSize = 16 },
                Width = 32,
                Height = 32,
                MinWidth = 0,
                Padding = new Thickness(0),
                IsEnabled = false,
                Visibility = Visibility.Collapsed
            };
            ToolTipService.SetToolTip(exportCsvButton, "Export profiling results to CSV");
            AutomationProperties.SetName(exportCsvButton, "Export profiling results to CSV");
            // The content is the outer tab view when there are several runs, otherwise the first
            // run's host grid.
            resultsContent = runTabs is not null ? runTabs : runHosts[0];

            body = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                    new RowDefinition { Height = GridLength.Auto }
                },
                RowSpacing = 10,
                Padding = new Thickness(20, 4, 20, 20),
                Children =
                {
                    resultsContent,
                    new Grid
                    {
                        ColumnSpacing = 16,
                        ColumnDefinitions =
                        {
                            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                            new ColumnDefinition { Width = GridLength.Auto }
                        },
                        Children =
                        {
                            new StackPanel
                            {
                                Spacing = 6,
                                VerticalAlignment = VerticalAlignment.Center,
                                Children = { status, progress }
                            },
                            new StackPanel
                            {
                                Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
                                Spacing = 8,
                                VerticalAlignment = VerticalAlignment.Center,
                                Children = { exportCsvButton, closeButton }
                            }
                        }
                    }
                }
            };
            // Attached row and column values can't be set inside the collection initializers.
            // Children[^1] is the footer grid, which goes into the auto-height row, and its second
            // child, the button panel, goes into the auto-width column.
            Grid.SetRow((FrameworkElement)body.Children[^1], 1);
            Grid.SetColumn((FrameworkElement)((Grid)body.Children[^1]).Children[1], 1);

            profileWindow = new Window
            {
                Title = $"Profile {request.Target.PackageDisplayName}",
                Content = body
            };
            TrySetWindowIcon(profileWindow);
            // The owner keeps this window reference until the Closed handler clears it.
            owner._profileResultsWindow = profileWindow;
            owner.ResizeAndCenterWindow(profileWindow, 1200, 680);
            cts = new CancellationTokenSource();
            owner._activeExecutionCancellations.Add(cts);
            closed = new TaskCompletionSource<object?>();
            // Set before any handler is attached, so a click on Cancel during setup cancels the
            // token instead of closing the window.
            running = true;
            windowClosed = false;
            activeRunNumber = 0;
            if (runTabs is not null)
            {
                runTabs.SelectionChanged += ProfileRunTabs_SelectionChanged;
            }
            exportCsvButton.Click += ProfileExportCsvButton_Click;

            void ProfileRunTabs_SelectionChanged(object sender, SelectionChangedEventArgs eventArgs)
            {
            }

            // An async void event handler catches every exception itself and shows it in a
            // standalone error window, so a failed export never escapes the handler.
            async void ProfileExportCsvButton_Click(object? sender, RoutedEventArgs eventArgs)
            {
                try
                {
                    var csv = new StringBuilder("Run,Type,Source Path,Task,Event,Elapsed (ms),Description,Execution Time (ms),Package Duration (ms),DFT Sub-Goals Start,DFT Sub-Goals End,DFT Rows Extracted,Source Rows Changed,EDW Rows Committed,DFT Duration (ms),DFT Read (bytes),DFT Read (MB),DFT Read (MB/s),DFT Written (bytes),DFT Written (MB),DFT Written (MB/s),DFT Buffer (bytes),DFT Private Memory (MB),DFT Private Memory (MB/s),Host CPU (%),Host Memory Used (%),DFT Process CPU (%),DFT Process CPU (cores),DFT Process Threads,DFT Process Private Memory (MB),DFT Process I/O Read (MB/s),DFT Process I/O Write (MB/s),Records,Marks,HR Metrics\r\n");
                    // Runs are written in run-number order, whatever order the dictionary holds them
                    // in, under the lock the background read-count callback takes.
                    lock (runCsvRows)
                    {
                        // Every row is written as exactly 34 fields; indexes past the row's end or
                        // holding null give an empty field, and fields past index 33 are dropped.
                        // Non-null values are quoted with inner quotes doubled, so He said "hi"
                        // becomes "He said ""hi""".
                        foreach (var entry in runCsvRows.OrderBy(entry => entry.Key))
                        {
                            foreach (var row in entry.Value)
                            {
                                csv.Append(string.Join(",", Enumerable.Range(0, 34).Select(index => row.ElementAtOrDefault(index) is { } value ? $"\"{value.Replace("\"", "\"\"")}\"" : string.Empty))).Append("\r\n");
                            }
                        }
                    }

                    // Summary rows follow all run rows and use the same 34-field quoting.
                    foreach (var row in performanceCsvRows)
                    {
                        csv.Append(string.Join(",", Enumerable.Range(0, 34).Select(index => row.ElementAtOrDefault(index) is { } value ? $"\"{value.Replace("\"", "\"\"")}\"" : string.Empty))).Append("\r\n");
                    }

                    // Pairs runs with numbers 1 to the smaller of the run and view counts, so runs
                    // beyond the number of views are left out of the document.
                    var runResults = runs
                        .Zip(Enumerable.Range(1, Math.Min(runs.Count, runViews.Count)), (run, runNumber) => new SelectedProfileRunExport(runNumber, run))
                        .ToArray();
                    // For each run it keeps only final tasks, slowest first with ties ordered by
                    // task name. Runs with no final task are skipped but keep their own number: if
                    // run 2 has none, the results are (1, …) and (3, …).
                    var performanceResults = performanceRows is null
                        ? []
                        : runs.Select((run, index) => new { RunIndex = index, Tasks = run.Tasks.Where(task => task.IsFinal).OrderByDescending(task => task.ElapsedTime).ThenBy(task => task.Task).ToArray() })
                            .Where(entry => entry.Tasks.Length > 0)
                            .Select(entry => (entry.RunIndex + 1, entry.Tasks))
                            .ToArray();
                    // Both the CSV text and the document bytes are built before the picker opens;
                    // the chosen extension only decides which of the two gets written.
                    var docx = CreateProfileResultsDocx(runResults, performanceResults);
                    // The suggestion is the source file name without its extension, then
                    // "-profiling-", then the local time as year-month-day and hour-minute-second
                    // digits. For Load.dtsx that gives "Load-profiling-" followed by the digits.
                    var picker = new FileSavePicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary, SuggestedFileName = $"{Path.GetFileNameWithoutExtension(profiledSourcePath)}-profiling-{DateTimeOffset.Now:yyyyMMdd-HHmmss}" };
                    picker.FileTypeChoices.Add("CSV spreadsheet", [".csv"]);
                    picker.FileTypeChoices.Add("Word document", [".docx"]);
                    // A desktop WinUI picker must be tied to a window handle before it is shown;
                    // here it is the main window's handle.
                    InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(owner));
                    var file = await picker.PickSaveFileAsync();
                    // Dismissing the picker returns null, and nothing is written.
                    if (file is null)
                    {
                        return;
                    }

                    // The extension check ignores case; every other choice gets the CSV text
                    // encoded as UTF-8.
                    var bytes = Path.GetExtension(file.Name).Equals(".docx", StringComparison.OrdinalIgnoreCase)
                        ? docx
                        : Encoding.UTF8.GetBytes(csv.ToString());
                    // A file-writer hold is started on the profile window for the duration of the
                    // write and is released after the write or in the catch block.
                    if (profileWindow is not null)
                    {
                        ((App)Application.Current).StartFileWriterHold(profileWindow, $"Saving {file.Name}");
                    }

                    await File.WriteAllBytesAsync(file.Path, bytes);
                    if (profileWindow is not null)
                    {
                        ((App)Application.Current).StopFileWriterHold(profileWindow);
                    }
                }
                catch (Exception exception)
                {
                    if (profileWindow is not null)
                    {
                        ((App)Application.Current).StopFileWriterHold(profileWindow);
                    }

                    // Any failure, from building the document to writing the file, is reported
                    // here.
                    ShowStandaloneErrorWindow("Export profiling results", exception);
                }
            }

            // While a run is active, this only cancels the token. Once the run has ended and the
            // button reads Close, it closes the window, unless the window is already closed.
            void CancelProfiling()
            {
                if (!running)
                {
                    if (!windowClosed)
                    {
                        profileWindow.Close();
                    }

                    return;
                }

                cts.Cancel();
            }

            closeButton.Click += (_, _) => CancelProfiling();
            // Marks the window closed before calling CancelProfiling so the close isn't repeated,
            // cancels any active run, drops the owner's reference and releases RunAsync.
            profileWindow.Closed += (_, _) =>
            {
                windowClosed = true;
                CancelProfiling();
                owner._profileResultsWindow = null;
                // TrySetResult does nothing if the source has already completed, so a repeated
                // Closed event can't throw here.
                closed.TrySetResult(null);
            };
            profileWindow.Activate();

            if (request.Engine == PackageExecutionEngine.VisualStudioDebug)
            {
                status.Text = "Preparing Visual Studio Debug launcher...";
            }

            // SQL counting and profiling run on a thread-pool thread; every UI change from inside
            // goes through the owner's DispatcherQueue.
            profileTask = Task.Run(async () =>
            {
                Func<int, string, Task>? measureReadCount = null;
                // The baseline callback exists only when the package has profile tasks and the
                // request carries count SQL.
                if (profileTasks.Length > 0 && request.PreExecutionCountSql is not null)
                {
                    measureReadCount = async (runNumber, phase) =>
                    {
                        // The query takes the shared cancellation token, so cancelling or closing
                        // the window also stops a count in progress.
                        var existing = await QueryExactRecordCountFromSqlAsync(request.PreExecutionCountSql, request.PreExecutionCountDescription, cts.Token);
                        lock (runCsvRows)
                        {
                            // A row is recorded only when the dictionary already holds a list for
                            // this run number; otherwise the queried count is discarded and only
                            // PersistCsv runs.
                            if (runCsvRows.TryGetValue(runNumber, out var rows))
                            {
                                // Finds the latest row whose field at index 16 is either count-SQL
                                // marker and removes it. Each measurement therefore replaces the
                                // earlier baseline instead of piling up rows.
                                var oldBaseline = rows.FindLast(row => row.ElementAtOrDefault(16) is ProfilingCountSql or ProfilingExistingCountSql);
                                if (oldBaseline is not null)
                                {
                                    rows.Remove(oldBaseline);
                                }

                                rows.Add(CreateProfilingStatementCsvRow(runNumber, profiledSourcePath, "DFT Data Flow", phase, request.PreExecutionCountDescription, existing, request.PreExecutionCountSql, true));
                            }
                        }

                        // Enqueued because PersistCsv changes the export button, which must happen
                        // on the UI thread.
                        owner.DispatcherQueue.TryEnqueue(PersistCsv);
                    };
                }

                try
                {
                    // The row count before the runs is the baseline the runs' counts are compared with.
                    if (measureReadCount is not null)
                    {
                        // The baseline is filed under run number 1 with the phase "Before
                        // execution".
                        await measureReadCount(1, "Before execution");
                    }

                    // Profiling starts only after the baseline count has finished, so the baseline
                    // reflects the data before any run.
                    await ProfileExecutableAsync();
                }
                finally
                {
                    // The finally block turns the button into Close and stops the indeterminate
                    // progress even when profiling throws or is cancelled; the change is enqueued
                    // because this code runs off the UI thread.
                    owner.DispatcherQueue.TryEnqueue(() =>
                    {
                        running = false;
                        progress.IsIndeterminate = false;
                        closeButton.Content = "Close";
                    });
                }
            });
            // Waits for the window to close first. An exception from profiling therefore reaches
            // the caller only at the await of profileTask, after the window has gone.
            await closed.Task;
            await profileTask;
    }
    }

    /// <summary>
    /// Shows a modal message in the main window with a single Close button and completes when the
    /// dialog is dismissed.
    /// </summary>
    private async Task ShowMessageDialogAsync(string title, string message)
    {
        // WinUI dialogs need a XamlRoot before ShowAsync; using RootGrid's puts the dialog on the
        // main window rather than a profile window.
        var dialog = new ContentDialog
        {
            XamlRoot = RootGrid.XamlRoot,
            Title = title,
            PrimaryButtonText = "Close",
            DefaultButton = ContentDialogButton.Primary,
            Content = new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap
            }
        };

        await dialog.ShowAsync();
    }
}
