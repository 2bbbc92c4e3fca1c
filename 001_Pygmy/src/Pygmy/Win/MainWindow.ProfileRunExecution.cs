/*
 * Runs a profiling session for a package and provides two handlers: one locates a profiled task in
 * the viewer, the other exports run results as CSV. ProfileExecutableAsync may prepare a Visual
 * Studio debug command first, then hands the command to DtexecProfileRunner. Each finished run is
 * queued to the UI dispatcher, added to the shared runs list and rendered. Once the runner
 * returns, it derives an overall exit code and cancel flag for telemetry and marks runs left
 * unstarted after a failure as skipped. Whatever happens, it then queues CompleteProfile. Export
 * reads the CSV rows stored for the selected tab, where the tab after the last run is the
 * performance view.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Pygmy.Win;

public sealed partial class MainWindow
{
   private sealed partial class ProfileRunPresenter
   {
   async Task ProfileExecutableAsync()
   {
      // The same id links the start and completion telemetry events, and the stopwatch times the
      // whole session, including debug preparation.
      Guid executionId = Guid.NewGuid();
      Stopwatch executionStopwatch = Stopwatch.StartNew();
      // Telemetry is not awaited, so a slow or failing send does not hold up the runs.
      _ = owner._telemetry.TrackExecutionStartedAsync(executionId, request);
      int completedRunCount = 0;
      // These stay null unless a branch below sets them; the finally block falls back to exit code
      // -1.
      DtexecExecutionResult? telemetryResult = null;
      string? telemetryErrorType = null;
      try
      {
         // Only the Visual Studio debug engine prepares anything; for other engines this is null,
         // and the using block then disposes nothing.
         PreparedDebugExecution? preparedExecution = request.Engine ==
            PackageExecutionEngine.VisualStudioDebug
               ? await VisualStudioDebugService.PrepareAsync(request, cts.Token)
               : null;
         using (preparedExecution)
         {
            // This overwrites the presenter's command field, so the prepared command is the one
            // later runs see.
            command = preparedExecution?.Command ?? command;
            var profileRunner = new DtexecProfileRunner(
               owner._dtexecExecutionService, profileTasks);
            IReadOnlyList<ProfileRun> completedRuns = await profileRunner.RunAsync(command, request.Target.SourcePath,
               Path.GetDirectoryName(request.Target.SourcePath)!, request.ProfileRuns,
               AppendRunOutput,
               run =>
               {
                  // This counter is updated on the runner's callback thread, not the dispatcher,
                  // so telemetry counts runs even after the window has closed.
                  completedRunCount++;
                  // Add the recorded run before waking Statistics so its comparison
                  // includes every snapshot the requested profile session produced.
                  owner.DispatcherQueue.TryEnqueue(() =>
                  {
                     // The run is recorded before the closed check, so the runs list stays
                     // complete even when nothing is drawn.
                     runs.Add(run);
                     if (windowClosed)
                        return;
                     RenderProfileRun(run);
                     RenderRunTimeline(run.Number);
                     if (performanceRows is not null)
                        RefreshPerformanceRows(runs);
                     (StackPanel Panel, StackPanel Summary, RichTextBlock Output, TabView RunTabs,
                        ScrollViewer Scroll) runView = runViews[run.Number - 1];
                     // Cancellation outranks the exit code, so a canceled run with exit code 0
                     // still shows "canceled".
                     SetRunStatus(run.Number, run.Result.Canceled ? "canceled"
                        : run.Result.ExitCode == 0 ? "success" : "failure");
                     if (runTabs is not null)
                        status.Visibility = Visibility.Collapsed;
                     runView.RunTabs.SelectedIndex = 0;
                  });
               },
               CancellationToken.None,
               cts.Token,
               BeginRun);
            // The first failing run's code wins. With no failures, a short session gives -1: for
            // example, 3 runs requested and 2 completed with code 0.
            ProfileRun? failedRun = completedRuns.FirstOrDefault(run => run.Result.ExitCode != 0);
            int exitCode = failedRun is null
               ? completedRuns.Count == request.ProfileRuns ? 0 : -1
               : failedRun.Result.ExitCode;
            bool canceled = cts.IsCancellationRequested ||
               completedRuns.Any(run => run.Result.Canceled);
            telemetryResult = new DtexecExecutionResult(exitCode, canceled);
            owner.DispatcherQueue.TryEnqueue(() =>
            {
               if (windowClosed)
                  return;
               if (performanceRows is not null)
               {
                  RefreshPerformanceRows(completedRuns);
                  // Tab index ProfileRuns is the performance tab; it is selected only when every
                  // requested run finished uncanceled.
                  if (completedRuns.Count == request.ProfileRuns &&
                      completedRuns.All(run => !run.Result.Canceled))
                     runTabs!.SelectedIndex = request.ProfileRuns;
               }
               if (completedRuns.Count < request.ProfileRuns)
               {
                  ProfileRun? lastRun = completedRuns.LastOrDefault();
                  // Only a non-canceled failure explains the missing runs. For example, if run 2
                  // of 5 exits with 1, runs 3 to 5 are marked skipped.
                  if (lastRun?.Result is { Canceled: false } lastResult && lastResult.ExitCode != 0)
                  {
                     for (int number = lastRun.Number + 1; number <= request.ProfileRuns; number++)
                        SetRunStatus(number, "skipped");
                     status.Text = $"Run {lastRun.Number} failed, so the remaining runs were not started.";
                     status.Visibility = Visibility.Visible;
                  }
               }
            });
         }
      }
      catch (OperationCanceledException) when (cts.IsCancellationRequested)
      {
         telemetryResult = new DtexecExecutionResult(DtexecExecutionService.CanceledExitCode, true);
         owner.DispatcherQueue.TryEnqueue(MarkProfileCanceled);
      }
      catch (Exception exception)
      {
         telemetryResult = new DtexecExecutionResult(-1, cts.IsCancellationRequested);
         telemetryErrorType = exception.GetType().Name;
         owner.DispatcherQueue.TryEnqueue(() =>
         {
            if (!windowClosed)
            {
               // If no run had started (0), run 1 is blamed, and the number is clamped to the
               // existing views; for example, 0 with three views gives 1.
               int active = Math.Clamp(activeRunNumber == 0 ? 1 : activeRunNumber,
                  1, runViews.Count);
               if (runTabs is not null)
                  runTabs.SelectedIndex = active - 1;
               SetRunStatus(active, "failure");
               status.Text = "Profile failed: " + exception.Message;
               status.Visibility = Visibility.Visible;
            }
         });
      }
      finally
      {
         executionStopwatch.Stop();
         _ = owner._telemetry.TrackExecutionCompletedAsync(executionId, request,
            telemetryResult ?? new DtexecExecutionResult(-1, cts.IsCancellationRequested),
            executionStopwatch.Elapsed, completedRunCount, telemetryErrorType);
         // Queued on every path, including failures and cancellation.
         owner.DispatcherQueue.TryEnqueue(CompleteProfile);
      }
   }

   RoutedEventHandler CreateLocateTaskHandler(string sourceGuid)
   {
      // Both ids are parsed as GUIDs, so differences in case or braces still match. The lookup
      // runs once, when the handler is created.
      DesktopProfileTask? task = profileTasks.FirstOrDefault(candidate =>
         Guid.TryParse(candidate.DtsId, out Guid candidateGuid) &&
         Guid.TryParse(sourceGuid, out Guid wantedGuid) && candidateGuid == wantedGuid);
      return async (sender, e) =>
      {
         try
         {
            // Locating only makes sense while the viewer shows the profiled file; paths are
            // compared case-insensitively.
            if (!string.Equals(owner._currentFilePath, profiledSourcePath, StringComparison.OrdinalIgnoreCase))
            {
               await owner.ShowMessageDialogAsync("Locate task", "Open the profiled project or package first.");
               return;
            }

            // JSON string literals are also valid JavaScript string literals, so the values can be
            // embedded in the script safely quoted.
            string entry = JsonSerializer.Serialize(request.Target.PackageEntryPath);
            string guid = JsonSerializer.Serialize(task!.DtsId);
            await owner.ViewerWebView.CoreWebView2.ExecuteScriptAsync(
               $"window.dtsxViewer.locateProfileTask({entry}, {guid})");
         }
         catch (Exception ex)
         {
            await owner.ShowMessageDialogAsync("Locate task", ex.Message);
         }
      };
   }

   async void ExportProfilingResultsAsync()
   {
      // Without run tabs there is a single run view, treated as run 1.
      int selectedIndex = runTabs?.SelectedIndex ?? 0;
      bool performance = runTabs is not null && selectedIndex == request.ProfileRuns;
      int runNumber = runTabs is null ? 1 : selectedIndex + 1;
      List<string[]>? csvRows = performance ? performanceCsvRows :
         runCsvRows.GetValueOrDefault(runNumber);
      if (csvRows is null || csvRows.Count < 2)
         return;

      try
      {
         string tab = performance ? "Performance" : $"Run-{runNumber}";
         var picker = new FileSavePicker
         {
            SuggestedFileName = $"Profile-{Path.GetFileNameWithoutExtension(request.Target.PackageDisplayName)}-{tab}-{DateTime.Now:yyyyMMdd-HHmmss}"
         };
         picker.FileTypeChoices.Add("CSV file", [".csv"]);
         // WinUI desktop pickers need the owning window handle before they are shown.
         InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(profileWindow));
         StorageFile? file = await picker.PickSaveFileAsync();
         if (file is null)
            return;

         await FileIO.WriteTextAsync(file, ProfileCsvFormatter.Format(csvRows));
      }
      catch (Exception exception)
      {
         await new ContentDialog
         {
            XamlRoot = body.XamlRoot,
            Title = "Could not export profiling results",
            Content = exception.Message,
            CloseButtonText = "OK"
         }.ShowAsync();
      }
   }

   }
}
