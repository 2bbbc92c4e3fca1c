/*
 * Shows a long log entry in its own window. Every control and all search state sit in one
 * LogEntryDetailsSearch object whose methods handle the events. The window opens at once with
 * "Loading…". The rows and a search index are built on the thread pool, then bound, and the first
 * search runs. If the window closes during that work, the results are dropped.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;

namespace Pygmy.Win;

public sealed partial class MainWindow
{
    /// <summary>A window with the whole text of a long log entry, searchable, with copy and save.</summary>
    private static async Task ShowLogEntryDetails(DtexecOutputLine line, string? initialSearch)
    {
        // selectedMatch -1 means no match is selected; the arrow buttons start disabled until a
        // search finds something.
        var state = new LogEntryDetailsSearch
        {
            line = line,
            matches = [],
            selectedMatch = -1,
            rows = [],
            window = new Window { Title = "Log entry details" },
            find = new TextBox { PlaceholderText = "Find in entry", Width = 260, Text = initialSearch ?? string.Empty },
            status = new TextBlock { Text = "Loading…", VerticalAlignment = VerticalAlignment.Center, Opacity = 0.8 },
            previous = new Button { Content = "↑", IsEnabled = false },
            next = new Button { Content = "↓", IsEnabled = false },
            list = new ListView
            {
                SelectionMode = ListViewSelectionMode.None,
                ItemTemplate = (DataTemplate)XamlReader.Load(
                    "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"><TextBlock FontFamily=\"Consolas\" FontSize=\"12\" TextWrapping=\"NoWrap\"/></DataTemplate>")
            }
        };
        // A one-shot 250 ms timer on the window's own dispatcher; its tick runs OnSearchTimerTick
        // on the UI thread.
        state.searchTimer = state.window.DispatcherQueue.CreateTimer();
        state.searchTimer.Interval = TimeSpan.FromMilliseconds(250);
        state.searchTimer.IsRepeating = false;
        state.searchTimer.Tick += state.OnSearchTimerTick;
        state.find.TextChanged += state.OnFindTextChanged;
        state.find.KeyDown += state.OnFindKeyDown;
        state.find.GotFocus += state.OnRevealSelectedMatch;
        state.previous.Click += state.OnPreviousClick;
        state.next.Click += state.OnNextClick;
        state.list.ContainerContentChanging += state.OnContainerContentChanging;
        var copy = new Button { Content = "Copy" };
        copy.Click += state.OnCopyClick;
        var save = new Button { Content = "Save" };
        save.Click += state.OnSaveClick;
        var close = new Button { Content = "Close" };
        close.Click += state.OnCloseClick;
        var toolbar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children = { state.find, state.previous, state.next, state.status }
        };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { copy, save, close } };
        var root = new Grid
        {
            Padding = new Thickness(16),
            RowSpacing = 8,
            RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }, new RowDefinition { Height = GridLength.Auto } },
            Children = { toolbar, state.list, actions }
        };
        // The toolbar keeps the default row 0.
        Grid.SetRow(state.list, 1);
        Grid.SetRow(actions, 2);
        state.window.Content = root;
        // Subscribed before the row work starts, so a close during that work is seen by the check
        // after it.
        state.window.Closed += state.OnWindowClosed;
        state.window.Activate();

        // Building the rows and the search index may take long for large entries, so it runs off
        // the UI thread.
        var (rows, index) = await Task.Run(state.CreateRows);
        if (state.closed)
        {
            return;
        }

        state.rows = rows;
        state.searchIndex = index;
        state.list.ItemsSource = rows;
        // Runs the first search, using the initial search text when one was given.
        await state.SearchAsync();
    }

    /// <summary>Tightens a dialog's command buttons once its template is loaded.</summary>
    private static void UseCompactDialogButtons(ContentDialog dialog)
    {
        // Only finds buttons once the dialog's template is in the visual tree.
        foreach (var button in dialog.Descendants().OfType<Button>())
        {
            // A zero minimum width lets each button shrink to its text.
            button.MinWidth = 0;
            button.Padding = new Thickness(12, 4, 12, 5);
        }
    }
}
