using System.Text;

namespace Pygmy.Win;

/// <summary>Turns an execution request into DTEXEC's command line.</summary>
internal static class DtexecCommandBuilder
{
    public const string DefaultExecutable = "DTExec.exe";
    private const string Mask = "********";

    /// <summary>The console-log columns DtexecProfileCollector reads: name, source name and GUID, execution GUID, message, times.</summary>
    public const string ProfileConsoleLogColumns = "NSGXMT";

    public static DtexecCommand Build(DtexecExecutionRequest request)
    {
        List<string> arguments = [];
        List<string> sensitiveValues = [];
        DtexecExecutionTarget target = request.Target;
        if (target.Kind == DtexecExecutionTargetKind.Project)
        {
            arguments.AddRange(["/Project", target.SourcePath, "/Package", target.PackageEntryPath]);
        }
        else
        {
            arguments.AddRange(["/File", target.SourcePath]);
        }

        if (!string.IsNullOrEmpty(request.Password))
        {
            arguments.AddRange(["/Decrypt", request.Password]);
            sensitiveValues.Add(request.Password);
        }

        foreach (ExecutionParameterOverride parameter in request.ParameterOverrides)
        {
            arguments.AddRange(["/Par", $"${parameter.Scope}::{parameter.Name};{parameter.Value}"]);
            AddSensitive(sensitiveValues, parameter.Value, parameter.IsSensitive || SensitiveValueClassifier.IsSensitiveName(parameter.Name));
        }

        foreach (ExecutionConnectionManagerPropertyOverride connection in request.ConnectionManagerPropertyOverrides)
        {
            arguments.AddRange(["/Set", $@"\Package.Connections[{connection.ConnectionManagerName}].Properties[{connection.PropertyName}];{connection.Value}"]);
            AddSensitive(sensitiveValues, connection.Value, connection.IsSensitive || SensitiveValueClassifier.IsSensitiveName(connection.PropertyName));
        }

        if (request.ValidateOnly || request.RunMode == DtexecRunMode.Validate)
        {
            arguments.Add("/Validate");
        }

        DtexecReportingOptions reporting = request.ReportingOptions ?? DtexecReportingOptions.Verbose;
        if (request.RunMode == DtexecRunMode.Profile)
        {
            arguments.AddRange(["/ConsoleLog", ProfileConsoleLogColumns]);
        }

        arguments.AddRange(["/Reporting", FormatReportingLevel(reporting)]);
        return new DtexecCommand(
            string.IsNullOrWhiteSpace(request.DtexecPath) ? DefaultExecutable : request.DtexecPath,
            arguments,
            sensitiveValues)
        {
            Engine = request.Engine,
            ReportingOptions = reporting
        };
    }

    /// <summary>/Reporting's letters: E errors, W warnings, C custom events, P progress, I information, D data flow (rows sent), V verbose, N none.</summary>
    public static string FormatReportingLevel(DtexecReportingOptions options)
    {
        if (options.HasFlag(DtexecReportingOptions.Verbose))
        {
            return "V";
        }

        StringBuilder letters = new();
        if (options.HasFlag(DtexecReportingOptions.Errors)) letters.Append('E');
        if (options.HasFlag(DtexecReportingOptions.Warnings)) letters.Append('W');
        if (options.HasFlag(DtexecReportingOptions.CustomEvents)) letters.Append('C');
        if (options.HasFlag(DtexecReportingOptions.Progress)) letters.Append('P');
        if (options.HasFlag(DtexecReportingOptions.Information)) letters.Append('I');
        if (options.HasFlag(DtexecReportingOptions.RowsSent)) letters.Append('D');
        return letters.Length == 0 ? "N" : letters.ToString();
    }

    /// <summary>Replaces every occurrence of each sensitive value, longest first, with a mask.</summary>
    public static string MaskSensitiveValues(string text, IReadOnlyList<string> sensitiveValues)
    {
        foreach (string value in sensitiveValues.Where(value => !string.IsNullOrEmpty(value)).OrderByDescending(value => value.Length))
        {
            text = text.Replace(value, Mask, StringComparison.Ordinal);
        }

        return text;
    }

    /// <summary>Quotes one part of the command line for display, escaping its own quotes.</summary>
    public static string QuoteForDisplay(string value)
    {
        return "\"" + value.Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";
    }

    private static void AddSensitive(List<string> sensitiveValues, string value, bool isSensitive)
    {
        if (isSensitive && !string.IsNullOrEmpty(value))
        {
            sensitiveValues.Add(value);
        }
    }
}
