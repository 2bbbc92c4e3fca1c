/*
 * Runs the execute-setup dialog, which sits as an overlay on the owner's RootGrid. It adjusts the
 * profile-runs spin popup, keeps the list of connection-manager overrides, follows the run mode
 * and engine choice, and lets the user drag-resize the dialog from two handles. The dialog's
 * outcome goes through executeDialogCompletion: CloseExecuteDialog sets it to true or false and
 * removes the overlay. The resize handlers share isResizingExecuteSetup, the start Y and the start
 * height, so a press must come before moves and the release. BuildExecutionRequest turns the
 * controls' state into a DtexecExecutionRequest and caches a newly typed password on the owner.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Pygmy.Win;

public sealed partial class MainWindow
{
    private sealed partial class ExecuteSetupDialog
    {
        /// <summary>
        /// Looks inside the template of profileRuns for a Popup named "UpDownPopup" that holds a
        /// Grid, then pads it, lifts it 16 pixels and resizes its RepeatButtons to 27x27. If the
        /// template has no children, or any part is missing or has another type, it returns without
        /// changing anything.
        /// </summary>
        internal void EnhanceProfileRunsUpDown()
        {
            // Applies the template first so that its visual children exist before they are counted
            // and searched.
            profileRuns.ApplyTemplate();
            if (VisualTreeHelper.GetChildrenCount(profileRuns) == 0
                || VisualTreeHelper.GetChild(profileRuns, 0) is not FrameworkElement template
                || template.FindName("UpDownPopup") is not Popup popup
                || popup.Child is not Grid popupContent)
            {
                return;
            }

            popupContent.Padding = new Thickness(4);
            popup.VerticalOffset = -16;
            foreach (var child in popupContent.Children)
            {
                if (child is not RepeatButton button)
                {
                    continue;
                }

                button.Width = 27;
                button.Height = 27;
                button.FontSize = 12;
                // Only the button in grid row 0 gets a 3-pixel bottom margin, which spaces it from
                // the button below; buttons in other rows get no margin.
                button.Margin = new Thickness(0, 0, 0, Grid.GetRow(button) == 0 ? 3 : 0);
            }
        }

        internal void ProfileRuns_Loaded(object sender, RoutedEventArgs e) => EnhanceProfileRunsUpDown();

        /// <summary>
        /// Adjusts the popup now and queues a second pass on the dispatcher, so the adjustment runs
        /// again after the work that follows the focus change.
        /// </summary>
        internal void ProfileRuns_GotFocus(object sender, RoutedEventArgs e)
        {
            EnhanceProfileRunsUpDown();
            profileRuns.DispatcherQueue.TryEnqueue(EnhanceProfileRunsUpDown);
        }

        /// <summary>
        /// Pairs the parameter with the first saved override in the profile whose Scope and Name
        /// both match, ignoring case. If none matches, FirstOrDefault passes null to the editor.
        /// </summary>
        internal ParameterOverrideEditor CreateParameterEditor(ExecutionParameter parameter)
        {
            return new ParameterOverrideEditor(parameter, profile.ParameterOverrides.FirstOrDefault(saved =>
                string.Equals(saved.Scope, parameter.Scope, StringComparison.OrdinalIgnoreCase)
                && string.Equals(saved.Name, parameter.Name, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Rebuilds the whole panel on each call. With no editors it shows a single placeholder
        /// text. Otherwise each row has an auto-width remove button and a star-width summary, and
        /// the remove button drops its editor and rebuilds the list again.
        /// </summary>
        internal void RefreshConnectionOverrideList()
        {
            connectionOverridePanel.Children.Clear();
            if (connectionOverrideEditors.Count == 0)
            {
                connectionOverridePanel.Children.Add(new TextBlock
                {
                    Text = "No connection manager property overrides.",
                    Opacity = 0.72
                });
                return;
            }

            foreach (var editor in connectionOverrideEditors)
            {
                var row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnSpacing = 8;
                var removeButton = new Button
                {
                    Width = 32,
                    Height = 32,
                    Padding = new Thickness(0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Content = new FontIcon
                    {
                        Glyph = "\uE74D",
                        FontSize = 14
                    }
                };
                ToolTipService.SetToolTip(removeButton, "Remove");
                removeButton.Click += (_, _) =>
                {
                    connectionOverrideEditors.Remove(editor);
                    RefreshConnectionOverrideList();
                };
                row.Children.Add(removeButton);
                // The summary reads as ConnectionManagerName.PropertyName = value. The value is
                // masked when the override is flagged IsSensitive or when SensitiveValueClassifier
                // treats the property name as sensitive.
                var summary = new TextBlock
                {
                    Text = $"{editor.Override.ConnectionManagerName}.{editor.Override.PropertyName} = {MaskIfSensitive(editor.Override.Value, editor.Override.IsSensitive || SensitiveValueClassifier.IsSensitiveName(editor.Override.PropertyName))}",
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(summary, 1);
                row.Children.Add(summary);
                connectionOverridePanel.Children.Add(row);
            }
        }

        /// <summary>
        /// The flyout receives a predicate that reports whether a value would duplicate an existing
        /// override. A null result means nothing was added.
        /// </summary>
        internal async void AddConnectionOverride_Click(object sender, RoutedEventArgs e)
        {
            var added = await owner.ShowAddConnectionOverrideFlyoutAsync(
                addConnectionOverrideButton,
                context.ConnectionManagers,
                value => connectionOverrideEditors.Any(editor => IsSameConnectionManagerOverride(editor.Override, value)));
            if (added is null)
            {
                return;
            }

            // A match by IsSameConnectionManagerOverride is replaced at its index, so its place in
            // the list is kept. Any other override is appended, which leaves at most one override
            // per match.
            var existingIndex = connectionOverrideEditors.FindIndex(editor => IsSameConnectionManagerOverride(editor.Override, added));
            if (existingIndex >= 0)
            {
                connectionOverrideEditors[existingIndex] = new ConnectionOverrideEditor(added);
            }
            else
            {
                connectionOverrideEditors.Add(new ConnectionOverrideEditor(added));
            }

            RefreshConnectionOverrideList();
        }

        internal void RemoveExecuteOverlay()
        {
            // The null check and the reset make repeated calls harmless: only the first one
            // removes the overlay.
            if (executeOverlay is not null)
            {
                owner.RootGrid.Children.Remove(executeOverlay);
                executeOverlay = null;
            }
        }

        internal void CloseExecuteDialog(bool accepted)
        {
            RemoveExecuteOverlay();
            // With TrySetResult, a second close is ignored instead of failing, and the first
            // accept or cancel stays the result.
            executeDialogCompletion.TrySetResult(accepted);
        }

        internal void ModeSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The mode is the Tag of the selected ComboBoxItem cast to DtexecRunMode, so the
            // selector must have a tagged item selected. The execute button shows the enum name,
            // and the profile options are visible only for Profile.
            var selectedMode = (DtexecRunMode)((ComboBoxItem)modeSelector.SelectedItem).Tag;
            executeButton.Content = selectedMode.ToString();
            modeDescription.Text = GetRunModeDescription(selectedMode);
            executeSetupTitle.Text = $"{selectedMode} Package - {target.PackageDisplayName}";
            profileOptions.Visibility = selectedMode == DtexecRunMode.Profile ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// When the custom radio is not checked, the selector is ignored and a candidate for
        /// DefaultDtexecExecutable is returned.
        /// </summary>
        internal DtexecCandidate GetSelectedDtexec() => customDtexecRadio.IsChecked == true
            ? GetSelectedDtexecCandidate(dtexecSelector)
            : new DtexecCandidate(DefaultDtexecExecutable, "Default DTEXEC.exe", "Default");

        internal void AcceptExecuteDialog()
        {
            CloseExecuteDialog(true);
        }

        internal void CancelExecute_Click(object sender, RoutedEventArgs e) => CloseExecuteDialog(false);

        /// <summary>
        /// Each call reads the engine choice again. It tells the reporting editor which engine is
        /// in use and swaps the DTEXEC and debug panels. Target server versions are refreshed only
        /// for the Visual Studio engine.
        /// </summary>
        internal void UpdateEngineMode()
        {
            reportingEditor.SetExecutionEngine(IsVisualStudioEngineSelected() ? PackageExecutionEngine.VisualStudioDebug : PackageExecutionEngine.DtexecExe);
            dtexecProgramPanel.Visibility = IsVisualStudioEngineSelected() ? Visibility.Collapsed : Visibility.Visible;
            debugPanel.Visibility = IsVisualStudioEngineSelected() ? Visibility.Visible : Visibility.Collapsed;
            if (IsVisualStudioEngineSelected())
            {
                RefreshTargetServerVersions();
            }
        }

        internal void PersistEngine()
        {
            // The preference is saved before the UI is updated, so the stored engine matches what
            // the panels then show.
            owner._executionProfileStore.SavePreferredEngine(IsVisualStudioEngineSelected() ? PackageExecutionEngine.VisualStudioDebug : PackageExecutionEngine.DtexecExe);
            UpdateEngineMode();
        }

        internal void VisualStudioSelector_SelectionChanged(object sender, SelectionChangedEventArgs e) => PersistEngine();

        internal void ResizeExecuteSetupBy(double verticalChange)
        {
            // Example: a start height of 500 and a drag of -120 (upward) gives 380. The result is
            // then clamped between executeSetupMinHeight and executeSetupMaxHeight.
            executeSetupSurface.Height = Math.Clamp(executeSetupResizeStartHeight + verticalChange, executeSetupMinHeight, executeSetupMaxHeight);
        }

        internal void StartExecuteSetupResize(FrameworkElement handle, PointerRoutedEventArgs args)
        {
            isResizingExecuteSetup = true;
            executeSetupResizeStartY = args.GetCurrentPoint(owner.RootGrid).Position.Y;
            // When Height is unset (NaN) or not positive, the rendered ActualHeight is used
            // instead, so the first drag starts from the current size rather than jumping.
            executeSetupResizeStartHeight = double.IsNaN(executeSetupSurface.Height) || executeSetupSurface.Height <= 0 ? executeSetupSurface.ActualHeight : executeSetupSurface.Height;
            // Capturing the pointer keeps move and release events coming to the handle even when
            // the pointer leaves its small area.
            handle.CapturePointer(args.Pointer);
            args.Handled = true;
        }

        internal void ResizeExecuteSetup(PointerRoutedEventArgs args)
        {
            if (!isResizingExecuteSetup)
            {
                return;
            }

            var pointerPosition = args.GetCurrentPoint(owner.RootGrid).Position;
            ResizeExecuteSetupBy(pointerPosition.Y - executeSetupResizeStartY);
            args.Handled = true;
        }

        /// <summary>
        /// Release and cancel both end here. The guard stops a release from freeing a capture that
        /// this code never took.
        /// </summary>
        internal void StopExecuteSetupResize(FrameworkElement handle, PointerRoutedEventArgs args)
        {
            if (!isResizingExecuteSetup)
            {
                return;
            }

            isResizingExecuteSetup = false;
            handle.ReleasePointerCapture(args.Pointer);
            args.Handled = true;
        }

        internal void BottomResizeHandle_PointerPressed(object sender, PointerRoutedEventArgs args) => StartExecuteSetupResize(bottomResizeHandle, args);

        internal void BottomResizeHandle_PointerMoved(object sender, PointerRoutedEventArgs args) => ResizeExecuteSetup(args);

        internal void BottomResizeHandle_PointerReleased(object sender, PointerRoutedEventArgs args) => StopExecuteSetupResize(bottomResizeHandle, args);

        internal void BottomResizeHandle_PointerCanceled(object sender, PointerRoutedEventArgs args) => StopExecuteSetupResize(bottomResizeHandle, args);

        internal void CornerResizeHandle_PointerPressed(object sender, PointerRoutedEventArgs args) => StartExecuteSetupResize(cornerResizeHandle, args);

        internal void CornerResizeHandle_PointerMoved(object sender, PointerRoutedEventArgs args) => ResizeExecuteSetup(args);

        internal void CornerResizeHandle_PointerReleased(object sender, PointerRoutedEventArgs args) => StopExecuteSetupResize(cornerResizeHandle, args);

        internal void CornerResizeHandle_PointerCanceled(object sender, PointerRoutedEventArgs args) => StopExecuteSetupResize(cornerResizeHandle, args);

        /// <summary>
        /// Walks up from the clicked element to the overlay. A click inside profileRuns, or on any
        /// tab-stop control other than a ScrollViewer, keeps focus where it is. ScrollViewer is
        /// excluded so that clicks on scrolling background count as empty space.
        /// </summary>
        internal void RetainExecuteDialogTarget(object sender, PointerRoutedEventArgs args)
        {
            for (var current = args.OriginalSource as DependencyObject; current is not null && current != executeOverlay; current = VisualTreeHelper.GetParent(current))
            {
                if (current == profileRuns || current is Control { IsTabStop: true } && current is not ScrollViewer)
                {
                    return;
                }
            }

            // After a click on empty dialog space, if focus is anywhere inside profileRuns, focus
            // moves to executeSetupBody.
            for (var focused = FocusManager.GetFocusedElement(executeOverlay.XamlRoot) as DependencyObject; focused is not null; focused = VisualTreeHelper.GetParent(focused))
            {
                if (focused == profileRuns)
                {
                    executeSetupBody.Focus(FocusState.Programmatic);
                    return;
                }
            }
        }

        internal void EscapeCancelsExecutionDialog_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
        {
            // Marking the accelerator handled keeps Escape from reaching other handlers once the
            // dialog is cancelled.
            args.Handled = true;
            CloseExecuteDialog(false);
        }

        internal void FocusPasswordBox(object sender, RoutedEventArgs e)
        {
            passwordBox.Focus(FocusState.Programmatic);
        }

        internal DtexecExecutionRequest BuildExecutionRequest(DtexecCandidate selectedDtexec)
        {
            // The cache changes only when a password is required and the box is not empty, so an
            // empty box leaves any cached password in place. Any older SecureString under
            // passwordCacheKey is removed and disposed before the new one is stored.
            if (requiresPassword && !string.IsNullOrEmpty(passwordBox.Password))
            {
                if (owner._executionPasswords.Remove(passwordCacheKey, out var previousPassword))
                {
                    previousPassword.Dispose();
                }

                owner._executionPasswords[passwordCacheKey] = ConvertStringToSecureString(passwordBox.Password);
            }

            // The Visual Studio instance and the target server version are set only for the Visual
            // Studio engine and are null for DTEXEC. ValidateOnly is true only in Validate mode.
            // ProfileRuns turns an empty box (NaN) into 1 and clamps to 1..5, and the int cast
            // truncates, so 7 becomes 5 and 2.6 becomes 2. Only parameter editors with HasValue
            // produce overrides.
            return new DtexecExecutionRequest
            {
                Engine = IsVisualStudioEngineSelected() ? PackageExecutionEngine.VisualStudioDebug : PackageExecutionEngine.DtexecExe,
                VisualStudio = IsVisualStudioEngineSelected() ? visualStudioSelector.SelectedItem as VisualStudioInstance : null,
                TargetServerVersion = IsVisualStudioEngineSelected() ? (targetSelector.SelectedItem as TargetSqlServerVersionOption)?.Value : null,
                Target = target,
                DtexecPath = selectedDtexec.Path,
                UseCustomDtexec = customDtexecRadio.IsChecked == true,
                Password = requiresPassword && !string.IsNullOrEmpty(passwordBox.Password) ? passwordBox.Password : null,
                ValidateOnly = (DtexecRunMode)((ComboBoxItem)modeSelector.SelectedItem).Tag == DtexecRunMode.Validate,
                RunMode = (DtexecRunMode)((ComboBoxItem)modeSelector.SelectedItem).Tag,
                ProfileRuns = (int)Math.Clamp(double.IsNaN(profileRuns.Value) ? 1 : profileRuns.Value, 1, 5),
                ReportingOptions = reportingEditor.Value,
                ParameterOverrides = parameterEditors.Where(editor => editor.HasValue).Select(editor => editor.ToOverride()).ToList(),
                ConnectionManagerPropertyOverrides = connectionOverrideEditors.Select(editor => editor.Override).ToList()
            };
        }

        /// <summary>
        /// The picker is limited to .exe files and tied to the owner's window handle through
        /// InitializeWithWindow. If the user cancels, the file is null and nothing changes.
        /// </summary>
        internal async void SelectCustomDtexec_Click(object sender, RoutedEventArgs e)
        {
            var picker = new FileOpenPicker { FileTypeFilter = { ".exe" } };
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(owner));
            var file = await picker.PickSingleFileAsync();
            if (file is null)
            {
                return;
            }

            var candidate = DtexecLocator.BuildCandidate(file.Path, "Selected");
            // Any candidate with the same path, ignoring case, is removed before the new one is
            // inserted at the top. Picking the same file again therefore leaves one entry, and it
            // is selected with the custom radio checked.
            dtexecCandidates.RemoveAll(existing => string.Equals(existing.Path, candidate.Path, StringComparison.OrdinalIgnoreCase));
            dtexecCandidates.Insert(0, candidate);
            SetDtexecCandidateItems(dtexecSelector, dtexecCandidates, candidate);
            customDtexecRadio.IsChecked = true;
        }
    }
}
