/*
 * Holds the main window's modal prompts and drop handling. The first prompt picks a Visual Studio
 * installation that supports a target server version and remembers the choice in
 * `_visualStudioPreferenceStore`. Dropped files go to `OpenFileAsync`. The SSISDB catalog picker
 * connects with the entered options, lists and filters deployed projects, and returns the chosen
 * folder and project together with the connected client. That client is passed to
 * `SetLastCatalogClient` so a later picker can list its projects without reconnecting. A separate
 * prompt asks only for the password needed to reopen a recent catalog project.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Data.SqlClient;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Security.Credentials.UI;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;
using WinRT.Interop;
using Pygmy.Win;
using Window = Microsoft.UI.Xaml.Window;
using ColumnDefinition = Microsoft.UI.Xaml.Controls.ColumnDefinition;
using ListViewItem = Microsoft.UI.Xaml.Controls.ListViewItem;
using Orientation = Microsoft.UI.Xaml.Controls.Orientation;
using RowDefinition = Microsoft.UI.Xaml.Controls.RowDefinition;
using Rectangle = Microsoft.UI.Xaml.Shapes.Rectangle;

namespace Pygmy.Win;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns null when the list is empty, when no installation is compatible (after a message),
    /// or when the user cancels. With exactly one compatible installation it returns that one
    /// without showing a dialog.
    /// </summary>
    private async Task<VisualStudioInstance?> PromptVisualStudioChoiceAsync(string targetServerVersion, IReadOnlyList<VisualStudioInstance> visualStudios)
    {
        // An empty list returns quietly, unlike the no-compatible case below, which tells the
        // user.
        if (visualStudios.Count == 0)
        {
            return null;
        }

        var compatibleVisualStudios = visualStudios.Where(visualStudio => visualStudio.IsCompatibleWith(targetServerVersion)).ToList();
        if (compatibleVisualStudios.Count == 0)
        {
            await ShowMessageDialogAsync("Compatible Visual Studio not found", $"No installed Visual Studio supports target server version '{targetServerVersion}'.");
            return null;
        }

        // The stored id is matched by ordinal comparison. A non-blank id that matches no
        // compatible installation is cleared, and this happens before the single-candidate
        // shortcut. For example, a saved id "x" with compatible [A, B] gives index -1, clears the
        // store, and the combo starts on A.
        var preferredInstanceId = _visualStudioPreferenceStore.Load();
        var preferredIndex = compatibleVisualStudios.FindIndex(visualStudio => string.Equals(visualStudio.InstanceId, preferredInstanceId, StringComparison.Ordinal));
        if (preferredIndex < 0 && !string.IsNullOrWhiteSpace(preferredInstanceId))
        {
            _visualStudioPreferenceStore.Clear();
        }

        // This shortcut does not save the installation as the preference.
        if (compatibleVisualStudios.Count == 1)
        {
            return compatibleVisualStudios[0];
        }

        // Items display their DisplayName. The saved preference is preselected when it is still
        // compatible, otherwise the first entry is.
        var comboBox = new ComboBox
        {
            MinWidth = 360,
            DisplayMemberPath = nameof(VisualStudioInstance.DisplayName),
            ItemsSource = compatibleVisualStudios,
            SelectedIndex = preferredIndex >= 0 ? preferredIndex : 0
        };

        var panel = new StackPanel
        {
            Spacing = 12,
            Children =
            {
                new TextBlock
                {
                    // A blank target version gets the generic prompt without a version.
                    Text = string.IsNullOrWhiteSpace(targetServerVersion)
                        ? "Choose which Visual Studio installation to use."
                        : $"Choose which Visual Studio installation to use for {targetServerVersion}."
                },
                comboBox
            }
        };

        var dialog = new ContentDialog
        {
            XamlRoot = RootGrid.XamlRoot,
            Title = "Select Visual Studio",
            PrimaryButtonText = "Open",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            Content = panel
        };

        var result = await dialog.ShowAsync();
        // Cancel, or Open with nothing selected, returns null and leaves the stored preference
        // untouched.
        if (result != ContentDialogResult.Primary || comboBox.SelectedItem is not VisualStudioInstance selected)
        {
            return null;
        }

        // The preference is saved only when the user confirms with Open.
        _visualStudioPreferenceStore.Save(selected.InstanceId);
        return selected;
    }

    /// <summary>
    /// Only the first dropped StorageFile whose path passes IsSupportedFile is opened. Folders are
    /// skipped by OfType, and any further files are ignored.
    /// </summary>
    private async void OnDropAsync(object sender, DragEventArgs e)
    {
        // Drops without storage items, such as plain text, are ignored without a status message.
        if (!e.DataView.Contains(StandardDataFormats.StorageItems))
        {
            return;
        }
        var items = await e.DataView.GetStorageItemsAsync();
        var file = items.OfType<StorageFile>().FirstOrDefault(candidate => IsSupportedFile(candidate.Path));
        if (file is null)
        {
            SetStatus("Drop a .dtsx, .dtproj, or .ispac file.");
            return;
        }

        await OpenFileAsync(file.Path, "dragDrop");
    }

    /// <summary>
    /// Builds the dialog in code and drives it through local functions that share the locals below.
    /// Connecting fills the list, the filter narrows it, and Open or a double tap chooses an item.
    /// Returns null when no client is connected or nothing was chosen.
    /// </summary>
    private async Task<CatalogProjectSource?> PickCatalogProjectAsync()
    {
        // Fields are prefilled from the live client's options, else from the stored connection.
        // With neither, they are empty and use the defaults below.
        var connection = _catalogClient?.Options ?? _catalogConnectionStore.Load();
        var serverBox = new TextBox
        {
            Header = "Server name",
            PlaceholderText = "server\\instance or server.database.windows.net",
            Text = connection?.Server ?? string.Empty
        };
        var authenticationSelector = new ComboBox
        {
            Header = "Authentication",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = new[] { "Windows Authentication", "SQL Server Authentication", "Microsoft Entra MFA", "Microsoft Entra Integrated" },
            SelectedIndex = (int)(connection?.Authentication ?? SsisCatalogAuthentication.Windows)
        };
        var userNameBox = new TextBox { Header = "Login", Text = connection?.UserName ?? string.Empty };
        // The password is never prefilled, so it must be typed again for each new connection.
        var passwordBox = new PasswordBox { Header = "Password" };
        var encryptCheckBox = new CheckBox { Content = "Encrypt connection", IsChecked = connection?.Encrypt ?? true };
        // With no saved connection, Encrypt defaults to checked and Trust server certificate to
        // unchecked, so the server certificate is validated.
        var trustCertificateCheckBox = new CheckBox { Content = "Trust server certificate", IsChecked = connection?.TrustServerCertificate ?? false };
        var connectButton = new Button { Content = "Connect" };
        var connectProgress = new ProgressRing { IsActive = false, Width = 20, Height = 20, Visibility = Visibility.Collapsed };
        var connectionMessage = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        var rightButtonPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                connectButton,
                connectProgress
            }
        };
        // The first column sizes to the Connect button and progress ring. The status message takes
        // the remaining width and wraps.
        var connectionToolbar = new Grid { ColumnSpacing = 12 };
        connectionToolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        connectionToolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(connectionMessage, 1);
        connectionToolbar.Children.Add(rightButtonPanel);
        connectionToolbar.Children.Add(connectionMessage);
        // Disabled until a connection has listed projects.
        var filterBox = new TextBox { PlaceholderText = "Filter folders and projects", IsEnabled = false };
        var projectList = new ListView
        {
            SelectionMode = ListViewSelectionMode.Single,
            Height = 220,
            BorderThickness = new Thickness(1),
            BorderBrush = (Brush)RootGrid.Resources["ToolbarBorderBrush"],
            ItemTemplate = (DataTemplate)XamlReader.Load("<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">\n    <StackPanel Padding=\"0,6\">\n        <TextBlock Text=\"{Binding Title}\" FontWeight=\"SemiBold\" TextTrimming=\"CharacterEllipsis\" />\n        <TextBlock Text=\"{Binding Details}\" Opacity=\"0.7\" FontSize=\"12\" TextTrimming=\"CharacterEllipsis\" />\n    </StackPanel>\n</DataTemplate>")
        };
        var panel = new StackPanel
        {
            Spacing = 12,
            MinWidth = 520,
            Children =
            {
                serverBox,
                authenticationSelector,
                userNameBox,
                passwordBox,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, Children = { encryptCheckBox, trustCertificateCheckBox } },
                connectionToolbar,
                filterBox,
                projectList,
                new TextBlock { Text = "Projects deployed to SSISDB open as read-only. To execute them locally, you need to download them first.", TextWrapping = TextWrapping.Wrap, Opacity = 0.7, FontSize = 12 }
            }
        };

        var dialog = new ContentDialog
        {
            XamlRoot = RootGrid.XamlRoot,
            Title = "Open from SSISDB catalog",
            PrimaryButtonText = "Open",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            IsPrimaryButtonEnabled = false,
            Content = panel
        };
    // Raises the dialog's size limits so the 520-pixel-wide panel and its list fit.
    dialog.Resources["ContentDialogMaxWidth"] = 720d;
    dialog.Resources["ContentDialogMaxHeight"] = 900d;

        // Starting from the existing client means Opened lists its projects without connecting, and
        // matching options reuse it. A client that never listed (a recent project's) connects anew.
        SsisCatalogClient? connectedClient = _catalogClient is { Projects.Count: > 0 } ? _catalogClient : null;
        // `connecting` blocks re-entry while a connection is in progress. `dialogClosed` lets an
        // in-flight connect discard its result. `dialogCancellation` is cancelled when the dialog
        // closes.
        CatalogProjectListItem[] allProjects = [];
        var connecting = false;
        var dialogClosed = false;
        var dialogCancellation = new CancellationTokenSource();

        // Matches the trimmed text case-insensitively against Title or Details, and shows
        // everything when it is blank. Assigning a new array clears the selection, so it is
        // restored by folder and project name. If the filter hides that item, FirstOrDefault
        // yields null and nothing stays selected.
        void UpdateFilter()
        {
            var needle = filterBox.Text.Trim();
            var previouslySelected = projectList.SelectedItem as CatalogProjectListItem;
            projectList.ItemsSource = needle.Length == 0
                ? allProjects
                : allProjects.Where(item => item.Title.Contains(needle, StringComparison.OrdinalIgnoreCase) || item.Details.Contains(needle, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (projectList.ItemsSource is IEnumerable<CatalogProjectListItem> visibleItems && previouslySelected is not null)
            {
                projectList.SelectedItem = visibleItems.FirstOrDefault(item => item.Project.FolderName == previouslySelected.Project.FolderName && item.Project.ProjectName == previouslySelected.Project.ProjectName);
            }
        }

        void UpdateConnectionFieldVisibility()
        {
            // The credential boxes are hidden only for Integrated. Windows Authentication still
            // shows them, but the check in ConnectAsync requires them only for SQL Server and
            // Entra MFA.
            var showCredentials = authenticationSelector.SelectedIndex != (int)SsisCatalogAuthentication.Integrated;
            userNameBox.Visibility = showCredentials ? Visibility.Visible : Visibility.Collapsed;
            passwordBox.Visibility = showCredentials ? Visibility.Visible : Visibility.Collapsed;
        }

        var chosen = default(CatalogProjectListItem?);
        var openOnDoubleTap = false;

        // Requires connectedClient to be set. The list is rebuilt from its Projects, and Open is
        // enabled only when at least one project exists.
        void ShowConnectedProjects()
        {
            allProjects = connectedClient!.Projects.Select(project => new CatalogProjectListItem(project)).ToArray();
            filterBox.IsEnabled = true;
            UpdateFilter();
            connectionMessage.Text = $"Connected. {allProjects.Length} project(s).";
            dialog.IsPrimaryButtonEnabled = allProjects.Length > 0;
        }

        async Task ConnectAsync()
        {
            // Returns at once after the dialog has closed or while a connect is running, so
            // repeated Connect clicks are ignored.
            var cancellation = dialogCancellation;
            if (cancellation is null || cancellation.IsCancellationRequested || connecting)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(serverBox.Text))
            {
                connectionMessage.Text = "Enter a server name.";
                return;
            }

            // Relies on the combo order matching the enum values.
            var authentication = (SsisCatalogAuthentication)authenticationSelector.SelectedIndex;
            if (authentication is SsisCatalogAuthentication.SqlServer or SsisCatalogAuthentication.EntraMfa && (string.IsNullOrWhiteSpace(userNameBox.Text) || string.IsNullOrEmpty(passwordBox.Password)))
            {
                connectionMessage.Text = "Enter a login and password.";
                return;
            }

            // The text fields are trimmed. A checkbox counts as unchecked only when IsChecked is
            // exactly false, so an indeterminate (null) state counts as checked.
            var options = new SsisCatalogConnectionOptions(serverBox.Text.Trim(), authentication, userNameBox.Text.Trim(), encryptCheckBox.IsChecked != false, trustCertificateCheckBox.IsChecked != false);
            // When the options equal the current client's, nothing reconnects: its projects are
            // listed again.
            if (connectedClient is not null && connectedClient.Options.Equals(options))
            {
                ShowConnectedProjects();
                return;
            }

            // Locks the inputs and empties the list. Resetting `chosen` stops Open or a double tap
            // from returning a project from the previous connection while this one runs.
            connecting = true;
            connectButton.IsEnabled = false;
            passwordBox.IsEnabled = false;
            filterBox.IsEnabled = false;
            projectList.ItemsSource = Array.Empty<CatalogProjectListItem>();
            chosen = null;
            dialog.IsPrimaryButtonEnabled = false;
            connectButton.Content = "Connecting...";
            connectProgress.IsActive = true;
            connectProgress.Visibility = Visibility.Visible;
            connectionMessage.Text = "Connecting to SSISDB...";

            SsisCatalogClient? newClient = null;
            try
            {
                // The SecureString built from the password box is disposed when the using block
                // ends, right after the client constructor returns.
                using (var password = ConvertStringToSecureString(passwordBox.Password))
                {
                    newClient = new SsisCatalogClient(options, password);
                }

                // If the dialog closed while inspecting, the new client is disposed and
                // connectedClient keeps its old value.
                await newClient.InspectCatalogAsync(cancellation.Token);
                cancellation.Token.ThrowIfCancellationRequested();
                if (dialogClosed)
                {
                    newClient.Dispose();
                    return;
                }

                // The old client is released only after the new one has inspected successfully, and
                // kept while the shown catalog project uses it. Nulling newClient keeps the finally
                // block from disposing the client now in use.
                ReleaseCatalogClient(connectedClient);
                connectedClient = newClient;
                newClient = null;
                ShowConnectedProjects();
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                connectionMessage.Text = "Connection cancelled.";
            }
            catch (IntegratedAuthenticationUnavailableException ex)
            {
                connectionMessage.Text = ex.Message;
            }
            catch (Exception ex)
            {
                connectionMessage.Text = ex.Message;
            }
            finally
            {
                // newClient is non-null here only when inspection failed or threw. The filter is
                // not re-enabled here; on success, ShowConnectedProjects enables it.
                newClient?.Dispose();
                connectButton.IsEnabled = true;
                passwordBox.IsEnabled = true;
                connecting = false;
                connectButton.Content = "Connect";
                connectProgress.IsActive = false;
                connectProgress.Visibility = Visibility.Collapsed;
            }
        }

        // The async lambda lets the click handler await ConnectAsync, so its exceptions stay
        // inside ConnectAsync's own handlers.
        connectButton.Click += async (_, _) => await ConnectAsync();
        authenticationSelector.SelectionChanged += (_, _) => UpdateConnectionFieldVisibility();
        filterBox.TextChanged += (_, _) => UpdateFilter();
        // `chosen` follows the selection, so it becomes null whenever the list is cleared or
        // refiltered without a match.
        projectList.SelectionChanged += (_, _) => chosen = projectList.SelectedItem as CatalogProjectListItem;
        // Hide makes ShowAsync return None rather than Primary, so `openOnDoubleTap` records that
        // the hide still means "open".
        projectList.DoubleTapped += (_, _) =>
        {
            if (chosen is not null)
            {
                openOnDoubleTap = true;
                dialog.Hide();
            }
        };
        // Reads the selection again at the moment Open is pressed.
        dialog.PrimaryButtonClick += (_, _) => chosen = projectList.SelectedItem as CatalogProjectListItem;
        dialog.Loaded += (_, _) => UpdateConnectionFieldVisibility();
        // Without a reusable client, the dialog tries to connect at once with the prefilled
        // fields. A blank server or missing credentials only produce a message in the dialog.
        dialog.Opened += async (_, _) =>
        {
            if (connectedClient is null)
            {
                await ConnectAsync();
            }
            else
            {
                ShowConnectedProjects();
            }
        };
        // Cancels any pending inspection. The flag also covers a connect that finishes without
        // observing the token.
        dialog.Closed += (_, _) =>
        {
            dialogClosed = true;
            dialogCancellation.Cancel();
        };

        try
        {
            var result = await dialog.ShowAsync();
            // Without a connected client there is nothing to open, whichever button closed the
            // dialog.
            if (connectedClient is null)
            {
                return null;
            }

            // The client is kept as the last client even when the user cancels, so the next picker
            // can list its projects without reconnecting.
            SetLastCatalogClient(connectedClient);
            // An item counts as chosen only through Open or a double tap. The close button returns
            // null even when an item is selected.
            return (result == ContentDialogResult.Primary || openOnDoubleTap) && chosen is not null
                ? new CatalogProjectSource(connectedClient, chosen.Project.FolderName, chosen.Project.ProjectName)
                : null;
        }
        finally
        {
            dialogCancellation.Dispose();
        }
    }

    /// <summary>
    /// Returns a new SecureString when the user confirms with Open, and null on cancel. An empty
    /// password box still yields an empty SecureString rather than null.
    /// </summary>
    private async Task<SecureString?> PromptCatalogPasswordAsync(SsisCatalogRecentProject project)
    {
        var passwordBox = new PasswordBox { Header = "Password", MinWidth = 360 };
        var dialog = new ContentDialog
        {
            XamlRoot = RootGrid.XamlRoot,
            Title = "SSISDB sign-in",
            PrimaryButtonText = "Open",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            Content = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    new TextBlock { Text = $"Enter the password for {project.Connection.UserName} on {project.Connection.Server} to open {project.FolderName} / {project.ProjectName}.", TextWrapping = TextWrapping.Wrap },
                    passwordBox
                }
            }
        };

        // Focus is requested both on Loaded and on Opened so the caret ends up in the password
        // box, letting the user type and press Enter for Open.
        dialog.Loaded += (_, _) => passwordBox.Focus(FocusState.Programmatic);
        dialog.Opened += (_, _) => passwordBox.Focus(FocusState.Programmatic);

        var result = await dialog.ShowAsync();
        return result == ContentDialogResult.Primary ? ConvertStringToSecureString(passwordBox.Password) : null;
    }
}
