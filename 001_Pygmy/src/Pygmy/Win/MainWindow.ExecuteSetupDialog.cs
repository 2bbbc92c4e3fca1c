/*
 * Builds and shows an in-window overlay that collects the settings for one package run: the DTEXEC
 * program, the engine, the Visual Studio instance and target server version, the run mode and
 * profiling run count, the package password, parameter and connection overrides, and reporting
 * options. ShowExecuteDialogAsync creates a new ExecuteSetupDialog from the target, package
 * context, saved profile and an execute callback. ShowAsync builds every control, seeds it from
 * the profile and the owner's caches, adds a dimmed overlay to the owner's RootGrid, and then
 * waits on a TaskCompletionSource. Cancel and Escape remove the overlay and complete that source
 * with false. The surface height can be dragged between a computed minimum and maximum.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.Data.SqlClient;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;

namespace Pygmy.Win;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Each call builds a fresh dialog object, so no control or field state carries over between
    /// showings. The returned task ends only when that dialog's completion source is set.
    /// </summary>
    private Task ShowExecuteDialogAsync(DtexecExecutionTarget target, DesktopPackageContext context, ExecutionProfile profile, Func<DtexecExecutionRequest, Task> executeAsync) =>
        new ExecuteSetupDialog(this, target, context, profile, executeAsync).ShowAsync();

    /// <summary>
    /// The state of the execute setup dialog: engine, DTEXEC program, Visual Studio debug runtime,
    /// run mode, password, parameter and connection overrides, reporting, and its resizing.
    /// </summary>
    private sealed partial class ExecuteSetupDialog
    {
        /// <summary>
        /// The main window that hosts the overlay in its RootGrid; its DTEXEC locator, password
        /// caches and profile store feed the initial values.
        /// </summary>
        private readonly MainWindow owner;
        private readonly DtexecExecutionTarget target;
        private readonly DesktopPackageContext context;
        private readonly ExecutionProfile profile;
        /// <summary>
        /// Kept from the constructor; ShowAsync itself never calls it, so the run request reaches
        /// it through the execute path rather than here.
        /// </summary>
        private readonly Func<DtexecExecutionRequest, Task> executeAsync;
        private Action? _closeAfterLocate;
        /// <summary>
        /// Every `null!` control or list field is assigned in ShowAsync, not in the constructor, so
        /// none of them can be read safely before ShowAsync has run.
        /// </summary>
        private List<DtexecCandidate> dtexecCandidates = null!;
        /// <summary>
        /// Null means "System Default", which runs DTEXEC from PATH. A value means a specific
        /// program chosen from the candidate list.
        /// </summary>
        private DtexecCandidate? selectedDtexec;
        /// <summary>
        /// Resolved by the owner once per showing; the surface is this width plus 48 to cover the
        /// 24-pixel content margin on each side.
        /// </summary>
        private double dialogWidth;
        private RadioButton systemDtexecRadio = null!;
        private RadioButton customDtexecRadio = null!;
        private ComboBox dtexecSelector = null!;
        private Button browseDtexecButton = null!;
        private Grid customDtexecRow = null!;
        /// <summary>
        /// Set from the package protection level; it controls both the visibility of the password
        /// row and the focus given to the password box on load.
        /// </summary>
        private bool requiresPassword;
        private PasswordBox passwordBox = null!;
        private TextBlock passwordLabel = null!;
        /// <summary>
        /// Key into the owner's execution password cache, built from the target, so a remembered
        /// password is found again for the same target.
        /// </summary>
        private string passwordCacheKey = null!;
        private IReadOnlyList<VisualStudioInstance> visualStudios = null!;
        private ComboBox visualStudioSelector = null!;
        /// <summary>
        /// Passed to SelectVisualStudioAsync on each Visual Studio selection and cleared when that
        /// selection becomes empty.
        /// </summary>
        private string? packageTargetServerVersion;
        private ComboBox targetSelector = null!;
        private TextBlock debugAvailability = null!;
        private Task? debugOptionsTask;
        /// <summary>
        /// The stored preference is kept apart from defaultEngine so the code can tell whether a
        /// saved choice existed or the profile's engine was used.
        /// </summary>
        private PackageExecutionEngine? storedEngine;
        private PackageExecutionEngine defaultEngine;
        private ComboBox engineSelector = null!;
        private StackPanel debugPanel = null!;
        private ComboBox modeSelector = null!;
        /// <summary>
        /// The mode the dialog opens in; it fixes the selector index, the description, the title
        /// and the button caption before any user change.
        /// </summary>
        private DtexecRunMode initialRunMode;
        private TextBlock modeDescription = null!;
        private NumberBox profileRuns = null!;
        private StackPanel profileOptions = null!;
        private ReportingOptionsEditor reportingEditor = null!;
        private List<ParameterOverrideEditor> parameterEditors = null!;
        private StackPanel connectionOverridePanel = null!;
        private List<ConnectionOverrideEditor> connectionOverrideEditors = null!;
        private Button addConnectionOverrideButton = null!;
        private TextBlock validationMessage = null!;
        /// <summary>
        /// Completed with false by Cancel or Escape; ShowAsync does not return until this source
        /// has a result.
        /// </summary>
        private TaskCompletionSource<bool> executeDialogCompletion = null!;
        /// <summary>
        /// Stays null until the overlay is built near the end of ShowAsync, so the close handlers
        /// check for null before removing it.
        /// </summary>
        private Grid? executeOverlay;
        private TextBlock executeSetupTitle = null!;
        private StackPanel executeSetupHeader = null!;
        private Button executeButton = null!;
        private Button cancelButton = null!;
        private StackPanel leftPanel = null!;
        private StackPanel dtexecProgramPanel = null!;
        private StackPanel rightPanel = null!;
        private Grid contentGrid = null!;
        private ScrollViewer executeSetupBody = null!;
        private StackPanel executeSetupFooter = null!;
        private Grid executeSetupFooterBar = null!;
        /// <summary>
        /// Height of RootGrid less 80, or 760 before the first layout pass; the maximum and minimum
        /// heights derive from it.
        /// </summary>
        private double availableSetupHeight;
        private double executeSetupMaxHeight;
        private double executeSetupMinHeight;
        private Grid executeSetupContent = null!;
        private Border bottomResizeHandle = null!;
        private Border cornerResizeHandle = null!;
        private Grid resizableContent = null!;
        private Border executeSetupSurface = null!;
        /// <summary>
        /// Resize state shared by the three local pointer handlers; the press records the start
        /// point and height, and each move adds the drag distance to that height.
        /// </summary>
        private bool isResizingExecuteSetup;
        private double executeSetupResizeStartY;
        private double executeSetupResizeStartHeight;
        private KeyboardAccelerator overlayEscape = null!;

        /// <summary>
        /// Only stores the arguments; no control is created and no cache is read until ShowAsync.
        /// </summary>
        public ExecuteSetupDialog(MainWindow owner, DtexecExecutionTarget target, DesktopPackageContext context, ExecutionProfile profile, Func<DtexecExecutionRequest, Task> executeAsync)
        {
            this.owner = owner;
            this.target = target;
            this.context = context;
            this.profile = profile;
            this.executeAsync = executeAsync;
        }

        /// <summary>
        /// Builds the whole UI in one pass and then waits for completion. Calling it again on the
        /// same instance would replace every control field and create a new completion source.
        /// </summary>
        public async Task ShowAsync()
        {
            // Materialised into a List so that a profile path absent from the search results can
            // be inserted at the front.
            dtexecCandidates = owner._dtexecLocator.FindCandidates().ToList();
            selectedDtexec = null;
            // A saved path is used only if it is non-blank and the file still exists; otherwise
            // the dialog opens on System Default.
            if (!string.IsNullOrWhiteSpace(profile.DtexecPath) && File.Exists(profile.DtexecPath))
            {
                // Paths match case-insensitively, so a saved "C:\Tools\DTExec.exe" selects a
                // located "c:\tools\dtexec.exe" instead of adding a duplicate entry.
                selectedDtexec = dtexecCandidates.FirstOrDefault(candidate =>
                    string.Equals(candidate.Path, profile.DtexecPath, StringComparison.OrdinalIgnoreCase));
                if (selectedDtexec is null)
                {
                    // An existing file not found by the locator is wrapped as a candidate labelled
                    // "Selected" and put at index 0, so the saved choice heads the list.
                    selectedDtexec = DtexecLocator.BuildCandidate(profile.DtexecPath, "Selected");
                    dtexecCandidates.Insert(0, selectedDtexec);
                }
            }

            dialogWidth = owner.ResolveExecutionDialogWidth();

            // The two radios share the group "DtexecMode", and their initial states are
            // complementary: System Default is checked exactly when no custom program was
            // resolved.
            systemDtexecRadio = new RadioButton
            {
                Content = "System Default",
                GroupName = "DtexecMode",
                IsChecked = selectedDtexec is null
            };
            ToolTipService.SetToolTip(systemDtexecRadio, "Run DTEXEC.exe from the current Windows environment PATH.");

            customDtexecRadio = new RadioButton
            {
                Content = "Custom",
                GroupName = "DtexecMode",
                IsChecked = selectedDtexec is not null
            };

            // The selector and the Browse button start enabled only in Custom mode; later radio
            // changes update them through UpdateDtexecSelectorState.
            dtexecSelector = new ComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                IsEnabled = customDtexecRadio.IsChecked == true
            };
            SetDtexecCandidateItems(dtexecSelector, dtexecCandidates, selectedDtexec);

            browseDtexecButton = new Button
            {
                Content = "Browse",
                MinWidth = 0,
                Padding = new Thickness(10, 5, 10, 5),
                IsEnabled = customDtexecRadio.IsChecked == true
            };
            // Two columns: the selector stretches in the star column and the Browse button takes
            // the Auto column. The whole row is collapsed under System Default.
            customDtexecRow = new Grid
            {
                ColumnSpacing = 8,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = GridLength.Auto }
                },
                Visibility = customDtexecRadio.IsChecked == true ? Visibility.Visible : Visibility.Collapsed,
                Children =
                {
                    dtexecSelector,
                    browseDtexecButton
                }
            };
            // Children default to column 0, so only the button needs an explicit column
            // assignment.
            Grid.SetColumn(browseDtexecButton, 1);
            browseDtexecButton.Click += SelectCustomDtexec_Click;
            // Both radios call the same updater, because checking one unchecks the other within
            // the group; the updater can therefore rely on the current checked state.
            systemDtexecRadio.Checked += (_, _) => UpdateDtexecSelectorState(dtexecSelector, customDtexecRow, browseDtexecButton);
            customDtexecRadio.Checked += (_, _) => UpdateDtexecSelectorState(dtexecSelector, customDtexecRow, browseDtexecButton);

            requiresPassword = RequiresPassword(context.ProtectionLevel);
            passwordBox = new PasswordBox
            {
                Width = 180,
                HorizontalAlignment = HorizontalAlignment.Left,
                Visibility = requiresPassword ? Visibility.Visible : Visibility.Collapsed
            };
            passwordLabel = new TextBlock { Text = "Package password", VerticalAlignment = VerticalAlignment.Center };
            // The key is built even when no password is needed; lookups below happen only when the
            // protection level requires one.
            passwordCacheKey = BuildExecutionPasswordKey(target);

            if (requiresPassword)
            {
                // Lookup order: the per-target execution cache first, then, for file targets only,
                // the package password cache keyed by full path. A relative SourcePath and its
                // absolute form therefore find the same entry.
                if (owner._executionPasswords.TryGetValue(passwordCacheKey, out var cachedPassword))
                {
                    passwordBox.Password = ConvertSecureStringToString(cachedPassword);
                }
                else if (target.Kind == DtexecExecutionTargetKind.File &&
                         owner._packagePasswords.TryGetValue(Path.GetFullPath(target.SourcePath), out var securePassword))
                {
                    passwordBox.Password = ConvertSecureStringToString(securePassword);
                }
            }

            // Empty until Visual Studio instances are loaded, so the selector starts with no
            // items.
            visualStudios = Array.Empty<VisualStudioInstance>();
            visualStudioSelector = new ComboBox
            {
                Header = new TextBlock { Text = "Visual Studio instance", FontWeight = FontWeights.SemiBold },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                DisplayMemberPath = nameof(VisualStudioInstance.DisplayName)
            };
            packageTargetServerVersion = null;
            // Disabled at first; target versions depend on the chosen Visual Studio instance.
            targetSelector = new ComboBox
            {
                Header = new TextBlock { Text = "Target SQL Server version", FontWeight = FontWeights.SemiBold },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                DisplayMemberPath = nameof(TargetSqlServerVersionOption.DisplayName),
                IsEnabled = false
            };
            debugAvailability = new TextBlock
            {
                Opacity = 0.75,
                TextWrapping = TextWrapping.Wrap,
                Visibility = Visibility.Collapsed
            };
            // A cleared selection, or any item that is not a VisualStudioInstance, resets the
            // target list and hides the availability note. Otherwise, the version data is loaded
            // asynchronously for the chosen instance.
            visualStudioSelector.SelectionChanged += async (_, _) =>
            {
                if (visualStudioSelector.SelectedItem is not VisualStudioInstance selectedVisualStudio)
                {
                    packageTargetServerVersion = null;
                    targetSelector.Items.Clear();
                    debugAvailability.Visibility = Visibility.Collapsed;
                    return;
                }

                await SelectVisualStudioAsync(selectedVisualStudio, packageTargetServerVersion, visualStudioSelector, targetSelector, debugAvailability);
            };
            debugOptionsTask = null;

            // A stored preference overrides the profile's engine, so the last engine used across
            // runs wins over the one saved with this profile.
            storedEngine = owner._executionProfileStore.LoadPreferredEngine();
            defaultEngine = storedEngine ?? profile.Engine;
            // Item index 1 means Visual Studio Debug; every other engine value maps to index 0,
            // DTExec.exe.
            engineSelector = new ComboBox
            {
                Header = new TextBlock { Text = "Run with", FontWeight = FontWeights.SemiBold },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    new ComboBoxItem { Content = "DTExec.exe" },
                    new ComboBoxItem { Content = "Visual Studio Debug" }
                },
                SelectedIndex = defaultEngine == PackageExecutionEngine.VisualStudioDebug ? 1 : 0
            };

            debugPanel = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                visualStudioSelector,
                    targetSelector,
                    debugAvailability
                }
            };

            // Item order must match the index mapping applied to initialRunMode below. Each item's
            // Tag carries the DtexecRunMode it stands for.
            modeSelector = new ComboBox { Width = 180 };
            modeSelector.Items.Add(new ComboBoxItem { Content = "Validate", Tag = DtexecRunMode.Validate });
            modeSelector.Items.Add(new ComboBoxItem { Content = "Execute", Tag = DtexecRunMode.Execute });
            modeSelector.Items.Add(new ComboBoxItem { Content = "Profile", Tag = DtexecRunMode.Profile });
            AutomationProperties.SetName(modeSelector, "Execution mode");

            // ValidateOnly takes priority over RunMode. For example, ValidateOnly true with
            // RunMode Profile opens the dialog in Validate.
            initialRunMode = profile.ValidateOnly ? DtexecRunMode.Validate : profile.RunMode;
            modeDescription = new TextBlock
            {
                Text = GetRunModeDescription(initialRunMode),
                TextWrapping = TextWrapping.Wrap
            };
            // Validate maps to 0 and Profile to 2; Execute and any other value fall to index 1.
            modeSelector.SelectedIndex = initialRunMode switch
            {
                DtexecRunMode.Validate => 0,
                DtexecRunMode.Profile => 2,
                _ => 1
            };

            // The saved run count is clamped into the allowed range, so 0 becomes 1 and 9 becomes
            // 5.
            profileRuns = new NumberBox
            {
                Value = Math.Clamp(profile.ProfileRuns, 1, 5),
                Minimum = 1,
                Maximum = 5,
                SmallChange = 1,
                SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
                Width = 100
            };
            // Once loaded, the two named template parts are looked up. Where a part is a
            // NumberBoxInlineWarningMarker, its warning marker is cleared; a part of any other
            // type is left alone.
            profileRuns.Loaded += (_, _) =>
            {
                if (profileRuns.FindDescendant("NumberBoxInputGrid") is NumberBoxInlineWarningMarker inputGrid)
                {
                    inputGrid.SetWarningMarker(null);
                }
                if (profileRuns.FindDescendant("NumberBoxValueTextBox") is NumberBoxInlineWarningMarker valueTextBox)
                {
                    valueTextBox.SetWarningMarker(null);
                }
            };
            profileRuns.Loaded += ProfileRuns_Loaded;
            profileRuns.GotFocus += ProfileRuns_GotFocus;
            // Re-applies the 1 to 5 bounds each time the box gains focus.
            profileRuns.GotFocus += (_, _) =>
            {
                profileRuns.Minimum = 1;
                profileRuns.Maximum = 5;
            };

            // Shown only in Profile mode; its initial visibility is set explicitly further down.
            profileOptions = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock { Text = "Profiling Settings", FontWeight = FontWeights.SemiBold },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 12,
                        Children =
                        {
                            new TextBlock { Text = "Runs", VerticalAlignment = VerticalAlignment.Center },
                            profileRuns
                        }
                    }
                }
            };

            // With no saved reporting options, the editor starts at the Verbose preset.
            reportingEditor = new ReportingOptionsEditor(profile.ReportingOptions ?? DtexecReportingOptions.Verbose);

            // One editor per package parameter, in the order the context lists them.
            parameterEditors = context.Parameters
                .Select(CreateParameterEditor)
                .ToList();

            connectionOverridePanel = new StackPanel { Spacing = 8 };
            // One editor per saved connection-manager override; additional editors are created
            // through the add button.
            connectionOverrideEditors = profile.ConnectionManagerPropertyOverrides
                .Select(value => new ConnectionOverrideEditor(value))
                .ToList();
            addConnectionOverrideButton = new Button
            {
                Width = 32,
                Height = 32,
                Padding = new Thickness(0),
                Content = new FontIcon { Glyph = "\uE710", FontSize = 14 }
            };
            ToolTipService.SetToolTip(addConnectionOverrideButton, "Add Connection Manager Property Override");
            addConnectionOverrideButton.Click += AddConnectionOverride_Click;
            // Fills the panel with the editors restored from the profile before the dialog first
            // appears.
            RefreshConnectionOverrideList();

            // Hidden until there is a validation error to show.
            validationMessage = new TextBlock
            {
                Foreground = new SolidColorBrush(Colors.Firebrick),
                TextWrapping = TextWrapping.Wrap,
                Visibility = Visibility.Collapsed
            };

            // A new source for each showing, so a result set during an earlier showing cannot
            // complete this one.
            executeDialogCompletion = new TaskCompletionSource<bool>();
            executeOverlay = null;
            // Uses the enum name, so a Profile run is titled "Profile Package - " followed by the
            // package display name.
            executeSetupTitle = new TextBlock
            {
                Text = $"{initialRunMode} Package - {target.PackageDisplayName}",
                FontSize = 20,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            executeSetupHeader = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    executeSetupTitle,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 12,
                        Visibility = requiresPassword ? Visibility.Visible : Visibility.Collapsed,
                        Children =
                        {
                            passwordLabel,
                            passwordBox
                        }
                    }
                }
            };
            // The caption is the enum name too, for example "Validate" or "Execute".
            executeButton = new Button
            {
                Content = initialRunMode.ToString(),
                MinWidth = 96
            };
            // The accent style applies only if the app resources define "AccentButtonStyle" as a
            // Style; otherwise the default button style stays.
            if (Application.Current.Resources.TryGetValue("AccentButtonStyle", out var accentButtonStyle) &&
                accentButtonStyle is Style accentStyle)
            {
                executeButton.Style = accentStyle;
            }
            cancelButton = new Button
            {
                Content = "Cancel",
                MinWidth = 96
            };

            // Subscribed only after SelectedIndex was set above, so the initial selection does not
            // run the handler.
            modeSelector.SelectionChanged += ModeSelector_SelectionChanged;
            // Because the handler did not run for the initial mode, the profiling panel's
            // visibility is set here by hand.
            profileOptions.Visibility = initialRunMode == DtexecRunMode.Profile ? Visibility.Visible : Visibility.Collapsed;

            executeButton.Click += ExecuteClicked;

            // TrySetResult rather than SetResult, so a later Escape after Cancel, or the reverse,
            // is ignored instead of throwing.
            cancelButton.Click += (_, _) =>
            {
                if (executeOverlay is not null)
                {
                    owner.RootGrid.Children.Remove(executeOverlay);
                }
                executeDialogCompletion.TrySetResult(false);
            };

            // Left column, from top to bottom: mode choice and description, profiling settings,
            // parameter overrides, connection overrides, and the validation message.
            leftPanel = new StackPanel
            {
                Spacing = 20,
                Children =
                {
                    new StackPanel
                    {
                        Spacing = 8,
                        Children =
                        {
                            new TextBlock { Text = "Execution mode", FontWeight = FontWeights.SemiBold },
                            modeSelector,
                            modeDescription
                        }
                    },
                    profileOptions,
                    BuildParameterOverridePanel(parameterEditors),
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children =
                        {
                            new TextBlock { Text = "Connection Managers", FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center },
                            addConnectionOverrideButton
                        }
                    },
                    connectionOverridePanel,
                    validationMessage
                }
            };

            // Radio choice between PATH and a specific program, with the custom selector row
            // beneath it.
            dtexecProgramPanel = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock { Text = "DTExec.exe program", FontWeight = FontWeights.SemiBold },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 24,
                        Children =
                        {
                            systemDtexecRadio,
                            customDtexecRadio
                        }
                    },
                    customDtexecRow
                }
            };

            // The right column holds engine-specific settings; the reporting panel is appended
            // after them below.
            rightPanel = new StackPanel
            {
                Spacing = 20,
                Children =
                {
                    engineSelector,
                    dtexecProgramPanel,
                    debugPanel
                }
            };

            // An engine change refreshes which of the DTEXEC and debug panels apply.
            engineSelector.SelectionChanged += async (_, _) => await RefreshEnginePanelsAsync();
            // The initial refresh is discarded rather than awaited, so ShowAsync goes on building
            // while it runs.
            _ = RefreshEnginePanelsAsync();
            // Added after the engine-specific panels, so reporting always sits last in the right
            // column.
            rightPanel.Children.Add(reportingEditor.Panel);
            // The right column is fixed at 460 pixels; the left column takes the remaining width.
            contentGrid = new Grid
            {
                ColumnSpacing = 12,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(460) }
                },
                Children =
                {
                    leftPanel,
                    rightPanel
                }
            };
            Grid.SetColumn(rightPanel, 1);

            // Only vertical scrolling is enabled; with horizontal scrolling disabled, content is
            // measured to the viewport width and text wraps.
            executeSetupBody = new ScrollViewer
            {
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                HorizontalScrollMode = ScrollMode.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                VerticalScrollMode = ScrollMode.Enabled,
                Content = contentGrid
            };

            executeSetupFooter = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Children =
                {
                    executeButton,
                    cancelButton
                }
            };

            // The star column takes the spare width and pushes the buttons, in the Auto column, to
            // the right edge.
            executeSetupFooterBar = new Grid
            {
                Margin = new Thickness(0, 8, 0, 0),
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = GridLength.Auto }
                },
                Children =
                {
                    executeSetupFooter
                }
            };

            // Rows refer to executeSetupContent below. The header keeps the default row 0.
            Grid.SetColumn(executeSetupFooter, 1);
            Grid.SetRow(executeSetupBody, 1);
            Grid.SetRow(executeSetupFooterBar, 2);

            // Before the first layout pass ActualHeight is 0, so 760 is used. At a owner.RootGrid height of
            // 900 the surface may grow to 820, with a minimum of 520.
            availableSetupHeight = owner.RootGrid.ActualHeight > 0 ? owner.RootGrid.ActualHeight - 80 : 760;
            // At least 200 even in a very short window. At a owner.RootGrid height of 250 both maximum and
            // minimum become 200, since the minimum is capped by the maximum.
            executeSetupMaxHeight = Math.Max(200, availableSetupHeight);
            // For example, a RootGrid height of 700 gives 620 available, a maximum of 620 and a
            // minimum of 520.
            executeSetupMinHeight = Math.Min(520, executeSetupMaxHeight);

            // Header and footer use Auto rows and the body uses the star row, so only the body
            // scrolls when the surface is too short.
            executeSetupContent = new Grid
            {
                Margin = new Thickness(24),
                RowSpacing = 16,
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                    new RowDefinition { Height = GridLength.Auto }
                },
                Children =
                {
                    executeSetupHeader,
                    executeSetupBody,
                    executeSetupFooterBar
                }
            };

            // A transparent brush, unlike no brush, keeps the strip hit-testable while leaving it
            // invisible.
            bottomResizeHandle = new Border
            {
                Height = 8,
                Background = new SolidColorBrush(Colors.Transparent),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Bottom
            };
            // The corner grip shares handlers with the bottom strip, so it too changes only the
            // height.
            cornerResizeHandle = new Border
            {
                Width = 24,
                Height = 24,
                Background = new SolidColorBrush(Colors.Transparent),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom
            };

            // All children share one cell; the handles are added after the content so they sit
            // above it and receive pointer input first.
            resizableContent = new Grid();
            resizableContent.Children.Add(executeSetupContent);
            resizableContent.Children.Add(bottomResizeHandle);
            resizableContent.Children.Add(cornerResizeHandle);

            // No Height is set at first, so the surface sizes to content between the minimum and
            // maximum until a drag fixes a height.
            executeSetupSurface = new Border
            {
                Width = dialogWidth + 48,
                MinHeight = executeSetupMinHeight,
                MaxHeight = executeSetupMaxHeight,
                Background = new SolidColorBrush(Colors.White),
                BorderBrush = new SolidColorBrush(Colors.LightGray),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = resizableContent
            };

            // Reset for each showing so a resize flag left over from an earlier showing cannot
            // affect this one.
            isResizingExecuteSetup = false;
            executeSetupResizeStartY = 0;
            executeSetupResizeStartHeight = 0;

            // Records the pointer Y relative to the owner's content, and the current height, or
            // the minimum if the surface is not measured yet. Capturing the pointer keeps moves
            // outside the small handle flowing to it.
            void BeginSetupResize(object sender, PointerRoutedEventArgs e)
            {
                isResizingExecuteSetup = true;
                executeSetupResizeStartY = e.GetCurrentPoint(owner.Content).Position.Y;
                executeSetupResizeStartHeight = executeSetupSurface.ActualHeight > 0
                    ? executeSetupSurface.ActualHeight
                    : executeSetupMinHeight;
                ((UIElement)sender).CapturePointer(e.Pointer);
                e.Handled = true;
            }

            // For example, with a start height of 600, a 150-pixel drag down gives 750 when the
            // maximum is at least that, and a 200-pixel drag up gives 400, which is raised to the
            // 520 minimum.
            void UpdateSetupResize(object sender, PointerRoutedEventArgs e)
            {
                if (!isResizingExecuteSetup)
                    return;

                var currentY = e.GetCurrentPoint(owner.Content).Position.Y;
                var delta = currentY - executeSetupResizeStartY;
                var newHeight = executeSetupResizeStartHeight + delta;
                var constrainedHeight = Math.Max(executeSetupMinHeight, Math.Min(newHeight, executeSetupMaxHeight));
                // Once set, this explicit height replaces content sizing for the rest of the
                // showing.
                executeSetupSurface.Height = constrainedHeight;
                e.Handled = true;
            }

            // Ignores releases that did not start a resize, then clears the flag and releases the
            // captured pointer.
            void EndSetupResize(object sender, PointerRoutedEventArgs e)
            {
                if (!isResizingExecuteSetup)
                    return;

                isResizingExecuteSetup = false;
                ((UIElement)sender).ReleasePointerCapture(e.Pointer);
                e.Handled = true;
            }

            // Cancel is routed to the same end handler as release, so a cancelled pointer also
            // clears the resizing flag.
            bottomResizeHandle.PointerPressed += BeginSetupResize;
            bottomResizeHandle.PointerMoved += UpdateSetupResize;
            bottomResizeHandle.PointerReleased += EndSetupResize;
            bottomResizeHandle.PointerCanceled += EndSetupResize;
            cornerResizeHandle.PointerPressed += BeginSetupResize;
            cornerResizeHandle.PointerMoved += UpdateSetupResize;
            cornerResizeHandle.PointerReleased += EndSetupResize;
            cornerResizeHandle.PointerCanceled += EndSetupResize;

            // A black backdrop with alpha 120 of 255 dims the window behind the dialog and, by
            // covering RootGrid, takes its pointer input.
            executeOverlay = new Grid
            {
                Background = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(120, 0, 0, 0)),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Children =
                {
                    executeSetupSurface
                }
            };
            executeOverlay.PointerPressed += RetainExecuteDialogTarget;
            // While a resize is in progress, presses on the overlay are marked handled.
            executeOverlay.PointerPressed += (_, e) =>
            {
                if (isResizingExecuteSetup)
                    e.Handled = true;
            };

            // Escape on the overlay closes it exactly as Cancel does, and marks the key as
            // handled.
            overlayEscape = new KeyboardAccelerator { Key = VirtualKey.Escape };
            overlayEscape.Invoked += (_, e) =>
            {
                e.Handled = true;
                if (executeOverlay is not null)
                {
                    owner.RootGrid.Children.Remove(executeOverlay);
                }

                executeDialogCompletion.TrySetResult(false);
            };
            executeOverlay.KeyboardAccelerators.Add(overlayEscape);

            // When a password is needed, it gets focus once the overlay is loaded, and its text is
            // selected so typing replaces a cached value.
            if (requiresPassword)
            {
                executeOverlay.Loaded += (_, _) =>
                {
                    passwordBox.Focus(FocusState.Programmatic);
                    passwordBox.SelectAll();
                };
            }

            // The overlay spans the first three rows of owner.RootGrid and sits above earlier children
            // because it is added last.
            Grid.SetRowSpan(executeOverlay, 3);
            owner.RootGrid.Children.Add(executeOverlay);

            // Resumes only after the completion source has a result; the bool result is not used
            // here.
            await executeDialogCompletion.Task;
    }
    }
}
