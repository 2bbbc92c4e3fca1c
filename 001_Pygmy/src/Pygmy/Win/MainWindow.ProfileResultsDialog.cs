/*
 * Builds and refreshes a separate window that shows the outcome of a profiled dtexec run, and
 * holds helpers for error display, rendering log lines, placing windows and the script injected
 * into the WebView2 host page. ShowDtexecProfileDialogAsync builds the window's element tree only
 * when no window exists, and keeps the elements it must update later in MainWindow fields. Later
 * calls find the summary card by its Tag and refill the log, the errors button and the export text
 * in place. The window's Closed handler nulls those fields and clears the shared lists, so the
 * next call builds the window again. AppendOutputLine renders one output line as a paragraph of
 * runs split at emphasis and search-match edges, and records in the block's Tag whether that line
 * was partial so the next call replaces it.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Tracing;
using System.IO;
using System.IO.Compression;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Web.WebView2.Core;
using Pygmy.Win;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage.Pickers;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using WinRT.Interop;

namespace Pygmy.Win;

public sealed partial class MainWindow : global::Microsoft.UI.Xaml.Window
{

    /// <summary>
    /// Opens the results window for a finished run, or refreshes the one already open. The state
    /// reset below runs on both paths. The build branch then creates every control and stores the
    /// ones later calls need in fields. The refresh branch swaps the summary card and refills the
    /// log. Both paths end by re-syncing the find panel and minimizing the window before activating
    /// it.
    /// </summary>
    private async Task ShowDtexecProfileDialogAsync(DtexecExecutionRequest request)
    {
        // A run with no profile JSON gets an empty object, so every JsonNumber lookup below finds
        // no key, and the counts format as whatever FormatInteger gives for a missing value.
        JsonObject profile = request.ExecutionProfile ?? new JsonObject();
        // DurationSeconds goes through a TimeSpan only to reuse FormatProfileDuration. For
        // example, 0.4 gives "<1 s" and 61.5 gives "62 s".
        string durationText = FormatProfileDuration(TimeSpan.FromSeconds(request.DurationSeconds));
        // Only exit code 0 counts as success. Any other code, negative ones included, gets the
        // failure title and the red badge.
        bool succeeded = request.ExitCode == 0;
        string resultTitle = GetProfileResultTitle(request, succeeded);
        // The one brush is shared by the summary card and the "executed …" label built further
        // down, so both show the same colour.
        SolidColorBrush resultBadgeBrush = succeeded
            ? new SolidColorBrush(Microsoft.UI.Colors.ForestGreen)
            : new SolidColorBrush(Microsoft.UI.Colors.IndianRed);
        // The error count is read again further down to decide whether the errors button is shown,
        // so the label and the button follow the same "errorMessageCount" value.
        string? warningsText = FormatLabeledCount("Warnings", FormatInteger(JsonNumber(profile, "warningMessageCount")));
        string? errorsText = FormatLabeledCount("Errors", FormatInteger(JsonNumber(profile, "errorMessageCount")));

        // This reset runs before either branch. The old paragraphs, expanders, find matches and
        // export text must not survive into a refreshed window. On the first open the output block
        // is still null, so the conditional access skips the clear.
        _profileResultsOutputBlock?.Blocks.Clear();
        _lastProfileResultsExpanders.Clear();
        _lastProfileResultsLogParagraphs.Clear();
        _lastProfileResultsLogFindMatches.Clear();
        _lastProfileResultsExportText = BuildProfileResultsExportText(request);
        // The row container exists only after an earlier build has stored one. When it does, its
        // rows are rebuilt from this run's "Error" lines through the shared row cache.
        if (_profileResultsErrorsRowsContainer is not null)
        {
            _profileResultsErrorsRowsContainer.ItemsSource = BuildDetailedOutputRows(request, "Error", _profileErrorsRowCache);
        }

        // A null window means this is the first open or the previous window was closed, because
        // the Closed handler below resets the field.
        if (_profileResultsWindow is null)
        {
            // The title bar is extended into the content and a Mica backdrop is set, so the header
            // card drawn at the top takes the place of a plain title bar.
            _profileResultsWindow = new Microsoft.UI.Xaml.Window
            {
                Title = "Profile Execution Results",
                ExtendsContentIntoTitleBar = true,
                SystemBackdrop = new MicaBackdrop()
            };

            // Row 0 takes the remaining height for the summary card, and row 1 sizes to its
            // content. Only row 0 is filled in this method.
            Grid results = new() { Padding = new Thickness(20), Tag = "profile-results-window-root" };
            RowDefinitionCollection rows = results.RowDefinitions;
            rows.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            rows.Add(new RowDefinition { Height = GridLength.Auto });

            // The summary card's Tag, set a few lines down, is the key the refresh branch uses to
            // find this Border again. Changing the Tag breaks refreshing an open window.
            Border content = new()
            {
                Background = Application.Current.Resources["LayerFillColorDefaultBrush"] as Brush,
                BorderBrush = Application.Current.Resources["CardStrokeColorDefaultBrush"] as Brush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(20),
                Child = CreateProfileReportSummary(
                    profile,
                    durationText,
                    resultTitle,
                    resultBadgeBrush,
                    warningsText,
                    errorsText)
            };
            Grid.SetRow(content, 0);
            results.Children.Add(content);
            content.Tag = "profile-results-info-panel";

            StackPanel actions = new()
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0)
            };

            // The match-status text trims with an ellipsis, so a long status stays inside the find
            // bar's star-sized column and does not push the clear button out.
            TextBlock logMatchStatus = new()
            {
                VerticalAlignment = VerticalAlignment.Center,
                Opacity = .75,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Tag = "profile-results-log-match-status"
            };
            _profileResultsLogMatchStatusTextBlock = logMatchStatus;

            // The button stays collapsed when the profile reports zero errors. A missing count
            // does not equal 0, so it leaves the button visible.
            _profileResultsErrorsButton = new Button
            {
                Content = BuildExpanderHeader("Errors", "❗", FormatInteger(JsonNumber(profile, "errorMessageCount")), null, null, true),
                Visibility = JsonNumber(profile, "errorMessageCount") == 0 ? Visibility.Collapsed : Visibility.Visible,
                Tag = "profile-results-errors-button"
            };
            // Two Click handlers are attached to this button. They run in the order they were
            // added: first the results scroll to the errors expander, then the errors flyout
            // opens.
            _profileResultsErrorsButton.Click += (_, _) => ScrollProfileResultsTo(_lastProfileResultsErrorsExpander);

            // When no stored row container exists, a new one is built from this run's error rows
            // with adaptive height. The string passed along is the button field's name, which also
            // becomes the content's Tag further down.
            Flyout profileResultsErrorsFlyout = new()
            {
                Content = CreateDetailedOutputErrorsFlyoutContent(
                    _profileResultsErrorsRowsContainer ?? CreateDetailedOutputRowsContainer(BuildDetailedOutputRows(request, "Error", _profileErrorsRowCache), adaptiveHeight: true),
                    nameof(_profileResultsErrorsButton))
            };
            _profileResultsErrorsFlyout = profileResultsErrorsFlyout;

            FlyoutShowOptions profileResultsErrorsFlyoutOptions = new()
            {
                ShowMode = FlyoutShowMode.Standard,
                Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft
            };

            _profileResultsErrorsButton.Click += (_, _) =>
                profileResultsErrorsFlyout.ShowAt(_profileResultsErrorsButton, profileResultsErrorsFlyoutOptions);

            // A RichTextBlock keeps per-line paragraphs and selectable text. The monospaced font
            // keeps dtexec's column layout lined up.
            _profileResultsOutputBlock = new RichTextBlock
            {
                IsTextSelectionEnabled = true,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Tag = "profile-results-output"
            };
            // The first build shows this run's output as the refresh path does.
            AppendRichOutputLines(_profileResultsOutputBlock, request.OutputLines as List<DtexecOutputLine> ?? request.OutputLines.ToList());
            // These handlers are added with handledEventsToo set to true, so pointer enter and
            // exit still reach them when an inline inside the block has already handled the event.
            _profileResultsOutputBlock.AddHandler(UIElement.PointerEnteredEvent, new PointerEventHandler(DtexecOutputBlock_PointerEntered), true);
            _profileResultsOutputBlock.AddHandler(UIElement.PointerExitedEvent, new PointerEventHandler(DtexecOutputBlock_PointerExited), true);

            Button copyProfileButton = new()
            {
                Content = "Copy",
                Tag = "profile-results-copy-button"
            };
            copyProfileButton.Click += ProfileResultsCopyButton_Click;
            // The progress host is kept in a field so other code can update it while the window is
            // open. The Closed handler nulls it.
            _lastProfileResultsProgressHost = CreateLastProgressHost(isPreview: false);

            // The right padding of 38 leaves room for the 28-wide clear button, which sits over
            // the box's right edge in the navigation row below.
            TextBox logFindTextBox = new()
            {
                Width = 280,
                PlaceholderText = "Find in log",
                InputScope = new InputScope { Names = { new InputScopeName { NameValue = InputScopeNameValue.Search } } },
                Padding = new Thickness(14, 6, 38, 8),
                Tag = "profile-results-log-find"
            };
            _profileResultsLogFindTextBox = logFindTextBox;
            // The find box gets the shared text-box context menu. Its TextChanged and
            // PreviewKeyDown handlers drive the search through the fields stored just above.
            HookGenericTextBoxContextMenu(logFindTextBox);
            logFindTextBox.TextChanged += ProfileResultsLogFindTextBox_TextChanged;
            logFindTextBox.PreviewKeyDown += ProfileResultsLogFindTextBox_PreviewKeyDown;

            Button logFindPreviousButton = new()
            {
                Content = new FontIcon { Glyph = "", FontSize = 12 },
                Width = 32,
                Padding = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Tag = "profile-results-log-find-previous"
            };
            ToolTipService.SetPlacement(logFindPreviousButton, PlacementMode.Top);
            ToolTipService.SetToolTip(logFindPreviousButton, "Previous match");
            _profileResultsLogFindPreviousButton = logFindPreviousButton;
            // Previous and Next only pass a direction of -1 or +1. NavigateLogFindMatch works out
            // which match becomes active.
            logFindPreviousButton.Click += (_, _) => NavigateLogFindMatch(-1);

            Button logFindNextButton = new()
            {
                Content = new FontIcon { Glyph = "", FontSize = 12 },
                Width = 32,
                Padding = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Tag = "profile-results-log-find-next"
            };
            ToolTipService.SetPlacement(logFindNextButton, PlacementMode.Top);
            ToolTipService.SetToolTip(logFindNextButton, "Next match");
            _profileResultsLogFindNextButton = logFindNextButton;
            logFindNextButton.Click += (_, _) => NavigateLogFindMatch(1);

            // The clear button starts collapsed. RefreshLogFindPanel is expected to show it once
            // the box has text.
            Button logFindClearButton = new()
            {
                Content = new FontIcon { Glyph = "", FontSize = 12 },
                Width = 28,
                Padding = new Thickness(0),
                Height = 28,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 3, 0),
                Visibility = Visibility.Collapsed,
                Tag = "profile-results-log-find-clear"
            };
            ToolTipService.SetPlacement(logFindClearButton, PlacementMode.Top);
            ToolTipService.SetToolTip(logFindClearButton, "Clear search");
            _profileResultsLogClearButton = logFindClearButton;
            logFindClearButton.Click += (_, _) => ClearLogFindTextBox(logFindTextBox);

            // The find grid stacks three rows: the search box, the navigation row, and the log
            // output, which takes the remaining height.
            Grid logFindGrid = new()
            {
                Width = 390,
                Tag = "profile-results-log-find-grid"
            };
            logFindGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            logFindGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            logFindGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            logFindGrid.Children.Add(logFindTextBox);
            Grid.SetRow(logFindTextBox, 0);

            // The navigation row has previous, next, a star-sized status column and the clear
            // button. Only the status column stretches, so the buttons keep their fixed widths.
            Grid logFindNavigationGrid = new()
            {
                Padding = new Thickness(3, 0, 3, 2),
                Tag = "profile-results-log-find-navigation"
            };
            logFindNavigationGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            logFindNavigationGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            logFindNavigationGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            logFindNavigationGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            logFindNavigationGrid.Children.Add(logFindPreviousButton);
            Grid.SetColumn(logFindPreviousButton, 0);
            logFindNavigationGrid.Children.Add(logFindNextButton);
            Grid.SetColumn(logFindNextButton, 1);
            logFindNavigationGrid.Children.Add(logMatchStatus);
            Grid.SetColumn(logMatchStatus, 2);
            logFindNavigationGrid.Children.Add(logFindClearButton);
            Grid.SetColumn(logFindClearButton, 3);
            logFindGrid.Children.Add(logFindNavigationGrid);
            Grid.SetRow(logFindNavigationGrid, 1);

            logFindGrid.Children.Add(_profileResultsOutputBlock);
            Grid.SetRow(_profileResultsOutputBlock, 2);

            // The progress host sits above the find area in an Auto row, so it takes only the
            // height it needs and the find grid gets the rest.
            Grid logGrid = new() { Tag = "profile-results-log-grid" };
            logGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            logGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            logGrid.Children.Add(_lastProfileResultsProgressHost);
            Grid.SetRow(_lastProfileResultsProgressHost, 0);
            logGrid.Children.Add(logFindGrid);
            Grid.SetRow(logFindGrid, 1);

            // The log grid and the Copy button share one single-cell Grid, so the button is drawn
            // over the log rather than beside it.
            Grid logCopyGrid = new() { Tag = "profile-results-log-copy" };
            logCopyGrid.Children.Add(logGrid);
            logCopyGrid.Children.Add(copyProfileButton);
            RefreshLogFindPanel();

            // The log sits in a collapsed Expander inside a StackPanel, and that StackPanel is the
            // ScrollViewer content. The page scrolls as one piece and does not scroll inside the
            // Expander.
            Expander profileLogExpander = CreateExpander("Log", logCopyGrid, false);
            profileLogExpander.Tag = "profile-results-log-expander";
            StackPanel logStack = new() { Spacing = 4 };
            logStack.Children.Add(profileLogExpander);

            // Horizontal scrolling is turned off, so long log lines wrap in the RichTextBlock
            // instead of widening the page.
            ScrollViewer logScrollViewer = new()
            {
                Content = logStack,
                Padding = new Thickness(20, 20, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                VerticalScrollMode = ScrollMode.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                HorizontalScrollMode = ScrollMode.Disabled,
                Tag = "profile-results-scroll"
            };
            // This runs even for wheel events already handled inside the viewer. It marks every
            // vertical wheel event as handled, so a handler added with +=, like logWrapper's
            // below, does not scroll the viewer a second time. Horizontal wheel events pass on.
            logScrollViewer.AddHandler(
                UIElement.PointerWheelChangedEvent,
                new PointerEventHandler((_, e) =>
                {
                    PointerPoint p = e.GetCurrentPoint(logScrollViewer);
                    if (!p.Properties.IsHorizontalMouseWheel)
                    {
                        e.Handled = true;
                    }
                }),
                true);
            // The viewer is stored so the scroll-to-errors and scroll-to-bottom helpers can move
            // it.
            _profileResultsLogScrollViewer = logScrollViewer;

            Grid logScrollWrapper = new();
            logScrollWrapper.Children.Add(logScrollViewer);

            StackPanel sideButtons = new()
            {
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 8, 8, 0)
            };
            // The two side buttons scroll to the summary card and to the bottom. The first
            // captures this build's content Border, which the refresh branch keeps, because it
            // swaps only the Border's Child.
            sideButtons.Children.Add(CreateScrollButton("", "Scroll to top", (_, _) => ScrollProfileResultsTo(content)));
            sideButtons.Children.Add(CreateScrollButton("", "Scroll to bottom", (_, _) => ScrollProfileResultsToBottom()));

            // The lowercased result title is shown bold in the badge colour after an italic
            // "executed ", so a success reads in green and a failure in red.
            Microsoft.UI.Xaml.Documents.Run resultRun = new()
            {
                Text = resultTitle.ToLowerInvariant(),
                FontWeight = FontWeights.Bold
            };
            resultRun.Foreground = resultBadgeBrush;
            FrameworkElement resultLabel = new TextBlock
            {
                Inlines =
                {
                    new Microsoft.UI.Xaml.Documents.Run
                    {
                        Text = "executed ",
                        FontStyle = Windows.UI.Text.FontStyle.Italic
                    },
                    resultRun
                },
                FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // This cast needs CreateProfileReportSummary to return a StackPanel with at least
            // three children. Otherwise the cast or the Insert at index 3 throws.
            StackPanel profileResultsInfoPanel = (StackPanel)content.Child;
            // The metrics card lists duration, warnings and errors with empty values, because the
            // labels already contain the formatted counts. The result label is added as a separate
            // metric panel.
            profileResultsInfoPanel.Children.Insert(3, CreateReportMetricsCard([
                ("Duration", durationText),
                (warningsText, string.Empty),
                (errorsText, string.Empty),
            ], CreateMetricPanel("Result", resultLabel)));

            // The same resultLabel element is used here as the header card's Child. The window
            // header and the metric panel refer to one element.
            Border headerCard = new()
            {
                Background = Application.Current.Resources["LayerFillColorDefaultBrush"] as Brush,
                BorderBrush = Application.Current.Resources["CardStrokeColorDefaultBrush"] as Brush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(20, 10, 20, 10),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Child = resultLabel
            };

            Grid headerContainer = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
            headerContainer.Children.Add(headerCard);
            // The package details tooltip is set on the header container, not the card, so it
            // shows anywhere across the stretched header row.
            ToolTipService.SetToolTip(headerContainer, BuildProfilePackageToolTip(request));

            // logWrapper puts the summary grid in its star row and the action area in its Auto row
            // below. The summary takes the space the action area leaves.
            Grid logWrapper = new() { Tag = "profile-results-log-wrapper" };
            logWrapper.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            logWrapper.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The summary card goes above the action area; the errors list stays the flyout's
            // content only, since an element can have one parent.
            logWrapper.Children.Add(results);
            Grid.SetRow(results, 0);

            StackPanel actionArea = new() { Tag = "profile-results-action-area" };
            FrameworkElement separator = new Border
            {
                Height = 1,
                Margin = new Thickness(0, 0, 0, 12),
                Opacity = .25,
                Background = Application.Current.Resources["CardStrokeColorDefaultBrush"] as Brush,
                Tag = "profile-results-action-separator"
            };
            actionArea.Children.Add(separator);
            actionArea.Children.Add(actions);
            actionArea.Children.Add(logScrollWrapper);
            // The action area takes the main window's theme at the moment it is built. A later
            // theme change in the main window is not copied here.
            actionArea.RequestedTheme = RootGrid.ActualTheme;
            Grid.SetRow(actionArea, 1);
            logWrapper.Children.Add(actionArea);
            // A wheel event over the summary reaches this handler and scrolls the log viewer by
            // hand. The delta is negated because ChangeView takes an offset: wheel up gives +120,
            // so the offset moves by -120. Math.Max keeps the offset at 0 or above.
            logWrapper.PointerWheelChanged += (_, e) =>
            {
                e.Handled = true;
                PointerPoint point = e.GetCurrentPoint(logScrollViewer);
                int delta = -point.Properties.MouseWheelDelta;
                logScrollViewer.ChangeView(null, Math.Max(0, logScrollViewer.VerticalOffset + delta), null);
            };

            // The side buttons go in an Auto column so they take only their own width. The log
            // wrapper gets the rest of the row.
            Grid mainSecondRow = new() { Tag = "profile-results-main-layout" };
            mainSecondRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            mainSecondRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            mainSecondRow.Children.Add(logWrapper);
            mainSecondRow.Children.Add(sideButtons);

            // The header container is placed in row 0 by default, since only mainSecondRow is
            // given a row explicitly.
            Grid mainGrid = new() { Tag = "profile-results-window-root" };
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            mainGrid.Children.Add(headerContainer);
            mainGrid.Children.Add(mainSecondRow);
            Grid.SetRow(mainSecondRow, 1);

            _profileResultsWindow.Content = mainGrid;

            // Nulling these fields on close is what sends the next call back into the build
            // branch. The handler also clears the warnings and dtexec fields, which this method
            // never sets, so no stale reference outlives the window.
            _profileResultsWindow.Closed += (_, _) =>
            {
                _profileResultsWindow = null;
                _profileResultsOutputBlock = null;
                _profileResultsErrorsButton = null;
                _profileResultsErrorsFlyout = null;
                _profileResultsErrorsRowsContainer = null;
                _profileResultsLogFindTextBox = null;
                _profileResultsLogFindPanel = null;
                _profileResultsLogMatchStatusTextBlock = null;
                _profileResultsLogFindPreviousButton = null;
                _profileResultsLogFindNextButton = null;
                _profileResultsLogClearButton = null;
                _lastProfileResultsProgressHost = null;
                _lastProfileResultsWarningsButton = null;
                _lastProfileResultsWarningsFlyout = null;
                _lastProfileResultsWarningsRowsContainer = null;
                _lastProfileResultsDtexecButton = null;
                _profileResultsLogScrollViewer = null;
                _profileResultsActiveLogMatch = null;
                _lastProfileResultsExportText = null;
                _lastProfileResultsExpanders.Clear();
                _lastProfileResultsLogParagraphs.Clear();
                _lastProfileResultsLogFindMatches.Clear();
            };

            // The window is activated here on first creation and again at the end of the method,
            // after it has been minimized.
            _profileResultsWindow.Activate();
        }
        else
        {
            // The summary card is found by its tag; it sits below the window root's header.
            Border content = (Border)_profileResultsWindow.Content.Descendants().First(element => element is Border { Tag: "profile-results-info-panel" });
            // Only the Child is replaced, so the found Border stays and the scroll-to-top button,
            // which captured it, still works.
            content.Child = CreateProfileReportSummary(
                profile,
                durationText,
                resultTitle,
                resultBadgeBrush,
                warningsText,
                errorsText);

            if (_profileResultsOutputBlock is not null)
            {
                AppendRichOutputLines(_profileResultsOutputBlock, request.OutputLines as List<DtexecOutputLine> ?? request.OutputLines.ToList());
                // The errors button is assumed to exist whenever the output block does, because
                // both are created together in the build branch and nulled together on close.
                _profileResultsErrorsButton!.Content = BuildExpanderHeader("Errors", "❗", FormatInteger(JsonNumber(profile, "errorMessageCount")), null, null, true);
                _profileResultsErrorsButton.Visibility = JsonNumber(profile, "errorMessageCount") == 0 ? Visibility.Collapsed : Visibility.Visible;
                if (_profileResultsErrorsRowsContainer is not null)
                {
                    _profileResultsErrorsRowsContainer.ItemsSource = BuildDetailedOutputRows(request, "Error", _profileErrorsRowCache);
                }

                // The export text was already rebuilt at the top of the method. It is built again
                // here from the same request.
                _lastProfileResultsExportText = BuildProfileResultsExportText(request);
            }
        }
        // The flyout content is tagged with the errors button field's name on every call,
        // whichever branch ran, so code that finds the content by that tag still works after a
        // refresh.
        if (_profileResultsErrorsFlyout?.Content is FrameworkElement errorsFlyoutContent)
        {
            errorsFlyoutContent.Tag = nameof(_profileResultsErrorsButton);
        }
        // The find panel is refreshed and the current search reapplied after the log has been
        // refilled. The matches and paragraph lists were cleared at the top, so any search text in
        // the box runs again over the new paragraphs.
        RefreshLogFindPanel();
        ReapplyLogFind();

        // The window is minimized first and then activated. A refresh does not leave an open
        // results window in front with stale content.
        MinimizeProfileResultsWindow();
        _profileResultsWindow.Activate();
    }

    /// <summary>
    /// Formats profile duration as whole seconds, rounded; &lt;1 s if below one second.
    /// </summary>
    private static string FormatProfileDuration(TimeSpan duration)
    {
        double totalSeconds = duration.TotalSeconds;
        // Any duration below one second, zero included, shows as "<1 s" and is never rounded down
        // to "0 s".
        if (totalSeconds < 1)
        {
            return "<1 s";
        }

        // AwayFromZero makes halves round up: 2.5 s shows "3 s". The default banker's rounding
        // would show "2 s".
        int roundedSeconds = (int)Math.Round(totalSeconds, MidpointRounding.AwayFromZero);
        return $"{roundedSeconds} s";
    }

    /// <summary>
    /// Centers the given window on the main window's client area (not the full monitor), so on
    /// multi-monitor setups the popup appears over the app. Uses main window client size from
    /// Win32 so the center is correct even if WinUI ActualWidth/ActualHeight are stale.
    /// </summary>
    private void ResizeAndCenterWindow(Microsoft.UI.Xaml.Window window, int width, int height)
    {
        // Every failure, from handle lookup to MoveAndResize, is swallowed. The popup then keeps
        // whatever position and size it already had.
        try
        {
            IntPtr popupHwnd = WindowNative.GetWindowHandle(window);
            AppWindow popupAppWindow = AppWindow.GetFromWindowId(Microsoft.UI.Win32Interop.GetWindowIdFromWindow(popupHwnd));

            // If both Win32 queries fail, the popup goes to (100, 100) on screen.
            int centerX = 100;
            int centerY = 100;
            IntPtr mainHwnd = WindowNative.GetWindowHandle(this);
            NativePoint mainOrigin = default;
            // ClientToScreen turns the client origin (0,0) into screen coordinates. For example,
            // origin (200,100) with a 1000x800 client and a 600x400 popup gives centerX
            // 200+(1000-600)/2=400 and centerY 100+(800-400)/2=300. Integer division drops any odd
            // pixel.
            if (GetClientRect(mainHwnd, out NativeRect mainClientRect) && ClientToScreen(mainHwnd, ref mainOrigin))
            {
                centerX = mainOrigin.X + (mainClientRect.Width - width) / 2;
                centerY = mainOrigin.Y + (mainClientRect.Height - height) / 2;
            }
            else if (GetWindowRect(mainHwnd, out NativeRect mainWindowRect))
            {
                // This fallback centers on the outer window rectangle, title bar and borders
                // included. A popup larger than that window gets negative offsets and extends past
                // its left or top edge.
                centerX = mainWindowRect.Left + (mainWindowRect.Width - width) / 2;
                centerY = mainWindowRect.Top + (mainWindowRect.Height - height) / 2;
            }

            // The position and the size are set in one call, so the popup never shows at its old
            // size in its new spot.
            popupAppWindow.MoveAndResize(new RectInt32(centerX, centerY, width, height));
        }
        catch (Exception)
        {
        }
    }

    private void MinimizeProfileResultsWindow()
    {
        // The field is copied into a local before the null check, so a concurrent Closed handler
        // cannot null it between the check and its use.
        Microsoft.UI.Xaml.Window? profileResultsWindow = _profileResultsWindow;
        if (profileResultsWindow is null)
        {
            return;
        }

        try
        {
            AppWindow appWindow = AppWindow.GetFromWindowId(
                Microsoft.UI.Win32Interop.GetWindowIdFromWindow(WindowNative.GetWindowHandle(profileResultsWindow)));
            // Only an OverlappedPresenter can be minimized. A window with any other presenter is
            // left as it is, and any exception is swallowed.
            if (appWindow.Presenter is OverlappedPresenter presenter)
            {
                presenter.Minimize();
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Renders one output line as a paragraph and returns the first and last runs that fall inside
    /// the search match. Both are null when no match is passed or the mapped match covers no
    /// segment.
    /// </summary>
    private static (Microsoft.UI.Xaml.Documents.Run? FirstMatchRun, Microsoft.UI.Xaml.Documents.Run? ActiveMatchRun) AppendOutputLine(
        RichTextBlock outputBlock,
        DtexecOutputLine line,
        int matchStart = -1,
        int matchLength = 0)
    {
        // A true Tag means the previous call appended a partial line. Its paragraph is removed, so
        // the fuller text of the same line replaces it and no fragment remains.
        if (outputBlock.Tag is bool hadPartialLine && hadPartialLine && outputBlock.Blocks.Count > 0)
        {
            outputBlock.Blocks.RemoveAt(outputBlock.Blocks.Count - 1);
        }

        // matchStart is an offset into DisplayText, while segments are cut from the presentation's
        // Body. MapMatch converts the match into Body offsets, and a null result becomes (-1, 0),
        // which means no match.
        LogEntryPresentation presentation = LogEntryPresentation.Create(line.DisplayText, matchStart);
        // The searched text is taken from DisplayText before mapping. The length is capped at the
        // end of the string, so a match that runs past the end does not throw. Without a match
        // this is null.
        string? initialSearch = matchStart >= 0 && matchLength > 0
            ? line.DisplayText.Substring(matchStart, Math.Min(matchLength, line.DisplayText.Length - matchStart))
            : null;
        (matchStart, matchLength) = presentation.MapMatch(matchStart, matchLength) ?? (-1, 0);
        Paragraph paragraph = new();
        string text = presentation.Body;
        // Severity only picks the colour: success green, warning goldenrod, error firebrick. Any
        // other severity is black.
        SolidColorBrush foreground = line.Severity switch
        {
            DtexecOutputSeverity.Success => new SolidColorBrush(Microsoft.UI.Colors.ForestGreen),
            DtexecOutputSeverity.Warning => new SolidColorBrush(Microsoft.UI.Colors.Goldenrod),
            DtexecOutputSeverity.Error => new SolidColorBrush(Microsoft.UI.Colors.Firebrick),
            _ => new SolidColorBrush(Microsoft.UI.Colors.Black)
        };

        (int start, int length)? emphasis = presentation.GetEmphasisRange(line);
        // With no emphasis, both start and end are -1, and the filter below drops them. The bold
        // test later can never hold, since every end is at least 1.
        int emphasisStart = emphasis?.start ?? -1;
        int emphasisEnd = emphasisStart + (emphasis?.length ?? 0);
        // Every edge of the emphasis and the match becomes a cut point. For example, Body length
        // 6, emphasis 1..3 and match 2..5 give 0,1,2,3,5,6. The segments are then plain, bold,
        // bold plus match, match, plain. Negative positions are dropped, and duplicates are
        // merged.
        int[] boundaries = new[] { 0, emphasisStart, emphasisEnd, matchStart, matchStart + matchLength, text.Length }
            .Where(position => position >= 0)
            .Distinct()
            .OrderBy(position => position)
            .ToArray();
        Microsoft.UI.Xaml.Documents.Run? firstMatchRun = null;
        Microsoft.UI.Xaml.Documents.Run? activeMatchRun = null;
        for (int segmentIndex = 0; segmentIndex < boundaries.Length - 1; segmentIndex++)
        {
            int start = boundaries[segmentIndex];
            int end = boundaries[segmentIndex + 1];
            // Equal neighbours cannot remain after Distinct. The check only guards against empty
            // segments.
            if (start == end)
            {
                continue;
            }

            Run run = new() { Text = text.Substring(start, end - start), Foreground = foreground };
            // A segment gets bold only if it lies wholly inside the emphasis. The cut points
            // ensure no segment crosses the emphasis edge.
            if (start >= emphasisStart && end <= emphasisEnd)
            {
                paragraph.Inlines.Add(new Bold { Inlines = { run } });
            }
            else
            {
                paragraph.Inlines.Add(run);
            }

            // firstMatchRun stays at the first segment inside the match, while activeMatchRun
            // moves to the last one. A match split by an emphasis edge therefore returns two
            // different runs.
            if (matchStart >= 0 && start >= matchStart && end <= matchStart + matchLength)
            {
                firstMatchRun ??= run;
                activeMatchRun = run;
            }
        }

        // The presentation, the line, the searched text and the paragraph are handed to
        // LogEntryParagraphContent, and AppendDetailsLink runs before the paragraph is added to
        // the block.
        new LogEntryParagraphContent
        {
            presentation = presentation,
            line = line,
            initialSearch = initialSearch!,
            paragraph = paragraph,
            text = text
        }.AppendDetailsLink();

        outputBlock.Blocks.Add(paragraph);
        // The partial flag is saved on the block for the next call's check at the top. This makes
        // the block's Tag a bool, so callers must not use that Tag for anything else.
        outputBlock.Tag = line.IsPartial;
        return (firstMatchRun, activeMatchRun);
    }

    private static bool RequiresPassword(string protectionLevel)
    {
        if (string.IsNullOrWhiteSpace(protectionLevel))
        {
            return false;
        }

        // The level counts as password-protected if it contains "Password" in any case, or if the
        // trimmed value is exactly "2" or "3". For example, " 3 " returns true and "1" returns
        // false. Null, empty or whitespace returns false above.
        return protectionLevel.Contains("Password", StringComparison.OrdinalIgnoreCase)
               || protectionLevel.Trim() is "2" or "3";
    }

    private static string MaskIfSensitive(string value, bool isSensitive)
    {
        // Sensitive values always become the same eight asterisks, so the masked text does not
        // show the value's length.
        return isSensitive ? "********" : value;
    }

    private double ResolveExecutionDialogWidth()
    {
        // Before layout, ActualWidth is 0, so 904 is used. Otherwise an 80-pixel margin is
        // removed. Then 48 more come off and the result is clamped. For example, width 1200 gives
        // 1072, clamped to 904; width 500 gives 372, clamped to 560; no layout gives 856.
        double availableWidth = RootGrid.ActualWidth > 0 ? RootGrid.ActualWidth - 80 : 904;
        return Math.Clamp(availableWidth - 48, 560, 904);
    }

    private async Task ShowErrorDialogAsync(string title, Exception exception)
    {
        // The in-window ContentDialog is used only when inline dialogs are off and the root has a
        // XamlRoot. Every other case goes straight to the standalone window.
        if (!UseInlinePackageStateDialogs && RootGrid.XamlRoot is not null)
        {
            ContentDialog dialog = new()
            {
                Title = title,
                Content = new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        new TextBlock
                        {
                            // The message is shown on top, and the full exception text, with type,
                            // stack and inner exceptions, scrolls below it, capped at 360 pixels.
                            Text = exception.Message,
                            TextWrapping = TextWrapping.Wrap
                        },
                        new ScrollViewer
                        {
                            MaxHeight = 360,
                            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                            Content = new TextBlock
                            {
                                Text = exception.ToString(),
                                FontFamily = new FontFamily("Consolas"),
                                FontSize = 12,
                                TextWrapping = TextWrapping.Wrap
                            }
                        }
                    }
                },
                CloseButtonText = "OK",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = RootGrid.XamlRoot
            };

            try
            {
                await dialog.ShowAsync();
                return;
            }
            catch
            {
                // A dialog that cannot be shown (another one is open, the root is gone) falls back
                // to the separate window.
            }
        }

        // This line is reached when the dialog path was skipped or ShowAsync threw. A dialog that
        // closes normally returns before it.
        ShowStandaloneErrorWindow(title, exception);
    }

    /// <summary>
    /// The standalone window is static and keeps no reference. Each call opens an independent
    /// window that the user must close.
    /// </summary>
    private static void ShowStandaloneErrorWindow(string title, Exception exception)
    {
        Microsoft.UI.Xaml.Window errorWindow = new()
        {
            Title = title
        };

        errorWindow.Content = new StackPanel
        {
            Padding = new Thickness(20),
            Spacing = 12,
            Children =
            {
                new TextBlock
                {
                    Text = title,
                    FontSize = 20,
                    FontWeight = FontWeights.SemiBold
                },
                new TextBlock
                {
                    Text = exception.Message,
                    TextWrapping = TextWrapping.Wrap
                },
                new ScrollViewer
                {
                    MaxHeight = 360,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Content = new TextBlock
                    {
                        Text = exception.ToString(),
                        FontFamily = new FontFamily("Consolas"),
                        FontSize = 12,
                        TextWrapping = TextWrapping.Wrap
                    }
                }
            }
        };

        errorWindow.Activate();
    }

    /// <summary>
    /// Builds the script injected into the WebView2 page. It sets the app version, guards against
    /// running twice, sends keyboard shortcuts to the host, relays host messages into the page and
    /// tracks the colour scheme.
    /// </summary>
    private static string BuildHostBridgeScript()
    {
        // The version goes through JsonSerializer, so it becomes a quoted and escaped JavaScript
        // string literal rather than raw text inside the script.
        string appVersion = JsonSerializer.Serialize(ResolveAppVersion());
        // The $$ prefix makes double braces the interpolation marker, so the script's own single
        // braces stay literal. Inside, F5 and Shift+F5 map to "execute" and "stopExecution", and
        // the other commands need Ctrl. Alt and repeat keys are ignored, and any key without a
        // command passes on untouched. Host messages of type "dtsx/load" are stored as the latest
        // payload and raised as an event. Every message with a string type is then reposted to the
        // page's own origin.
        return $$"""
window.__pygmyAppVersion = {{appVersion}};
(() => {
    if (window.__pygmyDesktopHostInitialized) {
        return;
    }

    window.__pygmyDesktopHostInitialized = true;
    window.__pygmyDesktopHost = true;

    window.addEventListener("keydown", (event) => {
        if (event.altKey || event.repeat) {
            return;
        }

        const key = event.key?.toLowerCase();
        let command = null;
        if (!event.ctrlKey && !event.shiftKey && key === "f5") {
            command = "execute";
        } else if (!event.ctrlKey && event.shiftKey && key === "f5") {
            command = "stopExecution";
        } else if (!event.ctrlKey) {
            return;
        } else if (!event.shiftKey && key === "o") {
            command = "open";
        } else if (!event.shiftKey && key === "r") {
            command = "reload";
        } else if (event.shiftKey && key === "o") {
            command = "openInVisualStudio";
        } else if (event.shiftKey && key === "d") {
            command = "openFromCatalog";
        } else {
            return;
        }

        event.preventDefault();
        event.stopPropagation();
        if (command) {
            window.chrome?.webview?.postMessage({
                type: "dtsx/shortcutRequested",
                command
            });
        }
    }, true);

    const deliverDesktopMessage = (message) => {
        if (!message || typeof message.type !== "string") {
            return;
        }

        if (message.type === "dtsx/load") {
            hostState.payload = message;
            window.dispatchEvent(new CustomEvent("dtsx-file-payload", {
                detail: message
            }));
        }

        window.postMessage(message, window.location.origin);
    };

    const hostState = {
        themeMode: window.matchMedia && window.matchMedia("(prefers-color-scheme: dark)").matches ? "dark" : "light",
        payload: null
    };

    const hostBridge = {
        getLatestPayload() {
            return hostState.payload;
        },
        getLatestLoadProgress() {
            return null;
        },
        getThemeMode() {
            return hostState.themeMode;
        },
        requestReload() {
            window.chrome?.webview?.postMessage({
                type: "dtsx/reloadRequested"
            });
        },
        postWarning(message, context) {
            window.chrome?.webview?.postMessage({
                type: "dtsx/webviewWarn",
                message: typeof message === "string" ? message : "",
                context: context ?? null
            });
        },
        postError(details) {
            const payload = details && typeof details === "object"
                ? details
                : { message: "Unknown viewer error" };
            window.chrome?.webview?.postMessage({
                type: "dtsx/webviewError",
                ...payload
            });
        }
    };

    window.__dtsxVsCodeHost = hostBridge;

    window.chrome?.webview?.addEventListener("message", (event) => {
        deliverDesktopMessage(event && event.data ? event.data : null);
    });

    if (window.matchMedia) {
        const mediaQuery = window.matchMedia("(prefers-color-scheme: dark)");
        const updateTheme = (event) => {
            hostState.themeMode = event && event.matches ? "dark" : "light";
            window.dispatchEvent(new CustomEvent("dtsx-theme-changed", {
                detail: { mode: hostState.themeMode }
            }));
        };

        if (typeof mediaQuery.addEventListener === "function") {
            mediaQuery.addEventListener("change", updateTheme);
        } else if (typeof mediaQuery.addListener === "function") {
            mediaQuery.addListener(updateTheme);
        }
    }
})();
""";
    }

    /// <summary>
    /// Any run mode other than Validate and Profile, including later additions, gets the generic
    /// description.
    /// </summary>
    internal static string GetRunModeDescription(DtexecRunMode mode)
    {
        return mode switch
        {
            DtexecRunMode.Validate => "Check the package for validation errors without running it.",
            DtexecRunMode.Profile => "Run the package and collect task timings and performance results.",
            _ => "Run the package."
        };
    }

    /// <summary>
    /// Decides which warning and error entries are copied into the main log. Entries of any other
    /// type never appear.
    /// </summary>
    internal static bool ShouldLogEntryAppearInMainLog(DtexecLogEntry entry)
    {
        if (entry.Type is not (DtexecLogType.Warning or DtexecLogType.Error))
        {
            return false;
        }

        // Leading whitespace is trimmed only for the prefix checks. For example, "  Error: x"
        // passes, while an error entry starting "DTExec: Started" passes only if it is debug
        // output or a startup failure.
        string text = entry.Line.Text.TrimStart();
        // Debug output and "Error:" or "Warning:" lines pass for both types. The two DTExec
        // summary lines and startup failures pass only for Error entries.
        return entry.Line.IsDebugOutput
               || text.StartsWith("Error:", StringComparison.OrdinalIgnoreCase)
               || text.StartsWith("Warning:", StringComparison.OrdinalIgnoreCase)
               || entry.Type == DtexecLogType.Error
                  && (text.StartsWith("DTExec: The package execution returned", StringComparison.OrdinalIgnoreCase)
                      || text.StartsWith("DTExec: The package validation returned", StringComparison.OrdinalIgnoreCase)
                      || DtexecLogBuffer.IsStartupFailure(entry.Line));
    }

    /// <summary>
    /// This overload returns an empty vertical panel. The call CreateMetricPanel("Result",
    /// resultLabel) above uses a different overload.
    /// </summary>
    internal static StackPanel CreateMetricPanel()
    {
        return new StackPanel
        {
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
    }

    internal static ScrollViewer CreateStatisticsScrollViewer(StackPanel rows, bool fitStatistics = false)
    {
        ScrollViewer scroll = new()
        {
            Content = rows,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Enabled
        };
        // Without fitStatistics, the rows keep their natural width and the horizontal scroll bar
        // appears when they overflow.
        if (fitStatistics)
        {
            // KeepRowsFillingScroll refits on load and on every size change itself.
            KeepRowsFillingScroll(rows, scroll);
        }

        return scroll;
    }

    internal static string FormatInteger(double? value)
    {
        // "N0" rounds to a whole number with the current culture's group separator, so 12345.6
        // shows "12,346" under en-US. Null gives an empty string.
        return value?.ToString("N0", CultureInfo.CurrentCulture) ?? string.Empty;
    }

    internal static string FormatRate(double? value)
    {
        // The invariant culture and the "0" format give a whole number with no group separators in
        // every locale, so 12345.6 shows "12346". Null gives an empty string.
        return value?.ToString("0", CultureInfo.InvariantCulture) ?? string.Empty;
    }
}
