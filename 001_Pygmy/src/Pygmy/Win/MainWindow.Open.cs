/*
 * Provides shared dialog and file-input helpers for the main window. A dialog helper maps a
 * ContentDialog result to a small outcome type. Another reports a failure to show a dialog as null
 * rather than throwing. The About box reads its version and build date from the running assembly.
 * Drag and drop accepts storage items, picks a supported file from them, and resolves a dropped
 * folder to the project or package inside it.
 */
using System.Reflection;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;

namespace Pygmy.Win;

internal enum DesktopMessageDialogType
{
    Message,
    Input
}

internal enum DesktopMessageDialogResult
{
    None,
    Primary,
    Secondary
}

internal static class PanelExtensions
{
    /// <summary>
    /// Returns the same panel, so creation and filling fit in one expression.
    /// </summary>
    public static StackPanel WithChildren(this StackPanel panel, params UIElement[] children)
    {
        foreach (var child in children)
        {
            panel.Children.Add(child);
        }

        return panel;
    }
}

/// <summary>The About dialog: product, version and the date of the build.</summary>
internal static class DesktopAboutDialog
{
    /// <summary>
    /// Shows no updated date.
    /// </summary>
    public static Task ShowAsync(XamlRoot xamlRoot, string version, Window owner) => ShowAsync(xamlRoot, version, null, owner);

    public static async Task ShowAsync(XamlRoot xamlRoot, string? version, string? updated, Window owner)
    {
        var panel = new StackPanel { Spacing = 6 }.WithChildren(
            new TextBlock { Text = "WELRERIO Pygmy", FontSize = 20, FontWeight = FontWeights.SemiBold },
            new TextBlock { Text = "View, run, validate and profile SSIS packages." },
            new TextBlock { Text = "Version " + (version ?? "unknown") + (updated is null ? "" : " (updated " + updated + ")"), Opacity = 0.8 });
        await new ContentDialog
        {
            XamlRoot = xamlRoot ?? owner.Content.XamlRoot,
            Title = "About",
            Content = panel,
            CloseButtonText = "OK",
            DefaultButton = ContentDialogButton.Close
        }.ShowAsync();
    }
}

/// <summary>The file jobs of the main window: picker, drop, message dialogs, catalog source state.</summary>
public sealed partial class MainWindow
{
    private sealed record DesktopMessageDialogOutcome(DesktopMessageDialogResult Result);

    private async Task<DesktopMessageDialogOutcome> ShowUiMessageDialogAsync(string title, UIElement content, DesktopMessageDialogType type)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = RootGrid.XamlRoot,
            Title = title,
            Content = content,
            PrimaryButtonText = "OK",
            CloseButtonText = type == DesktopMessageDialogType.Input ? "Cancel" : null,
            DefaultButton = ContentDialogButton.Primary
        };
        // Closing with Cancel or Escape maps to None.
        return new DesktopMessageDialogOutcome(await dialog.ShowAsync() switch
        {
            ContentDialogResult.Primary => DesktopMessageDialogResult.Primary,
            ContentDialogResult.Secondary => DesktopMessageDialogResult.Secondary,
            _ => DesktopMessageDialogResult.None
        });
    }

    /// <summary>A question with two answers; null when the dialog could not be shown.</summary>
    private async Task<ContentDialogResult?> ShowMessageDialogAsync(string title, string message, string primaryButtonText, string closeButtonText)
    {
        // Showing can throw, for example while another ContentDialog is already open; that case
        // gives null.
        try
        {
            return await new ContentDialog
            {
                XamlRoot = RootGrid.XamlRoot,
                Title = title,
                Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
                PrimaryButtonText = primaryButtonText,
                CloseButtonText = closeButtonText,
                DefaultButton = ContentDialogButton.Primary
            }.ShowAsync();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Both are cleared together, because the catalog bytes belong to the catalog source.
    /// </summary>
    private void ClearCatalogSource()
    {
        _currentCatalogSource = null;
        _currentCatalogContent = null;
    }

    /// <summary>
    /// Example: server srv, folder Finance, project Loads gives srv/SSISDB/Finance/Loads.
    /// </summary>
    private static string FormatCatalogSourceLabel(string server, string folderName, string projectName) =>
        $"{server}/SSISDB/{folderName}/{projectName}";

    private static (string? version, string updated) ResolveDesktopAssemblyVersionInfo()
    {
        var assembly = Assembly.GetExecutingAssembly();
        // The build date is the assembly file's last write time. When the assembly has no file
        // location, the current time is used.
        var written = !string.IsNullOrEmpty(assembly.Location) && File.Exists(assembly.Location)
            ? File.GetLastWriteTimeUtc(assembly.Location)
            : DateTime.UtcNow;
        // The version is null when the assembly carries none. In the date format, '/' is replaced
        // by the current culture's date separator.
        return (assembly.GetName().Version?.ToString(), written.ToString("dd/MM/yyyy"));
    }

    private void RequestExecutionCancellation(CancellationTokenSource cancellation)
    {
        try
        {
            // The run may end and dispose its source at the same moment, so the cancel can race
            // with disposal.
            cancellation.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The run has already ended and released its source.
        }
    }

    private static bool CanAcceptDrop(DataPackageView dataView) => dataView.Contains(StandardDataFormats.StorageItems);

    /// <summary>The first dropped package, project or project file; otherwise the first item's path.</summary>
    private static async Task<string?> GetDropPathAsync(DataPackageView dataView)
    {
        var items = await dataView.GetStorageItemsAsync();
        // Falls back to the first item of any kind, which can be a folder or an unsupported file.
        return items.OfType<StorageFile>().FirstOrDefault(candidate => IsSupportedFile(candidate.Path))?.Path
            ?? items.FirstOrDefault()?.Path;
    }

    /// <summary>A dropped folder opens the project in it (.dtproj, then .ispac, then a package); a file stays as dropped.</summary>
    private static Task<string?> ResolveDropSelectionAsync(string dropPath)
    {
        // Runs on the thread pool. For a folder, the patterns are tried in order, and within one
        // pattern the name that sorts first ignoring case wins; only the top level is searched.
        // Example: A.dtproj and b.dtsx give A.dtproj. A path that is not a folder, or a folder
        // with no match, gives null.
        return Task.Run(() => Directory.Exists(dropPath)
            ? new[] { "*.dtproj", "*.ispac", "*.dtsx" }
                .Select(pattern => Directory.EnumerateFiles(dropPath, pattern).Order(StringComparer.OrdinalIgnoreCase).FirstOrDefault())
                .FirstOrDefault(path => path is not null)
            : null);
    }
}
