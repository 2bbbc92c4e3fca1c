/*
 * Runs the setup dialog's Execute action and loads the Visual Studio debug choices it can depend
 * on. ExecuteClicked checks the chosen mode (Visual Studio debug or custom DTEXEC), picks a DTEXEC
 * candidate, optionally checks the package password, then builds a request and awaits
 * executeAsync. Any failure is reported through the owner window's status, telemetry and a message
 * dialog. RefreshDebugAvailabilityAsync lists installed Visual Studio instances and the package's
 * target server version on a background thread, then fills visualStudioSelector, which the Visual
 * Studio path of ExecuteClicked later validates.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace Pygmy.Win;

public sealed partial class MainWindow
{
    private sealed partial class ExecuteSetupDialog
    {
        private async void ExecuteClicked(object sender, RoutedEventArgs e)
        {
            if (IsVisualStudioRunMode())
            {
                // The selected target is refreshed from Visual Studio first, so the check below
                // sees the current target rather than a stale one.
                await UpdateSelectedTargetFromVisualStudioAsync();
            }

            if (IsVisualStudioRunMode())
            {
                // A Visual Studio run needs an instance, a target option, and that instance must
                // offer a debug target whose Value matches the chosen one.
                if (visualStudioSelector.SelectedItem is not VisualStudioInstance selectedInstance
                    || targetSelector.SelectedItem is not TargetSqlServerVersionOption selectedTarget
                    || !VisualStudioDebugService.GetAvailableTargets(selectedInstance).Any(option => option.Value == selectedTarget.Value))
                {
                    validationMessage.Text = "Select a Visual Studio instance with the requested SQL Server SSIS debug runtime installed.";
                    validationMessage.Visibility = Visibility.Visible;
                    return;
                }
            }

            if (!IsVisualStudioRunMode() && customDtexecRadio.IsChecked == true)
            {
                var selectedDtexecCandidate = GetSelectedDtexecCandidate(dtexecSelector);
                if (selectedDtexecCandidate is null || !File.Exists(selectedDtexecCandidate.Path))
                {
                    validationMessage.Text = "Select a valid DTEXEC executable.";
                    validationMessage.Visibility = Visibility.Visible;
                    return;
                }
            }

            // From here the Cancel button reads Close, even if a later check returns early.
            cancelButton.Content = "Close";
            validationMessage.Visibility = Visibility.Collapsed;
            // In Visual Studio mode, an empty selector falls back to a default DTEXEC candidate,
            // so only GetSelectedDtexec in the other mode can yield the null handled below.
            DtexecCandidate? candidate = IsVisualStudioRunMode()
                ? GetSelectedDtexecCandidate(dtexecSelector) ?? new DtexecCandidate(DefaultDtexecExecutable, "Default DTEXEC.exe", "Default", null, null)
                : GetSelectedDtexec();
            if (candidate is null)
            {
                validationMessage.Text = "Select a valid DTEXEC executable.";
                validationMessage.Visibility = Visibility.Visible;
                return;
            }

            if (requiresPassword)
            {
                // Project targets are checked through their package entry inside the project
                // source; other targets are checked as a single package file.
                var verification = target.Kind == DtexecExecutionTargetKind.Project
                    ? SsisPackagePasswordValidator.ValidateProjectPackage(
                        target.SourcePath,
                        target.PackageEntryPath!,
                        passwordBox.Password)
                    : SsisPackagePasswordValidator.Validate(target.SourcePath, passwordBox.Password);
                bool passwordRejected = verification != PackagePasswordValidationResult.Valid;
                // A result other than Valid does not block the run by itself: the user may confirm
                // and continue, and declining returns without any status message.
                if (passwordRejected && !await owner.ConfirmUnverifiedExecutionPasswordAsync(verification, passwordBox.Password))
                {
                    return;
                }
            }

            DtexecExecutionRequest? request = null;
            try
            {
                request = BuildExecutionRequest(candidate);
                if (request.Engine == PackageExecutionEngine.VisualStudioDebug && request.VisualStudio is not null)
                {
                    owner._visualStudioPreferenceStore.SaveDebugInstance(request.VisualStudio.InstanceId);
                }

                if (request.RunMode == DtexecRunMode.Profile)
                {
                    // For profile runs the owner keeps a callback that closes this dialog; it is
                    // cached in _closeAfterLocate so repeated clicks reuse the same delegate.
                    owner._closeProfileSetupAfterLocate = _closeAfterLocate ??= () => CloseExecuteDialog(true);
                }

                await executeAsync(request);
                if (request.RunMode == DtexecRunMode.Profile)
                {
                    // Cleared once execution completes so a later locate does not close this
                    // dialog.
                    owner._closeProfileSetupAfterLocate = null;
                }
            }
            catch (Exception exception)
            {
                // The request is null if BuildExecutionRequest threw, and in that case the close
                // callback was never set.
                if (request?.RunMode == DtexecRunMode.Profile)
                {
                    owner._closeProfileSetupAfterLocate = null;
                }

                owner.SetStatus($"Execute failed: {exception.Message}");
                owner._telemetry.TrackException("Execute.Run", exception, owner._currentFilePath);
                await owner.ShowMessageDialogAsync("Execute failed", exception.Message);
            }
        }

        private async Task RefreshDebugAvailabilityAsync()
        {
            debugAvailability.Text = "Finding Visual Studio debug runtimes...";
            debugAvailability.Visibility = Visibility.Visible;
            // The password is read here, on the UI thread, because the control cannot be touched
            // from inside Task.Run.
            var password = passwordBox.Password;
            try
            {
                var refreshedState = await Task.Run(() =>
                {
                    var instances = owner._visualStudioSsisIntegrationService.GetInstalledVisualStudios();
                    string? serverVersion = null;
                    try
                    {
                        // Failing to resolve the package's server version is ignored;
                        // serverVersion stays null and the instance list still loads.
                        serverVersion = VisualStudioDebugService.ResolvePackageTarget(target, password);
                    }
                    catch (Exception)
                    {
                    }

                    return (instances, serverVersion);
                });
                visualStudios = refreshedState.instances;
                packageTargetServerVersion = refreshedState.serverVersion;
                visualStudioSelector.ItemsSource = visualStudios;
                var preferredDebugInstance = owner._visualStudioPreferenceStore.LoadDebugInstance();
                // Selection order is the profile's saved instance, then the stored debug
                // preference, then the owner's preferred choice, then the first entry; with an
                // empty list it ends up null.
                visualStudioSelector.SelectedItem = visualStudios.FirstOrDefault(instance => instance.InstanceId == profile.VisualStudioInstanceId)
                    ?? visualStudios.FirstOrDefault(instance => instance.InstanceId == preferredDebugInstance)
                    ?? owner.ResolvePreferredVisualStudio(visualStudios)
                    ?? visualStudios.FirstOrDefault();
                UpdateVisualStudioDescription();
            }
            catch (Exception exception)
            {
                // Errors from listing instances are shown in the availability text instead of a
                // dialog.
                debugAvailability.Text = $"Could not find debug runtimes: {exception.Message}";
                debugAvailability.Visibility = Visibility.Visible;
            }
        }
    }
}
