/*
 * Nested record types that MainWindow uses to carry data: SSIS catalog projects shown in a
 * filterable list, recent-file entries that point at either a file path or a catalog project, the
 * JSON shape of a package payload with base64 content and related project files, and the results
 * of the package-password and standalone-project dialogs. Only the list item and the recent entry
 * compute anything; the other records just hold values.
 */
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using Windows.Storage;
using Windows.System;
using Windows.UI.Core;
using DtsxParser;
using Microsoft.Data.SqlClient;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using WinRT.Interop;

namespace Pygmy.Win;

public sealed partial class MainWindow : Window
{
    /// <summary>The "dtsx/webviewWarn" message DtsxViewer posts once it shows a payload.</summary>
    private const string LoadCompletedMessage = "Package loaded.";

    private sealed partial record CatalogProjectSource(
        SsisCatalogClient Client,
        string FolderName,
        string ProjectName);

    /// <summary>
    /// Wraps a catalog project with the text a list shows for it and a test against a filter
    /// string.
    /// </summary>
    private sealed record CatalogProjectListItem(SsisCatalogProject Project)
    {
        public string Title => Project.FolderName + " / " + Project.ProjectName;

        public string Details
        {
            get
            {
                // Without a deployment time the suffix reads "Deployment time unknown"; otherwise
                // the time is converted to local time and formatted with the current culture's
                // short "g" pattern.
                var suffix = Project.LastDeployedTime is { } deployed
                    ? "Deployed " + deployed.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture)
                    : "Deployment time unknown";
                // A blank description leaves only the suffix; otherwise the description follows it
                // after " · ".
                return string.IsNullOrWhiteSpace(Project.Description)
                    ? suffix
                    : suffix + " · " + Project.Description;
            }
        }

        /// <summary>
        /// A null or blank filter matches every item; otherwise the trimmed filter is searched
        /// case-insensitively in Title, so "  sales " matches "Finance / Sales".
        /// </summary>
        public bool Matches(string? filter)
            => string.IsNullOrWhiteSpace(filter) ||
               Title.Contains(filter.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private sealed record RecentFileEntry(
        string Entry,
        string NumberLabel,
        string DisplayText,
        string Glyph,
        SsisCatalogRecentProject? CatalogProject)
    {
        /// <summary>
        /// A plain file entry returns Entry unchanged, while a catalog entry builds its label from
        /// the connection's server, folder and project.
        /// </summary>
        public string FullPath => CatalogProject is null
            ? Entry
            : FormatCatalogSourceLabel(
                CatalogProject.Connection.Server,
                CatalogProject.FolderName,
                CatalogProject.ProjectName);
    }

    /// <summary>
    /// The JSON names are set by attribute, so a serializer naming policy does not change them;
    /// LoadId and RelatedFiles may be null.
    /// </summary>
    private sealed record DesktopPackagePayload(
        [property: JsonPropertyName("type")] string Type,
        [property: JsonPropertyName("fileName")] string FileName,
        [property: JsonPropertyName("contentBase64")] string ContentBase64,
        [property: JsonPropertyName("loadId")] string? LoadId,
        [property: JsonPropertyName("relatedFiles")] IReadOnlyList<DesktopRelatedProjectFilePayload>? RelatedFiles);

    private sealed record DesktopRelatedProjectFilePayload(
        [property: JsonPropertyName("path")] string Path,
        [property: JsonPropertyName("contentBase64")] string ContentBase64);

    private sealed record PackagePasswordDialogResult(string Password, byte[] Content, EncryptedPackageReadResult? UpdatedContent);

    private sealed record StandaloneProjectCreationDialogResult(
        VisualStudioInstance VisualStudio,
        string ProjectName,
        string TargetServerVersion,
        string? Password);
}
