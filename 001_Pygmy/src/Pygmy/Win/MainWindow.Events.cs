/*
 * Handles the main window's user and viewer events: the Execute dialog and saving its run profile,
 * the Open flyout's recent-file list and digit shortcuts, dropped files, messages posted from the
 * WebView2 viewer, and teardown when the window closes. The fields _currentFilePath and
 * _currentPackageContext drive several refresh methods. Those methods enable or disable Execute,
 * Open in Visual Studio and the file context menu. The viewer's currentPackageChanged message
 * replaces the package context. A FileSystemWatcher on the open file raises events off the UI
 * thread, and the handlers queue them onto the DispatcherQueue to reveal the Reload button. Viewer
 * assets and the window icon are looked up next to the executable first, then under a project
 * directory read from assembly metadata. Visual Studio instances and target server versions are
 * picked from stored preferences, with dialogs as a last resort.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Windowing;
using Microsoft.Web.WebView2.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using WinRT.Interop;
using System.Buffers;
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace Pygmy.Win;

/// <summary>
/// Single window that loads the shared Pygmy viewer inside WebView2.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The _executeDialogOpen flag makes a second request, such as a shortcut arriving while the
    /// dialog is up, return at once. The finally block clears the flag however the method exits.
    /// The callback passed to ShowExecuteDialogAsync persists the chosen settings and then starts
    /// either profiling or a dtexec run.
    /// </summary>
    private async Task OpenExecuteDialogAsync(DtexecRunMode mode = DtexecRunMode.Execute)
    {
        if (_executeDialogOpen)
        {
            return;
        }

        _executeDialogOpen = true;
        try
        {
            // Without a file or package context, RefreshExecuteButton leaves Execute disabled, and
            // no dialog is shown.
            if (string.IsNullOrWhiteSpace(_currentFilePath) || _currentPackageContext is null)
            {
                RefreshExecuteButton();
                return;
            }

            var target = ResolveExecutionTarget(_currentFilePath, _currentPackageContext);
            if (target is null)
            {
                await ShowMessageDialogAsync("Package not executable", "The selected project package could not be resolved to a .dtsx file or .ispac project entry.");
                return;
            }

            // Profiles are keyed by the file path plus the package entry path. The caller's mode
            // overrides the stored one, and ValidateOnly is derived from it: true for Validate and
            // false for every other mode.
            var profile = _executionProfileStore.Load(
                _currentFilePath,
                _currentPackageContext.PackageEntryPath);
            profile.RunMode = mode;
            profile.ValidateOnly = mode is DtexecRunMode.Validate;
            await ShowExecuteDialogAsync(
                target,
                _currentPackageContext,
                profile,
                async request =>
                {
                    // The saved profile is rebuilt from the dialog request rather than from the
                    // loaded profile. Override lists are copied into new profile objects.
                    // DtexecPath is kept only when UseCustomDtexec is set, so a path left in a
                    // disabled field is stored as null.
                    var savedProfile = new ExecutionProfile
                    {
                        Engine = request.Engine,
                        VisualStudioInstanceId = request.VisualStudio?.InstanceId,
                        TargetServerVersion = request.TargetServerVersion,
                        ValidateOnly = request.ValidateOnly,
                        RunMode = request.RunMode,
                        ProfileRuns = request.ProfileRuns,
                        DtexecPath = request.UseCustomDtexec ? request.DtexecPath : null,
                        ReportingOptions = request.ReportingOptions,
                        ParameterOverrides = request.ParameterOverrides
                            .Select(value => new ExecutionParameterOverride
                            {
                                Scope = value.Scope,
                                Name = value.Name,
                                Value = value.Value,
                                IsSensitive = value.IsSensitive
                            })
                            .ToList(),
                        ConnectionManagerPropertyOverrides = request.ConnectionManagerPropertyOverrides
                            .Select(value => new ExecutionConnectionManagerPropertyOverride
                            {
                                IsProjectConnectionManager = value.IsProjectConnectionManager,
                                ConnectionManagerName = value.ConnectionManagerName,
                                PropertyName = value.PropertyName,
                                Value = value.Value,
                                IsSensitive = value.IsSensitive
                            })
                            .ToList()
                    };
                    // Saving happens before the run starts, so the settings persist even if the
                    // run itself fails. The lambda reads the fields when it is invoked, not when
                    // the dialog opened.
                    _executionProfileStore.Save(_currentFilePath, _currentPackageContext.PackageEntryPath, savedProfile);

                    // Only Profile mode goes to StartProfilingAsync. Execute, Validate and any
                    // other mode open the dtexec output dialog.
                    if (request.RunMode is DtexecRunMode.Profile)
                    {
                        await StartProfilingAsync(request);
                    }
                    else
                    {
                        await ShowDtexecOutputDialogAsync(request);
                    }
                });
        }
        catch (Exception ex)
        {
            // Exceptions reaching this point are reported three ways: on the status bar, to
            // telemetry with the current file path, and in a message dialog.
            SetStatus("Failed to open Execute: " + ex.Message);
            _telemetry.TrackException("Execute.OpenDialog", ex, _currentFilePath);
            await ShowMessageDialogAsync("Execute failed", ex.Message);
        }
        finally
        {
            _executeDialogOpen = false;
        }
    }

    /// <summary>
    /// Uses the normalized app version when one exists. Otherwise ResolveDesktopAssemblyVersionInfo
    /// supplies both a version and an updated string. Being async void, the handler catches
    /// everything itself.
    /// </summary>
    private async void AboutButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var version = ResolveAppVersion();

            if (!string.IsNullOrWhiteSpace(version))
            {
                await DesktopAboutDialog.ShowAsync(Content.XamlRoot, version, this);
                return;
            }

            var versionInfo = ResolveDesktopAssemblyVersionInfo();
            await DesktopAboutDialog.ShowAsync(
                Content.XamlRoot,
                versionInfo.version,
                versionInfo.updated,
                this);
        }
        catch (Exception ex)
        {
            // The fallback dialog shows the assembly version and the assembly file's UTC
            // last-write time as dd/MM/yyyy. The current UTC time is used instead when Location is
            // empty or names no existing file. The status message is set only after the dialog
            // closes.
            var assembly = Assembly.GetExecutingAssembly();
            var fallback = assembly.GetName().Version?.ToString();
            var createdDate = DateTime.SpecifyKind(assembly.Location is not null && File.Exists(assembly.Location)
                ? File.GetLastWriteTimeUtc(assembly.Location)
                : DateTime.UtcNow,
                DateTimeKind.Utc);
            var updated = createdDate.ToString("dd/MM/yyyy");
            await DesktopAboutDialog.ShowAsync(Content.XamlRoot, fallback, updated, this);
            SetStatus("About dialog error: " + ex.Message);
        }
    }

    private async void RecentFilesListView_ItemClick(object sender, ItemClickEventArgs e)
    {
        // Clicks on anything other than a RecentFileEntry are ignored.
        if (e.ClickedItem is not RecentFileEntry recentFile)
        {
            return;
        }

        await OpenRecentFileEntryAsync(recentFile);
    }

    private void OpenFlyout_Opened(object sender, object e)
    {
        OpenFileMenuButton.Focus(FocusState.Programmatic);
    }

    private async void OpenFlyoutContent_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Escape closes the flyout and is marked handled so it goes no further.
        if (e.Key == Windows.System.VirtualKey.Escape)
        {
            OpenFlyout.Hide();
            e.Handled = true;
            return;
        }

        // Only digits 1 to 9 on the top row or the number pad continue past this point. Every
        // other key passes through untouched.
        var recentFileNumber = GetRecentFileNumber(e.Key);
        if (recentFileNumber is null)
        {
            return;
        }

        // The list is reloaded from the store on each key press, so the numbers match the store's
        // current order.
        var recentFiles = _recentFilesStore.Load();
        // An out-of-range number is still marked handled but does nothing. For example, pressing 3
        // with two recent entries has no effect.
        if (recentFileNumber.Value > recentFiles.Count)
        {
            e.Handled = true;
            return;
        }

        // The shortcut numbers are 1-based, so key 1 opens index 0.
        var entry = recentFiles[recentFileNumber.Value - 1];
        e.Handled = true;
        // Catalog-project entries are encoded strings in the store. They are decoded here and
        // never checked against the file system.
        if (RecentFilesStore.TryDecodeCatalogProject(entry, out var catalogProject))
        {
            OpenFlyout.Hide();
            await OpenRecentCatalogProjectAsync(catalogProject);
            return;
        }

        // A plain path that no longer exists is removed from the store. The list returned by
        // Remove refreshes the menu directly, without another Load.
        if (!File.Exists(entry))
        {
            RefreshRecentFilesMenu(_recentFilesStore.Remove(entry));
            SetStatus("Recent file is no longer available: " + Path.GetFileName(entry));
            return;
        }

        OpenFlyout.Hide();
        await OpenFileAsync(entry, "recentFile");
    }

    /// <summary>
    /// Does the same as the keyboard path, but relies on the CatalogProject already decoded when
    /// RefreshRecentFilesMenu built the entry.
    /// </summary>
    private async Task OpenRecentFileEntryAsync(RecentFileEntry entry)
    {
        if (entry.CatalogProject is not null)
        {
            OpenFlyout.Hide();
            await OpenRecentCatalogProjectAsync(entry.CatalogProject);
            return;
        }

        if (!File.Exists(entry.Entry))
        {
            RefreshRecentFilesMenu(_recentFilesStore.Remove(entry.Entry));
            SetStatus("Recent file is no longer available: " + Path.GetFileName(entry.Entry));
            return;
        }

        OpenFlyout.Hide();
        await OpenFileAsync(entry.Entry, "recentFile");
    }

    /// <summary>
    /// Subtracts the zero key of the same block. For example, NumberPad3 minus NumberPad0 gives 3.
    /// The zero keys are outside both ranges and return null, so at most nine recent entries have
    /// shortcuts.
    /// </summary>
    private static int? GetRecentFileNumber(Windows.System.VirtualKey key)
    {
        var value = (int)key;
        if (value is >= (int)Windows.System.VirtualKey.NumberPad1 and <= (int)Windows.System.VirtualKey.NumberPad9)
        {
            return value - (int)Windows.System.VirtualKey.NumberPad0;
        }

        return value is >= (int)Windows.System.VirtualKey.Number1 and <= (int)Windows.System.VirtualKey.Number9
            ? value - (int)Windows.System.VirtualKey.Number0
            : null;
    }

    private void RootGrid_DragOver(object sender, DragEventArgs e)
    {
        // Every drag is offered Copy regardless of its content. Filtering happens on drop through
        // CanAcceptDrop.
        e.AcceptedOperation = DataPackageOperation.Copy;
    }

    private async void RootGrid_Drop(object sender, DragEventArgs e)
    {
        if (!CanAcceptDrop(e.DataView))
        {
            return;
        }

        try
        {
            SetStatus("Processing dropped file...");
            // The deferral is held while the path is resolved asynchronously and released in the
            // finally block.
            var deferral = e.GetDeferral();
            try
            {
                var dropPath = await GetDropPathAsync(e.DataView);
                if (string.IsNullOrWhiteSpace(dropPath))
                {
                    await ShowMessageDialogAsync("Drop operation", "The dropped item did not expose a file path.");
                    return;
                }

                // ResolveDropSelectionAsync may return null, in which case the raw dropped path is
                // used. The result is trimmed and checked for blankness again.
                var resolvedPath = (await ResolveDropSelectionAsync(dropPath) ?? dropPath).Trim();
                if (string.IsNullOrWhiteSpace(resolvedPath))
                {
                    await ShowMessageDialogAsync("Drop operation", "The dropped item did not expose a file path.");
                    return;
                }

                await OpenFileAsync(resolvedPath, "fileDrop");
            }
            finally
            {
                // The status is reset to Ready even after a successful open. This finally block
                // runs before the outer catch, so an error message set there replaces Ready.
                deferral.Complete();
                SetStatus(null);
            }
        }
        catch (Exception ex)
        {
            SetStatus("Failed to process the dropped file: " + ex.Message);
            await ShowMessageDialogAsync("Failed to process the dropped file", ex.Message);
        }
    }

    /// <summary>
    /// The message envelope is parsed once, and messages without a "type" property are ignored.
    /// Types are matched with exact ordinal comparison. The locate, reload and shortcut work is
    /// queued on the dispatcher, while status, telemetry and context updates run inline.
    /// </summary>
    private void ViewerWebView_WebMessageReceived(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        using var document = JsonDocument.Parse(args.WebMessageAsJson);
        if (!document.RootElement.TryGetProperty("type", out var typeElement))
        {
            return;
        }

        var type = typeElement.GetString();
        if (string.Equals(type, "dtsx/profileTaskLocated", StringComparison.Ordinal))
        {
            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Normal, () =>
            {
                // The callback is taken and cleared before it is invoked, so a repeated locate
                // message cannot run the same close action twice.
                var closeSetup = _closeProfileSetupAfterLocate;
                _closeProfileSetupAfterLocate = null;
                closeSetup?.Invoke();
                MinimizeProfileResultsWindow();
            });
            return;
        }

        if (string.Equals(type, "dtsx/reloadRequested", StringComparison.Ordinal))
        {
            // The reload runs as a discarded task.
            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Normal, () => _ = ReloadCurrentFileAsync());
            return;
        }

        if (string.Equals(type, "dtsx/shortcutRequested", StringComparison.Ordinal))
        {
            // The command is read into a string before queuing because the JsonDocument is
            // disposed when this method returns.
            var command = ReadOptionalString(document.RootElement, "command");
            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Normal, () => HandleViewerShortcut(command));
            return;
        }

        if (string.Equals(type, "dtsx/webviewWarn", StringComparison.Ordinal))
        {
            var warningMessage = ReadOptionalString(document.RootElement, "message");
            if (!string.IsNullOrWhiteSpace(warningMessage))
            {
                // These two known success messages reset the status to Ready instead of showing as
                // warnings. A blank or missing message leaves the status unchanged.
                if (string.Equals(warningMessage, "Payload delivered successfully.", StringComparison.Ordinal)
                    || string.Equals(warningMessage, LoadCompletedMessage, StringComparison.Ordinal))
                {
                    SetStatus(null);
                }
                else
                {
                    SetStatus(warningMessage);
                }
            }
            return;
        }

        if (string.Equals(type, "dtsx/webviewError", StringComparison.Ordinal))
        {
            // A missing or non-string message falls back to "Viewer error". Telemetry receives it
            // wrapped in an InvalidOperationException so it has an exception object to record.
            var errorMessage = ReadOptionalString(document.RootElement, "message") ?? "Viewer error";
            SetStatus(errorMessage);
            _telemetry.TrackException(
                "WebView2.ViewerError",
                new InvalidOperationException(errorMessage),
                _currentFilePath);
            return;
        }

        // Only an object-valued or null "context" is accepted; any other shape is ignored and the
        // previous context stays.
        if (string.Equals(type, "dtsx/currentPackageChanged", StringComparison.Ordinal)
            && document.RootElement.TryGetProperty("context", out var contextElement)
            && contextElement.ValueKind is JsonValueKind.Object or JsonValueKind.Null)
        {
            try
            {
                // A JSON null context deserializes to null, so ?.ToContext yields null, which
                // clears the context and disables Execute. An object that fails to deserialize
                // throws JsonException, which is swallowed, leaving the previous context. Property
                // names match case-insensitively.
                _currentPackageContext = JsonSerializer.Deserialize<DesktopPackageContextPayload>(
                        contextElement.GetRawText(),
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                    ?.ToContext();
                RefreshExecuteButton();
            }
            catch (JsonException)
            {
            }
        }
    }

    /// <summary>
    /// Teardown stops the file watcher, cancels running executions, disposes the catalog clients
    /// and both password collections, then flushes telemetry. Flush failures are swallowed.
    /// </summary>
    private async void MainWindow_Closed(object sender, WindowEventArgs args)
    {
        DisposeFileWatcher();
        CancelActiveExecutions();
        _currentCatalogSource?.Client.Dispose();
        _catalogClient?.Dispose();
        DisposePasswords(_packagePasswords);
        DisposePasswords(_executionPasswords);
        try
        {
            await _telemetry.FlushAsync();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns null both for a missing property and for a value of another kind, such as a number,
    /// where GetString would throw.
    /// </summary>
    private static string? ReadOptionalString(JsonElement element, string propertyName)
    {
        return element.TryGetProperty(propertyName, out var value)
               && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    /// <summary>
    /// Unknown or null commands fall through and do nothing. The async commands are started without
    /// awaiting, while stopExecution cancels synchronously.
    /// </summary>
    private void HandleViewerShortcut(string? command)
    {
        switch (command)
        {
            case "open":
                _ = OpenFileFromPickerAsync();
                break;
            case "reload":
                _ = ReloadCurrentFileAsync();
                break;
            case "openInVisualStudio":
                _ = OpenInVisualStudioAsync();
                break;
            case "openFromCatalog":
                _ = OpenFromCatalogAsync();
                break;
            case "execute":
                _ = OpenExecuteDialogAsync(DtexecRunMode.Execute);
                break;
            case "stopExecution":
                CancelActiveExecutions();
                break;
        }
    }

    private void CancelActiveExecutions()
    {
        if (_activeExecutionCancellations.Count == 0)
        {
            return;
        }

        // The collection is copied to an array first, so callbacks run by Cancel can change it
        // without disturbing the loop.
        var cancellations = _activeExecutionCancellations.ToArray();
        foreach (var cancellation in cancellations)
        {
            cancellation.Cancel();
        }

        // The message uses the snapshot count, singular for one execution and plural otherwise.
        SetStatus(cancellations.Length == 1
            ? "Canceling package execution..."
            : $"Canceling {cancellations.Length} package executions...");
    }

    private void CopyFilePathMenuItem_Click(object sender, RoutedEventArgs e)
    {
        CopyCurrentFilePath();
    }

    private void OpenFolderMenuItem_Click(object sender, RoutedEventArgs e)
    {
        OpenCurrentFileFolder();
    }

    private void CopyCurrentFilePath()
    {
        // Does nothing without a current file. Clipboard failures go to the status bar instead of
        // propagating.
        if (string.IsNullOrWhiteSpace(_currentFilePath))
        {
            return;
        }

        try
        {
            var package = new DataPackage();
            package.SetText(_currentFilePath);
            Clipboard.SetContent(package);
            SetStatus("File path copied.");
        }
        catch (Exception ex)
        {
            SetStatus("Failed to copy file path: " + ex.Message);
        }
    }

    private void OpenCurrentFileFolder()
    {
        if (string.IsNullOrWhiteSpace(_currentFilePath))
        {
            return;
        }

        // GetDirectoryName returns null for a root path. That case, and a directory that no longer
        // exists, produce a status message instead of launching Explorer.
        var directory = Path.GetDirectoryName(_currentFilePath);
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        {
            SetStatus("Could not open the file folder.");
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"\"{directory}\"",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            SetStatus("Failed to open folder: " + ex.Message);
        }
    }

    private void RefreshCurrentFileContextMenu()
    {
        // Both items depend only on a path being set. The file's existence is not checked here.
        var hasFile = !string.IsNullOrWhiteSpace(_currentFilePath);
        CopyFilePathMenuItem.IsEnabled = hasFile;
        OpenFolderMenuItem.IsEnabled = hasFile;
    }

    /// <summary>
    /// The extension is compared case-insensitively. For example, "Pkg.DTSX" passes, but
    /// "pkg.dtsx.bak" fails because GetExtension returns ".bak".
    /// </summary>
    private static bool IsSupportedFile(string? filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return false;
        }

        var extension = Path.GetExtension(filePath);
        return string.Equals(extension, ".dtsx", StringComparison.OrdinalIgnoreCase)
               || string.Equals(extension, ".dtproj", StringComparison.OrdinalIgnoreCase)
               || string.Equals(extension, ".ispac", StringComparison.OrdinalIgnoreCase);
    }

    private static string ResolveViewerAssetPath()
    {
        // A ViewerAssets folder beside the executable wins. The metadata project directory's
        // obj/DtsxViewerPublish/wwwroot is checked next.
        var embeddedPath = Path.Combine(AppContext.BaseDirectory, "ViewerAssets");
        if (Directory.Exists(embeddedPath))
        {
            return embeddedPath;
        }

        var projectDir = GetAssemblyMetadata("PygmyWinProjectDirectory");
        if (!string.IsNullOrWhiteSpace(projectDir))
        {
            var publishPath = Path.Combine(projectDir, "obj", "DtsxViewerPublish", "wwwroot");
            if (Directory.Exists(publishPath))
            {
                return publishPath;
            }
        }

        // When neither folder exists, the exception lists every path that was checked. The second
        // path appears only when the metadata value is present.
        throw new DirectoryNotFoundException(
            "Could not locate the embedded viewer assets. Checked '"
            + embeddedPath + "'"
            + (string.IsNullOrWhiteSpace(projectDir)
                ? "."
                : " and '" + Path.Combine(projectDir, "obj", "DtsxViewerPublish", "wwwroot") + "'."));
    }

    private static string? GetAssemblyMetadata(string key)
    {
        // Returns the value of the first metadata attribute whose key matches exactly, or null if
        // none does.
        return Assembly.GetExecutingAssembly()
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => string.Equals(attribute.Key, key, StringComparison.Ordinal))
            ?.Value;
    }

    private static string BuildWindowTitle()
    {
        var version = ResolveAppVersion();

        // Gives "AppTitle (version)" when a version resolves, and the bare AppTitle otherwise.
        return string.IsNullOrWhiteSpace(version)
            ? AppTitle
            : $"{AppTitle} ({version})";
    }

    private static string? ResolveAppVersion()
    {
        // The informational version is preferred. The numeric assembly version is used only when
        // it is missing or normalizes to blank.
        var informationalVersion = NormalizeDisplayVersion(
            Assembly.GetExecutingAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion);

        if (!string.IsNullOrWhiteSpace(informationalVersion))
        {
            return informationalVersion;
        }

        return NormalizeDisplayVersion(Assembly.GetExecutingAssembly().GetName().Version?.ToString());
    }

    private static string? NormalizeDisplayVersion(string? version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return null;
        }

        // Trims the value and cuts it at the first '+'. For example, "1.4.0+abc123" becomes
        // "1.4.0", and "2.0.0-beta" is unchanged. A value starting with '+' becomes an empty
        // string, which callers treat as no version.
        var normalized = version.Trim();
        var separatorIndex = normalized.IndexOf('+', StringComparison.Ordinal);
        if (separatorIndex >= 0)
        {
            normalized = normalized[..separatorIndex];
        }

        return normalized;
    }

    private void TrySetWindowIcon()
    {
        TrySetWindowIcon(this);
    }

    /// <summary>
    /// The icon is set by going from window handle to WindowId to AppWindow. Any failure is
    /// swallowed, so icon problems never interrupt window setup, and a null path leaves the default
    /// icon.
    /// </summary>
    private static void TrySetWindowIcon(Window window)
    {
        try
        {
            var iconPath = ResolveWindowIconPath();
            if (string.IsNullOrWhiteSpace(iconPath))
            {
                return;
            }

            var hwnd = WindowNative.GetWindowHandle(window);
            var windowId = Win32Interop.GetWindowIdFromWindow(hwnd);
            var appWindow = AppWindow.GetFromWindowId(windowId);
            appWindow.SetIcon(iconPath);
        }
        catch (Exception)
        {
        }
    }

    private static string? ResolveWindowIconPath()
    {
        // Uses the same two-stage lookup as the viewer assets, beside the executable and then
        // under the metadata project directory. Returns null when neither file exists.
        var packagedAsset = Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico");
        if (File.Exists(packagedAsset))
        {
            return packagedAsset;
        }

        var projectDir = GetAssemblyMetadata("PygmyWinProjectDirectory");
        if (!string.IsNullOrWhiteSpace(projectDir))
        {
            var projectIcon = Path.Combine(projectDir, "Assets", "AppIcon.ico");
            if (File.Exists(projectIcon))
            {
                return projectIcon;
            }
        }

        return null;
    }

    private void SetStatus(string? message)
    {
        // The status text is always visible. A null or blank message shows "Ready" instead of an
        // empty bar.
        if (string.IsNullOrWhiteSpace(message))
        {
            StatusTextBlock.Text = "Ready";
            StatusTextBlock.Visibility = Visibility.Visible;
            return;
        }

        StatusTextBlock.Text = message;
        StatusTextBlock.Visibility = Visibility.Visible;
    }

    public void ReportUnhandledException(string phase, Exception exception)
    {
        // Reports the exception on the status bar and to telemetry. The error dialog is started
        // without awaiting, so this method returns immediately.
        SetStatus(phase + ": " + exception.Message);
        _telemetry.TrackException(phase, exception, _currentFilePath);
        _ = ShowErrorDialogAsync(phase, exception);
    }

    private void ConfigureFileWatcher(string filePath)
    {
        // Any previous watcher is torn down first, so at most one file is watched at a time.
        DisposeFileWatcher();

        var directory = Path.GetDirectoryName(filePath);
        var fileName = Path.GetFileName(filePath);

        // A path with no directory or no file name part gets no watcher at all.
        if (string.IsNullOrWhiteSpace(directory) || string.IsNullOrWhiteSpace(fileName))
        {
            return;
        }

        // The filter is the exact file name in its directory, without subdirectories. Including
        // FileName in NotifyFilter lets renames and deletes of that file raise events too.
        _fileWatcher = new FileSystemWatcher(directory, fileName)
        {
            NotifyFilter = NotifyFilters.FileName
                           | NotifyFilters.Size
                           | NotifyFilters.LastWrite
                           | NotifyFilters.CreationTime,
            IncludeSubdirectories = false,
            EnableRaisingEvents = true
        };

        _fileWatcher.Changed += OnWatchedFileChanged;
        _fileWatcher.Created += OnWatchedFileChanged;
        _fileWatcher.Deleted += OnWatchedFileChanged;
        _fileWatcher.Renamed += OnWatchedFileRenamed;
    }

    private void DisposeFileWatcher()
    {
        if (_fileWatcher is null)
        {
            return;
        }

        // Raising is turned off before the handlers are unhooked and the watcher is disposed. The
        // null check and reset make repeated calls harmless.
        _fileWatcher.EnableRaisingEvents = false;
        _fileWatcher.Changed -= OnWatchedFileChanged;
        _fileWatcher.Created -= OnWatchedFileChanged;
        _fileWatcher.Deleted -= OnWatchedFileChanged;
        _fileWatcher.Renamed -= OnWatchedFileRenamed;
        _fileWatcher.Dispose();
        _fileWatcher = null;
    }

    private void OnWatchedFileChanged(object sender, FileSystemEventArgs e)
    {
        // Watcher events arrive on a worker thread, so the button change is queued to the UI
        // thread. Any change only reveals Reload, and reloading is left to the user.
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Normal, ShowReloadButton);
    }

    private void OnWatchedFileRenamed(object sender, RenamedEventArgs e)
    {
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Normal, ShowReloadButton);
    }

    private void ShowReloadButton()
    {
        ReloadButton.Visibility = Visibility.Visible;
        ReloadButton.IsEnabled = true;
    }

    private void HideReloadButton()
    {
        ReloadButton.IsEnabled = false;
        ReloadButton.Visibility = Visibility.Collapsed;
    }

    private void RefreshOpenInVsButton()
    {
        // Installed instances are queried on every refresh.
        var hasVisualStudio = _visualStudioSsisIntegrationService.GetInstalledVisualStudios().Count > 0;
        var extension = Path.GetExtension(_currentFilePath);
        var isSupportedFile = string.Equals(extension, ".dtsx", StringComparison.OrdinalIgnoreCase)
                              || string.Equals(extension, ".dtproj", StringComparison.OrdinalIgnoreCase);
        // The button is always visible. It is enabled only for .dtsx or .dtproj files, not .ispac,
        // and only when at least one Visual Studio instance is installed.
        OpenInVsButton.Visibility = Visibility.Visible;
        OpenInVsButton.IsEnabled = isSupportedFile && hasVisualStudio;
    }

    private void RefreshExecuteButton()
    {
        // Execute needs a path, a file that still exists on disk, and a package context reported
        // by the viewer.
        ExecuteButton.IsEnabled = !string.IsNullOrWhiteSpace(_currentFilePath)
                                  && File.Exists(_currentFilePath)
                                  && _currentPackageContext is not null;
    }

    private void RefreshRecentFilesMenu(IReadOnlyList<string>? recentFiles = null)
    {
        var values = recentFiles ?? _recentFilesStore.Load();
        // Each label number is the entry's 1-based position, matching the digit shortcuts. Catalog
        // entries display as "Project (Folder on Server)" and files as "name (directory)".
        RecentFilesListView.ItemsSource = values
            .Select((entry, index) => RecentFilesStore.TryDecodeCatalogProject(entry, out var catalogProject)
                ? new RecentFileEntry(
                    entry,
                    $"{index + 1}",
                    $"{catalogProject.ProjectName} ({catalogProject.FolderName} on {catalogProject.Connection.Server})",
                    "\uE968",
                    catalogProject)
                : new RecentFileEntry(
                    entry,
                    $"{index + 1}",
                    Path.GetFileName(entry) + " (" + Path.GetDirectoryName(entry) + ")",
                    GetRecentFileGlyph(entry),
                    null))
            .ToList();
        // The recent-items panel is collapsed when the list is empty.
        RecentItemsPanel.Visibility = values.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private static string GetRecentFileGlyph(string filePath)
    {
        // The extension is lower-cased first, so matching is case-insensitive. .dtsx and any
        // unlisted extension share the default glyph.
        return Path.GetExtension(filePath).ToLowerInvariant() switch
        {
            ".dtproj" => "\uE8F1",
            ".ispac" => "\uE7B8",
            _ => "\uE8A5"
        };
    }

    private async Task<VisualStudioInstance?> ResolveVisualStudioInstanceAsync(
        IReadOnlyList<VisualStudioInstance> visualStudios,
        string? targetServerVersion = null)
    {
        var preferredVisualStudio = ResolvePreferredVisualStudio(visualStudios);
        // The preferred instance is chosen if it supports the target, or on its own when no target
        // is given. Otherwise the first instance that supports the target is used.
        var instanceToUse = FindVisualStudioForTarget(visualStudios, targetServerVersion, preferredVisualStudio);
        if (instanceToUse is not null)
        {
            return instanceToUse;
        }

        // With exactly one installed instance, it is returned without asking, even if it failed
        // the target check above.
        if (visualStudios.Count == 1)
        {
            return visualStudios[0];
        }

        var dialogResult = await ShowVisualStudioInstanceDialogAsync(
            visualStudios,
            preferredVisualStudio,
            targetServerVersion);
        // A null dialog result means the user canceled, and it is passed back as null.
        if (dialogResult is null)
        {
            return null;
        }

        var selectedVisualStudio = dialogResult.VisualStudio
            ?? throw new InvalidOperationException("No Visual Studio installation was selected.");

        // Only an explicit remember choice updates the stored preference.
        if (dialogResult.RememberChoice)
        {
            _visualStudioPreferenceStore.Save(selectedVisualStudio.InstanceId);
        }

        return selectedVisualStudio;
    }

    /// <summary>
    /// Always shows the instance dialog, even for a single instance. The target version is derived
    /// from the package extension; when none is derived, the pinned-version dialog asks for one,
    /// and canceling it throws OperationCanceledException. The chosen target is saved into the
    /// package's profile, and the project name is the file name without its extension.
    /// </summary>
    private async Task<StandaloneProjectCreationDialogResult?> ResolveStandaloneProjectCreationOptionsAsync(
        string packagePath,
        IReadOnlyList<VisualStudioInstance> visualStudios)
    {
        var preferredVisualStudio = ResolvePreferredVisualStudio(visualStudios);
        var dialogResult = await PackagePasswordSheetDialog.ShowVisualStudioInstanceDialogAsync(
            Content.XamlRoot,
            visualStudios,
            preferredVisualStudio);
        if (dialogResult is null)
        {
            return null;
        }

        var selectedVisualStudio = dialogResult.VisualStudio
            ?? throw new InvalidOperationException("No Visual Studio installation was selected.");
        var defaultTargetServerVersion = DetermineTargetSqlServerVersion(Path.GetExtension(packagePath));
        var targetServerVersion = defaultTargetServerVersion
               ?? await ShowPinnedTargetServerVersionDialogAsync(visualStudios, preferredVisualStudio)
               ?? throw new OperationCanceledException("Package execution canceled.");
        var savedProfile = _executionProfileStore.Load(packagePath);
        savedProfile.TargetServerVersion = targetServerVersion;
        _executionProfileStore.Save(packagePath, savedProfile);

        if (dialogResult.RememberChoice)
        {
            _visualStudioPreferenceStore.Save(selectedVisualStudio.InstanceId);
        }

        return new StandaloneProjectCreationDialogResult(selectedVisualStudio, Path.GetFileNameWithoutExtension(packagePath), targetServerVersion, null);
    }

    private async Task<bool> ConfirmUnverifiedPackagePasswordAsync(
        string packagePath,
        PackagePasswordValidationResult validationResult,
        string password)
    {
        // The dialog receives a probe callback so it can re-check the password against the package
        // itself.
        var result = _packagePasswordSheetDialog.ShowPackagePasswordConfirmationDialog(
            Content.XamlRoot,
            packagePath,
            validationResult.Message ?? "The password could not be verified before opening the package.",
            "Open",
            "Cancel",
            () => ProbePackagePasswordAsync(packagePath, password));
        // The status is set from the first result when it is the secondary button or a cancel. The
        // method returns true only when the awaited final result is Primary.
        if (result is CancellableTwoButtonDialogResult.WithSecondary or CancellableTwoButtonDialogResult.Canceled)
        {
            SetStatus("Password required.");
        }

        return await WaitForTwoButtonDialogResultAsync(result) == ContentDialogResult.Primary;
    }

    private VisualStudioInstance? ResolvePreferredVisualStudio(
        IReadOnlyList<VisualStudioInstance> visualStudios)
    {
        // Matches the stored instance id case-insensitively against the installed list. An id that
        // no longer matches any installed instance is cleared from the store.
        var preferredInstanceId = _visualStudioPreferenceStore.Load();
        if (string.IsNullOrWhiteSpace(preferredInstanceId))
        {
            return null;
        }

        var preferredVisualStudio = visualStudios
            .FirstOrDefault(instance => string.Equals(instance.InstanceId, preferredInstanceId, StringComparison.OrdinalIgnoreCase));
        if (preferredVisualStudio is not null)
        {
            return preferredVisualStudio;
        }

        _visualStudioPreferenceStore.Clear();
        return null;
    }

    private TargetSqlServerVersionOption ResolvePreferredTargetServerVersion(
        string? defaultTargetServerVersion,
        IReadOnlyList<TargetSqlServerVersionOption> targetServerVersions)
    {
        var preferredTargetServerVersion = _visualStudioPreferenceStore.LoadTargetServerVersion();
        // The fallback order is the stored preference, the caller's default, the "SQLServer2022"
        // option, and finally the last option in the list, which requires a non-empty list. For
        // example, with a stored value absent from the list and no default, "SQLServer2022" is
        // used if it is listed.
        var targetServerVersion = FindTargetServerVersionOption(targetServerVersions, preferredTargetServerVersion)
               ?? FindTargetServerVersionOption(targetServerVersions, defaultTargetServerVersion)
               ?? FindTargetServerVersionOption(targetServerVersions, "SQLServer2022")
               ?? targetServerVersions[^1];

        // A stored preference missing from the offered options is cleared so it stops being tried.
        if (!string.IsNullOrWhiteSpace(preferredTargetServerVersion)
            && !targetServerVersions.Any(option => string.Equals(
                option.Value,
                preferredTargetServerVersion,
                StringComparison.OrdinalIgnoreCase)))
        {
            _visualStudioPreferenceStore.ClearTargetServerVersion();
        }

        return targetServerVersion;
    }

    private static TargetSqlServerVersionOption? FindTargetServerVersionOption(
        IReadOnlyList<TargetSqlServerVersionOption> targetServerVersions,
        string? value)
    {
        // A blank value matches nothing. Other values match an option's Value case-insensitively.
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return targetServerVersions.FirstOrDefault(option => string.Equals(option.Value, value, StringComparison.OrdinalIgnoreCase));
    }

    private static VisualStudioInstance? FindVisualStudioForTarget(
        IReadOnlyList<VisualStudioInstance> visualStudios,
        string? targetServerVersion,
        VisualStudioInstance? preferredVisualStudio)
    {
        // With no target, the preferred instance is returned unchanged, and it may be null.
        if (string.IsNullOrWhiteSpace(targetServerVersion))
        {
            return preferredVisualStudio;
        }

        if (preferredVisualStudio is not null
            && VisualStudioSsisIntegrationService.SupportsTargetServerVersion(preferredVisualStudio, targetServerVersion))
        {
            return preferredVisualStudio;
        }

        return visualStudios.FirstOrDefault(instance =>
            VisualStudioSsisIntegrationService.SupportsTargetServerVersion(instance, targetServerVersion));
    }
}
