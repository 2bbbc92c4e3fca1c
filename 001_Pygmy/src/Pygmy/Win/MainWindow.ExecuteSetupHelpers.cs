/*
 * Supports the window's execution setup with helpers for several steps: asking the user about an
 * execution password whose preflight status is Unverified, keeping per-target passwords as
 * read-only SecureString values, filling and reading the dtexec candidate ComboBox, and building
 * two pieces of UI in code. The connection-override flyout creates its controls, wires two local
 * functions (one updating the visible fields and one validating) to selection and text events, and
 * hands its answer back through a TaskCompletionSource. The Add, Overwrite and Cancel buttons and
 * the flyout's Closed event all try to complete that source, and only the first result counts. The
 * parameter panel places each editor's existing controls into new row containers and adds
 * scrolling when there are many rows.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System.Security.Cryptography;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Pygmy.Win;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Any status other than Unverified returns true at once, so the user only sees a dialog when
    /// preflight could not decide. Otherwise the result is true only if the user picks the primary
    /// "Continue" button.
    /// </summary>
    private async Task<bool> ConfirmUnverifiedExecutionPasswordAsync(PackagePasswordValidationResult validationResult, string password)
    {
        if (validationResult.Status != PackagePasswordValidationStatus.Unverified)
        {
            return true;
        }

        // Reason: Unverified can be valid for passwords whose ASCII bytes cannot be losslessly
        // decoded via the current UTF-8 file preflight, so confirm with the user instead of
        // silently blocking execution.
        var usage = password.Any(character => character > 127)
            ? "This protection method may use non-ASCII password bytes."
            : "This password could not be verified before execution.";
        // The first sentence of the message depends on whether any character is above 127, i.e.
        // outside ASCII. For example, "pässword" gets the non-ASCII wording, while "secret" gets
        // the generic one.
        var result = await ShowMessageDialogAsync(
            "Unverified Execution Password",
            $"{usage} Continue without preflight password verification and let dtexec report the final protection error?",
            "Continue",
            "Cancel");
        // A null dialog result counts the same as Cancel, so execution goes ahead only on an
        // explicit Primary choice.
        return result.HasValue && result.Value == ContentDialogResult.Primary;
    }

    /// <summary>
    /// The key joins the source path and the package entry path with "|", so the same entry name
    /// under two different sources gets separate stored passwords. For example, "C:\a.ispac" and
    /// "Pkg.dtsx" give "C:\a.ispac|Pkg.dtsx". The comparison is whatever the dictionary uses, and
    /// nothing here changes case.
    /// </summary>
    private static string BuildExecutionPasswordKey(DtexecExecutionTarget target)
    {
        return target.SourcePath + "|" + target.PackageEntryPath;
    }

    /// <summary>
    /// Disposes every stored SecureString before clearing, so after the call the dictionary is
    /// empty and any SecureString a caller still holds from it can no longer be used.
    /// </summary>
    private static void DisposePasswords(Dictionary<string, SecureString> passwords)
    {
        foreach (var password in passwords.Values)
        {
            password.Dispose();
        }

        passwords.Clear();
    }

    /// <summary>
    /// Copies the string one character at a time, then makes the result read-only so later code
    /// cannot append to or change the stored password. An empty string gives an empty, read-only
    /// SecureString.
    /// </summary>
    private static SecureString ConvertStringToSecureString(string value)
    {
        var secureString = new SecureString();
        foreach (var ch in value)
        {
            secureString.AppendChar(ch);
        }

        secureString.MakeReadOnly();
        return secureString;
    }

    /// <summary>
    /// Copies the secret into an unmanaged Unicode buffer and builds a managed string from it. The
    /// finally block zeroes and frees that buffer even if PtrToStringUni throws, and the
    /// IntPtr.Zero check skips the free when the copy itself failed. The returned string is an
    /// ordinary managed string.
    /// </summary>
    private static string ConvertSecureStringToString(SecureString value)
    {
        var pointer = IntPtr.Zero;
        try
        {
            pointer = Marshal.SecureStringToGlobalAllocUnicode(value);
            return Marshal.PtrToStringUni(pointer) ?? string.Empty;
        }
        finally
        {
            if (pointer != IntPtr.Zero)
            {
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }
    }

    /// <summary>
    /// Rebuilds the item list from scratch. Each item shows DisplayName, carries the candidate
    /// itself in Tag (which GetSelectedDtexecCandidate reads back) and shows Path as its tooltip.
    /// The selection is matched by Path ignoring case, not by reference, so a newly found candidate
    /// with the same path stays selected. If several items match, the last one ends up selected.
    /// </summary>
    private static void SetDtexecCandidateItems(ComboBox comboBox, IReadOnlyList<DtexecCandidate> candidates, DtexecCandidate? selected = null)
    {
        comboBox.Items.Clear();
        foreach (var candidate in candidates)
        {
            var item = new ComboBoxItem
            {
                Content = candidate.DisplayName,
                Tag = candidate
            };
            ToolTipService.SetToolTip(item, candidate.Path);
            comboBox.Items.Add(item);

            if (selected is not null && string.Equals(candidate.Path, selected.Path, StringComparison.OrdinalIgnoreCase))
            {
                comboBox.SelectedItem = item;
            }
        }

        // Falls back to the first item when no selection was passed or no path matched. An empty
        // candidate list leaves nothing selected.
        if (comboBox.SelectedItem is null && comboBox.Items.Count > 0)
        {
            comboBox.SelectedIndex = 0;
        }
    }

    private static DtexecCandidate? GetSelectedDtexecCandidate(ComboBox comboBox)
    {
        // Returns null when nothing is selected or the selected item's Tag is not a
        // DtexecCandidate.
        return (comboBox.SelectedItem as ComboBoxItem)?.Tag as DtexecCandidate;
    }

    /// <summary>
    /// Treats two overrides as the same target when their scope (project or package) matches and
    /// the manager and property names match ignoring case. Value and value type are not compared,
    /// so two overrides with different values still count as the same.
    /// </summary>
    private static bool IsSameConnectionManagerOverride(ExecutionConnectionManagerPropertyOverride left, ExecutionConnectionManagerPropertyOverride right)
    {
        return left.IsProjectConnectionManager == right.IsProjectConnectionManager
            && string.Equals(left.ConnectionManagerName, right.ConnectionManagerName, StringComparison.OrdinalIgnoreCase)
            && string.Equals(left.PropertyName, right.PropertyName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// With no managers, shows a message and returns null without opening the flyout. Otherwise it
    /// waits until the flyout completes with a created override, the pending duplicate from
    /// Overwrite, or null on Cancel or close.
    /// </summary>
    private async Task<ExecutionConnectionManagerPropertyOverride?> ShowAddConnectionOverrideFlyoutAsync(
        FrameworkElement anchor,
        IReadOnlyList<ExecutionConnectionManager> managers,
        Func<ExecutionConnectionManagerPropertyOverride, bool>? isDuplicate = null)
    {
        if (managers.Count == 0)
        {
            await ShowMessageDialogAsync("Connection Managers", "The current package does not contain connection managers.");
            return null;
        }

        // Shows each manager by its Name through DisplayMemberPath and starts on the first entry.
        // The list is known to be non-empty here.
        var managerSelector = new ComboBox
        {
            Header = "Connection Manager",
            Width = 740,
            DisplayMemberPath = nameof(ExecutionConnectionManager.Name),
            ItemsSource = managers,
            SelectedIndex = 0
        };
        var propertySelector = new ComboBox
        {
            Header = "Property",
            Width = 740
        };
        var currentValueTextBox = new TextBox
        {
            Header = "Value",
            Width = 740,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = true,
            IsSpellCheckEnabled = false
        };
        var newValueTextBox = new TextBox { Header = "New Value", Width = 740, IsSpellCheckEnabled = false };
        var valuePasswordBox = new PasswordBox
        {
            Header = "New Value",
            PlaceholderText = "Sensitive value",
            PasswordRevealMode = PasswordRevealMode.Peek,
            Width = 740,
            Visibility = Visibility.Collapsed
        };
        var validationMessage = new TextBlock
        {
            Foreground = new SolidColorBrush(Colors.Firebrick),
            Visibility = Visibility.Collapsed,
            TextWrapping = TextWrapping.Wrap
        };
        var expressionNotice = new InfoBar
        {
            Width = 740,
            Severity = InfoBarSeverity.Warning,
            IsClosable = false,
            IsOpen = false,
            Visibility = Visibility.Collapsed,
            Message = "This property is set by an SSIS expression. The expression may replace your override during execution. Change the referenced parameter or variable instead."
        };
        // Holds the flyout's single result. TrySetResult lets several handlers race to complete it
        // without throwing.
        var completion = new TaskCompletionSource<ExecutionConnectionManagerPropertyOverride?>();
        // Reason: Match the parameter override flyout's generous width so the add-override editor
        // also has enough room for longer property names and values.
        var flyoutPresenterStyle = new Style(typeof(FlyoutPresenter));
        flyoutPresenterStyle.Setters.Add(new Setter(FrameworkElement.MinWidthProperty, 780d));
        flyoutPresenterStyle.Setters.Add(new Setter(FrameworkElement.MaxWidthProperty, 780d));
        var flyout = new Flyout
        {
            Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft,
            FlyoutPresenterStyle = flyoutPresenterStyle
        };
        var addButton = new Button { Content = "Add", MinWidth = 88 };
        var overwriteButton = new Button { Content = "Overwrite", MinWidth = 96, Visibility = Visibility.Collapsed };
        var cancelButton = new Button { Content = "Cancel", MinWidth = 88 };
        // Set by ValidateOverride to the last candidate found to be a duplicate, or null
        // otherwise. Overwrite returns this object as it is, without passing it through
        // TryCreateExecutionConnectionManagerPropertyOverride.
        ExecutionConnectionManagerPropertyOverride? pendingDuplicate = null;

        // Updates which fields are visible for the current manager and property. It shows the
        // expression warning, shows the current value only for string properties the service can
        // read, and switches to the masked PasswordBox for SecureString properties.
        void ApplySelectedPropertyMetadata()
        {
            var manager = managerSelector.SelectedItem as ExecutionConnectionManager;
            var property = propertySelector.SelectedItem as ExecutionConnectionManagerPropertyDescriptor;
            if (manager is null || property is null)
            {
                currentValueTextBox.Text = string.Empty;
                newValueTextBox.Visibility = Visibility.Visible;
                valuePasswordBox.Visibility = Visibility.Collapsed;
                // Reason: Expression-valued connection properties are SSIS expressions; the new
                // value replaces the override at execution time and silently discards the
                // expression, so informational (not hard-blocking) feedback must name the
                // replacement problem when such a property is selected.
                expressionNotice.IsOpen = false;
                expressionNotice.Visibility = Visibility.Collapsed;
                return;
            }

            if (property.ExpressionId is not null)
            {
                expressionNotice.IsOpen = true;
                expressionNotice.Visibility = Visibility.Visible;
            }
            else
            {
                expressionNotice.IsOpen = false;
                expressionNotice.Visibility = Visibility.Collapsed;
            }

            // Only string-typed properties have a readable current value shown here. If the
            // service cannot read the value, or the property has another type, the read-only box
            // is hidden.
            if (string.Equals(property.ValueType, "System.String", StringComparison.OrdinalIgnoreCase)
                && connectionManagerPropertyService.TryGetConnectionManagerPropertyValue(manager, property.Name, out var currentValue, out _))
            {
                currentValueTextBox.Text = currentValue;
                currentValueTextBox.Visibility = Visibility.Visible;
                expressionNotice.Width = 740;
            }
            else
            {
                currentValueTextBox.Text = string.Empty;
                currentValueTextBox.Visibility = Visibility.Collapsed;
                expressionNotice.Width = 740;
            }

            // This type-name check is ordinal and case-sensitive. A SecureString property gets
            // masked input and is read from valuePasswordBox everywhere else in this method.
            if (property.ValueType == "System.Security.SecureString")
            {
                newValueTextBox.Visibility = Visibility.Collapsed;
                valuePasswordBox.Visibility = Visibility.Visible;
            }
            else
            {
                newValueTextBox.Visibility = Visibility.Visible;
                valuePasswordBox.Visibility = Visibility.Collapsed;
            }
        }

        // Enables buttons only for a complete, valid input. A missing selection or a value the
        // service rejects disables both buttons and shows the reason.
        void ValidateOverride()
        {
            var manager = managerSelector.SelectedItem as ExecutionConnectionManager;
            var property = propertySelector.SelectedItem as ExecutionConnectionManagerPropertyDescriptor;
            if (manager is null || property is null)
            {
                validationMessage.Text = "Select a connection-manager property to override.";
                validationMessage.Visibility = Visibility.Visible;
                addButton.IsEnabled = false;
                overwriteButton.IsEnabled = false;
                return;
            }

            var valueText = property.ValueType == "System.Security.SecureString" ? valuePasswordBox.Password : newValueTextBox.Text;
            // required: false lets an empty value pass this check, so the final decision on an
            // empty value is left to the service when the override is created.
            if (!connectionManagerPropertyService.IsValidExecutionConnectionManagerPropertyValue(property.ValueType, valueText, required: false, out var valueError))
            {
                validationMessage.Text = valueError;
                validationMessage.Visibility = Visibility.Visible;
                addButton.IsEnabled = false;
                overwriteButton.IsEnabled = false;
                return;
            }

            validationMessage.Visibility = Visibility.Collapsed;
            var candidateOverride = new ExecutionConnectionManagerPropertyOverride(
                manager.Name,
                manager.IsProjectConnectionManager,
                property.Name,
                property.ValueType,
                valueText);
            // Without an isDuplicate callback nothing is a duplicate. Exactly one of Add and
            // Overwrite ends up enabled, and Overwrite shows only for a duplicate.
            var duplicate = isDuplicate?.Invoke(candidateOverride) == true;
            pendingDuplicate = duplicate ? candidateOverride : null;
            addButton.IsEnabled = !duplicate;
            overwriteButton.IsEnabled = duplicate;
            overwriteButton.Visibility = duplicate ? Visibility.Visible : Visibility.Collapsed;
        }

        // A new manager reloads its property descriptors and selects the first one, or -1 when
        // there are none. It then refreshes the visible fields before validating, so the buttons
        // match the new selection.
        managerSelector.SelectionChanged += (_, _) =>
        {
            var manager = managerSelector.SelectedItem as ExecutionConnectionManager;
            var properties = manager is null
                ? []
                : connectionManagerPropertyService.GetExecutionConnectionManagerPropertyDescriptors(manager);
            propertySelector.ItemsSource = properties;
            propertySelector.DisplayMemberPath = nameof(ExecutionConnectionManagerPropertyDescriptor.Name);
            propertySelector.SelectedIndex = properties.Count == 0 ? -1 : 0;
            ApplySelectedPropertyMetadata();
            ValidateOverride();
        };
        propertySelector.SelectionChanged += (_, _) =>
        {
            ApplySelectedPropertyMetadata();
            ValidateOverride();
        };
        newValueTextBox.TextChanged += (_, _) => ValidateOverride();
        valuePasswordBox.PasswordChanged += (_, _) => ValidateOverride();

        // Runs both functions once before the flyout opens, so the buttons and messages already
        // match the starting selection.
        ApplySelectedPropertyMetadata();
        ValidateOverride();

        // The non-null casts rely on Add being enabled only after ValidateOverride saw both
        // selections. The service can still reject the value, and in that case the error is shown
        // and the flyout stays open.
        addButton.Click += (_, _) =>
        {
            var manager = (ExecutionConnectionManager)managerSelector.SelectedItem!;
            var property = (ExecutionConnectionManagerPropertyDescriptor)propertySelector.SelectedItem!;
            var valueText = property.ValueType == "System.Security.SecureString" ? valuePasswordBox.Password : newValueTextBox.Text;
            if (connectionManagerPropertyService.TryCreateExecutionConnectionManagerPropertyOverride(
                    manager,
                    property.Name,
                    valueText,
                    out var item,
                    out var error))
            {
                flyout.Hide();
                completion.TrySetResult(item);
                return;
            }

            validationMessage.Text = error;
            validationMessage.Visibility = Visibility.Visible;
        };
        // Overwrite is enabled only while ValidateOverride has set pendingDuplicate, so it
        // normally returns that candidate.
        overwriteButton.Click += (_, _) =>
        {
            flyout.Hide();
            completion.TrySetResult(pendingDuplicate);
        };
        cancelButton.Click += (_, _) =>
        {
            flyout.Hide();
            completion.TrySetResult(null);
        };
        // Closed also fires after a button calls Hide, but by then the result is already set and
        // this null is ignored. A light dismiss is the case where this handler decides the result,
        // which is null.
        flyout.Closed += (_, _) => completion.TrySetResult(null);

        flyout.Content = new StackPanel
        {
            Spacing = 12,
            Width = 748,
            Children =
            {
                new TextBlock { Text = "Add Connection Manager Property Override", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold },
                managerSelector,
                propertySelector,
                expressionNotice,
                currentValueTextBox,
                newValueTextBox,
                valuePasswordBox,
                validationMessage,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { addButton, overwriteButton, cancelButton }
                }
            }
        };

        // The method does not return until one of the button handlers or the Closed event
        // completes the task.
        flyout.ShowAt(anchor);
        return await completion.Task;
    }

    /// <summary>
    /// Each editor's TypeIcon, NameLabel and ValueInput are placed into new containers, so they
    /// must not already have a parent when this runs. With no editors, the panel shows only the
    /// header and "No parameters.".
    /// </summary>
    private static FrameworkElement BuildParameterOverridePanel(IReadOnlyList<ParameterOverrideEditor> editors)
    {
        var root = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                new TextBlock { Text = "Parameters", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold }
            }
        };

        if (editors.Count == 0)
        {
            root.Children.Add(new TextBlock
            {
                Text = "No parameters.",
                Opacity = 0.72
            });
            return root;
        }

        var rows = new StackPanel { Spacing = 8 };
        for (var i = 0; i < editors.Count; i++)
        {
            var editor = editors[i];
            var headerGrid = new Grid
            {
                ColumnSpacing = 8,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(24) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                }
            };
            // An infinite MaxWidth removes any width limit set elsewhere on the label, so the star
            // column decides its width.
            editor.NameLabel.MaxWidth = double.PositiveInfinity;
            // Reason: Let the long name fill the remaining card width instead of truncating.
            Grid.SetColumn(editor.NameLabel, 1);
            // TypeIcon keeps the default column 0, the fixed 24-pixel column for the icon.
            headerGrid.Children.Add(editor.TypeIcon);
            headerGrid.Children.Add(editor.NameLabel);

            rows.Children.Add(
                new StackPanel
                {
                    Spacing = 6,
                    MinHeight = 64,
                    Children =
                    {
                        headerGrid,
                        editor.ValueInput
                    }
                });
        }
        // Each row is at least 64 high with 8 between rows. Three rows need 3×64 + 2×8 = 208,
        // which exactly matches MaxHeight, so up to three rows are added directly. Five rows would
        // need 5×64 + 4×8 = 352, so more than three rows go inside a vertical-only ScrollViewer.
        if (editors.Count > 3)
        {
            // Reason: Leave room on the right edge of the scrolling parameter list for content and
            // scrollbar without creating an extra blank card after all parameter headers.
            rows.Margin = new Thickness(0, 0, 20, 0);
            root.Children.Add(new ScrollViewer
            {
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                MaxHeight = 208,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                VerticalScrollMode = ScrollMode.Enabled,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                HorizontalScrollMode = ScrollMode.Disabled,
                Content = rows
            });
        }
        else
        {
            root.Children.Add(rows);
        }

        return root;
    }

}
