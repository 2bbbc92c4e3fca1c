/*
 * Provides helpers for the execute setup dialog. Visual tree search finds named template parts
 * depth first. Selector readers map the chosen combo box items to a run mode and an engine. The
 * engine panels discover Visual Studio installs only when needed. After each asynchronous lookup,
 * the debug runtimes are listed for the instance that is still selected, and a note says whether
 * the package's target can be debugged.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Pygmy.Win;

/// <summary>A NumberBox template part that can show a warning marker beside the value.</summary>
internal sealed class NumberBoxInlineWarningMarker : Grid
{
    /// <summary>
    /// Sets the warning as this part's tooltip, so a null warning leaves no tooltip.
    /// </summary>
    public void SetWarningMarker(string? warning) => ToolTipService.SetToolTip(this, warning);
}

internal static class VisualTreeSearch
{
    /// <summary>The first element under root with this name, depth first.</summary>
    public static DependencyObject? FindDescendant(this DependencyObject root, string name) =>
        root.Descendants().FirstOrDefault(child => child is FrameworkElement element && element.Name == name);

    /// <summary>Every element under root, depth first.</summary>
    public static IEnumerable<DependencyObject> Descendants(this DependencyObject root)
    {
        // Pre-order: each child is yielded before its own subtree, so nearer siblings' subtrees
        // are searched in child order.
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            yield return child;
            foreach (var descendant in child.Descendants())
            {
                yield return descendant;
            }
        }
    }
}

public sealed partial class MainWindow
{
    private const string DefaultDtexecExecutable = DtexecCommandBuilder.DefaultExecutable;

    /// <summary>
    /// Null when root is null, nothing has the name, or the match is not a T.
    /// </summary>
    private static T? FindDescendant<T>(DependencyObject? root, string name)
        where T : DependencyObject => root?.FindDescendant(name) as T;

    /// <summary>
    /// Falls back to Execute when nothing is selected or the item's Tag holds no run mode.
    /// </summary>
    private static DtexecRunMode GetSelectedRunMode(ComboBox modeSelector) =>
        modeSelector.SelectedItem is ComboBoxItem { Tag: DtexecRunMode mode } ? mode : DtexecRunMode.Execute;

    /// <summary>The engine combo box lists DTExec.exe first and Visual Studio Debug second.</summary>
    private static PackageExecutionEngine GetSelectedEngine(ComboBox engineSelector) =>
        engineSelector.SelectedIndex == 1 ? PackageExecutionEngine.VisualStudioDebug : PackageExecutionEngine.DtexecExe;

    private sealed partial class ExecuteSetupDialog
    {
        private bool IsVisualStudioEngineSelected() => GetSelectedEngine(engineSelector) == PackageExecutionEngine.VisualStudioDebug;

        private bool IsVisualStudioRunMode() => IsVisualStudioEngineSelected();

        /// <summary>The DTEXEC list and its browse button show only with the custom program choice.</summary>
        private void UpdateDtexecSelectorState(ComboBox selector, FrameworkElement customRow, Button browseButton)
        {
            // IsChecked is a nullable bool; an indeterminate state counts as not custom.
            var custom = customDtexecRadio.IsChecked == true;
            selector.IsEnabled = custom;
            browseButton.IsEnabled = custom;
            customRow.Visibility = custom ? Visibility.Visible : Visibility.Collapsed;
        }

        private async Task RefreshEnginePanelsAsync()
        {
            UpdateEngineMode();
            // Installs are looked up only the first time the Visual Studio engine is picked with
            // none yet known.
            if (IsVisualStudioEngineSelected() && visualStudios.Count == 0)
            {
                await RefreshDebugAvailabilityAsync();
            }
        }

        /// <summary>
        /// Not awaited; the lookup finishes later and fills the runtime list itself.
        /// </summary>
        private void RefreshTargetServerVersions() => _ = UpdateSelectedTargetFromVisualStudioAsync();

        private Task UpdateSelectedTargetFromVisualStudioAsync() => visualStudioSelector.SelectedItem is VisualStudioInstance visualStudio
            ? SelectVisualStudioAsync(visualStudio, packageTargetServerVersion, visualStudioSelector, targetSelector, debugAvailability)
            : Task.CompletedTask;

        /// <summary>Lists the debug runtimes the install has, choosing the package's target when it is one of them.</summary>
        private async Task SelectVisualStudioAsync(
            VisualStudioInstance visualStudio,
            string? packageTarget,
            ComboBox instanceSelector,
            ComboBox runtimeSelector,
            TextBlock availability)
        {
            // Runtimes are read off the UI thread.
            var targets = await Task.Run(() => VisualStudioDebugService.GetAvailableTargets(visualStudio));
            // If the user picked another instance during the lookup, these results are stale and
            // are dropped.
            if (!ReferenceEquals(instanceSelector.SelectedItem, visualStudio))
            {
                return;
            }

            // The previous choice, or the profile's stored version when none is selected, serves
            // as a fallback match.
            var current = (runtimeSelector.SelectedItem as TargetSqlServerVersionOption)?.Value ?? profile.TargetServerVersion;
            runtimeSelector.ItemsSource = targets;
            // The first match wins: the package's target, then the previous choice, then the last
            // runtime. Example: runtimes A, B, C with the package target not listed and B chosen
            // before gives B; with neither matching, it gives C.
            runtimeSelector.SelectedItem = targets.FirstOrDefault(option => option.Value == packageTarget)
                ?? targets.FirstOrDefault(option => option.Value == current)
                ?? targets.LastOrDefault();
            // A single runtime leaves nothing to choose, so the list is disabled.
            runtimeSelector.IsEnabled = targets.Count > 1;
            availability.Text = targets.Count == 0
                ? $"{visualStudio.DisplayName} has no SSIS debug runtime installed."
                : packageTarget is not null && targets.All(option => option.Value != packageTarget)
                    ? $"The package targets {packageTarget}, which {visualStudio.DisplayName} cannot debug."
                    : string.Empty;
            // The note shows only when there is something to say.
            availability.Visibility = availability.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        private void UpdateVisualStudioDescription()
        {
            if (visualStudios.Count == 0)
            {
                debugAvailability.Text = "No Visual Studio installation with SSIS projects support was found.";
                debugAvailability.Visibility = Visibility.Visible;
                return;
            }

            debugAvailability.Visibility = Visibility.Collapsed;
            RefreshTargetServerVersions();
        }
    }
}
