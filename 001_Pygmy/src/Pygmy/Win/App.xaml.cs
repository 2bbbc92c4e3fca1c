/*
 * Starts a WinUI desktop app, creates the main window on launch and opens the first supported
 * package or project file it finds in the activation data or command line. Unhandled UI and
 * background exceptions all pass through one reporting method. Before the main window exists, that
 * method sends them to telemetry and a standalone error window. Afterwards, it hands them to the
 * main window through its dispatcher. A failure in InitializeComponent is held in a field and
 * reported in OnLaunched once a window is available.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Windows.AppLifecycle;
using Windows.ApplicationModel.Activation;
using Windows.Storage;

namespace Pygmy.Win;

public partial class App : Application
{
    private MainWindow? _window;
    /// <summary>
    /// Holds a constructor-time failure until OnLaunched can report it, then is cleared so it is
    /// reported once.
    /// </summary>
    private Exception? _startupException;
    private readonly DesktopTelemetryService _telemetry = new();
    /// <summary>
    /// Captured on the thread that constructs the App, so the standalone error window can later be
    /// shown on that UI thread from any thread.
    /// </summary>
    private readonly DispatcherQueue _dispatcherQueue = DispatcherQueue.GetForCurrentThread();

    public App()
    {
        // Registered before InitializeComponent so the handlers are already in place during XAML
        // loading.
        RegisterUnhandledExceptionHandlers();

        try
        {
            InitializeComponent();
        }
        catch (Exception ex)
        {
            _startupException = ex;
            _telemetry.TrackException("Startup initialization", ex);
            // Not awaited because a constructor cannot await; with no window yet, nothing else
            // would flush this report.
            _ = _telemetry.FlushAsync();
        }
    }

    protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
    {
        MainWindow window;

        try
        {
            // Reuses the existing window if OnLaunched runs again.
            _window ??= new MainWindow();
            window = _window;
            window.Activate();
        }
        catch (Exception ex)
        {
            _telemetry.TrackException("Startup failed", ex);
            _ = _telemetry.FlushAsync();
            // No usable main window exists, so the error is shown in a window built in code, and
            // the return skips opening a file.
            ShowStandaloneErrorWindow("Startup failed", ex);
            return;
        }

        if (_startupException is not null)
        {
            window.ReportUnhandledException("Startup initialization", _startupException);
            _startupException = null;
        }

        // Wrapped so a failure while opening the file is reported instead of left as an unobserved
        // task fault.
        _ = RunSafelyAsync(() => window.OpenInitialFileAsync(ResolveActivationFilePath(args)), "Open initial file");
    }

    private void RegisterUnhandledExceptionHandlers()
    {
        UnhandledException += (_, e) =>
        {
            // Marking it handled lets the app keep running after a UI exception.
            e.Handled = true;
            ReportUnhandledException("Unhandled UI exception", e.Exception);
        };

        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            // SetObserved stops the runtime from treating the faulted task as unhandled.
            e.SetObserved();
            ReportUnhandledException("Unhandled background exception", e.Exception);
        };

        AppDomain.CurrentDomain.UnhandledException += (_, _) =>
        {
        };
    }

    private async Task RunSafelyAsync(Func<Task> operation, string phase)
    {
        try
        {
            await operation();
        }
        catch (Exception ex)
        {
            ReportUnhandledException(phase, ex);
        }
    }

    /// <summary>
    /// Once the main window exists, reports go through its dispatcher queue to reach the UI thread.
    /// Before that, telemetry (written at once, as no window will flush it) and a standalone window,
    /// shown on the UI thread the app started on, are used.
    /// </summary>
    private void ReportUnhandledException(string phase, Exception exception)
    {
        if (_window is not null)
        {
            // Enqueued because this can run off the UI thread, for example from an unobserved task
            // exception.
            _window.DispatcherQueue.TryEnqueue(() => _window.ReportUnhandledException(phase, exception));
            return;
        }

        _telemetry.TrackException(phase, exception);
        _ = _telemetry.FlushAsync();
        _dispatcherQueue.TryEnqueue(() => ShowStandaloneErrorWindow(phase, exception));
    }

    private static void ShowStandaloneErrorWindow(string title, Exception exception)
    {
        var window = new Window
        {
            Title = title
        };

        var panel = new StackPanel
        {
            Padding = new Thickness(20),
            Spacing = 12
        };

        panel.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 20,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
        });

        panel.Children.Add(new TextBlock
        {
            Text = exception.Message,
            TextWrapping = TextWrapping.Wrap
        });

        var scrollViewer = new ScrollViewer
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
        };

        panel.Children.Add(scrollViewer);
        window.Content = panel;
        window.Activate();
    }

    /// <summary>
    /// Tries sources in order: file activation, then the launch Arguments string, then each command
    /// line argument after the executable path. The first existing file with a supported extension
    /// wins, as a full path. Returns null when none qualifies.
    /// </summary>
    private static string? ResolveActivationFilePath(Microsoft.UI.Xaml.LaunchActivatedEventArgs? launchArgs)
    {
        if (TryGetFileActivatedPath(AppInstance.GetCurrent().GetActivatedEventArgs(), out var activatedPath))
        {
            return activatedPath;
        }

        if (TryGetLaunchArgumentPath(launchArgs?.Arguments, out var launchArgumentPath))
        {
            return launchArgumentPath;
        }

        foreach (var argument in Environment.GetCommandLineArgs().Skip(1))
        {
            if (IsSupportedFile(argument))
            {
                return Path.GetFullPath(argument);
            }
        }

        return null;
    }

    private static bool TryGetFileActivatedPath(AppActivationArguments activationArguments, out string? filePath)
    {
        filePath = null;

        // Only file activations carry a file list; launches and other activation kinds fall
        // through to the argument checks.
        if (activationArguments.Kind != ExtendedActivationKind.File || activationArguments.Data is not IFileActivatedEventArgs fileArgs)
        {
            return false;
        }

        foreach (var item in fileArgs.Files)
        {
            // Items that are not StorageFile, such as folders, are skipped.
            if (item is StorageFile storageFile && IsSupportedFile(storageFile.Path))
            {
                filePath = storageFile.Path;
                return true;
            }
        }

        return false;
    }

    private static bool TryGetLaunchArgumentPath(string? arguments, out string? filePath)
    {
        filePath = null;
        if (string.IsNullOrWhiteSpace(arguments))
        {
            return false;
        }

        // The whole string is treated as one path with surrounding spaces and quotes removed: "
        // \"C:\\x\\p.dtsx\"  " becomes C:\x\p.dtsx. A string holding several arguments fails the
        // existence check.
        var candidate = arguments.Trim().Trim('"');
        if (!IsSupportedFile(candidate))
        {
            return false;
        }

        filePath = Path.GetFullPath(candidate);
        return true;
    }

    private static bool IsSupportedFile(string? path)
    {
        // Relative paths are checked against the current directory, matching how GetFullPath
        // resolves them afterwards.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return false;
        }

        var extension = Path.GetExtension(path);
        // Case-insensitive, so .DTSX is accepted; a path with no extension yields an empty string
        // and matches none.
        return string.Equals(extension, ".dtsx", StringComparison.OrdinalIgnoreCase)
            || string.Equals(extension, ".dtproj", StringComparison.OrdinalIgnoreCase)
            || string.Equals(extension, ".ispac", StringComparison.OrdinalIgnoreCase);
    }
}
