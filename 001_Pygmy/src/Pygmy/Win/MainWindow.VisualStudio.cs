using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Pygmy.Win;

/// <summary>A two-button dialog that is either shown (its answer pending) or settled without being shown.</summary>
internal abstract record CancellableTwoButtonDialogResult
{
    public sealed record Shown(Task<ContentDialogResult> Completion) : CancellableTwoButtonDialogResult;

    /// <summary>Settled as the secondary answer: the password was rejected before the dialog opened.</summary>
    public sealed record WithSecondary : CancellableTwoButtonDialogResult;

    /// <summary>The dialog could not be shown.</summary>
    public sealed record Canceled : CancellableTwoButtonDialogResult;
}

internal sealed record VisualStudioInstanceDialogResult(VisualStudioInstance? VisualStudio, bool RememberChoice);

/// <summary>The sheets that ask about Visual Studio installs and unverified package passwords.</summary>
internal sealed class PackagePasswordSheetDialog
{
    private ContentDialog? _openDialog;

    public static async Task<VisualStudioInstanceDialogResult?> ShowVisualStudioInstanceDialogAsync(
        XamlRoot xamlRoot,
        IReadOnlyList<VisualStudioInstance> visualStudios,
        VisualStudioInstance? preferredVisualStudio)
    {
        var selector = new ComboBox
        {
            Header = "Visual Studio",
            MinWidth = 360,
            DisplayMemberPath = nameof(VisualStudioInstance.DisplayName),
            ItemsSource = visualStudios,
            SelectedItem = preferredVisualStudio ?? visualStudios.FirstOrDefault()
        };
        var remember = new CheckBox { Content = "Remember my choice", IsChecked = preferredVisualStudio is not null };
        var result = await new ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = "Select Visual Studio",
            PrimaryButtonText = "OK",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            Content = new StackPanel { Spacing = 12 }.WithChildren(selector, remember)
        }.ShowAsync();
        return result == ContentDialogResult.Primary
            ? new VisualStudioInstanceDialogResult(selector.SelectedItem as VisualStudioInstance, remember.IsChecked == true)
            : null;
    }

    /// <summary>
    /// Asks whether to go on with a password that could not be verified, while the probe checks it
    /// in the background: a password the probe verifies answers Primary by itself, one it rejects
    /// disables Open.
    /// </summary>
    public CancellableTwoButtonDialogResult ShowPackagePasswordConfirmationDialog(
        XamlRoot xamlRoot,
        string packagePath,
        string message,
        string primaryButtonText,
        string closeButtonText,
        Func<Task<PackagePasswordValidationResult>> probe)
    {
        if (xamlRoot is null || _openDialog is not null)
        {
            return new CancellableTwoButtonDialogResult.Canceled();
        }

        if (string.IsNullOrWhiteSpace(packagePath) || !File.Exists(packagePath))
        {
            return new CancellableTwoButtonDialogResult.WithSecondary();
        }

        var text = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap };
        var checking = new ProgressRing { IsActive = true, Width = 16, Height = 16 };
        var dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            Title = Path.GetFileName(packagePath),
            Content = new StackPanel { Spacing = 12 }.WithChildren(text, checking),
            PrimaryButtonText = primaryButtonText,
            CloseButtonText = closeButtonText,
            DefaultButton = ContentDialogButton.Close
        };
        _openDialog = dialog;
        var answer = new TaskCompletionSource<ContentDialogResult>();
        dialog.Opened += async (_, _) =>
        {
            var verdict = await probe();
            checking.IsActive = false;
            checking.Visibility = Visibility.Collapsed;
            if (verdict == PackagePasswordValidationResult.Valid)
            {
                answer.TrySetResult(ContentDialogResult.Primary);
                dialog.Hide();
            }
            else if (verdict == PackagePasswordValidationResult.Invalid)
            {
                text.Text = "The password is incorrect.";
                dialog.IsPrimaryButtonEnabled = false;
            }
        };
        dialog.Closed += (_, args) =>
        {
            _openDialog = null;
            answer.TrySetResult(args.Result);
        };
        _ = dialog.ShowAsync();
        return new CancellableTwoButtonDialogResult.Shown(answer.Task);
    }
}

public sealed partial class MainWindow
{
    private readonly PackagePasswordSheetDialog _packagePasswordSheetDialog = new();

    /// <summary>The state of the standalone project dialog and its handlers.</summary>
    private sealed class StandaloneProjectDialogState
    {
        public IReadOnlyList<VisualStudioInstance> visualStudios = [];
        public TextBox projectNameTextBox = null!;
        public ComboBox targetServerVersionSelector = null!;
        public ComboBox? visualStudioSelector;
        public PasswordBox? passwordBox;
        public TextBlock validationMessage = null!;

        /// <summary>Another install offers other target versions; the selection is kept where it still fits.</summary>
        public void VisualStudioSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (visualStudioSelector?.SelectedItem is not VisualStudioInstance visualStudio)
            {
                return;
            }

            var current = (targetServerVersionSelector.SelectedItem as TargetSqlServerVersionOption)?.Value;
            var options = VisualStudioSsisIntegrationService.GetCompatibleTargetServerVersions(visualStudio);
            targetServerVersionSelector.ItemsSource = options;
            targetServerVersionSelector.SelectedItem = options.FirstOrDefault(option => option.Value == current) ?? options[^1];
        }

        public void Dialog_Opened(ContentDialog sender, ContentDialogOpenedEventArgs args)
        {
            passwordBox?.Focus(FocusState.Programmatic);
        }

        public void Dialog_PrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            var problem = string.IsNullOrWhiteSpace(projectNameTextBox.Text) || projectNameTextBox.Text.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                    ? "Enter a project name that can be a file name."
                : targetServerVersionSelector.SelectedItem is not TargetSqlServerVersionOption
                    ? "Select a target SQL Server version."
                : visualStudios.Count > 1 && visualStudioSelector?.SelectedItem is not VisualStudioInstance
                    ? "Select a Visual Studio installation."
                : passwordBox is not null && string.IsNullOrEmpty(passwordBox.Password)
                    ? "Enter the package password."
                : null;
            validationMessage.Text = problem ?? string.Empty;
            validationMessage.Visibility = problem is null ? Visibility.Collapsed : Visibility.Visible;
            args.Cancel = problem is not null;
        }
    }

    /// <summary>The choice among installs: compatible ones for a known target (PromptVisualStudioChoiceAsync), all of them otherwise.</summary>
    private async Task<VisualStudioInstanceDialogResult?> ShowVisualStudioInstanceDialogAsync(
        IReadOnlyList<VisualStudioInstance> visualStudios,
        VisualStudioInstance? preferredVisualStudio,
        string? targetServerVersion)
    {
        if (string.IsNullOrWhiteSpace(targetServerVersion))
        {
            return await PackagePasswordSheetDialog.ShowVisualStudioInstanceDialogAsync(RootGrid.XamlRoot, visualStudios, preferredVisualStudio);
        }

        // PromptVisualStudioChoiceAsync saves the choice itself.
        var selected = await PromptVisualStudioChoiceAsync(targetServerVersion, visualStudios);
        return selected is null ? null : new VisualStudioInstanceDialogResult(selected, RememberChoice: false);
    }

    /// <summary>The target version remembered for SSIS files; null for other files or when none is.</summary>
    private string? DetermineTargetSqlServerVersion(string extension)
    {
        return extension.ToLowerInvariant() is ".dtsx" or ".dtproj" or ".ispac"
            ? _visualStudioPreferenceStore.LoadTargetServerVersion()
            : null;
    }

    /// <summary>Asks for a target version the install offers and remembers it; null when canceled.</summary>
    private async Task<string?> ShowPinnedTargetServerVersionDialogAsync(
        IReadOnlyList<VisualStudioInstance> visualStudios,
        VisualStudioInstance? preferredVisualStudio)
    {
        var visualStudio = preferredVisualStudio ?? visualStudios.FirstOrDefault();
        var options = visualStudio is null ? TargetSqlServerVersionOption.All : VisualStudioSsisIntegrationService.GetCompatibleTargetServerVersions(visualStudio);
        var selector = new ComboBox
        {
            Header = "Target SQL Server",
            MinWidth = 360,
            DisplayMemberPath = nameof(TargetSqlServerVersionOption.DisplayName),
            ItemsSource = options,
            SelectedItem = ResolvePreferredTargetServerVersion(null, options)
        };
        var result = await new ContentDialog
        {
            XamlRoot = RootGrid.XamlRoot,
            Title = "Target SQL Server version",
            PrimaryButtonText = "OK",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            Content = selector
        }.ShowAsync();
        if (result != ContentDialogResult.Primary || selector.SelectedItem is not TargetSqlServerVersionOption option)
        {
            return null;
        }

        _visualStudioPreferenceStore.SaveTargetServerVersion(option.Value);
        return option.Value;
    }

    private static async Task<ContentDialogResult> WaitForTwoButtonDialogResultAsync(CancellableTwoButtonDialogResult result)
    {
        return result switch
        {
            CancellableTwoButtonDialogResult.Shown shown => await shown.Completion,
            CancellableTwoButtonDialogResult.WithSecondary => ContentDialogResult.Secondary,
            _ => ContentDialogResult.None
        };
    }

    private static Task<PackagePasswordValidationResult> ProbePackagePasswordAsync(string packagePath, string password)
    {
        return Task.Run(() => SsisPackagePasswordValidator.Validate(packagePath, password));
    }
}
