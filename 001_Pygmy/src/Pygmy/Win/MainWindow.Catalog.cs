/*
 * Opens a project from an SSIS catalog and converts .ispac files and packages into project
 * folders. A download saves the project bytes under a cache path built from the server, folder and
 * project names, marks the file read-only, and loads it into the viewer. After that, the current
 * file, the catalog source and the last catalog client are updated. Recent catalog projects
 * reconnect first, asking for a password only with SQL Server authentication. One client is kept
 * as the last one, and a replaced client is disposed only when the shown project no longer uses
 * it.
 */
using System.Security;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Pygmy.Win;

/// <summary>Opening projects from an SSIS catalog, and converting packages and .ispac files to projects.</summary>
public sealed partial class MainWindow
{
    private sealed partial record CatalogProjectSource
    {
        /// <summary>Where the downloaded .ispac is kept: the app's catalog cache, by server, folder and project.</summary>
        public string SuggestedFilePath => Path.Combine(
            Path.GetTempPath(),
            "Welrerio",
            "Pygmy",
            "Catalog",
            SafeName(Client.Options.Server),
            SafeName(FolderName),
            SafeName(ProjectName) + ".ispac");

        /// <summary>
        /// Replaces each character that is invalid in a file name with '_'. For example, a server
        /// named host\inst becomes host_inst.
        /// </summary>
        private static string SafeName(string name) =>
            string.Concat(name.Select(character => Path.GetInvalidFileNameChars().Contains(character) ? '_' : character));
    }

    private async Task OpenFromCatalogAsync()
    {
        // Null when the user cancels the picker, and then nothing is opened.
        var source = await PickCatalogProjectAsync();
        if (source is not null)
        {
            await OpenCatalogProjectAsync(source, "catalog");
        }
    }

    /// <summary>Downloads the project's .ispac (catalog.get_project), shows it read-only and adds it to the recent list.</summary>
    private async Task OpenCatalogProjectAsync(CatalogProjectSource source, string sourceKind)
    {
        // Lets only one open run at a time. It is released in finally, so a failure or an early
        // return still frees it.
        await _openFileSemaphore.WaitAsync();
        try
        {
            SetStatus($"Downloading {source.FolderName} / {source.ProjectName} from {source.Client.Options.Server}...");
            var content = await source.Client.GetProjectAsync(source.FolderName, source.ProjectName, CancellationToken.None);
            var path = source.SuggestedFilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // A previous download of the same project was left read-only, and writing over a
            // read-only file would throw. The attribute is cleared first.
            if (File.Exists(path))
            {
                File.SetAttributes(path, FileAttributes.Normal);
            }

            await File.WriteAllBytesAsync(path, content);
            File.SetAttributes(path, FileAttributes.ReadOnly);
            await EnsureViewerInitializedAsync();
            var payload = await PrepareDesktopPackagePayloadAsync(path);
            // When no payload can be prepared, the current file and catalog state stay as they
            // were, although the new bytes are already on disk.
            if (payload is null)
            {
                return;
            }

            DisposeFileWatcher();
            _currentFilePath = path;
            // Set before SetLastCatalogClient. ReleaseCatalogClient skips the client that the
            // current source uses, so the new source must already be current for the old client to
            // be disposed and the new one kept.
            _currentCatalogSource = source;
            _currentCatalogContent = content;
            _currentPackageContext = null;
            SetLastCatalogClient(source.Client);
            _catalogConnectionStore.Save(source.Client.Options);
            RefreshCurrentFileContextMenu();
            HideReloadButton();
            RefreshOpenInVsButton();
            RefreshConvertToProjectButton();
            RefreshExecuteButton();
            CurrentFileTextBlock.Text = FormatCatalogSourceLabel(source.Client.Options.Server, source.FolderName, source.ProjectName);
            await LoadDesktopPackagePayloadAsync(payload);
            RefreshRecentFilesMenu(_recentFilesStore.AddCatalogProject(
                new SsisCatalogRecentProject(source.Client.Options, source.FolderName, source.ProjectName)));
            // Telemetry is not awaited, so its result cannot hold up or fail the open.
            _ = _telemetry.TrackFileOpenedAsync(path, sourceKind);
        }
        catch (Exception ex)
        {
            // Any failure, from download to load, ends here as a status message.
            SetStatus("Failed to open the catalog project: " + SsisCatalogClient.DescribeError(ex));
            _telemetry.TrackException("Open catalog project", ex);
        }
        finally
        {
            _openFileSemaphore.Release();
        }
    }

    /// <summary>Reconnects with the stored connection (asking for the SQL Server password) and opens the project.</summary>
    private async Task OpenRecentCatalogProjectAsync(SsisCatalogRecentProject project)
    {
        SecureString? password = null;
        if (project.Connection.Authentication == SsisCatalogAuthentication.SqlServer)
        {
            // Null means the user cancelled the prompt, and nothing is opened.
            password = await PromptCatalogPasswordAsync(project);
            if (password is null)
            {
                return;
            }
        }

        SsisCatalogClient client;
        // Disposes the SecureString once the client is built. With Windows authentication it is
        // null, which using allows.
        using (password)
        {
            // The existing client is reused only when its options equal the stored connection and
            // no password was asked for. A SQL Server login always gets a new client with the new
            // password.
            client = _catalogClient is { } existing && existing.Options == project.Connection && password is null
                ? existing
                : new SsisCatalogClient(project.Connection, password);
        }

        await OpenCatalogProjectAsync(new CatalogProjectSource(client, project.FolderName, project.ProjectName), "recentCatalogProject");
    }

    /// <summary>Keeps the client as the last connected one, releasing the one it replaces.</summary>
    private void SetLastCatalogClient(SsisCatalogClient client)
    {
        // Passing the client that is already last changes nothing, so it is never disposed by its
        // own replacement.
        if (!ReferenceEquals(_catalogClient, client))
        {
            ReleaseCatalogClient(_catalogClient);
            _catalogClient = client;
        }
    }

    /// <summary>Disposes a client unless the catalog project shown still uses it.</summary>
    private void ReleaseCatalogClient(SsisCatalogClient? client)
    {
        // A null client is ignored.
        if (client is not null && !ReferenceEquals(_currentCatalogSource?.Client, client))
        {
            client.Dispose();
        }
    }

    /// <summary>Extracts the .ispac into a new project folder under a folder the user picks.</summary>
    private async Task<SsisProjectConversionResult?> ConvertIspacToProjectAsync(string ispacPath, string suggestedName, byte[]? content = null)
    {
        // The picker is bound to this window's handle before it is shown; desktop WinUI pickers
        // need that.
        var picker = new FolderPicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary, FileTypeFilter = { "*" } };
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        var folder = await picker.PickSingleFolderAsync();
        if (folder is null)
        {
            return null;
        }

        // The project goes into the directory GetAvailableDirectory returns for the picked folder
        // plus the suggested name.
        var projectDirectory = DtsxConvertService.GetAvailableDirectory(Path.Combine(folder.Path, suggestedName));
        var result = await DtsxConvertService.ConvertIspacToProjectAsync(ispacPath, suggestedName, projectDirectory, content);
        SetStatus($"Converted to {result.ProjectPath}.");
        return result;
    }

    /// <summary>Asks for the package password until the validator accepts it or the user cancels.</summary>
    private async Task<string?> PromptForPackagePasswordAsync(string packagePath)
    {
        var message = new TextBlock { Text = "This package is protected with a password. Enter it to convert the package.", TextWrapping = TextWrapping.Wrap };
        var passwordBox = new PasswordBox { PlaceholderText = "Password", Width = 320 };
        // The same text block and password box are reused each time round, so the dialog shows the
        // error text and an empty box after a wrong password.
        while (true)
        {
            var dialog = await ShowUiMessageDialogAsync(
                Path.GetFileName(packagePath),
                new StackPanel { Spacing = 12 }.WithChildren(message, passwordBox),
                DesktopMessageDialogType.Input);
            if (dialog.Result != DesktopMessageDialogResult.Primary)
            {
                return null;
            }

            var password = passwordBox.Password;
            // Only an Invalid result asks again; any other validation result accepts the password.
            if (SsisPackagePasswordValidator.Validate(packagePath, password) != PackagePasswordValidationResult.Invalid)
            {
                return password;
            }

            message.Text = "The password is incorrect. Try again with a different password.";
            passwordBox.Password = string.Empty;
        }
    }
}
