/*
 * Opens .dtsx, .dtproj and .ispac files and shows them in a WebView2 viewer page inside a
 * maximized main window. An open runs under a one-slot semaphore: the file is read, encrypted
 * packages are decrypted with a cached or prompted password, and project files gather their
 * referenced files. The result is serialized to JSON and posted to the viewer once its document
 * has loaded. Navigation events keep a loaded flag that decides whether the viewer must be
 * navigated again before a post. Buttons and keyboard accelerators lead into the open, reload,
 * convert-to-project, open-in-IDE and execute flows, which share the current file path and catalog
 * source.
 */
using System;
using System.Buffers.Binary;
using Microsoft.UI.Xaml;
using System.Collections.Generic;
using System.Net.Http;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Windows.Storage;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using WinRT.Interop;

namespace Pygmy.Win;

public sealed partial class MainWindow : Window
{
/// <summary>
/// The four stores built in the constructor are all handed this one settings instance.
/// </summary>
private readonly PygmyAppSettings _appSettings = new(null);
private readonly VisualStudioSsisIntegrationService _visualStudioSsisIntegrationService = new();
private readonly DtexecExecutionService _dtexecExecutionService = new();
private readonly DesktopTelemetryService _telemetry = new();
/// <summary>
/// Keys are full paths compared case-insensitively, so two spellings of one path that differ only
/// in case share an entry. Values are disposed when SetPackagePassword or RemovePackagePassword
/// replaces or drops them.
/// </summary>
private readonly Dictionary<string, System.Security.SecureString> _packagePasswords = new(StringComparer.OrdinalIgnoreCase);
private readonly Dictionary<string, System.Security.SecureString> _executionPasswords = new(StringComparer.OrdinalIgnoreCase);
/// <summary>
/// One source per running execution. The stop accelerator only claims the key while this set holds
/// at least one entry.
/// </summary>
private readonly HashSet<CancellationTokenSource> _activeExecutionCancellations = new();
/// <summary>
/// Initial count 1 and maximum 1, so only one open runs at a time. SemaphoreSlim is not reentrant,
/// so code that already holds it must not call OpenFileAsync.
/// </summary>
private readonly SemaphoreSlim _openFileSemaphore = new(1, 1);

public MainWindow()
{
_recentFilesStore = new RecentFilesStore(_appSettings);
_visualStudioPreferenceStore = new VisualStudioPreferenceStore(_appSettings);
_executionProfileStore = new ExecutionProfileStore(_appSettings);
_catalogConnectionStore = new SsisCatalogConnectionStore(_appSettings);
_dtexecLocator = new DtexecLocator();
InitializeComponent();
// Not awaited, so the window is not held up by the cleanup, and any exception it throws is not
// observed here.
_ = Task.Run(VisualStudioDebugService.CleanupStaleExecutions);

// Maximize window on open
var hwnd = WindowNative.GetWindowHandle(this);
// The HWND is turned into a WindowId to reach the AppWindow. Only an OverlappedPresenter has
// Maximize, so a window with any other presenter keeps its default size.
var windowId = Win32Interop.GetWindowIdFromWindow(hwnd);
var appWindow = AppWindow.GetFromWindowId(windowId);
if (appWindow.Presenter is OverlappedPresenter presenter)
presenter.Maximize();

Title = BuildWindowTitle();
TrySetWindowIcon();
RefreshCurrentFileContextMenu();
RefreshRecentFilesMenu();

Closed += MainWindow_Closed;
}

/// <summary>
/// A given path goes straight to OpenFileAsync, which takes the semaphore itself. With no path, the
/// empty viewer is loaded under the semaphore unless a file or catalog project was opened first, so
/// an earlier open is not replaced by a blank page.
/// </summary>
public async Task OpenInitialFileAsync(string? filePath)
{
if (!string.IsNullOrWhiteSpace(filePath))
{
await OpenFileAsync(filePath, "commandLine");
return;
}

// Taken only on this branch, because OpenFileAsync above acquires the same semaphore and holding
// it there would block forever.
await _openFileSemaphore.WaitAsync();
try
{
if (_currentFilePath is not null || _currentCatalogSource is not null)
return;

await EnsureViewerInitializedAsync();
await EnsureViewerDocumentLoadedAsync();
}
finally
{
_openFileSemaphore.Release();
}
}

private async Task EnsureViewerReadyAsync()
{
// A second call returns here, so the host mapping and the three event handlers are set up only
// once and events are not handled twice.
if (ViewerWebView.CoreWebView2 is not null)
{
return;
}

await ViewerWebView.EnsureCoreWebView2Async(await CreateWebViewEnvironmentAsync());
// Requests to https URLs on the viewer host name are served from the local asset folder, with the
// Allow access kind.
ViewerWebView.CoreWebView2.SetVirtualHostNameToFolderMapping(ViewerHostName, ResolveViewerAssetPath(), CoreWebView2HostResourceAccessKind.Allow);
ViewerWebView.CoreWebView2.NavigationStarting += ViewerWebView_NavigationStarting;
ViewerWebView.CoreWebView2.DOMContentLoaded += ViewerWebView_DOMContentLoaded;
ViewerWebView.CoreWebView2.WebMessageReceived += ViewerWebView_WebMessageReceived;
}

private static async Task<CoreWebView2Environment> CreateWebViewEnvironmentAsync()
{
// WebView2 keeps its profile data under the user's local application data folder. CreateDirectory
// does nothing when the folder already exists.
string userDataFolder = Path.Combine(
Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
"Welrerio",
"Pygmy");
Directory.CreateDirectory(userDataFolder);

var options = new CoreWebView2EnvironmentOptions();
// A null browser folder makes WebView2 use the installed runtime rather than a bundled one.
return await CoreWebView2Environment.CreateWithOptionsAsync(null, userDataFolder, options);
}

/// <summary>
/// Every check and the whole payload build happen before any window state changes. A missing file,
/// an unsupported type or a cancelled password prompt therefore leaves the current view as it was.
/// Failures go to the status bar and telemetry, and the finally block always releases the
/// semaphore.
/// </summary>
private async Task OpenFileAsync(string filePath, string sourceKind)
{
await _openFileSemaphore.WaitAsync();
try
{
if (!File.Exists(filePath))
{
SetStatus("File not found: " + filePath);
return;
}

if (!IsSupportedFile(filePath))
{
SetStatus("WELRERIO Pygmy supports .dtsx, .dtproj, and .ispac files.");
return;
}

await EnsureViewerInitializedAsync();

// The full path is the single key used for recent files, the file watcher and the title text.
var normalizedPath = Path.GetFullPath(filePath);
var payload = await PrepareDesktopPackagePayloadAsync(normalizedPath);
if (payload is null)
return;

ClearCatalogSource();
_currentFilePath = normalizedPath;
_currentPackageContext = null;
RefreshCurrentFileContextMenu();
ConfigureFileWatcher(normalizedPath);
HideReloadButton();
RefreshOpenInVsButton();
RefreshConvertToProjectButton();
RefreshExecuteButton();
CurrentFileTextBlock.Text = normalizedPath;
await LoadDesktopPackagePayloadAsync(payload);
RefreshRecentFilesMenu(_recentFilesStore.Add(normalizedPath));
// Telemetry is fire-and-forget so it cannot delay or fail the open.
_ = _telemetry.TrackFileOpenedAsync(normalizedPath, sourceKind);
}
catch (Exception ex)
{
SetStatus("Failed to open package: " + ex.Message);
_telemetry.TrackException("Open package", ex, filePath);
}
finally
{
_openFileSemaphore.Release();
}
}

private async Task NavigateViewerAsync()
{
await EnsureViewerInitializedAsync();
// This host name (ViewerHostName) is served through the folder mapping set in EnsureViewerInitializedAsync.
const string url = "https://appassets.pygmy.local/index.html?host=pygmy";
ViewerWebView.Source = new Uri(url);
}

/// <summary>
/// A .dtsx goes through decryption and a .dtproj gathers its related files; any other supported
/// file is passed on as raw bytes. Null means the user cancelled a password prompt or the
/// encryption cannot be handled, and the open is abandoned.
/// </summary>
private async Task<DesktopPackagePayload?> PrepareDesktopPackagePayloadAsync(string filePath)
{
var content = await File.ReadAllBytesAsync(filePath);

if (string.Equals(Path.GetExtension(filePath), ".dtsx", StringComparison.OrdinalIgnoreCase))
{
content = await PrepareDtsxContentAsync(filePath, content);
if (content is null)
{
return null;
}
}

IReadOnlyList<DesktopRelatedProjectFilePayload> relatedFiles = Array.Empty<DesktopRelatedProjectFilePayload>();
if (string.Equals(Path.GetExtension(filePath), ".dtproj", StringComparison.OrdinalIgnoreCase))
{
var readProjectResult = await ReadRelatedProjectFilesAsync(filePath, content);
if (readProjectResult is null)
{
return null;
}

relatedFiles = readProjectResult;
}

return BuildDesktopPackagePayload(filePath, content, relatedFiles);
}

/// <summary>
/// The package is first read without a password, then with a cached one, and only then is the user
/// prompted. After a correct entry, reopening the same path decrypts from the cache with no dialog.
/// If the cached password stops working, it is dropped and the dialog appears again. Any status not
/// handled below returns the bytes exactly as read.
/// </summary>
private async Task<byte[]?> PrepareDtsxContentAsync(string filePath, byte[] content)
{
// Normalized here as well, because related-project files reach this method with paths built by
// Path.Combine, and the cache keys are full paths.
filePath = Path.GetFullPath(filePath);
var readResult = SsisEncryptedPackageReader.Read(content);
if (readResult.Status == EncryptedPackageReadStatus.PasswordRequired)
{
readResult = TryDecryptWithCachedPassword(filePath, content);
}

if (readResult.Status == EncryptedPackageReadStatus.PasswordRequired)
{
var prompt = await ShowPackagePasswordDialogAsync(filePath, content);
if (prompt is null)
{
return null;
}

// The prompted password is cached so later reloads of this path skip the dialog.
SetPackagePassword(filePath, prompt.Password);
return prompt.Content;
}

if (readResult.Status == EncryptedPackageReadStatus.Decrypted)
{
return readResult.Content;
}

// These two statuses cannot be solved with a password, so the user sees the reader's message and
// the open stops.
if (readResult.Status is EncryptedPackageReadStatus.RsaKeyRequired or EncryptedPackageReadStatus.UnsupportedEncryption)
{
await ShowMessageDialogAsync("Unable to open encrypted package", readResult.ErrorMessage ?? "The package encryption format is not supported.");
return null;
}

return content;
}

/// <summary>
/// An invalid cached password is removed and reported as PasswordRequired, which sends the caller
/// on to the prompt instead of failing.
/// </summary>
private EncryptedPackageReadResult TryDecryptWithCachedPassword(string filePath, byte[] content)
{
if (!_packagePasswords.TryGetValue(filePath, out var securePassword))
{
return new EncryptedPackageReadResult(EncryptedPackageReadStatus.PasswordRequired, null);
}

// The reader takes a plain string, so the secure copy is converted just for this call.
var password = ConvertSecureStringToString(securePassword);
var result = SsisEncryptedPackageReader.Read(content, password);
if (result.Status == EncryptedPackageReadStatus.InvalidPassword)
{
RemovePackagePassword(filePath);
return new EncryptedPackageReadResult(EncryptedPackageReadStatus.PasswordRequired, null);
}

return result;
}

private async Task<PackagePasswordDialogResult?> ShowPackagePasswordDialogAsync(string filePath, byte[] content)
{
// The dialog is rebuilt and shown again after each rejected password or error, keeping the message
// and info texts that say why; only a non-primary result leaves the loop, returning null.
var message = "The package cannot be opened.";
var info = "This package is password-protected. Enter a password to decrypt and open it.\r\nThis password might be different from the Data Protection Password used in SQL Server 2005.";
while (true)
{
var passwordBox = new PasswordBox
{
PlaceholderText = "Password",
Width = 320
};

// Checked by default, so unless the user chooses the decrypt-only option, the entered password is
// also applied by ChangePasswords below.
var reapplyPasswordRadio = new RadioButton
{
Content = "Use the protection password also to decrypt the package",
GroupName = "PackagePasswordUsage",
IsChecked = true
};
var decryptOnlyRadio = new RadioButton
{
Content = "Use the password only to decrypt Pygmy visualization",
GroupName = "PackagePasswordUsage"
};
var messageText = new TextBlock
{
Text = message
};
var infoText = new TextBlock
{
Text = info,
Margin = new Thickness(0, 0, 0, 12)
};
var panel = new StackPanel { Spacing = 12, Width = 520 }
.WithChildren(
messageText,
infoText,
reapplyPasswordRadio,
decryptOnlyRadio,
passwordBox);

var dialog = await ShowUiMessageDialogAsync(
"Pygmy Visualization Password",
panel,
DesktopMessageDialogType.Input);

if (dialog.Result == DesktopMessageDialogResult.Primary)
{
var password = passwordBox.Password ?? string.Empty;
try
{
// Reading first means a wrong password is reported before any password rewrite is attempted.
var result = SsisEncryptedPackageReader.Read(content, password);
if (result.Status == EncryptedPackageReadStatus.InvalidPassword)
{
message = $"{Path.GetFileNameWithoutExtension(filePath)} -- The password is incorrect. Try again with a different password.";
passwordBox.Password = string.Empty;
continue;
}

EncryptedPackageReadResult? updatedContentResult = null;
// With the decrypt-only option chosen, no rewrite is done and the result carries null for the
// updated content.
if (!decryptOnlyRadio.IsChecked.GetValueOrDefault())
{
updatedContentResult = SsisEncryptedPackagePasswordWriter.ChangePasswords(content, password, legacyKeyDerivation: true);
}

return new PackagePasswordDialogResult(password, result.Content, updatedContentResult);
}
catch (InvalidDataException)
{
message = $"{Path.GetFileNameWithoutExtension(filePath)} -- Incorrect format.";
passwordBox.Password = string.Empty;
continue;
}
catch (PasswordReapplyException e)
{
if (e.InnerException is null)
{
message = $"{Path.GetFileNameWithoutExtension(filePath)} -- {e.Message}";
}
else
{
message = $"{Path.GetFileNameWithoutExtension(filePath)} -- {e.Message} ({e.InnerException.Message})";
}

passwordBox.Password = string.Empty;
// When the inner failure is a password-required read, the info text leaves out the inner message.
// Any other inner failure has its message appended.
if (e.InnerException is SsisEncryptedPackageReadException { Status: EncryptedPackageReadStatus.PasswordRequired })
{
info = $"{Path.GetFileNameWithoutExtension(filePath)}{Environment.NewLine}{e.Message}{Environment.NewLine}Try it with a different password.";
continue;
}

info = $"{Path.GetFileNameWithoutExtension(filePath)}{Environment.NewLine}{e.Message} ({e.InnerException?.Message}){Environment.NewLine}Try it with a different password.";
continue;
}
}

return null;
}
}

/// <summary>
/// Removing first disposes the old SecureString. Assigning straight over it would drop it without
/// disposing it.
/// </summary>
private void SetPackagePassword(string filePath, string password)
{
RemovePackagePassword(filePath);
_packagePasswords[filePath] = ConvertStringToSecureString(password);
}

private void RemovePackagePassword(string filePath)
{
if (_packagePasswords.Remove(filePath, out var oldPassword))
{
oldPassword.Dispose();
}
}

/// <summary>
/// Waiting for the viewer document means the page is in place to receive the posted JSON.
/// </summary>
private async Task LoadDesktopPackagePayloadAsync(DesktopPackagePayload payload)
{
await EnsureViewerDocumentLoadedAsync();
var message = JsonSerializer.Serialize(payload);
ViewerWebView.CoreWebView2.PostWebMessageAsJson(message);
}

/// <summary>
/// The flag is cleared by NavigationStarting and set by the DOMContentLoaded handler attached in
/// EnsureViewerReadyAsync. When it is already set, no navigation happens.
/// </summary>
private async Task EnsureViewerDocumentLoadedAsync()
{
if (_viewerDocumentLoaded)
{
return;
}

// RunContinuationsAsynchronously keeps the awaiting code from running inline inside the WebView2
// event handler.
var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

void OnDomContentLoaded(CoreWebView2 sender, CoreWebView2DOMContentLoadedEventArgs args)
{
// DOMContentLoaded and a successful NavigationCompleted may both fire. TrySetResult makes the
// second one harmless.
completion.TrySetResult();
}

void OnNavigationCompleted(CoreWebView2 sender, CoreWebView2NavigationCompletedEventArgs args)
{
if (args.IsSuccess)
{
completion.TrySetResult();
return;
}

completion.TrySetException(new InvalidOperationException($"Viewer navigation failed with {args.WebErrorStatus}."));
}

// The handlers are attached before navigating so that a fast load is not missed. The finally block
// detaches them so later navigations do not touch a completed source.
ViewerWebView.CoreWebView2.DOMContentLoaded += OnDomContentLoaded;
ViewerWebView.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
try
{
await NavigateViewerAsync();
await completion.Task;
}
finally
{
ViewerWebView.CoreWebView2.DOMContentLoaded -= OnDomContentLoaded;
ViewerWebView.CoreWebView2.NavigationCompleted -= OnNavigationCompleted;
}
}

/// <summary>
/// Each payload gets a fresh 32-digit hex GUID ("N" format, no hyphens), so a reload of the same
/// file still carries a new id.
/// </summary>
private static DesktopPackagePayload BuildDesktopPackagePayload(
string filePath,
byte[] content,
IReadOnlyList<DesktopRelatedProjectFilePayload> relatedFiles)
{
return new DesktopPackagePayload(
"dtsx/load",
Path.GetFileName(filePath),
Convert.ToBase64String(content),
Guid.NewGuid().ToString("N"),
relatedFiles);
}

/// <summary>
/// When the project has no directory or fails to parse, the result is an empty list, so the project
/// still opens without its related files. The case-insensitive set removes duplicate entries, and
/// Project.params is always requested.
/// </summary>
private async Task<IReadOnlyList<DesktopRelatedProjectFilePayload>?> ReadRelatedProjectFilesAsync(string projectPath, byte[] projectContent)
{
var projectDirectory = Path.GetDirectoryName(projectPath);

if (string.IsNullOrWhiteSpace(projectDirectory))
{
return Array.Empty<DesktopRelatedProjectFilePayload>();
}

HashSet<string> referencedPaths;

try
{
using var stream = new MemoryStream(projectContent, writable: false);
var parser = new DtsxParser.DtprojParser();
var document = parser.Parse(stream, projectPath);
referencedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

foreach (var packageReference in document.Project.Packages)
{
if (!string.IsNullOrWhiteSpace(packageReference.EntryPath))
{
referencedPaths.Add(packageReference.EntryPath);
}
}

foreach (var connectionManagerPath in document.Project.ConnectionManagerPaths)
{
if (!string.IsNullOrWhiteSpace(connectionManagerPath))
{
referencedPaths.Add(connectionManagerPath);
}
}

referencedPaths.Add("Project.params");
}
catch (Exception)
{
return Array.Empty<DesktopRelatedProjectFilePayload>();
}

return await ReadProjectFilesAsync(projectDirectory, referencedPaths);
}

/// <summary>
/// Paths are sorted case-insensitively so the related files arrive in a stable order. Entries that
/// resolve outside the project folder, such as "../x.dtsx", and files that do not exist are
/// skipped. Nested .dtsx files get the same password handling, and a cancelled prompt abandons the
/// whole project.
/// </summary>
private async Task<IReadOnlyList<DesktopRelatedProjectFilePayload>> ReadProjectFilesAsync(string projectDirectory, IEnumerable<string> relativePaths)
{
var relatedFiles = new List<DesktopRelatedProjectFilePayload>(relativePaths.Count());

foreach (var relativePath in relativePaths.OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
{
var normalizedRelativePath = NormalizeProjectRelativePath(relativePath);
if (string.IsNullOrWhiteSpace(normalizedRelativePath))
{
continue;
}

var absolutePath = Path.GetFullPath(Path.Combine(projectDirectory, normalizedRelativePath.Replace('/', Path.DirectorySeparatorChar)));
if (!IsPathInsideDirectory(absolutePath, projectDirectory) || !File.Exists(absolutePath))
{
continue;
}

var content = await File.ReadAllBytesAsync(absolutePath);
if (string.Equals(Path.GetExtension(absolutePath), ".dtsx", StringComparison.OrdinalIgnoreCase))
{
content = await PrepareDtsxContentAsync(absolutePath, content);

if (content is null)
{
return null;
}
}

relatedFiles.Add(new DesktopRelatedProjectFilePayload(normalizedRelativePath, Convert.ToBase64String(content)));
}

return relatedFiles;
}

/// <summary>
/// Example: " \Packages\Load.dtsx " becomes " /Packages/Load.dtsx ", then "/Packages/Load.dtsx"
/// after Trim, then "Packages/Load.dtsx" after TrimStart.
/// </summary>
private static string NormalizeProjectRelativePath(string relativePath)
{
return relativePath.Replace('\\', '/').Trim().TrimStart('/');
}

private static bool IsPathInsideDirectory(string path, string directory)
{
// A single trailing separator is forced onto the directory so that "C:\Proj" becomes "C:\Proj\".
// That prefix no longer matches a sibling such as "C:\Project2\a.dtsx".
var fullDirectoryPath = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
return Path.GetFullPath(path).StartsWith(fullDirectoryPath, StringComparison.OrdinalIgnoreCase);
}

private void ViewerWebView_NavigationStarting(CoreWebView2 sender, CoreWebView2NavigationStartingEventArgs args)
{
_viewerDocumentLoaded = false;
}

private void ViewerWebView_DOMContentLoaded(CoreWebView2 sender, CoreWebView2DOMContentLoadedEventArgs args)
{
_viewerDocumentLoaded = true;
}

private async Task ReloadCurrentFileAsync()
{
// A catalog source takes precedence over the file path, because a catalog project is reloaded from
// its source.
if (_currentCatalogSource is not null)
{
await OpenCatalogProjectAsync(_currentCatalogSource, "reload");
return;
}

if (string.IsNullOrWhiteSpace(_currentFilePath))
{
return;
}

await OpenFileAsync(_currentFilePath, "reload");
}

private async void OpenButton_Click(SplitButton sender, SplitButtonClickEventArgs e)
{
await OpenFileFromPickerAsync();
}

private async void OpenFileKeyboardAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
{
args.Handled = true;
await OpenFileFromPickerAsync();
}

private async void OpenFromCatalogKeyboardAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
{
args.Handled = true;
await OpenFromCatalogAsync();
}

private async void OpenFileMenuButton_Click(object sender, RoutedEventArgs e)
{
OpenFlyout.Hide();
await OpenFileFromPickerAsync();
}

private async void OpenFromCatalogMenuButton_Click(object sender, RoutedEventArgs e)
{
OpenFlyout.Hide();
await OpenFromCatalogAsync();
}

private async void ReloadButton_Click(object sender, RoutedEventArgs e)
{
await ReloadCurrentFileAsync();
}

private async void ReloadKeyboardAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
{
// With nothing open the key is left unhandled, so other handlers can still receive it.
if (string.IsNullOrWhiteSpace(_currentFilePath) && _currentCatalogSource is null)
{
return;
}

args.Handled = true;
await ReloadCurrentFileAsync();
}

/// <summary>
/// Builds a separate scroll bar that mirrors a ScrollViewer in both directions.
/// </summary>
private static ScrollBar CreateLogVerticalScrollBar(ScrollViewer viewer, string accessibleName)
{
var scrollBar = new ScrollBar
{
Orientation = Microsoft.UI.Xaml.Controls.Orientation.Vertical,
IndicatorMode = ScrollingIndicatorMode.MouseIndicator,
SmallChange = 24,
Width = 16,
Margin = new Thickness(0, 0, 0, 20)
};

AutomationProperties.SetName(scrollBar, accessibleName);

// Example: a viewport of 300 and a scrollable height of 900 give Maximum 900, ViewportSize 300 and
// LargeChange 300, and the bar is visible. A zero viewport falls back to a ViewportSize of 1,
// LargeChange never drops below 20, and the bar is collapsed when there is nothing to scroll.
void UpdateState()
{
var range = viewer.ScrollableHeight;
scrollBar.Minimum = 0;
scrollBar.Maximum = Math.Max(0, range);
scrollBar.ViewportSize = viewer.ViewportHeight > 0 ? viewer.ViewportHeight : 1;
scrollBar.LargeChange = Math.Max(20, viewer.ViewportHeight);
scrollBar.Value = Math.Clamp(viewer.VerticalOffset, scrollBar.Minimum, scrollBar.Maximum);
scrollBar.Visibility = range > 0 ? Visibility.Visible : Visibility.Collapsed;
}

scrollBar.Scroll += (_, args) =>
{
// Animation is disabled so the content jumps straight to the bar's value. The resulting
// ViewChanged then runs UpdateState, which re-syncs the bar.
viewer.ChangeView(null, args.NewValue, null, disableAnimation: true);
};

viewer.ViewChanged += (_, args) => UpdateState();
viewer.SizeChanged += (_, _) => UpdateState();
// Content and size changes can alter ScrollableHeight or ViewportHeight without a scroll, so these
// callbacks keep the bar's range current.
viewer.RegisterPropertyChangedCallback(ScrollViewer.ScrollableHeightProperty, (_, _) => UpdateState());
viewer.RegisterPropertyChangedCallback(ScrollViewer.ViewportHeightProperty, (_, _) => UpdateState());
viewer.Loaded += (_, _) => UpdateState();

return scrollBar;
}

private static Task LoadProfileTaskIconAsync(Image image, DesktopProfileTask task)
{
// LoadTaskIconAsync is the fuller loader: "img:" keys inside the viewer assets and inline SVG.
return LoadTaskIconAsync(task, image);
}

private void RefreshConvertToProjectButton()
{
// Path.GetExtension returns null for a null path, so the button is hidden when neither catalog
// content nor an .ispac file is current.
var isPackageFile = _currentCatalogContent is not null ||
string.Equals(Path.GetExtension(_currentFilePath), ".ispac", StringComparison.OrdinalIgnoreCase);
ConvertToProjectButton.Visibility = isPackageFile ? Visibility.Visible : Visibility.Collapsed;
}

private async void ConvertToProjectButton_Click(object sender, RoutedEventArgs e)
{
await ConvertToProjectAsync();
}

/// <summary>
/// Catalog content, .ispac and .dtsx each have their own conversion path; any other extension, such
/// as .dtproj, does nothing. The button is re-enabled in finally, and the new project is opened
/// there as well, so the early returns inside try still lead to the open. openPathAfterConversion
/// is set only on success.
/// </summary>
private async Task ConvertToProjectAsync()
{
string? openPathAfterConversion = null;

try
{
ConvertToProjectButton.IsEnabled = false;

if (_currentCatalogContent is not null && _currentCatalogSource is not null)
{
// If the catalog copy is already the loaded file, the conversion gets null content. Otherwise the
// copy is loaded first and its decoded, possibly decrypted, bytes are passed on.
var catalogAlreadyLoaded = string.Equals(
_currentFilePath,
_currentCatalogSource.SuggestedFilePath,
StringComparison.OrdinalIgnoreCase);
byte[]? catalogContentForConversion = null;

if (!catalogAlreadyLoaded)
{
var normalizedPath = Path.GetFullPath(_currentCatalogSource.SuggestedFilePath);
var payload = await PrepareDesktopPackagePayloadAsync(normalizedPath);
if (payload is null)
return;

_currentFilePath = normalizedPath;
_currentPackageContext = null;
RefreshCurrentFileContextMenu();
ConfigureFileWatcher(normalizedPath);
HideReloadButton();
RefreshOpenInVsButton();
RefreshConvertToProjectButton();
RefreshExecuteButton();
CurrentFileTextBlock.Text = normalizedPath;
await LoadDesktopPackagePayloadAsync(payload);
catalogContentForConversion = Convert.FromBase64String(payload.ContentBase64);
}

var suggestedFileName = Path.GetFileNameWithoutExtension(_currentCatalogSource.SuggestedFilePath);
var convertResult = await ConvertIspacToProjectAsync(
_currentCatalogSource.SuggestedFilePath,
suggestedFileName,
catalogContentForConversion);

if (convertResult is null)
return;

openPathAfterConversion = convertResult.Value.ProjectPath;
return;
}

if (_currentFilePath is null)
return;

var extension = Path.GetExtension(_currentFilePath);

if (string.Equals(extension, ".ispac", StringComparison.OrdinalIgnoreCase))
{
var ispacResult = await ConvertIspacToProjectAsync(_currentFilePath, Path.GetFileNameWithoutExtension(_currentFilePath));

if (ispacResult is null)
return;

openPathAfterConversion = ispacResult.Value.ProjectPath;
return;
}

if (!string.Equals(extension, ".dtsx", StringComparison.OrdinalIgnoreCase))
return;

string? packagePassword = null;

// An encrypted .dtsx needs its password for conversion. A null answer from the prompt means
// cancel.
if (DtsxProtectionInspector.Inspect(_currentFilePath).IsEncrypted)
{
packagePassword = await PromptForPackagePasswordAsync(_currentFilePath);

if (packagePassword is null)
return;
}

var result = await DtsxConvertService.ConvertToProjectAsync(_currentFilePath, null, packagePassword: packagePassword);

if (result is not null)
openPathAfterConversion = result.Value.ProjectPath;
return;
}
catch (Exception ex)
{
SetStatus("Failed to convert to project: " + ex.Message);
}
finally
{
ConvertToProjectButton.IsEnabled = true;

if (openPathAfterConversion is not null)
await OpenFileAsync(openPathAfterConversion, "convertedProject");
}
}

private void StopExecutionKeyboardAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
{
// The key is only claimed while executions are running, so at other times it stays available to
// other handlers.
if (_activeExecutionCancellations.Count == 0)
{
return;
}

args.Handled = true;
CancelActiveExecutions();
}

private async void OpenInVsButton_Click(object sender, RoutedEventArgs e)
{
await OpenInVisualStudioAsync();
}

private async Task OpenInVisualStudioAsync()
{
// The file may have been moved or deleted since it was opened, so the button state is refreshed
// instead of trying to open it.
if (string.IsNullOrWhiteSpace(_currentFilePath) || !File.Exists(_currentFilePath))
{
RefreshOpenInVsButton();
return;
}

var extension = Path.GetExtension(_currentFilePath);
var isDtsx = string.Equals(extension, ".dtsx", StringComparison.OrdinalIgnoreCase);
var isDtproj = string.Equals(extension, ".dtproj", StringComparison.OrdinalIgnoreCase);
if (!isDtsx && !isDtproj)
{
return;
}

var visualStudios = _visualStudioSsisIntegrationService.GetInstalledVisualStudios();

if (visualStudios.Count == 0)
{
await ShowMessageDialogAsync(
"Visual Studio not found",
"Install a Visual Studio instance with SSIS Projects support to use 'Open in VS'.");
return;
}

try
{
if (isDtproj)
{
// Resolve the target server version from the project file itself so the right
// Visual Studio instance can be picked before we hand the project off to it.
var targetServerVersion = _visualStudioSsisIntegrationService.GetProjectTargetServerVersion(_currentFilePath);

// A null instance from the picker or the creation dialog means the user cancelled, and nothing is
// opened.
var selectedVisualStudio = await ResolveVisualStudioInstanceAsync(visualStudios, targetServerVersion);

if (selectedVisualStudio is null)
{
return;
}

_visualStudioSsisIntegrationService.OpenInVisualStudio(selectedVisualStudio, _currentFilePath);
_ = _telemetry.TrackVisualStudioOpenedAsync(_currentFilePath, selectedVisualStudio, targetServerVersion, false);
SetStatus($"Opening {Path.GetFileName(_currentFilePath)} in {selectedVisualStudio.DisplayName}...");
return;
}

// A .dtsx is opened through the project that contains it. When no project is found, the user can
// create a standalone project around the package.
var projectReference = _visualStudioSsisIntegrationService.FindProjectForPackage(_currentFilePath);
VisualStudioInstance? visualStudio;

if (projectReference is null)
{
var creationOptions = await ShowStandaloneProjectCreationDialogAsync(visualStudios, _currentFilePath);

if (creationOptions is null)
{
return;
}

visualStudio = creationOptions.VisualStudio;
projectReference = _visualStudioSsisIntegrationService.CreateProjectForStandalonePackage(
_currentFilePath,
visualStudio,
new SsisProjectCreationOptions(
creationOptions.ProjectName,
creationOptions.TargetServerVersion,
creationOptions.Password));
}
else
{
visualStudio = await ResolveVisualStudioInstanceAsync(visualStudios, projectReference.TargetServerVersion);

if (visualStudio is null)
{
return;
}
}

_visualStudioSsisIntegrationService.OpenInVisualStudio(visualStudio, projectReference.LaunchPath);
_ = _telemetry.TrackVisualStudioOpenedAsync(_currentFilePath, visualStudio, projectReference.TargetServerVersion, projectReference.WasCreated);
var projectFileName = Path.GetFileName(projectReference.LaunchPath);
SetStatus(projectReference.WasCreated
? $"Created {projectFileName} and opened it in {visualStudio.DisplayName}."
: $"Opening {projectFileName} in {visualStudio.DisplayName}...");
}
catch (Exception ex)
{
SetStatus(isDtsx ? $"Failed to prepare or open the SSIS project: {ex.Message}" : $"Failed to open Visual Studio: {ex.Message}");
_telemetry.TrackException("OpenInVisualStudio", ex, _currentFilePath);
}
}

private async void ExecuteButton_Click(SplitButton sender, SplitButtonClickEventArgs e)
{
// The split button's main part, the accelerator and the Execute menu item all open the dialog in
// Execute mode. Validate and Profile have their own menu items.
await OpenExecuteDialogAsync(DtexecRunMode.Execute);
}

private async void ExecuteKeyboardAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
{
args.Handled = true;
await OpenExecuteDialogAsync(DtexecRunMode.Execute);
}

private async void ExecuteMenuItem_Click(object sender, RoutedEventArgs e)
{
await OpenExecuteDialogAsync(DtexecRunMode.Execute);
}

private async void ValidateMenuItem_Click(object sender, RoutedEventArgs e)
{
await OpenExecuteDialogAsync(DtexecRunMode.Validate);
}

private async void ProfileMenuItem_Click(object sender, RoutedEventArgs e)
{
await OpenExecuteDialogAsync(DtexecRunMode.Profile);
}
}
