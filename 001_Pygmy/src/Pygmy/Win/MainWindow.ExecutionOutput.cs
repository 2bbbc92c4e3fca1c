/*
 * Handles the output window's utilities: button success coloring, clipboard copy, saving the log
 * to a picked file, elevation, and a status row that lists the values a run was given. Elevated
 * reruns build the same DTEXEC command and start it through the shell with the runas verb. The
 * status row is tagged so it is added to the result grid at most once. The window grows to make
 * room for it.
 */
using System.ComponentModel;
using System.Diagnostics;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Pygmy.Win;

public sealed partial class MainWindow
{
    /// <summary>
    /// Opaque green, ARGB (255, 16, 124, 16).
    /// </summary>
    private static readonly SolidColorBrush ButtonSuccessBrush = new(ColorHelper.FromArgb(255, 16, 124, 16));

    private static void ApplyButtonSuccessBrush(Button button)
    {
        button.Foreground = ButtonSuccessBrush;
        button.BorderBrush = ButtonSuccessBrush;
    }

    /// <summary>
    /// Clearing the local values lets the button return to its style's colors.
    /// </summary>
    private static void RemoveButtonSuccessBrush(Button button)
    {
        button.ClearValue(Control.ForegroundProperty);
        button.ClearValue(Control.BorderBrushProperty);
    }

    /// <summary>
    /// Works synchronously and only wraps the result in a task. Flush keeps the text on the
    /// clipboard after the app closes, and any exception gives false.
    /// </summary>
    private static Task<bool> CopyTextToClipboardAsync(string text)
    {
        try
        {
            var package = new DataPackage();
            package.SetText(text);
            Clipboard.SetContent(package);
            Clipboard.Flush();
            return Task.FromResult(true);
        }
        catch (Exception)
        {
            return Task.FromResult(false);
        }
    }

    private sealed record SaveFilePickerArguments(string SuggestedFileName, string FileTypeDescription, string Extension);

    private sealed partial class ExecutionOutputSession
    {
        private const string ImportVariablesStatusTag = "import-variables-status";

        private void SetExecutionStatus(string message) => executionStatusText.Text = message;

        /// <summary>
        /// The name reads Validation or Execution, then the package name without its extension,
        /// then the start time as yyyyMMdd-HHmmss. For example, Load.dtsx gives Execution-Load-
        /// followed by the timestamp.
        /// </summary>
        private SaveFilePickerArguments GetSaveLogFilePickerArguments() => new(
            $"{(request.ValidateOnly ? "Validation" : "Execution")}-{Path.GetFileNameWithoutExtension(request.Target.PackageDisplayName)}-{startedAt:yyyyMMdd-HHmmss}",
            "Text file",
            ".txt");

        /// <summary>Asks where to save and writes the text there; false when canceled or failed.</summary>
        private async Task<bool> SaveTextToFileAsync(string text, SaveFilePickerArguments arguments)
        {
            try
            {
                var picker = new FileSavePicker { SuggestedFileName = arguments.SuggestedFileName };
                picker.FileTypeChoices.Add(arguments.FileTypeDescription, new List<string> { arguments.Extension });
                // Bound to the output window, so the picker opens over it.
                InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(outputWindow));
                var file = await picker.PickSaveFileAsync();
                if (file is null)
                {
                    return false;
                }

                await FileIO.WriteTextAsync(file, text);
                return true;
            }
            catch (Exception exception)
            {
                // The error is shown to the user before false is returned, so callers need not
                // report it again.
                await ShowErrorAsync("Could not save log", exception);
                return false;
            }
        }

        private async Task<bool> ShowDtexecElevationRequiredDialogAsync(DtexecExecutionRequest executionRequest)
        {
            var result = await new ContentDialog
            {
                XamlRoot = outputRoot.XamlRoot,
                Title = "Administrator approval required",
                Content = new TextBlock
                {
                    Text = $"{executionRequest.RunnerDisplayName} needs administrator rights to run {executionRequest.Target.PackageDisplayName}. Run it again as administrator?",
                    TextWrapping = TextWrapping.Wrap
                },
                PrimaryButtonText = "Run as administrator",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary
            }.ShowAsync();
            // Closing the dialog or choosing Cancel gives false.
            return result == ContentDialogResult.Primary;
        }

        /// <summary>Runs the same command elevated in its own console window; false when Windows refuses or the user declines.</summary>
        private static Task<bool> LaunchElevatedStandaloneExecutionAsync(DtexecExecutionRequest executionRequest)
        {
            var elevatedCommand = DtexecCommandBuilder.Build(executionRequest);
            try
            {
                using var process = Process.Start(new ProcessStartInfo
                {
                    FileName = elevatedCommand.ExecutablePath,
                    Arguments = string.Join(" ", elevatedCommand.Arguments.Select(DtexecCommandBuilder.QuoteForDisplay)),
                    WorkingDirectory = Path.GetDirectoryName(executionRequest.Target.SourcePath) ?? string.Empty,
                    UseShellExecute = true,
                    Verb = "runas"
                });
                // Process.Start can return null, so true means a process was started. The process
                // object is disposed without waiting for the run.
                return Task.FromResult(process is not null);
            }
            catch (Win32Exception)
            {
                return Task.FromResult(false);
            }
        }

        /// <summary>The row under the log that lists the values the run was given (parameter and connection overrides).</summary>
        private static Grid CreateImportVariablesStatus(DtexecExecutionRequest executionRequest)
        {
            // The tag lets ApplyImportVariablesWithSkipToResult find an existing row.
            var group = new Grid { Tag = ImportVariablesStatusTag, Margin = new Thickness(20, 0, 20, 12) };
            group.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = 0.8 });
            Grid.SetRow(group, 3);
            return group;
        }

        private static void UpdateImportVariablesStatus(Grid group, DtexecExecutionRequest executionRequest, bool succeeded)
        {
            // Parameters show as $Scope::Name = value, connection properties as Manager.Property =
            // value, and sensitive values as asterisks. Example: scope Project, name Server, value
            // db1 gives $Project::Server = db1.
            var values = executionRequest.ParameterOverrides
                .Select(value => $"${value.Scope}::{value.Name} = {(value.IsSensitive ? "********" : value.Value)}")
                .Concat(executionRequest.ConnectionManagerPropertyOverrides
                    .Select(value => $"{value.ConnectionManagerName}.{value.PropertyName} = {(value.IsSensitive ? "********" : value.Value)}"))
                .ToList();
            ((TextBlock)group.Children[0]).Text = values.Count == 0
                ? "The run used the package's own values."
                : (succeeded ? "The run used: " : "The run was given: ") + string.Join("; ", values);
            // The row sits in grid row 3, so an extra auto-sized row is added when the parent grid
            // has fewer than four rows.
            if (group.Parent is Grid root && root.RowDefinitions.Count < 4)
            {
                root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
        }

        /// <summary>Adds the status row to the result when a run succeeded, leaving it out when one is already there.</summary>
        private void ApplyImportVariablesWithSkipToResult(Grid resultRoot)
        {
            // The tag check makes repeated calls add the row only once.
            if (!resultRoot.Children.OfType<Grid>().Any(grid => grid.Tag as string == ImportVariablesStatusTag))
            {
                resultRoot.Children.Add(CreateImportVariablesStatus(request));
            }
        }

        /// <summary>Gives the window room for the status row: its height grows to at least the given size above the log's.</summary>
        private Task ResizeImportVariablesStatusWindowAsync(int extraHeight)
        {
            var size = outputWindow.AppWindow.Size;
            // Integer division: extraHeight 200 gives 650 + 50 = 700. The window never shrinks,
            // because the current height wins when it is larger.
            outputWindow.AppWindow.Resize(new Windows.Graphics.SizeInt32(size.Width, Math.Max(size.Height, 650 + extraHeight / 4)));
            return Task.CompletedTask;
        }
    }
}
