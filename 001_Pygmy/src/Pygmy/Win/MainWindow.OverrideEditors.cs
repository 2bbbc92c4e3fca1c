/*
 * Nested helpers for MainWindow that build WinUI controls for editing execution overrides and read
 * the user's edits back as model values. ReportingOptionsEditor turns a DtexecReportingOptions
 * flag set into checkboxes and rebuilds the flags from them; SetExecutionEngine decides whether
 * the rows-sent box is shown. ParameterOverrideEditor picks a masked or plain input for each
 * parameter and exposes its icon, label and input as separate elements for the caller to lay out.
 * ToOverride then packs the edited text into an ExecutionParameterOverride.
 * ConnectionOverrideEditor only holds a connection override, and NativeRect is a four-int
 * rectangle with sequential layout for native interop.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using Windows.UI;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Pygmy.Win;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Owns one checkbox per reporting flag; the checkboxes are the only state, so Value always
    /// reflects what is ticked at the time it is read.
    /// </summary>
    private sealed class ReportingOptionsEditor
    {
        private readonly CheckBox _errors;
        private readonly CheckBox _warnings;
        private readonly CheckBox _customEvents;
        private readonly CheckBox _progress;
        private readonly CheckBox _information;
        private readonly CheckBox _rowsSent;

        public ReportingOptionsEditor(DtexecReportingOptions initial)
        {
            // Verbose is expanded into the six individual flags so every box starts ticked. Value
            // never sets Verbose itself, so Verbose read back comes out as those six explicit
            // flags.
            if (initial.HasFlag(DtexecReportingOptions.Verbose))
            {
                initial |= DtexecReportingOptions.Errors
                    | DtexecReportingOptions.Warnings
                    | DtexecReportingOptions.CustomEvents
                    | DtexecReportingOptions.Progress
                    | DtexecReportingOptions.Information
                    | DtexecReportingOptions.RowsSent;
            }

            _errors = CreateCheckBox("Errors", initial.HasFlag(DtexecReportingOptions.Errors));
            _warnings = CreateCheckBox("Warnings", initial.HasFlag(DtexecReportingOptions.Warnings));
            _customEvents = CreateCheckBox("Custom", initial.HasFlag(DtexecReportingOptions.CustomEvents));
            _progress = CreateCheckBox("Progress", initial.HasFlag(DtexecReportingOptions.Progress));
            _information = CreateCheckBox("Information", initial.HasFlag(DtexecReportingOptions.Information));
            _rowsSent = CreateCheckBox("Rows sent", initial.HasFlag(DtexecReportingOptions.RowsSent));
            // Rows sent starts hidden whatever the engine is; SetExecutionEngine shows it.
            _rowsSent.Visibility = Visibility.Collapsed;

                // Display order (Information, Warnings, Errors, Custom, Progress, Rows sent)
                // differs from field order and sets only the on-screen order.
                var options = new StackPanel
                {
                    Spacing = 2
                };
                options.Children.Add(_information);
                options.Children.Add(_warnings);
                options.Children.Add(_errors);
                options.Children.Add(_customEvents);
                options.Children.Add(_progress);
                options.Children.Add(_rowsSent);

                Panel = new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "Execution events",
                            FontWeight = FontWeights.SemiBold
                        },
                            options
                        }
                };
            }

        public StackPanel Panel { get; }

        /// <summary>
        /// Only VisualStudioDebug shows the rows-sent box. Hiding does not untick it, so a ticked
        /// hidden box still adds RowsSent to Value.
        /// </summary>
        public void SetExecutionEngine(PackageExecutionEngine engine)
        {
            _rowsSent.Visibility = engine == PackageExecutionEngine.VisualStudioDebug
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        public DtexecReportingOptions Value
        {
            get
            {
                // Starts from no flags, so with nothing ticked the result is the zero value of the
                // enum.
                var value = default(DtexecReportingOptions);
                if (_errors.IsChecked == true) value |= DtexecReportingOptions.Errors;
                if (_warnings.IsChecked == true) value |= DtexecReportingOptions.Warnings;
                if (_customEvents.IsChecked == true) value |= DtexecReportingOptions.CustomEvents;
                if (_progress.IsChecked == true) value |= DtexecReportingOptions.Progress;
                if (_information.IsChecked == true) value |= DtexecReportingOptions.Information;
                if (_rowsSent.IsChecked == true) value |= DtexecReportingOptions.RowsSent;
                return value;
            }
        }

        private static CheckBox CreateCheckBox(string text, bool isChecked)
        {
            return new CheckBox
            {
                Content = text,
                IsChecked = isChecked
            };
        }
    }

    /// <summary>
    /// Wraps a single parameter; exactly one of _valueBox or _passwordBox is created, chosen once
    /// in the constructor.
    /// </summary>
    private sealed class ParameterOverrideEditor
    {
        private readonly ExecutionParameter _parameter;
        private readonly TextBox? _valueBox;
        private readonly PasswordBox? _passwordBox;
        /// <summary>
        /// True when the parameter is flagged sensitive or its name is classified as sensitive by
        /// SensitiveValueClassifier; it picks the masked input and is copied into the override.
        /// </summary>
        private readonly bool _isSensitive;

        public ParameterOverrideEditor(ExecutionParameter parameter, ExecutionParameterOverride? saved)
        {
            _parameter = parameter;
            // Either test alone is enough to treat the value as secret.
            _isSensitive = parameter.Sensitive || SensitiveValueClassifier.IsSensitiveName(parameter.Name);

            FrameworkElement valueInput;
            if (_isSensitive)
            {
                // Initial text prefers the saved override, then the parameter's own value, then an
                // empty string.
                _passwordBox = new PasswordBox
                {
                    Password = saved?.Value ?? parameter.Value ?? string.Empty,
                    PasswordRevealMode = PasswordRevealMode.Peek,
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };
                valueInput = _passwordBox;
            }
            else
            {
                _valueBox = new TextBox
                {
                    Text = saved?.Value ?? parameter.Value ?? string.Empty,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    TextAlignment = TextAlignment.Left
                };
                valueInput = _valueBox;
            }

            // A blank type shows "n/a" in the tooltip, while the icon text for the same case is
            // "?".
            var type = string.IsNullOrWhiteSpace(parameter.Type) ? "n/a" : parameter.Type;
            var typeIcon = new Border
            {
                Width = 24,
                Height = 24,
                Opacity = 0.72,
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Colors.Gray),
                CornerRadius = new CornerRadius(4),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = GetParameterTypeIconText(parameter.Type),
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            ToolTipService.SetToolTip(typeIcon, $"Parameter type: {type}");

            // Label reads as Scope::Name and wraps at 180 pixels so long names do not widen the
            // row.
            var nameLabel = new TextBlock
            {
                Text = $"{parameter.Scope}::{parameter.Name}",
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 180
            };

            TypeIcon = typeIcon;
            NameLabel = nameLabel;
            ValueInput = valueInput;
            ValueInput.VerticalAlignment = VerticalAlignment.Center;
        }

        public FrameworkElement TypeIcon { get; }
        public TextBlock NameLabel { get; }
        public FrameworkElement ValueInput { get; }
        /// <summary>
        /// Whitespace-only input counts as no value, so callers can use this to skip empty
        /// overrides.
        /// </summary>
        public bool HasValue => !string.IsNullOrWhiteSpace(Value);

        /// <summary>
        /// Reads whichever input exists; the password box is checked first and is null for
        /// non-sensitive parameters.
        /// </summary>
        private string Value => _passwordBox?.Password ?? _valueBox?.Text ?? string.Empty;

        /// <summary>
        /// Always builds an override, even when the value is empty; filtering by HasValue is the
        /// caller's job.
        /// </summary>
        public ExecutionParameterOverride ToOverride()
        {
            return new ExecutionParameterOverride
            {
                Scope = _parameter.Scope,
                Name = _parameter.Name,
                Value = Value,
                IsSensitive = _isSensitive
            };
        }

        /// <summary>
        /// Matches case-insensitive substrings in a fixed order and returns the first hit, so order
        /// decides overlaps. For example, "Int32" hits "int" and gives "#", "DateTime" misses the
        /// numeric words and gives "D" via "date", and "varchar" gives "T" via "char".
        /// </summary>
        private static string GetParameterTypeIconText(string? type)
        {
            if (string.IsNullOrWhiteSpace(type))
            {
                return "?";
            }

            if (type.Contains("bool", StringComparison.OrdinalIgnoreCase))
            {
                return "0/1";
            }

            if (type.Contains("int", StringComparison.OrdinalIgnoreCase) ||
                type.Contains("decimal", StringComparison.OrdinalIgnoreCase) ||
                type.Contains("double", StringComparison.OrdinalIgnoreCase) ||
                type.Contains("float", StringComparison.OrdinalIgnoreCase) ||
                type.Contains("numeric", StringComparison.OrdinalIgnoreCase))
            {
                return "#";
            }

            if (type.Contains("date", StringComparison.OrdinalIgnoreCase) ||
                type.Contains("time", StringComparison.OrdinalIgnoreCase))
            {
                return "D";
            }

            if (type.Contains("string", StringComparison.OrdinalIgnoreCase) ||
                type.Contains("char", StringComparison.OrdinalIgnoreCase))
            {
                return "T";
            }

            // Any type matching none of the words falls back to the same "?" as a blank type.
            return "?";
        }
    }

    /// <summary>
    /// Carries an existing connection property override unchanged; it builds no controls.
    /// </summary>
    private sealed class ConnectionOverrideEditor
    {
        public ConnectionOverrideEditor(ExecutionConnectionManagerPropertyOverride value)
        {
            Override = value;
        }

        public ExecutionConnectionManagerPropertyOverride Override { get; }
    }

    /// <summary>
    /// Sequential layout keeps the four ints in declared order (Left, Top, Right, Bottom), so
    /// reordering fields would change how native code reads them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private readonly struct NativeRect
    {
        public readonly int Left;
        public readonly int Top;
        public readonly int Right;
        public readonly int Bottom;

        /// <summary>
        /// Sizes come from edge differences, e.g. Left 100 and Right 900 give Width 800.
        /// </summary>
        public int Width => Right - Left;
        public int Height => Bottom - Top;
    }
}
