/*
 * Adds to the main window the small state-holding helpers that its event handlers and closures
 * use, plus the catalog connection dialog. One helper compares a task's profile durations across
 * runs, and another builds a log entry paragraph with a details link. A third drives a single log
 * entry's details window: typing clears the old results and restarts a timer, the tick runs the
 * index search on a background task, and the shared searchRevision counter and closed flag drop
 * results that are out of date or that arrive after the window is gone. A fourth keeps a separate
 * ScrollBar in step with a ScrollViewer. ConnectCatalog builds its dialog in code, connects with a
 * new or the shared client, and writes the connected client back when the dialog ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;

using DtsxParser;

using WinRT.Interop;

namespace Pygmy.Win;

public sealed partial class MainWindow : Window
{
    private sealed partial class ProfileRunComparison
    {
        /// <summary>The enclosing RefreshPerformanceRows call's runs, and the task's spans per run.</summary>
        public (IReadOnlyList<ProfileRun> completedRuns, ProfileRunPresenter presenter) parent;
        /// <summary>
        /// Items of one group, each pairing a run number with a span; the group key is the name
        /// passed to ProfileDurationComparison.Compare.
        /// </summary>
        public IGrouping<string, (int Number, ProfileSpan Span)> group = null!;

        /// <summary>
        /// Pairs run number with run number - 1 from the completed runs; FirstOrDefault gives null
        /// for a number with no run, so for run 1 with no run 0 the earlier run is null.
        /// </summary>
        internal ProfileDurationComparison CompareRun(int number)
        {
            return ProfileDurationComparison.Compare(
                parent.completedRuns.FirstOrDefault(run => run.Number == number - 1),
                parent.completedRuns.FirstOrDefault(run => run.Number == number),
                group.Key);
        }

        /// <summary>
        /// Zero when this group has no span in that run.
        /// </summary>
        internal int CountSpans(int number)
        {
            return group.Count(item => item.Number == number);
        }

        /// <summary>
        /// Sums the group's spans for one run. No spans gives "Not run", and any span without a
        /// duration gives "Incomplete"; otherwise spans of 1.5 s and 2 s are formatted as 3.5 s.
        /// </summary>
        internal string FormatRunDuration(int number)
        {
            List<ProfileSpan> spans = group
                .Where(item => item.Number == number)
                .Select(item => item.Span)
                .ToList();
            if (spans.Count == 0)
            {
                return "Not run";
            }

            // This check comes before the sum so that the Value access on the next line never
            // meets a null duration.
            if (spans.Any(span => !span.Duration.HasValue))
            {
                return "Incomplete";
            }

            return FormatProfileDuration(TimeSpan.FromTicks(spans.Sum(span => span.Duration!.Value.Ticks)));
        }
    }

    /// <summary>
    /// Bundles the values one log entry paragraph needs, so that the details link's handler can
    /// capture them.
    /// </summary>
    private sealed class LogEntryParagraphContent
    {
        public LogEntryPresentation presentation;
        public DtexecOutputLine line;
        public string initialSearch;
        public Paragraph paragraph;
        public string text;

        /// <summary>
        /// Adds a details hyperlink only for collapsed entries, then ends the paragraph with a line
        /// break unless the line is partial.
        /// </summary>
        internal void AppendDetailsLink()
        {
            if (presentation.IsCollapsed)
            {
                Hyperlink details = new();
                details.Inlines.Add(new Run { Text = presentation.DetailsLabel });
                // The handler captures line and initialSearch, so the details window opens on this
                // entry with that search text.
                details.Click += async (_, _) => await ShowLogEntryDetails(line, initialSearch);
                paragraph.Inlines.Add(details);
            }

            if (!line.IsPartial)
            {
                paragraph.Inlines.Add(new Run { Text = Environment.NewLine });
            }
        }

        /// <summary>
        /// The range includes text.Length itself: for "abc", positions 0 through 3 are accepted, so
        /// a position at the very end of the text counts as inside.
        /// </summary>
        internal bool IsWithinText(int position)
        {
            return position >= 0 && position <= text.Length;
        }
    }

    /// <summary>
    /// State and handlers for one log entry details window; every handler reads and writes these
    /// shared fields.
    /// </summary>
    private sealed class LogEntryDetailsSearch
    {
        public TextBox find;
        public IReadOnlyList<LogDetailsMatch> matches;
        public int selectedMatch;
        public ListView list;
        public LogDetailsRow[] rows;
        public TextBlock status;
        public CancellationTokenSource? searchCancellation;
        public DispatcherQueueTimer searchTimer;
        public bool closed;
        public LogEntryDetailsSearchIndex? searchIndex;
        /// <summary>
        /// Raised by each new search, each text change and the window close; a background search
        /// applies its result only if the value it captured is still current.
        /// </summary>
        public int searchRevision;
        public Button previous;
        public Button next;
        public DtexecOutputLine line;
        public Window window;

        /// <summary>
        /// Sets the row's text and highlights the parts of matches that fall inside the row,
        /// clipped to its bounds. With row offset 100 and length 50, a match at 140 with length 20
        /// gives start 140 and end 150, so the range is StartIndex 40 and Length 10.
        /// </summary>
        internal void HighlightRow(TextBlock block, LogDetailsRow row)
        {
            block.Text = row.Text;
            // Containers are reused for other rows, so old highlights must be cleared before new
            // ones are added.
            block.TextHighlighters.Clear();
            if (string.IsNullOrEmpty(find.Text))
            {
                return;
            }

            TextHighlighter highlighter = new()
            {
                Background = new SolidColorBrush(Colors.PaleGoldenrod),
                Foreground = new SolidColorBrush(Colors.Black)
            };
            for (int index = LogEntryDetailsSearchIndex.FirstOverlappingMatch(matches, row.Offset);
                 index < matches.Count;
                 index++)
            {
                LogDetailsMatch match = matches[index];
                // The early break assumes matches are ordered by offset; no later match can reach
                // this row.
                if (match.Offset >= row.Offset + row.Text.Length)
                {
                    break;
                }

                int start = Math.Max(row.Offset, match.Offset);
                int end = Math.Min(row.Offset + row.Text.Length, match.Offset + match.Length);
                if (end > start)
                {
                    highlighter.Ranges.Add(new TextRange { StartIndex = start - row.Offset, Length = end - start });
                }
            }

            if (highlighter.Ranges.Count > 0)
            {
                block.TextHighlighters.Add(highlighter);
            }
        }

        /// <summary>
        /// Highlights each realized row as its container gets content; containers going to the
        /// recycle queue are skipped.
        /// </summary>
        internal void OnContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
        {
            if (args.InRecycleQueue)
            {
                return;
            }

            if (args.Item is LogDetailsRow row &&
                args.ItemContainer.ContentTemplateRoot is TextBlock block)
            {
                HighlightRow(block, row);
                args.Handled = true;
            }
        }

        /// <summary>
        /// Moves the selection by direction with wraparound; direction 0 re-reveals the current
        /// match. With 5 matches and selectedMatch 4, direction 1 gives (4 + 1 + 5) % 5 = 0.
        /// </summary>
        internal void SelectMatch(int direction)
        {
            if (matches.Count == 0)
            {
                return;
            }

            selectedMatch = (selectedMatch + direction + matches.Count) % matches.Count;
            // A match's Row indexes rows, the same array the search index was built from in
            // CreateRows.
            list.ScrollIntoView(rows[matches[selectedMatch].Row], ScrollIntoViewAlignment.Leading);
            status.Text = $"{selectedMatch + 1:N0} of {matches.Count:N0} matches";
        }

        /// <summary>
        /// Only realized containers are touched here; rows created later get highlighted through
        /// OnContainerContentChanging. ItemsPanelRoot is null until the list has a panel.
        /// </summary>
        internal void RefreshVisibleRows()
        {
            if (list.ItemsPanelRoot is not { } itemsPanel)
            {
                return;
            }

            foreach (ListViewItem item in itemsPanel.Children.OfType<ListViewItem>())
            {
                if (item.Content is LogDetailsRow row && item.ContentTemplateRoot is TextBlock block)
                {
                    HighlightRow(block, row);
                }
            }
        }

        /// <summary>
        /// Setting the field to null makes repeated calls no-ops.
        /// </summary>
        internal void CancelSearch()
        {
            searchCancellation?.Cancel();
            searchCancellation?.Dispose();
            searchCancellation = null;
        }

        /// <summary>
        /// Runs the search for the current text off the UI thread and applies it only if nothing
        /// newer has started and the window is still open.
        /// </summary>
        internal async Task SearchAsync()
        {
            searchTimer.Stop();
            CancelSearch();
            if (closed || searchIndex is null)
            {
                return;
            }

            // Revision, query and index are captured before the await, so later typing cannot
            // change what this search uses or reports.
            int revision = ++searchRevision;
            string query = find.Text;
            LogEntryDetailsSearchIndex index = searchIndex;
            searchCancellation = new CancellationTokenSource();
            CancellationToken token = searchCancellation.Token;
            try
            {
                IReadOnlyList<LogDetailsMatch> found = await Task.Run(() => index.FindMatches(query, token), token);
                // A newer search or a close happened during the await, so this result is dropped.
                if (closed || revision != searchRevision)
                {
                    return;
                }

                matches = found;
                selectedMatch = -1;
                RefreshVisibleRows();
                previous.IsEnabled = next.IsEnabled = matches.Count > 0;
                // Shows a character count for an empty query and "0 matches" otherwise. When there
                // are matches, SelectMatch below replaces this text.
                status.Text = string.IsNullOrEmpty(query)
                    ? $"{line.DisplayText.Length:N0} characters"
                    : "0 matches";
                // selectedMatch is -1 here, so direction 1 selects the first match and scrolls to
                // it.
                SelectMatch(1);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                // Errors from a stale search are not shown.
                if (!closed && revision == searchRevision)
                {
                    status.Text = "Could not search entry: " + exception.Message;
                }
            }
        }

        /// <summary>
        /// The timer tick is where a search typed into the box actually runs, after the delay.
        /// </summary>
        internal async void OnSearchTimerTick(DispatcherQueueTimer sender, object args)
        {
            await SearchAsync();
        }

        /// <summary>
        /// Clears old results at once and restarts the timer, so a search runs only after typing
        /// pauses. The revision bump discards any search still running.
        /// </summary>
        internal void OnFindTextChanged(object sender, TextChangedEventArgs args)
        {
            searchTimer.Stop();
            searchRevision++;
            CancelSearch();
            matches = [];
            selectedMatch = -1;
            previous.IsEnabled = next.IsEnabled = false;
            RefreshVisibleRows();
            // Without an index, no search is scheduled and the status stays as it was.
            if (searchIndex is not null)
            {
                status.Text = "Searching…";
                searchTimer.Start();
            }
        }

        /// <summary>
        /// Direction 0 scrolls back to the selected match without moving the selection.
        /// </summary>
        internal void OnRevealSelectedMatch(object sender, RoutedEventArgs args)
        {
            if (selectedMatch >= 0)
            {
                SelectMatch(0);
            }
        }

        /// <summary>
        /// Enter runs a pending search at once instead of waiting for the timer; with no search
        /// pending it steps to the next match.
        /// </summary>
        internal async void OnFindKeyDown(object sender, KeyRoutedEventArgs args)
        {
            if (args.Key == global::Windows.System.VirtualKey.Enter)
            {
                args.Handled = true;
                if (searchTimer.IsRunning)
                {
                    await SearchAsync();
                }
                else
                {
                    SelectMatch(1);
                }
            }
        }

        internal void OnPreviousClick(object sender, RoutedEventArgs args)
        {
            SelectMatch(-1);
        }

        internal void OnNextClick(object sender, RoutedEventArgs args)
        {
            SelectMatch(1);
        }

        internal void OnCloseClick(object sender, RoutedEventArgs args)
        {
            window.Close();
        }

        /// <summary>
        /// Copies the entry's full display text, not the split rows.
        /// </summary>
        internal void OnCopyClick(object sender, RoutedEventArgs args)
        {
            try
            {
                DataPackage package = new();
                package.SetText(line.DisplayText);
                Clipboard.SetContent(package);
                status.Text = "Copied original entry";
            }
            catch (Exception exception)
            {
                status.Text = "Could not copy entry: " + exception.Message;
            }
        }

        /// <summary>
        /// In a desktop WinUI app the picker must be tied to the window handle before it is shown.
        /// </summary>
        internal async void OnSaveClick(object sender, RoutedEventArgs args)
        {
            try
            {
                FileSavePicker picker = new() { SuggestedFileName = "Log-entry" };
                picker.FileTypeChoices.Add("Text file", new List<string> { ".txt" });
                InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(window));

                // A null file means the user cancelled the picker.
                if (await picker.PickSaveFileAsync() is not { } file)
                {
                    return;
                }

                await FileIO.WriteTextAsync(file, line.DisplayText);
                // The window may have closed while the picker or write was pending.
                if (!closed)
                {
                    status.Text = "Saved original entry";
                }
            }
            catch (Exception exception)
            {
                if (!closed)
                {
                    status.Text = "Could not save entry: " + exception.Message;
                }
            }
        }

        /// <summary>
        /// Setting closed and bumping the revision makes any search still in flight discard its
        /// result. Clearing ItemsSource releases the rows.
        /// </summary>
        internal void OnWindowClosed(object sender, WindowEventArgs args)
        {
            closed = true;
            searchRevision++;
            searchTimer.Stop();
            CancelSearch();
            list.ItemsSource = null;
        }

        /// <summary>
        /// The index is built over the same array the list shows, so match Row values index
        /// straight into rows.
        /// </summary>
        internal (LogDetailsRow[] Rows, LogEntryDetailsSearchIndex Index) CreateRows()
        {
            LogDetailsRow[] createdRows = LogEntryDetailsContent.CreateRows(line.DisplayText).ToArray();
            return (createdRows, new LogEntryDetailsSearchIndex(createdRows));
        }
    }

    private sealed partial class ScrollBarSync
    {
        /// <summary>
        /// The separate scroll bar that mirrors the viewer's vertical position.
        /// </summary>
        public ScrollBar bar;
        public ScrollViewer viewer;

        /// <summary>
        /// Copies the viewer's vertical metrics to the bar. Maximum equals ScrollableHeight, so
        /// Value spans the same range as VerticalOffset; ViewportSize sizes the thumb; the bar is
        /// disabled when nothing can scroll.
        /// </summary>
        internal void Sync()
        {
            bar.Maximum = viewer.ScrollableHeight;
            bar.ViewportSize = viewer.ViewportHeight;
            bar.LargeChange = viewer.ViewportHeight;
            bar.Value = viewer.VerticalOffset;
            bar.IsEnabled = viewer.ScrollableHeight > 0d;
        }

        internal void OnScroll(object sender, ScrollEventArgs args)
        {
            // Scrolls the viewer without animation to the bar's value; the ViewChanged that
            // follows syncs the bar back.
            viewer.ChangeView(null, args.NewValue, null, true);
        }

        /// <summary>
        /// Viewer scrolling, resizing and changes to either height all lead to a resync.
        /// </summary>
        internal void OnViewChanged(object sender, ScrollViewerViewChangedEventArgs args)
        {
            Sync();
        }

        internal void OnSizeChanged(object sender, SizeChangedEventArgs args)
        {
            Sync();
        }

        internal void OnScrollableHeightChanged(DependencyObject sender, DependencyProperty property)
        {
            Sync();
        }

        internal void OnViewportHeightChanged(DependencyObject sender, DependencyProperty property)
        {
            Sync();
        }
    }

    /// <summary>
    /// Shows the connection dialog and returns the project the user picked, or null if they
    /// cancelled.
    /// </summary>
    private async Task<CatalogProjectListItem?> ConnectCatalog()
    {
        // Works on a local copy of the shared client; the result is written back after the dialog
        // closes.
        SsisCatalogClient? connectedClient = _catalogClient;
        CatalogProjectListItem? chosen = null;
        IReadOnlyList<CatalogProjectListItem> allProjects = [];
        bool connecting = false;
        bool dialogClosed = false;
        // Cancelled when the dialog closes, which aborts a project load still running.
        CancellationTokenSource dialogCancellation = new();

        StackPanel panel = new() { Width = 440, Spacing = 10 };

        StackPanel serverPanel = new() { Spacing = 4 };
        TextBox serverBox = new() { PlaceholderText = "Server or Server,Port (example: sql-server123.database.windows.net)" };
        serverPanel.Children.Add(new TextBlock { Text = "Server" });
        serverPanel.Children.Add(serverBox);
        panel.Children.Add(serverPanel);

        StackPanel authenticationPanel = new() { Spacing = 4 };
        ComboBox authenticationSelector = new();
        foreach (string authentication in SsisCatalogClient.AuthenticationTypes)
        {
            authenticationSelector.Items.Add(authentication);
        }

        TextBox userNameBox = new()
        {
            PlaceholderText = "Login, or DOMAIN\\user@tenant.onmicrosoft.com",
            Visibility = Visibility.Collapsed
        };
        PasswordBox passwordBox = new() { Visibility = Visibility.Collapsed };
        authenticationSelector.SelectionChanged += (_, _) => UpdateConnectionFields();
        // The cast treats the list position as the enum value, so AuthenticationTypes must list
        // names in enum order. Math.Max maps the -1 of "nothing selected" to the first value.
        void UpdateConnectionFields()
        {
            SsisCatalogAuthentication authentication = (SsisCatalogAuthentication)Math.Max(authenticationSelector.SelectedIndex, 0);
            userNameBox.Visibility = authentication is SsisCatalogAuthentication.SqlServer or
                SsisCatalogAuthentication.EntraMfa
                ? Visibility.Visible
                : Visibility.Collapsed;
            userNameBox.Header = authentication == SsisCatalogAuthentication.EntraMfa
                ? "User name (optional)"
                : "Login";
            passwordBox.Visibility = authentication == SsisCatalogAuthentication.SqlServer
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        UpdateConnectionFields();
        authenticationPanel.Children.Add(new TextBlock { Text = "Authentication" });
        authenticationPanel.Children.Add(authenticationSelector);
        authenticationPanel.Children.Add(userNameBox);
        authenticationPanel.Children.Add(passwordBox);
        panel.Children.Add(authenticationPanel);

        CheckBox encryptCheckBox = new() { Content = "Encrypt connection (required by Azure SQL)", IsChecked = true };
        CheckBox trustCertificateCheckBox = new() { Content = "Trust server certificate" };
        panel.Children.Add(encryptCheckBox);
        panel.Children.Add(trustCertificateCheckBox);

        Button connectButton = new() { Content = "Connect" };
        ProgressRing connectProgress = new() { Width = 20, Height = 20, Visibility = Visibility.Collapsed };
        StackPanel connectPanel = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        connectPanel.Children.Add(connectButton);
        connectPanel.Children.Add(connectProgress);
        panel.Children.Add(connectPanel);

        TextBlock connectionMessage = new()
        {
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 5
        };
        panel.Children.Add(connectionMessage);

        TextBox filterBox = new() { PlaceholderText = "Filter projects", IsEnabled = false };
        panel.Children.Add(filterBox);

        ListView projectList = new()
        {
            SelectionMode = ListViewSelectionMode.Single,
            MinHeight = 80,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        panel.Children.Add(projectList);

        // The primary button, labelled Close, confirms the selection and stays disabled until a
        // project is selected; the close button cancels.
        ContentDialog dialog = new()
        {
            XamlRoot = Content.XamlRoot,
            Title = "Connect to catalog",
            Content = panel,
            PrimaryButtonText = "Close",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            IsPrimaryButtonEnabled = false,
            MinWidth = 500,
            MaxWidth = 500,
            MinHeight = 480,
            MaxHeight = 640
        };

        // Disabled while a connection is in progress, so a project from a list being replaced
        // cannot be confirmed.
        void UpdatePrimaryButton()
        {
            dialog.IsPrimaryButtonEnabled = !connecting && projectList.SelectedItem is CatalogProjectListItem;
        }

        // Rebuilds the visible list from allProjects using the filter text, then rechecks the
        // primary button because the selection may be gone.
        void UpdateProjectList()
        {
            projectList.ItemsSource = allProjects
                .Where(item => item.Matches(filterBox.Text))
                .ToList();
            UpdatePrimaryButton();
        }

        void ShowProjects(SsisCatalogClient client, IReadOnlyList<SsisCatalogProject> projects)
        {
            allProjects = projects
                .Select(project => new CatalogProjectListItem(project))
                .ToList();
            filterBox.IsEnabled = true;
            connectionMessage.Text = projects.Count == 0
                ? $"Connected to {client.Options.Server}. No projects are visible to this login."
                : $"Connected to {client.Options.Server}. {projects.Count} project(s) visible to this login.";
            UpdateProjectList();
        }

        // isNewClient marks ownership: a new client is disposed if loading fails or the dialog
        // closes first, while the shared client passed in with false is never disposed here.
        async Task ConnectAsync(SsisCatalogClient client, bool isNewClient)
        {
            connecting = true;
            connectButton.IsEnabled = false;
            connectProgress.IsActive = true;
            connectProgress.Visibility = Visibility.Visible;
            connectionMessage.Text = $"Connecting to {client.Options.Server}...";
            allProjects = [];
            filterBox.IsEnabled = false;
            UpdateProjectList();

            try
            {
                IReadOnlyList<SsisCatalogProject> projects = await client.GetProjectsAsync(
                    dialogCancellation.Token);
                // The dialog closed during the load, so no controls are updated.
                if (dialogClosed)
                {
                    if (isNewClient)
                    {
                        client.Dispose();
                    }

                    return;
                }

                // A successful new client replaces the previous one, which is released, and its
                // options are saved. The password is kept separately and is not part of those
                // options.
                if (isNewClient && !ReferenceEquals(connectedClient, client))
                {
                    SsisCatalogClient? existing = connectedClient;
                    connectedClient = client;
                    ReleaseCatalogClient(existing);
                    _catalogConnectionStore.Save(client.Options);
                }

                ShowProjects(client, projects);
            }
            catch (Exception ex)
            {
                // A failed new client is disposed, and any previously connected client stays in
                // use.
                if (isNewClient)
                {
                    client.Dispose();
                }

                if (!dialogClosed)
                {
                    connectionMessage.Text = SsisCatalogClient.DescribeError(ex);
                }
            }
            finally
            {
                // Reset even after closing so the flag is accurate; controls are updated only
                // while the dialog is open.
                connecting = false;

                if (!dialogClosed)
                {
                    connectButton.IsEnabled = true;
                    connectProgress.IsActive = false;
                    connectProgress.Visibility = Visibility.Collapsed;
                    UpdatePrimaryButton();
                }
            }
        }

        // Validates the form, builds a new client from it and connects.
        async void ConnectWithCatalogOptions(object sender, RoutedEventArgs args)
        {
            SsisCatalogAuthentication authentication = (SsisCatalogAuthentication)Math.Max(authenticationSelector.SelectedIndex, 0);
            // A user name is read only while its box is visible, that is for SQL Server or Entra
            // MFA; blank text becomes null.
            string? userName = userNameBox.Visibility == Visibility.Visible ? userNameBox.Text.Trim() : null;
            SsisCatalogConnectionOptions options = new(
                serverBox.Text.Trim(),
                authentication,
                string.IsNullOrWhiteSpace(userName) ? null : userName,
                encryptCheckBox.IsChecked == true,
                trustCertificateCheckBox.IsChecked == true);

            if (string.IsNullOrWhiteSpace(options.Server))
            {
                connectionMessage.Text = "Enter a server name.";
                serverBox.Focus(FocusState.Programmatic);
                return;
            }

            if (authentication == SsisCatalogAuthentication.SqlServer && string.IsNullOrWhiteSpace(options.UserName))
            {
                connectionMessage.Text = "Enter a login for SQL Server Authentication.";
                userNameBox.Focus(FocusState.Programmatic);
                return;
            }

            SsisCatalogClient client;
            // The SecureString exists only for SQL Server authentication and is disposed once the
            // client has been constructed.
            using (SecureString? password = authentication == SsisCatalogAuthentication.SqlServer
                       ? ConvertStringToSecureString(passwordBox.Password)
                       : null)
            {
                client = new SsisCatalogClient(options, password);
            }

            await ConnectAsync(client, true);
        }

        filterBox.TextChanged += (_, _) => UpdateProjectList();
        projectList.SelectionChanged += (_, _) => UpdatePrimaryButton();
        // Double-tapping a project confirms it and closes the dialog, unless a connection is in
        // progress.
        projectList.DoubleTapped += (_, _) =>
        {
            if (!connecting && projectList.SelectedItem is CatalogProjectListItem selected)
            {
                chosen = selected;
                dialog.Hide();
            }
        };
        // The dialog closes on its own after this handler, so chosen holds whatever is selected at
        // that moment.
        dialog.PrimaryButtonClick += (_, _) =>
        {
            chosen = projectList.SelectedItem as CatalogProjectListItem;
        };
        connectButton.Click += ConnectWithCatalogOptions;
        dialog.Loaded += (_, _) => UseCompactDialogButtons(dialog);

        // If a client is already connected, its projects are reloaded without awaiting;
        // ConnectAsync catches its own errors. Otherwise focus goes to the server box.
        dialog.Opened += (_, _) =>
        {
            if (connectedClient is not null)
            {
                _ = ConnectAsync(connectedClient, false);
            }
            else
            {
                serverBox.Focus(FocusState.Programmatic);
            }
        };
        // Marks the dialog closed so pending work stops touching its controls, and cancels any
        // load in progress.
        dialog.Closed += (_, _) =>
        {
            dialogClosed = true;
            dialogCancellation.Cancel();
        };

        await dialog.ShowAsync();
        // Written back even when the user cancels, so a client that connected during this dialog
        // stays as the shared one.
        _catalogClient = connectedClient;
        return chosen;
    }
}
