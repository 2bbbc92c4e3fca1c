/*
 * Runs the main window's embedded WebView2 viewer and the dialog for creating a standalone SSIS
 * project. The viewer is set up once, lazily: it maps the local asset folder to a virtual host,
 * hooks navigation, DOM and web-message events, and injects a bridge script before any page loads.
 * Task icons are drawn either from files in that same asset folder or from inline SVG text.
 * Packages are opened from a file picker or a number key on the recent-files list. The project
 * dialog combines package defaults, stored Visual Studio and target-server preferences and any
 * cached package password into one form, and saves the choices only once they pass validation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.Encodings.Web;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using WinRT.Interop;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using VirtualKey = Windows.System.VirtualKey;



namespace Pygmy.Win
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Idempotent: _viewerInitialized is set only after every step below succeeds, so an
        /// earlier failure leaves the flag false.
        /// </summary>
        private async Task EnsureViewerInitializedAsync()
        {
            if (_viewerInitialized)
            {
                return;
            }

            // Environment creation or core initialization failures are reported in the status bar
            // and then rethrown, so the caller still sees the exception.
            try
            {
                CoreWebView2Environment environment = await CreateWebViewEnvironmentAsync();
                await ViewerWebView.EnsureCoreWebView2Async(environment);
            }
            catch (Exception exception)
            {
                SetStatus("Failed to initialize the embedded viewer: " + exception.Message);
                throw;
            }

            // Mapping the virtual host name to the asset folder lets viewer pages load local files
            // through that host name instead of file paths.
            string assetPath = ResolveViewerAssetPath();
            ViewerWebView.CoreWebView2.SetVirtualHostNameToFolderMapping(ViewerHostName, assetPath, CoreWebView2HostResourceAccessKind.Allow);
            ViewerWebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            ViewerWebView.CoreWebView2.Settings.IsStatusBarEnabled = false;
            // These handlers can only be attached now, because CoreWebView2 exists only after
            // EnsureCoreWebView2Async completes.
            ViewerWebView.CoreWebView2.NavigationStarting += ViewerWebView_NavigationStarting;
            ViewerWebView.CoreWebView2.DOMContentLoaded += ViewerWebView_DOMContentLoaded;
            ViewerWebView.CoreWebView2.WebMessageReceived += ViewerWebView_WebMessageReceived;
            // Registered before any navigation, so the bridge script runs in every document
            // created afterwards, including the first viewer page.
            await ViewerWebView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(BuildHostBridgeScript());
            _viewerInitialized = true;
        }

        /// <summary>
        /// Exceptions are swallowed, so a bad key or malformed SVG leaves the image without a
        /// source instead of failing the caller.
        /// </summary>
        private static async Task LoadTaskIconAsync(DesktopProfileTask task, Microsoft.UI.Xaml.Controls.Image image)
        {
            try
            {
                if (task.IconKey.StartsWith("img:", StringComparison.OrdinalIgnoreCase))
                {
                    // The trailing separator makes the prefix check below match whole folder
                    // names. With an asset folder of C:\app\viewer\, a path under C:\app\viewer2\
                    // does not match.
                    string assetFolder = Path.GetFullPath(ResolveViewerAssetPath()) + Path.DirectorySeparatorChar;
                    // Substring(4) drops the "img:" prefix and slashes become platform separators.
                    // GetFullPath collapses "..", so "img:../x.png" resolves outside the folder
                    // and is rejected by the check below.
                    string iconPath = Path.GetFullPath(Path.Combine(assetFolder, task.IconKey.Substring(4).Replace('/', Path.DirectorySeparatorChar)));
                    if (iconPath.StartsWith(assetFolder, StringComparison.OrdinalIgnoreCase) && File.Exists(iconPath))
                    {
                        // The file extension picks the decoder: .svg files get SvgImageSource and
                        // everything else gets BitmapImage.
                        image.Source = Path.GetExtension(iconPath).Equals(".svg", StringComparison.OrdinalIgnoreCase) ? new SvgImageSource(new Uri(iconPath)) : new BitmapImage(new Uri(iconPath));
                    }

                    // An "img:" key never falls back to IconSvg, even when the file is missing or
                    // outside the asset folder.
                    return;
                }

                if (string.IsNullOrEmpty(task.IconSvg))
                {
                    return;
                }

                // The SVG text is written as UTF-8 into an in-memory stream because SvgImageSource
                // loads from a stream, not from a string.
                using (InMemoryRandomAccessStream stream = new InMemoryRandomAccessStream())
                {
                    using (DataWriter writer = new DataWriter(stream))
                    {
                        byte[] bytes = Encoding.UTF8.GetBytes(task.IconSvg);
                        writer.WriteBytes(bytes);
                        await writer.StoreAsync();
                        // Detaching keeps the stream open when the writer is disposed at the end
                        // of this using block.
                        writer.DetachStream();
                    }

                    // StoreAsync leaves the position at the end of the data, so it is rewound
                    // before the SVG source reads it.
                    stream.Seek(0uL);
                    SvgImageSource svgImageSource = new SvgImageSource();
                    await svgImageSource.SetSourceAsync(stream);
                    image.Source = svgImageSource;
                }
            }
            catch (Exception)
            {
            }
        }

        private async Task OpenFileFromPickerAsync()
        {
            FileOpenPicker fileOpenPicker = new FileOpenPicker
            {
                FileTypeFilter = { ".dtsx", ".dtproj", ".ispac" }
            };
            // A desktop WinUI picker must be tied to this window's handle before it is shown.
            InitializeWithWindow.Initialize(fileOpenPicker, WindowNative.GetWindowHandle(this));
            StorageFile result = await fileOpenPicker.PickSingleFileAsync();
            // A cancelled picker returns null, and nothing is opened.
            if (result != null)
            {
                await OpenFileAsync(result.Path, "filePicker");
            }
        }

        private async void RecentFilesListView_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            int? recentFileNumber = GetRecentFileNumber(e.Key);
            // The number is 1-based. For 3, at least three items must exist, and Items[2] is
            // opened. Keys with no number, or numbers beyond the list, leave the event unhandled.
            if (!recentFileNumber.HasValue || RecentFilesListView.Items.Count < recentFileNumber.Value)
            {
                return;
            }

            e.Handled = true;
            if (RecentFilesListView.Items[recentFileNumber.Value - 1] is RecentFileEntry recentFileEntry)
            {
                await OpenRecentFileEntryAsync(recentFileEntry);
            }
        }

        /// <summary>
        /// Returns null on every cancel path: no Visual Studio instances, dialog dismissed, no
        /// target selected, or an unconfirmed password.
        /// </summary>
        private async Task<StandaloneProjectCreationDialogResult> ShowStandaloneProjectCreationDialogAsync(IReadOnlyList<VisualStudioInstance> visualStudios, string packagePath)
        {
            StandaloneProjectDialogState dialogState = new StandaloneProjectDialogState();
            dialogState.visualStudios = visualStudios;
            if (dialogState.visualStudios.Count == 0)
            {
                return null;
            }

            // A password cached for this package path is converted to plain text for reading
            // defaults and for prefilling the password box.
            string pkgPassword = _packagePasswords.TryGetValue(packagePath, out SecureString value) ? ConvertSecureStringToString(value) : null;
            SsisStandaloneProjectDefaults defaults = _visualStudioSsisIntegrationService.GetStandaloneProjectDefaults(packagePath, pkgPassword);
            VisualStudioInstance visualStudioInstance = ResolvePreferredVisualStudio(dialogState.visualStudios);
            string preferredTargetServerVersion = _visualStudioPreferenceStore.LoadTargetServerVersion();
            // Fallback order: an instance that suits the package's own target version (or the
            // stored preference) with the preferred instance as a hint, then the preferred
            // instance, then the first in the list.
            VisualStudioInstance selectedVisualStudio = FindVisualStudioForTarget(dialogState.visualStudios, defaults.TargetServerVersion ?? preferredTargetServerVersion, visualStudioInstance) ?? visualStudioInstance ?? dialogState.visualStudios[0];
            IReadOnlyList<TargetSqlServerVersionOption> compatibleTargetServerVersions = VisualStudioSsisIntegrationService.GetCompatibleTargetServerVersions(selectedVisualStudio);
            // Only versions compatible with the initially selected instance are offered.
            TargetSqlServerVersionOption targetSqlServerVersionOption = ResolvePreferredTargetServerVersion(defaults.TargetServerVersion, compatibleTargetServerVersions);
            dialogState.projectNameTextBox = new TextBox
            {
                Header = "Project Name:",
                MinWidth = 360.0,
                Text = defaults.ProjectName
            };
            dialogState.targetServerVersionSelector = new ComboBox
            {
                Header = "Target SQL Server",
                MinWidth = 360.0,
                DisplayMemberPath = "DisplayName",
                ItemsSource = compatibleTargetServerVersions,
                SelectedItem = targetSqlServerVersionOption
            };
            // The selector stays null when only one instance exists, and the code below treats
            // that case separately.
            dialogState.visualStudioSelector = null;
            StackPanel panel = new StackPanel
            {
                Spacing = 12.0,
                Children = { new TextBlock
                {
                    Text = "Create an SSIS project for this standalone package.",
                    TextWrapping = TextWrapping.Wrap
                } }
            };
            if (dialogState.visualStudios.Count > 1)
            {
                dialogState.visualStudioSelector = new ComboBox
                {
                    Header = "Visual Studio",
                    MinWidth = 360.0,
                    DisplayMemberPath = "DisplayName",
                    ItemsSource = dialogState.visualStudios,
                    SelectedItem = selectedVisualStudio
                };
                dialogState.visualStudioSelector.SelectionChanged += dialogState.VisualStudioSelector_SelectionChanged;
                panel.Children.Add(dialogState.visualStudioSelector);
            }
            else
            {
                panel.Children.Add(new TextBlock
                {
                    Text = "Visual Studio: " + selectedVisualStudio.DisplayName,
                    TextWrapping = TextWrapping.Wrap
                });
            }

            panel.Children.Add(dialogState.targetServerVersionSelector);
            panel.Children.Add(dialogState.projectNameTextBox);
            dialogState.passwordBox = null;
            // The password box appears only when the package defaults say a password is needed,
            // and it starts with any cached password.
            if (defaults.RequiresPassword)
            {
                dialogState.passwordBox = new PasswordBox
                {
                    Header = "Package password:",
                    MinWidth = 360.0,
                    Password = pkgPassword ?? string.Empty
                };
                panel.Children.Add(dialogState.passwordBox);
            }

            dialogState.validationMessage = new TextBlock
            {
                Foreground = new SolidColorBrush(Colors.Firebrick),
                TextWrapping = TextWrapping.Wrap,
                Visibility = Visibility.Collapsed
            };
            panel.Children.Add(dialogState.validationMessage);
            ContentDialog contentDialog = new ContentDialog
            {
                XamlRoot = RootGrid.XamlRoot,
                Title = "Create SSIS Project",
                PrimaryButtonText = "OK",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
                Content = panel
            };
            // The Opened handler is attached only when there is a password box to act on.
            if (dialogState.passwordBox != null)
            {
                contentDialog.Opened += dialogState.Dialog_Opened;
            }

            contentDialog.PrimaryButtonClick += dialogState.Dialog_PrimaryButtonClick;
            if (await contentDialog.ShowAsync() != ContentDialogResult.Primary)
            {
                return null;
            }

            TargetSqlServerVersionOption targetServerVersion = dialogState.targetServerVersionSelector.SelectedItem as TargetSqlServerVersionOption;
            // With several instances, a missing Visual Studio selection cancels the dialog just
            // like a missing target version.
            if (targetServerVersion == null || (dialogState.visualStudios.Count > 1 && dialogState.visualStudioSelector?.SelectedItem is not VisualStudioInstance))
            {
                return null;
            }

            // With one instance, the initially resolved instance is kept because no selector was
            // created.
            selectedVisualStudio = dialogState.visualStudios.Count == 1 ? selectedVisualStudio : (VisualStudioInstance)dialogState.visualStudioSelector.SelectedItem;
            string password = dialogState.passwordBox?.Password;
            // When no password is required, no validation happens, and the returned password is
            // null because no password box was created.
            if (defaults.RequiresPassword)
            {
                PackagePasswordValidationResult packagePasswordValidationResult = SsisPackagePasswordValidator.Validate(packagePath, password);
                // A result that is not Valid is accepted only if the user confirms it.
                // Declining cancels the whole dialog.
                if (packagePasswordValidationResult != PackagePasswordValidationResult.Valid
                    && !await ConfirmUnverifiedPackagePasswordAsync(packagePath, packagePasswordValidationResult, password))
                {
                    return null;
                }
            }

            // Preferences are saved only after every check has passed, so cancelling leaves the
            // stored Visual Studio and target version unchanged.
            _visualStudioPreferenceStore.Save(selectedVisualStudio.InstanceId);
            _visualStudioPreferenceStore.SaveTargetServerVersion(targetServerVersion.Value);
            return new StandaloneProjectCreationDialogResult(selectedVisualStudio, dialogState.projectNameTextBox.Text, targetServerVersion.Value, password);
        }
    }
}
