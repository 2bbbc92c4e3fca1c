/*
 * Saves an execution output session's visible log to a text file the user picks, runs the package
 * through the DTEXEC execution service, and shows failures in a dialog. RunAsync may first prepare
 * a Visual Studio debug command, streams output through QueueLogLine, and turns cancellation or a
 * start failure into a result instead of an exception. Its UI and shared-state updates are posted
 * to the owner's dispatcher queue. The outputWindowClosed flag then decides whether only the main
 * status is updated, and whether the token source is disposed and closedCompletion completed
 * there.
 */
#pragma warning disable MVVMTK0034
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Xml.Linq;
using System.Net.Http.Headers;
using System.Data.Common;
using System.Data.SqlTypes;
using System.Security.Cryptography;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Input;
using WinRT.Interop;
using DtsxParser;
using Microsoft.Data.SqlClient;
using Microsoft.UI.Input;
using Microsoft.Windows.AppLifecycle;
using VirtualKey = Windows.System.VirtualKey;
using VirtualKeyModifiers = Windows.System.VirtualKeyModifiers;

namespace Pygmy.Win;

public sealed partial class MainWindow : Window
{
    private sealed partial class ExecutionOutputSession
    {
        private async void SaveLog()
        {
            // The text is read before the picker is awaited, so lines added while the dialog is
            // open are not saved.
            string logText = VisibleText();
            try
            {
                FileSavePicker picker = new();
                // For example, a validation of "Load.dtsx" suggests "Validation-Load-" followed by
                // the start time as yyyyMMdd-HHmmss.
                picker.SuggestedFileName = $"{(request.ValidateOnly ? "Validation" : "Execution")}-{Path.GetFileNameWithoutExtension(request.Target.PackageDisplayName)}-{startedAt:yyyyMMdd-HHmmss}";
                picker.FileTypeChoices.Add("Text file", new List<string> { ".txt" });
                // A desktop WinUI app must tie the picker to a window handle, or the picker cannot
                // be shown.
                InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(outputWindow));
                StorageFile? file = await picker.PickSaveFileAsync();
                // Cancelling the picker gives null, so nothing is written and no feedback is
                // shown.
                if (file is null)
                    return;

                await FileIO.WriteTextAsync(file, logText);
                ExportFeedback(saveLogButton, "Saved");
                // Explorer has its own error handling because the file is already saved by this
                // point.
                try
                {
                    // The /select switch opens the folder with the saved file highlighted; the
                    // quotes keep paths with spaces intact.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        Arguments = "/select,\"" + file.Path + "\"",
                        UseShellExecute = true
                    });
                }
                catch (Exception exception)
                {
                    await ShowErrorAsync("Could not open File Explorer", exception);
                }
            }
            catch (Exception exception)
            {
                await ShowErrorAsync("Could not save log", exception);
            }
        }

        private async Task<int> RunAsync()
        {
            DtexecExecutionResult result;
            // The same id links the started and completed telemetry events for this run.
            Guid executionId = Guid.NewGuid();
            Stopwatch stopwatch = Stopwatch.StartNew();
            // Telemetry is not awaited, so it cannot delay or fail the run.
            _ = owner._telemetry.TrackExecutionStartedAsync(executionId, request);
            string? errorType = null;
            try
            {
                using PreparedDebugExecution? prepared = request.Engine == PackageExecutionEngine.VisualStudioDebug
                    ? await VisualStudioDebugService.PrepareAsync(request, cts.Token)
                    : null;
                // For the debug engine, the prepared command replaces the session's command; the
                // using declaration disposes the preparation when the try block ends.
                if (prepared is not null)
                    command = prepared.Command;

                // Dtexec runs in the package's source folder, and each output line goes to
                // QueueLogLine.
                result = await owner._dtexecExecutionService.ExecuteAsync(command, Path.GetDirectoryName(request.Target.SourcePath), QueueLogLine, cts.Token);
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                // The filter catches only cancellation of this session's token; any other
                // OperationCanceledException falls to the general handler below with exit code -1.
                result = new DtexecExecutionResult(DtexecExecutionService.CanceledExitCode, true);
            }
            catch (Exception exception)
            {
                // An exit code of -1 marks a failure to start. The error line is queued to the
                // dispatcher because this code may be running off the UI thread.
                result = new DtexecExecutionResult(-1, cts.IsCancellationRequested);
                errorType = exception.GetType().Name;
                owner.DispatcherQueue.TryEnqueue(() => AddLine(new DtexecOutputLine(DateTimeOffset.Now, "Failed to start " + request.RunnerDisplayName + ": " + exception.Message, DtexecOutputSeverity.Error, IsDtexecFeedback: false)));
            }

            stopwatch.Stop();
            // The exception type name is sent only when starting failed, and null otherwise.
            owner._telemetry.TrackExecutionCompletedAsync(executionId, request, result, stopwatch.Elapsed, null, errorType);
            // Ending the run, removing the token source from the owner's list and stopping the
            // timer all happen on the dispatcher thread.
            owner.DispatcherQueue.TryEnqueue(() =>
            {
                running = false;
                owner._activeExecutionCancellations.Remove(cts);
                elapsedTimer.Stop();
                if (!outputWindowClosed)
                {
                    progressBar.IsIndeterminate = false;
                    progressBar.Visibility = Visibility.Collapsed;
                    executionStatusText.Text = string.Empty;
                    // The message is logged as Information only for exit code 0 without
                    // cancellation. It is the app's line, not DTEXEC's, so the outcome ignores it.
                    AddLine(new DtexecOutputLine(DateTimeOffset.Now, result.Canceled ? "Execution canceled." : $"{request.RunnerDisplayName} exited with code {result.ExitCode}.", result.ExitCode == 0 && !result.Canceled ? DtexecOutputSeverity.Information : DtexecOutputSeverity.Error, IsDtexecFeedback: false));
                    // For example, a title ending "(Load.dtsx)" becomes "(Load.dtsx - 14:05:09)".
                    // TrimEnd removes every trailing ')' before the time is added.
                    outputWindow.Title = $"{outputWindow.Title.TrimEnd(')')} - {DateTime.Now:HH:mm:ss})";
                    actionButton.Content = "Close";
                }

                // The main window's status is set even when the output window is already closed.
                owner.SetStatus(result.Canceled ? request.RunnerDisplayName + " canceled." : result.ExitCode == 0 ? request.RunnerDisplayName + " completed successfully." : $"{request.RunnerDisplayName} failed with exit code {result.ExitCode}.");
                // If the window closed mid-run, the token source is disposed and the waiter
                // released here, after the run.
                if (outputWindowClosed)
                {
                    cts.Dispose();
                    closedCompletion.TrySetResult(null);
                }
            });
            // The exit code is returned at once, so the queued UI update may not have run yet.
            return result.ExitCode;
        }

        private async Task ShowErrorAsync(string title, Exception exception)
        {
            // An empty message falls back to the type and HRESULT, for example "IOException
            // (0x80070005)".
            string content = string.IsNullOrWhiteSpace(exception.Message) ? $"{exception.GetType().Name} (0x{exception.HResult:X8})" : exception.Message;
            ContentDialog dialog = new()
            {
                XamlRoot = outputRoot.XamlRoot,
                Title = title,
                Content = content,
                CloseButtonText = "OK"
            };
            await dialog.ShowAsync();
        }
    }
}
#pragma warning restore MVVMTK0034
