/*
 * Opens a separate window that shows the log of one package run, then starts the run and reports
 * its outcome. ShowAsync builds every control in code, wires the filter, find, error navigation,
 * copy, save and abort handlers, and writes the command line as the first log lines. The run
 * itself goes through RunAsync on a thread-pool task, and its exit code is handed back to the
 * owner's dispatcher queue, where the status text, progress bar, action button and
 * import-variables group are updated. The fields hold the state that these handlers share, and all
 * of them are assigned in ShowAsync. The task that ShowAsync returns completes either when the
 * window is closed or when the run's result has been shown, whichever comes first.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Dispatching;
using Microsoft.UI;
using Microsoft.UI.Text;
using Windows.ApplicationModel.DataTransfer;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Security.Credentials;

namespace Pygmy.Win;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Each request gets its own session object, so several log windows can be open at once without
    /// sharing controls or state.
    /// </summary>
    private Task ShowDtexecOutputDialogAsync(DtexecExecutionRequest request) => new ExecutionOutputSession(this, request).ShowAsync();

    /// <summary>
    /// The state of one execution log window and its run: the controls, the log, find and issue
    /// navigation, and the execution itself.
    /// </summary>
    private sealed partial class ExecutionOutputSession
    {
        /// <summary>
        /// The main window supplies the dispatcher queue, the status bar, window sizing and the
        /// shared list of active cancellation sources.
        /// </summary>
        private readonly MainWindow owner;
        private readonly DtexecExecutionRequest request;
        /// <summary>
        /// Stays null for the Visual Studio Debug engine, because no dtexec command line is built
        /// for that engine; code that reads it has to handle that case.
        /// </summary>
        private DtexecCommand? command;
        /// <summary>
        /// Fields marked null! are assigned at the start of ShowAsync, so no handler or helper may
        /// touch them before ShowAsync has run.
        /// </summary>
        private DtexecLogBuffer logBuffer = null!;
        private DtexecOutputLine? partialOutput;
        /// <summary>
        /// Null means no filter is set ("All event types"). Otherwise it holds the Tag of the
        /// chosen combo box item and is passed to BuildFilteredText for copy and save.
        /// </summary>
        private DtexecLogType? selectedLogType;
        private RichTextBlock outputBlock = null!;
        private ComboBox filterSelector = null!;
        private Button previousIssueButton = null!;
        private Button nextIssueButton = null!;
        private StackPanel errorNavigationGroup = null!;
        private StackPanel filterPanel = null!;
        private TextBox findBox = null!;
        private TextBlock matchCountText = null!;
        private Button previousMatchButton = null!;
        private Button nextMatchButton = null!;
        private Button closeFindButton = null!;
        private StackPanel findPanel = null!;
        private Border findOverlay = null!;
        private ProgressBar progressBar = null!;
        private TextBlock executionStatusText = null!;
        private Button actionButton = null!;
        private ScrollViewer scrollViewer = null!;
        private ScrollBar outputVerticalScrollBar = null!;
        private Canvas issueMarkerRail = null!;
        private Grid outputContentGrid = null!;
        private CheckBox wrapCheck = null!;
        private FontIcon copyLogIcon = null!;
        private FontIcon saveLogIcon = null!;
        private Button findButton = null!;
        private Button copyLogButton = null!;
        private Button saveLogButton = null!;
        private StackPanel outputControlGroup = null!;
        private StackPanel outputActionGroup = null!;
        private Grid outputToolbar = null!;
        private Grid bottomCommandBar = null!;
        /// <summary>
        /// Used both in the window title and as the base for the final elapsed time that is
        /// computed when the run completes.
        /// </summary>
        private DateTime startedAt;
        private Grid rootGrid = null!;
        private Grid outputRoot = null!;
        private Window outputWindow = null!;
        /// <summary>
        /// Added to the owner's list of active cancellations, so both this window and the owner can
        /// request that the run stops.
        /// </summary>
        private CancellationTokenSource cts = null!;
        private bool running;
        /// <summary>
        /// Set by the Closed handler so that later code can tell the window is gone.
        /// </summary>
        private bool outputWindowClosed;
        /// <summary>
        /// Completed by whichever finishes first, the window closing or the run reporting its
        /// result; TrySetResult makes any later completions harmless.
        /// </summary>
        private TaskCompletionSource<object?> closedCompletion = null!;
        private bool scrollToEndPending;
        private KeyboardAccelerator refreshOutputShortcut = null!;
        private KeyboardAccelerator findShortcut = null!;
        private bool markerRefreshPending;
        /// <summary>
        /// These lists hold the lines currently shown and the indices of issue lines among them;
        /// they are reset to empty in ShowAsync before any output arrives.
        /// </summary>
        private List<DtexecOutputLine> visibleLines = null!;
        private List<int> visibleIssueIndices = null!;
        private IReadOnlyList<int> visibleErrorIndices = null!;
        /// <summary>
        /// Starts at -1 before any issue has been selected with the previous/next error buttons or
        /// shortcuts.
        /// </summary>
        private int selectedIssueIndex;
        /// <summary>
        /// Each find match records the index of its line in the visible lines and the character
        /// offset where the match starts in that line.
        /// </summary>
        private List<(int LineIndex, int Start)> matches = null!;
        private int selectedMatchIndex;
        /// <summary>
        /// Puts the copy and save buttons back to their normal icon and brush 2 seconds after a
        /// successful export.
        /// </summary>
        private Microsoft.UI.Dispatching.DispatcherQueueTimer exportFeedbackTimer = null!;
        private KeyboardAccelerator previousIssueShortcut = null!;
        private KeyboardAccelerator nextIssueShortcut = null!;
        /// <summary>
        /// Ticks once a second while the run is active to refresh the elapsed time; it is stopped
        /// when the run ends or when the window closes.
        /// </summary>
        private Microsoft.UI.Dispatching.DispatcherQueueTimer elapsedTimer = null!;
        private TextWriter? logWriter;
        /// <summary>
        /// Assigned once the run completes, from the difference between the current time and
        /// startedAt.
        /// </summary>
        private TimeSpan executionElapsed;

        public ExecutionOutputSession(MainWindow owner, DtexecExecutionRequest request)
        {
            this.owner = owner;
            this.request = request;
        }

        /// <summary>
        /// Builds the log window, starts the run and waits for closedCompletion, so awaiting this
        /// method waits for the window to close or for the run's outcome to be shown.
        /// </summary>
        public async Task ShowAsync()
        {
            // The debug engine has no command line, so command stays null and the first log line
            // becomes a placeholder message.
            command = request.Engine == PackageExecutionEngine.VisualStudioDebug ? null : DtexecCommandBuilder.Build(request);
            logBuffer = new();
            partialOutput = null;
            selectedLogType = null;

            outputBlock = new()
            {
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12,
                IsTextSelectionEnabled = true,
                TextWrapping = TextWrapping.NoWrap
            };
            filterSelector = new()
            {
                MinWidth = 160,
                Height = 32,
                MinHeight = 0,
                FontSize = 12,
                Padding = new Thickness(8, 0, 8, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The first item has no Tag, so choosing it sets selectedLogType to null and shows
            // every line; the other items carry the DtexecLogType they filter on.
            filterSelector.Items.Add(new ComboBoxItem { Content = "All event types" });
            filterSelector.Items.Add(new ComboBoxItem { Content = "Errors", Tag = DtexecLogType.Error });
            filterSelector.Items.Add(new ComboBoxItem { Content = "Warnings", Tag = DtexecLogType.Warning });
            filterSelector.Items.Add(new ComboBoxItem { Content = "Information", Tag = DtexecLogType.Information });
            filterSelector.Items.Add(new ComboBoxItem { Content = "Progress", Tag = DtexecLogType.Progress });
            filterSelector.Items.Add(new ComboBoxItem { Content = "Custom events", Tag = DtexecLogType.CustomEvent });
            filterSelector.Items.Add(new ComboBoxItem { Content = "Other", Tag = DtexecLogType.Other });
            // The default selection is set before the optional insert below. Inserting at index 5
            // leaves index 0 selected.
            filterSelector.SelectedIndex = 0;
            if (request.Engine == PackageExecutionEngine.VisualStudioDebug)
            {
                // Adds a filter that only the debug engine uses. Inserting at 5 puts "Rows sent"
                // after "Progress" (index 4) and moves "Custom events" and "Other" to indices 6
                // and 7.
                filterSelector.Items.Insert(5, new ComboBoxItem { Content = "Rows sent", Tag = DtexecLogType.RowsSent });
            }
            // The error buttons and their group start collapsed and stay hidden until other code
            // in the session makes them visible.
            previousIssueButton = new()
            {
                Content = "‹ Previous error",
                FontSize = 12,
                Height = 24,
                MinWidth = 0,
                MinHeight = 0,
                Padding = new Thickness(6, 0, 6, 0),
                CornerRadius = new CornerRadius(3, 0, 0, 3),
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed
            };
            nextIssueButton = new()
            {
                Content = "Next error ›",
                FontSize = 12,
                Height = 24,
                MinWidth = 0,
                MinHeight = 0,
                Padding = new Thickness(6, 0, 6, 0),
                CornerRadius = new CornerRadius(0, 3, 3, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed
            };
            errorNavigationGroup = new()
            {
                Orientation = Orientation.Horizontal,
                Spacing = 0,
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed,
                Children =
                {
                    previousIssueButton,
                    nextIssueButton
                }
            };
            filterPanel = new()
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new TextBlock { Text = "Show", VerticalAlignment = VerticalAlignment.Center },
                    filterSelector
                }
            };
            findBox = new()
            {
                Width = 160,
                Height = 28,
                MinHeight = 0,
                FontSize = 12,
                VerticalContentAlignment = VerticalAlignment.Center,
                PlaceholderText = "Find in log"
            };
            matchCountText = new()
            {
                VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 44,
                FontSize = 12
            };
            previousMatchButton = new()
            {
                Content = "↑",
                Width = 24,
                Height = 24,
                MinWidth = 0,
                MinHeight = 0,
                FontSize = 12,
                Padding = new Thickness(0)
            };
            nextMatchButton = new()
            {
                Content = "↓",
                Width = 24,
                Height = 24,
                MinWidth = 0,
                MinHeight = 0,
                FontSize = 12,
                Padding = new Thickness(0)
            };
            closeFindButton = new()
            {
                Content = "×",
                Width = 24,
                Height = 24,
                MinWidth = 0,
                MinHeight = 0,
                FontSize = 12,
                Padding = new Thickness(0)
            };
            ToolTipService.SetToolTip(previousMatchButton, "Previous match (Shift+Enter)");
            ToolTipService.SetToolTip(nextMatchButton, "Next match (Enter)");
            ToolTipService.SetToolTip(closeFindButton, "Close Find (Esc)");
            findPanel = new()
            {
                Orientation = Orientation.Horizontal,
                Spacing = 3,
                Children =
                {
                    findBox,
                    matchCountText,
                    previousMatchButton,
                    nextMatchButton,
                    closeFindButton
                }
            };
            // The find bar lies on top of the log in the same grid cell. The negative top margin
            // pulls it 12 pixels up, toward the toolbar.
            findOverlay = new()
            {
                Child = findPanel,
                Background = new SolidColorBrush(ColorHelper.FromArgb(255, 248, 248, 248)),
                BorderBrush = new SolidColorBrush(ColorHelper.FromArgb(255, 208, 208, 208)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(2),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, -12, 0, 0),
                Visibility = Visibility.Collapsed
            };
            progressBar = new()
            {
                IsIndeterminate = true,
                MinHeight = 4
            };
            executionStatusText = new()
            {
                Text = "Running...",
                VerticalAlignment = VerticalAlignment.Center,
                Opacity = 0.78
            };
            actionButton = new()
            {
                Content = "Abort",
                MinWidth = 96
            };
            // The built-in vertical scroll bar is hidden so the separate scroll bar created below
            // can share the narrow right-hand column with the issue marker rail.
            scrollViewer = new()
            {
                Padding = new Thickness(0, 0, 0, 20),
                VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
                VerticalScrollMode = ScrollMode.Enabled,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollMode = ScrollMode.Enabled,
                Content = outputBlock
            };
            // Builds a scroll bar tied to scrollViewer; the string becomes its accessible name.
            outputVerticalScrollBar = CreateLogVerticalScrollBar(
                scrollViewer,
                "Scroll execution log vertically");
            issueMarkerRail = new()
            {
                Width = 16,
                Margin = new Thickness(0, 12, 0, 32),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            // Column 0 holds the log and the find overlay. The 16-pixel column 1 holds both the
            // marker rail and the vertical scroll bar, drawn one over the other.
            outputContentGrid = new()
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(16) }
                },
                Children =
                {
                    scrollViewer,
                    findOverlay,
                    issueMarkerRail,
                    outputVerticalScrollBar
                }
            };
            Grid.SetColumn(issueMarkerRail, 1);
            Grid.SetColumn(outputVerticalScrollBar, 1);
            // Z-order puts the find overlay above the log text and the marker rail above the
            // scroll bar, since they share grid cells.
            Canvas.SetZIndex(findOverlay, 1);
            Canvas.SetZIndex(issueMarkerRail, 2);
            // Row 1 of rootGrid is the star-sized row, so the log area takes all the height that
            // the toolbar and the bottom bar leave free.
            Grid.SetRow(outputContentGrid, 1);
            wrapCheck = new()
            {
                Content = "Wrap Lines"
            };
            copyLogIcon = new FontIcon
            {
                Glyph = "\uE8C8",
                FontSize = 16
            };
            saveLogIcon = new FontIcon
            {
                Glyph = "\uE74E",
                FontSize = 16
            };
            findButton = new()
            {
                Content = new FontIcon
                {
                    Glyph = "\uE721",
                    FontSize = 16
                },
                Width = 32,
                Height = 32,
                MinWidth = 0,
                Padding = new Thickness(0)
            };
            copyLogButton = new Button
            {
                Content = copyLogIcon,
                Width = 32,
                Height = 32,
                MinWidth = 0,
                Padding = new Thickness(0)
            };
            saveLogButton = new Button
            {
                Content = saveLogIcon,
                Width = 32,
                Height = 32,
                MinWidth = 0,
                Padding = new Thickness(0)
            };
            // Copy and save export only the lines of the chosen event type, so the tooltips say
            // "filtered log".
            ToolTipService.SetToolTip(copyLogButton, "Copy filtered log");
            ToolTipService.SetToolTip(saveLogButton, "Save filtered log to file");
            ToolTipService.SetToolTip(findButton, "Find in log (Ctrl+F)");
            ToolTipService.SetToolTip(previousIssueButton, "Previous error (Alt+Page Up)");
            ToolTipService.SetToolTip(nextIssueButton, "Next error (Alt+Page Down)");
            AutomationProperties.SetName(copyLogButton, "Copy filtered log");
            AutomationProperties.SetName(saveLogButton, "Save filtered log to file");
            AutomationProperties.SetName(findButton, "Find in log");
            AutomationProperties.SetName(previousIssueButton, "Previous error");
            AutomationProperties.SetName(nextIssueButton, "Next error");
            outputControlGroup = new()
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    errorNavigationGroup,
                    wrapCheck
                }
            };
            outputActionGroup = new()
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    findButton,
                    copyLogButton,
                    saveLogButton
                }
            };
            outputToolbar = new()
            {
                ColumnSpacing = 8,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = GridLength.Auto }
                },
                Children =
                {
                    filterPanel,
                    outputActionGroup
                }
            };
            Grid.SetColumn(outputActionGroup, 2);
            // Row 0 holds the progress bar across all three columns. Row 1 holds the wrap and
            // error controls on the left, the centred status text, and the action button on the
            // right.
            bottomCommandBar = new()
            {
                RowSpacing = 8,
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto }
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = GridLength.Auto }
                },
                Children =
                {
                    progressBar,
                    outputControlGroup,
                    executionStatusText,
                    actionButton
                }
            };
            Grid.SetColumnSpan(progressBar, 3);
            Grid.SetRow(outputControlGroup, 1);
            Grid.SetRow(executionStatusText, 1);
            Grid.SetColumn(executionStatusText, 1);
            executionStatusText.HorizontalAlignment = HorizontalAlignment.Center;
            Grid.SetRow(actionButton, 1);
            Grid.SetColumn(actionButton, 2);
            actionButton.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetRow(bottomCommandBar, 2);
            // Captured before the window is built so the title and the elapsed time use the same
            // starting moment.
            startedAt = DateTime.Now;
            rootGrid = new()
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                    new RowDefinition { Height = GridLength.Auto }
                },
                Padding = new Thickness(20, 4, 20, 20),
                RowSpacing = 6,
                KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden,
                Children =
                {
                    outputToolbar,
                    outputContentGrid,
                    bottomCommandBar
                }
            };

            outputRoot = rootGrid;
            // For example, a run (not a validation) of a package shown as "Load", by a runner
            // named "dtexec" and started at 14:05:09, gets the title "Execute Load - dtexec
            // (14:05:09)".
            outputWindow = new Window
            {
                Title = $"{(request.ValidateOnly ? "Validate" : "Execute")} {request.Target.PackageDisplayName} - {request.RunnerDisplayName} ({startedAt:HH:mm:ss})",
                Content = outputRoot
            };
            TrySetWindowIcon(outputWindow);
            // Registering the source with the owner before the run starts means the owner can
            // cancel this run too, along with other active runs.
            cts = new CancellationTokenSource();
            owner._activeExecutionCancellations.Add(cts);
            running = true;
            outputWindowClosed = false;
            closedCompletion = new TaskCompletionSource<object?>();
            scrollToEndPending = false;
            refreshOutputShortcut = new()
            {
                Key = Windows.System.VirtualKey.F5,
                Modifiers = Windows.System.VirtualKeyModifiers.Shift
            };
            // Shift+F5 flips the wrap check box. The change then goes through the Checked or
            // Unchecked handler, like a click on the box.
            refreshOutputShortcut.Invoked += (_, args) =>
            {
                args.Handled = true;
                wrapCheck.IsChecked = !(wrapCheck.IsChecked ?? false);
            };
            outputRoot.KeyboardAccelerators.Add(refreshOutputShortcut);
            findShortcut = new()
            {
                Key = Windows.System.VirtualKey.F,
                Modifiers = Windows.System.VirtualKeyModifiers.Control
            };
            // Used by both the find button and Ctrl+F. Selecting the existing text means new
            // typing replaces the last query.
            void OpenFindPanel(object sender, RoutedEventArgs args)
            {
                findOverlay.Visibility = Visibility.Visible;
                findBox.Focus(FocusState.Programmatic);
                findBox.SelectAll();
            }
            findButton.Click += OpenFindPanel;
            findShortcut.Invoked += (_, args) =>
            {
                args.Handled = true;
                // Calls the same helper with an empty RoutedEventArgs, because an accelerator
                // event does not supply one.
                OpenFindPanel(this, new RoutedEventArgs());
            };
            outputRoot.KeyboardAccelerators.Add(findShortcut);
            markerRefreshPending = false;
            visibleLines = [];
            visibleIssueIndices = [];
            visibleErrorIndices = [];
            selectedIssueIndex = -1;
            matches = [];
            selectedMatchIndex = -1;
            // Issue markers are laid out against the rail and log heights, so they are rescheduled
            // whenever either size changes.
            issueMarkerRail.SizeChanged += (_, _) => ScheduleMarkerUpdate();
            outputBlock.SizeChanged += (_, _) => ScheduleMarkerUpdate();
            wrapCheck.Checked += WrapRadio_Click;
            wrapCheck.Unchecked += NoWrapRadio_Click;

            exportFeedbackTimer = owner.DispatcherQueue.CreateTimer();
            exportFeedbackTimer.Interval = TimeSpan.FromSeconds(2);
            // Stops itself on the first tick, so the feedback is reset once per export and not
            // every 2 seconds after that.
            exportFeedbackTimer.Tick += (_, _) =>
            {
                exportFeedbackTimer.Stop();
                copyLogIcon.Glyph = "\uE8C8";
                saveLogIcon.Glyph = "\uE74E";
                RemoveButtonSuccessBrush(copyLogButton);
                RemoveButtonSuccessBrush(saveLogButton);
            };

            copyLogButton.Click += async (_, _) =>
            {
                // The text comes from the log buffer under the current type filter, not from the
                // find results. If the copy fails, the button is left unchanged.
                bool success = await CopyTextToClipboardAsync(logBuffer.BuildFilteredText(selectedLogType));
                if (!success)
                {
                    return;
                }

                copyLogIcon.Glyph = "\uE73E";
                ApplyButtonSuccessBrush(copyLogButton);
                // Stopping before starting restarts the 2-second countdown, so a second export
                // soon after the first keeps the success look for a full interval.
                exportFeedbackTimer.Stop();
                exportFeedbackTimer.Start();
            };
            saveLogButton.Click += async (_, _) =>
            {
                bool success = await SaveTextToFileAsync(
                    logBuffer.BuildFilteredText(selectedLogType),
                    GetSaveLogFilePickerArguments());
                if (!success)
                {
                    return;
                }

                saveLogIcon.Glyph = "\uE73E";
                ApplyButtonSuccessBrush(saveLogButton);
                exportFeedbackTimer.Stop();
                exportFeedbackTimer.Start();
            };

            outputRoot.KeyDown += OutputWindow_KeyDown;
            // Every edit in the find box rebuilds the visible output, which also recomputes the
            // matches.
            findBox.TextChanged += (_, _) => RefreshVisibleOutput();
            findBox.KeyDown += SearchBox_KeyDown;
            previousMatchButton.Click += (_, _) => MoveMatch(-1);
            nextMatchButton.Click += (_, _) => MoveMatch(1);
            closeFindButton.Click += CloseSearch_Click;
            previousIssueButton.Click += (_, _) => SelectAdjacentIssue(direction: -1);
            nextIssueButton.Click += (_, _) => SelectAdjacentIssue(direction: 1);
            previousIssueShortcut = new()
            {
                Key = Windows.System.VirtualKey.PageUp,
                Modifiers = Windows.System.VirtualKeyModifiers.Menu
            };
            previousIssueShortcut.Invoked += (_, args) =>
            {
                args.Handled = true;
                SelectAdjacentIssue(direction: -1);
            };
            outputRoot.KeyboardAccelerators.Add(previousIssueShortcut);
            nextIssueShortcut = new()
            {
                Key = Windows.System.VirtualKey.PageDown,
                Modifiers = Windows.System.VirtualKeyModifiers.Menu
            };
            nextIssueShortcut.Invoked += (_, args) =>
            {
                args.Handled = true;
                SelectAdjacentIssue(direction: 1);
            };
            outputRoot.KeyboardAccelerators.Add(nextIssueShortcut);
            filterSelector.SelectionChanged += (_, _) =>
            {
                // An item without a DtexecLogType Tag (only "All event types") gives null, which
                // removes the filter.
                selectedLogType = filterSelector.SelectedItem is ComboBoxItem { Tag: DtexecLogType logType } ? logType : null;
                RefreshVisibleOutput();
            };
            elapsedTimer = owner.DispatcherQueue.CreateTimer();
            elapsedTimer.Interval = TimeSpan.FromSeconds(1);
            elapsedTimer.Tick += ElapsedTimer_Tick;
            // The same button aborts while the run is active and closes the window after that. Its
            // label changes from "Abort" to "OK" when the run completes.
            actionButton.Click += (_, _) =>
            {
                if (running && cts is not null)
                {
                    owner.RequestExecutionCancellation(cts);
                    // Cancellation is only requested here. The status text tells the user to wait,
                    // because the runner may take time to stop.
                    outputWindow.Activate();
                    SetExecutionStatus("Abort requested. Waiting for the runner to stop...");
                }
                else
                {
                    findOverlay.Visibility = Visibility.Collapsed;
                    outputWindow.Close();
                }
            };
            // Closing the window never leaves the run going: it stops the timer, disposes any log
            // writer while ignoring errors from that, requests cancellation if the run is still
            // active, and releases ShowAsync.
            outputWindow.Closed += (_, _) =>
            {
                outputWindowClosed = true;
                findOverlay.Visibility = Visibility.Collapsed;
                progressBar.IsIndeterminate = true;
                progressBar.Visibility = Visibility.Collapsed;
                elapsedTimer?.Stop();
                try { logWriter?.Dispose(); } catch { }
                if (running && cts is not null)
                {
                    owner.RequestExecutionCancellation(cts);
                }

                closedCompletion.TrySetResult(null);
            };
            // The first log line is the command as it will run, with sensitive values masked by
            // the command builder, or a placeholder for the debug engine. An empty line follows to
            // set it apart from the runner output.
            AddLine(new DtexecOutputLine(
                DateTimeOffset.Now,
                command is null
                    ? "Preparing Visual Studio Debug launcher..."
                    : DtexecCommandBuilder.MaskSensitiveValues(
                        command.DisplayText,
                        command.SensitiveValues),
                DtexecOutputSeverity.Normal,
                IsDtexecFeedback: false));
            AddLine(new DtexecOutputLine(DateTimeOffset.Now, string.Empty, DtexecOutputSeverity.Normal, IsDtexecFeedback: false));
            // The window is sized and centred at 900 by 650 before it is activated, and focus then
            // goes to the log so keyboard scrolling works at once.
            owner.ResizeAndCenterWindow(outputWindow, 900, 650);
            outputWindow.Activate();
            scrollViewer.Focus(FocusState.Programmatic);
            owner.SetStatus($"{request.RunnerDisplayName} running...");
            elapsedTimer.Start();

            // After a 100 ms pause, RunAsync runs on a thread-pool task. ShowAsync does not await
            // it and goes on to wait for closedCompletion instead.
            await Task.Delay(100);
            _ = Task.Run(async () =>
            {
                int exitCode = await RunAsync();

                // The exit code is handed back to the owner's dispatcher queue, because everything
                // below touches UI controls that must be used on their own thread.
                owner.DispatcherQueue.TryEnqueue(async () =>
                {
                    elapsedTimer?.Stop();
                    executionElapsed = DateTime.Now - startedAt;
                    // One last tick with the final executionElapsed updates the elapsed display
                    // after the timer has stopped.
                    ElapsedTimer_Tick(elapsedTimer, null);

                    // Shared end state for every outcome: a full determinate progress bar, the
                    // button changed to OK, the status message, and the import-variables group
                    // added to the result root or updated there.
                    void CompleteExecutionState(string message)
                    {
                        progressBar.IsIndeterminate = false;
                        progressBar.Value = 100;
                        actionButton.Content = "OK";
                        SetExecutionStatus(message);
                        if (outputWindow.Content is Grid resultRoot)
                        {
                            // Looks for an import-variables group that is already in the root (a
                            // Grid tagged with ImportVariablesStatusTag), so a second call does
                            // not add another one.
                            Grid? importGroup = resultRoot.Children
                                .OfType<Grid>()
                                .FirstOrDefault(grid => grid.Tag as string == ImportVariablesStatusTag);
                            if (exitCode == 0 && request.Engine == PackageExecutionEngine.Dtexec)
                            {
                                ApplyImportVariablesWithSkipToResult(resultRoot);
                                // Queried again after the call, so the lookup reflects the root's
                                // children as they are at that point.
                                importGroup = resultRoot.Children
                                    .OfType<Grid>()
                                    .FirstOrDefault(grid => grid.Tag as string == ImportVariablesStatusTag);
                            }

                            // Created only when no tagged group exists. The Contains check below
                            // keeps one group from being added twice.
                            importGroup ??= CreateImportVariablesStatus(request);
                            if (!resultRoot.Children.Contains(importGroup))
                            {
                                resultRoot.Children.Add(importGroup);
                            }

                            UpdateImportVariablesStatus(importGroup, request, exitCode == 0);
                            // Not awaited. The window height depends on the result: 420 when the
                            // exit code is 0, 560 otherwise.
                            _ = ResizeImportVariablesStatusWindowAsync(exitCode == 0 ? 420 : 560);
                        }
                    }

                    // This check comes before the success and failure cases. An exit code of 4
                    // leads to the elevation prompt only when the log analyzer also reports that
                    // elevation is needed; any other code 4 falls through to the general outcome
                    // below.
                    if (exitCode == 4 &&
                        new DtexecExecutionFeedbackAnalyzer().NeedsElevationRetry(logBuffer.Lines))
                    {
                        CompleteExecutionState("Package execution requires administrator approval.");
                        bool approved = await ShowDtexecElevationRequiredDialogAsync(request);
                        if (approved)
                        {
                            // If the user approves and the elevated run starts, this window
                            // closes, since the run continues outside it. Declining leaves this
                            // window open showing its result.
                            bool started = await LaunchElevatedStandaloneExecutionAsync(request);
                            if (started)
                            {
                                outputWindow.Close();
                            }
                        }
                        closedCompletion.TrySetResult(null);
                        return;
                    }

                    // An exit code of 0 counts as success with no log analysis. The message
                    // differs only for validation runs.
                    if (exitCode == 0)
                    {
                        CompleteExecutionState(request.ValidateOnly
                            ? $"{request.RunnerDisplayName} execution completed. No validation errors found."
                            : $"{request.RunnerDisplayName} execution completed. No errors found.");
                        closedCompletion.TrySetResult(null);
                        return;
                    }

                    // For other non-zero codes the log decides the message. For example, exit code
                    // 1 with an outcome that is neither aborted nor failed gives "<runner>
                    // execution failed (exit code: 1)."
                    DtexecExecutionOutcome executionOutcome = new DtexecExecutionFeedbackAnalyzer()
                        .GetExecutionOutcome(logBuffer.Lines);
                    string status = executionOutcome == DtexecExecutionOutcome.Aborted
                        ? request.Engine == PackageExecutionEngine.VisualStudioDebug
                            ? "Debug session stopped."
                            : $"{request.RunnerDisplayName} execution was aborted or terminated."
                        : executionOutcome == DtexecExecutionOutcome.Failed
                            ? request.ValidateOnly
                                ? $"{request.RunnerDisplayName} validation completed with errors."
                                : $"{request.RunnerDisplayName} execution completed with errors."
                            : request.ValidateOnly
                                ? $"{request.RunnerDisplayName} validation failed (exit code: {exitCode})."
                                : $"{request.RunnerDisplayName} execution failed (exit code: {exitCode}).";

                    CompleteExecutionState(status);
                    closedCompletion.TrySetResult(null);
                });
            });

            await closedCompletion.Task;
    }
    }
}
