/*
 * Prepares a package to run on the SSIS runtime that a Visual Studio install's SSIS extension
 * provides. PrepareAsync checks that the runtime folder for the package's target version has
 * DtsDebugHost.exe. It then copies the package into a new run folder under RunsRoot and writes the
 * parameter and connection overrides as JSON beside the host script. It returns a
 * PreparedDebugExecution whose command runs that script with Windows PowerShell. The script loads
 * ManagedDTS from the runtime folder, runs or validates the package, and writes each event as one
 * tab-prefixed XML line. A final DTExec-style result line follows, and the exit code is 0 only on
 * success.
 */
using System.IO.Compression;
using System.Text.Json;

namespace Pygmy.Win;

/// <summary>
/// Runs a package on the SSIS runtime of a Visual Studio install's SSIS extension, the runtime its
/// DtsDebugHost uses: the package is staged in a run folder with a host script that loads that
/// runtime, runs the package and prints each event as a DtsDebugLogParser record.
/// </summary>
internal static class VisualStudioDebugService
{
    /// <summary>
    /// The script's file name inside the run folder; the -File argument points at it.
    /// </summary>
    private const string HostScriptName = "PygmyDebugHost.ps1";

    /// <summary>
    /// The folder that holds one subfolder per prepared run. CleanupStaleExecutions and
    /// PrepareAsync both use it.
    /// </summary>
    internal static string RunsRoot => Path.Combine(Path.GetTempPath(), "Welrerio", "Pygmy", "DebugRuns");

    /// <summary>Removes the run folders of earlier sessions that no live run holds.</summary>
    public static void CleanupStaleExecutions() => PreparedDebugExecution.CleanupStaleDirectories(RunsRoot);

    /// <summary>The compatible target versions whose debug host the install has.</summary>
    public static IReadOnlyList<TargetSqlServerVersionOption> GetAvailableTargets(VisualStudioInstance visualStudio)
    {
        // A version counts only if its runtime folder actually has DtsDebugHost.exe, because
        // PrepareAsync refuses targets without one.
        return VisualStudioSsisIntegrationService.GetCompatibleTargetServerVersions(visualStudio)
            .Where(option => File.Exists(GetDebugHostPath(visualStudio, option.Value)))
            .ToList();
    }

    /// <summary>The target version the package was saved for, read from the file or the .ispac entry.</summary>
    public static string? ResolvePackageTarget(DtexecExecutionTarget target, string? password)
    {
        // For an .ispac, the package entry is read from the archive. The password is passed on for
        // packages whose settings are encrypted.
        return DtsxConvertService.ReadPackageSettings(ReadPackage(target), password).TargetServerVersion;
    }

    /// <summary>
    /// The request's version, if set, wins over the one stored in the package. The run folder is
    /// created only after the debug host is known to exist.
    /// </summary>
    public static async Task<PreparedDebugExecution> PrepareAsync(DtexecExecutionRequest request, CancellationToken cancellationToken)
    {
        var visualStudio = request.VisualStudio ?? throw new InvalidOperationException("Select a Visual Studio install to debug with.");
        var targetServerVersion = request.TargetServerVersion ?? ResolvePackageTarget(request.Target, request.Password)
            ?? throw new InvalidOperationException("The package's target server version is unknown.");
        var debugHost = GetDebugHostPath(visualStudio, targetServerVersion);
        if (!File.Exists(debugHost))
        {
            throw new FileNotFoundException($"{visualStudio.DisplayName} has no SSIS debug host for {targetServerVersion}.", debugHost);
        }

        // A GUID in "N" format (32 hex digits) gives each run its own folder, so runs at the same
        // time never share files.
        var directory = Path.Combine(RunsRoot, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        // The execution owns the folder from here on, so the catch below can release it if any
        // later step fails.
        var execution = new PreparedDebugExecution(directory);
        try
        {
            // The package is copied rather than used in place, so the run works on a fixed copy
            // while the user keeps editing the source.
            var stagedSource = Path.Combine(directory, Path.GetFileName(request.Target.SourcePath));
            await using (var source = File.OpenRead(request.Target.SourcePath))
            await using (var destination = File.Create(stagedSource))
            {
                await source.CopyToAsync(destination, cancellationToken);
            }

            // Parameter names are written as "Scope::Name" and connection overrides as
            // "Manager|Property". The script splits on these separators, at most once, to find the
            // target; a "Project" scope selects project parameters.
            var overrides = request.ParameterOverrides
                .Select(value => new { Kind = "Parameter", Name = value.Scope + "::" + value.Name, value.Value })
                .Concat(request.ConnectionManagerPropertyOverrides.Select(value => new
                {
                    Kind = "Connection",
                    Name = value.ConnectionManagerName + "|" + value.PropertyName,
                    value.Value
                }));
            var overridesPath = Path.Combine(directory, "overrides.json");
            await File.WriteAllTextAsync(overridesPath, JsonSerializer.Serialize(overrides), cancellationToken);
            var scriptPath = Path.Combine(directory, HostScriptName);
            await File.WriteAllTextAsync(scriptPath, HostScript, cancellationToken);

            // These switches match the script's param block by name. The runtime directory is the
            // folder of DtsDebugHost.exe, where the script looks for
            // Microsoft.SqlServer.ManagedDTS.dll.
            List<string> arguments =
            [
                "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", scriptPath,
                "-RuntimeDirectory", Path.GetDirectoryName(debugHost)!,
                "-Source", stagedSource,
                "-Entry", request.Target.PackageEntryPath,
                "-Overrides", overridesPath
            ];
            List<string> sensitiveValues = [];
            if (!string.IsNullOrEmpty(request.Password))
            {
                // The password appears in the command line, so it is registered as sensitive
                // together with the values DtexecCommandBuilder marks for the same request.
                arguments.AddRange(["-Password", request.Password]);
                sensitiveValues.Add(request.Password);
            }

            // The password is filtered out here so it is not listed twice.
            sensitiveValues.AddRange(DtexecCommandBuilder.Build(request).SensitiveValues.Where(value => value != request.Password));
            if (request.ValidateOnly)
            {
                arguments.Add("-ValidateOnly");
            }

            // Runs the Windows PowerShell under the system folder. The command carries the
            // VisualStudioDebug engine and uses Verbose reporting unless the request sets its own.
            execution.Command = new DtexecCommand(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"WindowsPowerShell\v1.0\powershell.exe"),
                arguments,
                sensitiveValues)
            {
                Engine = PackageExecutionEngine.VisualStudioDebug,
                ReportingOptions = request.ReportingOptions ?? DtexecReportingOptions.Verbose
            };
            return execution;
        }
        catch
        {
            // Disposing before rethrowing means a failed preparation never hands out a
            // half-written run, and the bare throw keeps the original stack trace.
            execution.Dispose();
            throw;
        }
    }

    /// <summary>DtsDebugHost.exe of the extension's runtime for a target version: SQLServer2019 is the "150" runtime.</summary>
    internal static string GetDebugHostPath(VisualStudioInstance visualStudio, string targetServerVersion)
    {
        // The runtime folder number grows by 10 per version from 110. Example: SQLServer2012 has
        // index 0, giving "110". SQLServer2019 has index 4, giving 110 + 40 = "150". SQLServer2025
        // has index 6, giving "170".
        var index = TargetSqlServerVersionOption.IndexOf(targetServerVersion);
        // An unknown version maps to folder "0", so the path it yields is not expected to hold a
        // debug host, and callers checking File.Exists treat it as missing.
        var runtime = index < 0 ? "0" : (110 + 10 * index).ToString(System.Globalization.CultureInfo.InvariantCulture);
        return Path.Combine(visualStudio.InstallationPath, VisualStudioSsisIntegrationService.SsisExtensionDirectory, runtime, "Binn", "DtsDebugHost.exe");
    }

    private static byte[] ReadPackage(DtexecExecutionTarget target)
    {
        if (target.Kind != DtexecExecutionTargetKind.Project)
        {
            return File.ReadAllBytes(target.SourcePath);
        }

        // Entry names are percent-decoded and backslashes become slashes on both sides, so
        // "Folder%20A\P.dtsx" in the archive matches "Folder A/P.dtsx", ignoring case.
        using var archive = ZipFile.OpenRead(target.SourcePath);
        var entry = archive.Entries.FirstOrDefault(item => string.Equals(
            Uri.UnescapeDataString(item.FullName).Replace('\\', '/'),
            target.PackageEntryPath.Replace('\\', '/'),
            StringComparison.OrdinalIgnoreCase))
            ?? throw new FileNotFoundException($"The project has no package {target.PackageEntryPath}.");
        using var stream = entry.Open();
        // The entry is copied into a byte array while the archive is open, because its stream
        // stops working once the archive is disposed.
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    /// <summary>Windows PowerShell script run in the run folder: loads the SSIS runtime, applies overrides, runs or validates, reports events.</summary>
    private const string HostScript = """
        param([string]$RuntimeDirectory, [string]$Source, [string]$Entry, [string]$Overrides, [string]$Password, [switch]$ValidateOnly)
        $ErrorActionPreference = 'Stop'
        $managedDts = Join-Path $RuntimeDirectory 'Microsoft.SqlServer.ManagedDTS.dll'
        if (Test-Path $managedDts) { Add-Type -Path $managedDts } else { [void][Reflection.Assembly]::LoadWithPartialName('Microsoft.SqlServer.ManagedDTS') }
        Add-Type -ReferencedAssemblies ([AppDomain]::CurrentDomain.GetAssemblies() | Where-Object { $_.GetName().Name -eq 'Microsoft.SqlServer.ManagedDTS' } | ForEach-Object { $_.Location }), 'System.Xml', 'System.Xml.Linq' -TypeDefinition @'
        using System;
        using Microsoft.SqlServer.Dts.Runtime;
        public class PygmyDebugEvents : DefaultEvents
        {
            // One execution of the package: the id that pairs each task's pre- and post-execute events.
            static readonly string RunGuid = Guid.NewGuid().ToString("B");
            static void Write(string name, DtsObject source, string message)
            {
                string sourceName = "", sourceGuid = "", executionGuid = "";
                var named = source as DtsContainer;
                if (named != null) { sourceName = named.Name; sourceGuid = named.ID; executionGuid = RunGuid; }
                string now = DateTime.Now.ToString("o");
                Console.WriteLine("PYGMY_DEBUG_EVENT\t" + new System.Xml.Linq.XElement("Event",
                    new System.Xml.Linq.XElement("Name", name),
                    new System.Xml.Linq.XElement("SourceName", sourceName),
                    new System.Xml.Linq.XElement("SourceGuid", sourceGuid),
                    new System.Xml.Linq.XElement("ExecutionGuid", executionGuid),
                    new System.Xml.Linq.XElement("StartTime", now),
                    new System.Xml.Linq.XElement("EndTime", now),
                    new System.Xml.Linq.XElement("DataCode", ""),
                    new System.Xml.Linq.XElement("Message", message ?? "")).ToString(System.Xml.Linq.SaveOptions.DisableFormatting));
            }
            public override void OnPreExecute(Executable exec, ref bool fireAgain) { Write("OnPreExecute", exec as DtsObject, ""); }
            public override void OnPostExecute(Executable exec, ref bool fireAgain) { Write("OnPostExecute", exec as DtsObject, ""); }
            public override bool OnError(DtsObject source, int errorCode, string subComponent, string description, string helpFile, int helpContext, string idofInterfaceWithError) { Write("OnError", source, subComponent + ": " + description); return false; }
            public override void OnWarning(DtsObject source, int warningCode, string subComponent, string description, string helpFile, int helpContext, string idofInterfaceWithError) { Write("OnWarning", source, subComponent + ": " + description); }
            public override void OnInformation(DtsObject source, int informationCode, string subComponent, string description, string helpFile, int helpContext, string idofInterfaceWithError, ref bool fireAgain) { Write("OnInformation", source, subComponent + ": " + description); }
            public override void OnProgress(TaskHost taskHost, string progressDescription, int percentComplete, int progressCountLow, int progressCountHigh, string subComponent, ref bool fireAgain) { Write("OnProgress", taskHost, progressDescription + " " + percentComplete + "%"); }
            public override void OnCustomEvent(TaskHost taskHost, string eventName, string eventText, ref object[] arguments, string subComponent, ref bool fireAgain) { Write(eventName == "OnPipelineRowsSent" ? eventName : "User:" + eventName, taskHost, eventText); }
        }
        '@
        $application = New-Object Microsoft.SqlServer.Dts.Runtime.Application
        if ($Password) { $application.PackagePassword = $Password }
        $events = New-Object PygmyDebugEvents
        if ([IO.Path]::GetExtension($Source) -eq '.ispac') {
            $project = [Microsoft.SqlServer.Dts.Runtime.Project]::OpenProject($Source, $Password)
            $package = $project.PackageItems[$Entry].LoadPackage($events)
        } else {
            $package = $application.LoadPackage($Source, $events)
        }
        foreach ($item in (Get-Content -Raw $Overrides | ConvertFrom-Json)) {
            if ($item.Kind -eq 'Parameter') {
                $scope, $name = $item.Name -split '::', 2
                $parameters = if ($scope -eq 'Project') { $project.Parameters } else { $package.Parameters }
                $parameters[$name].Value = $item.Value
            } else {
                $connection, $property = $item.Name -split '\|', 2
                $package.Connections[$connection].Properties[$property].SetValue($package.Connections[$connection], $item.Value)
            }
        }
        $result = if ($ValidateOnly) { $package.Validate($package.Connections, $package.Variables, $events, $null) } else { $package.Execute($package.Connections, $package.Variables, $events, $null, $null) }
        Write-Output "DTExec: The package $(if ($ValidateOnly) { 'validation' } else { 'execution' }) returned DTSER_$($result.ToString().ToUpperInvariant())."
        if ($result -eq [Microsoft.SqlServer.Dts.Runtime.DTSExecResult]::Success) { exit 0 } else { exit 1 }
        """;
}
