/*
 * Finds Visual Studio installs with the SSIS projects extension by running vswhere, and works out
 * which target server versions each install can build. It also finds or creates the .dtproj for a
 * package and starts devenv with a project or package. Each install's major version sets its range
 * of target versions through SupportsTargetServerVersion. GetCompatibleTargetServerVersions,
 * project creation and VisualStudioInstance.IsCompatibleWith all depend on that rule. Project and
 * package details are read through DtprojParser and DtsxConvertService.
 */
using System.Diagnostics;
using System.Text.Json;
using DtsxParser;

namespace Pygmy.Win;

/// <summary>
/// TargetServerVersion is null when the package is encrypted and no password was given.
/// RequiresPassword tells the caller to ask for one.
/// </summary>
internal sealed record SsisStandaloneProjectDefaults(string ProjectName, string? TargetServerVersion, bool RequiresPassword);

internal sealed record SsisProjectCreationOptions(string ProjectName, string TargetServerVersion, string? Password);

/// <summary>The project to open for a package: its .dtproj, the version it targets, and whether it was just created.</summary>
internal sealed record SsisProjectReference(string LaunchPath, string? TargetServerVersion, bool WasCreated);

/// <summary>Finds Visual Studio installs with the SSIS projects extension and works with SSIS projects for them.</summary>
internal sealed class VisualStudioSsisIntegrationService
{
    /// <summary>Where the SSIS projects extension installs inside a Visual Studio install.</summary>
    internal const string SsisExtensionDirectory = @"Common7\IDE\CommonExtensions\Microsoft\SSIS";

    /// <summary>
    /// Full path of vswhere.exe. It can be passed in; otherwise the standard Visual Studio
    /// Installer location under Program Files (x86) is used.
    /// </summary>
    private readonly string _vswherePath;

    public VisualStudioSsisIntegrationService(string? vswherePath = null)
    {
        _vswherePath = vswherePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            "Microsoft Visual Studio", "Installer", "vswhere.exe");
    }

    /// <summary>The installs vswhere lists that have the SSIS extension, newest first; none without vswhere.</summary>
    public IReadOnlyList<VisualStudioInstance> GetInstalledVisualStudios()
    {
        // Without vswhere there is no way to find installs, so the result is empty rather than an
        // error.
        if (!File.Exists(_vswherePath))
        {
            return [];
        }

        var startInfo = new ProcessStartInfo(_vswherePath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true
        };
        // The flags include incomplete and prerelease installs and every product, and ask for JSON
        // in UTF-8.
        foreach (var argument in new[] { "-all", "-prerelease", "-products", "*", "-format", "json", "-utf8" })
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = Process.Start(startInfo)!;
        // Standard output is read to the end before waiting, so a full output pipe cannot block
        // vswhere while this code waits for it to exit.
        var json = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        using var document = JsonDocument.Parse(json);
        // Installs without the SSIS extension folder are dropped. Sorting by major version puts
        // the newest first, and installs whose version cannot be parsed (major 0) go last.
        return document.RootElement.EnumerateArray()
            .Select(item => new VisualStudioInstance(
                item.GetProperty("instanceId").GetString()!,
                item.GetProperty("displayName").GetString()!,
                item.GetProperty("installationPath").GetString()!,
                item.GetProperty("installationVersion").GetString()!))
            .Where(instance => Directory.Exists(Path.Combine(instance.InstallationPath, SsisExtensionDirectory)))
            .OrderByDescending(instance => instance.MajorVersion)
            .ToList();
    }

    public string? GetProjectTargetServerVersion(string projectPath)
    {
        return new DtprojParser().ParseFile(projectPath).Project.TargetServerVersion;
    }

    /// <summary>The .dtproj in the package's folder or the folder above it that lists the package.</summary>
    public SsisProjectReference? FindProjectForPackage(string packagePath)
    {
        var fullPath = Path.GetFullPath(packagePath);
        var directory = new DirectoryInfo(Path.GetDirectoryName(fullPath)!);
        // Only the package's own folder and its parent are searched. OfType removes the null
        // parent of a drive root.
        foreach (var candidateDirectory in new[] { directory, directory.Parent }.OfType<DirectoryInfo>())
        {
            foreach (var projectPath in Directory.EnumerateFiles(candidateDirectory.FullName, "*.dtproj"))
            {
                var project = new DtprojParser().ParseFile(projectPath).Project;
                // Entry paths in the project are resolved against the folder where that .dtproj
                // was found, then compared with the package's full path, ignoring case.
                var listed = project.Packages.Any(package => string.Equals(
                    Path.GetFullPath(Path.Combine(candidateDirectory.FullName, package.EntryPath)),
                    fullPath,
                    StringComparison.OrdinalIgnoreCase));
                if (listed)
                {
                    return new SsisProjectReference(projectPath, project.TargetServerVersion, false);
                }
            }
        }

        return null;
    }

    /// <summary>Writes a .dtproj next to the package that lists it, as the options say.</summary>
    public SsisProjectReference CreateProjectForStandalonePackage(string packagePath, VisualStudioInstance visualStudio, SsisProjectCreationOptions options)
    {
        // Refusing here keeps a project from being written with a target the install could not
        // open.
        if (!SupportsTargetServerVersion(visualStudio, options.TargetServerVersion))
        {
            throw new InvalidOperationException($"{visualStudio.DisplayName} cannot target {options.TargetServerVersion}.");
        }

        var directory = Path.GetDirectoryName(Path.GetFullPath(packagePath))!;
        var projectPath = Path.Combine(directory, options.ProjectName + ".dtproj");
        // An existing file is never overwritten. If "Name.dtproj" exists, "Name 2.dtproj" is
        // tried, then "Name 3.dtproj", and so on.
        for (int number = 2; File.Exists(projectPath); number++)
        {
            projectPath = Path.Combine(directory, $"{options.ProjectName} {number}.dtproj");
        }

        // The project's protection level is taken from the package itself, using the password for
        // encrypted packages.
        var (_, protectionLevel) = DtsxConvertService.ReadPackageSettings(File.ReadAllBytes(packagePath), options.Password);
        // The manifest lists only the package's file name, and the .dtproj sits in the same
        // folder, so that name resolves to the package.
        DtsxConvertService.WriteProject(
            projectPath,
            DtsxConvertService.CreateManifest(options.ProjectName, protectionLevel, [Path.GetFileName(packagePath)], [], options.Password),
            options.TargetServerVersion);
        return new SsisProjectReference(projectPath, options.TargetServerVersion, true);
    }

    public SsisStandaloneProjectDefaults GetStandaloneProjectDefaults(string packagePath, string? password)
    {
        // The target version is read only when the package is not encrypted or a password was
        // supplied. Otherwise it stays null, and no attempt is made to read the package.
        var requiresPassword = DtsxProtectionInspector.Inspect(packagePath).IsEncrypted;
        string? targetServerVersion = null;
        if (!requiresPassword || !string.IsNullOrEmpty(password))
        {
            targetServerVersion = DtsxConvertService.ReadPackageSettings(File.ReadAllBytes(packagePath), password).TargetServerVersion;
        }

        return new SsisStandaloneProjectDefaults(Path.GetFileNameWithoutExtension(packagePath), targetServerVersion, requiresPassword);
    }

    /// <summary>Starts that install's devenv with the project or package.</summary>
    public void OpenInVisualStudio(VisualStudioInstance visualStudio, string path)
    {
        // devenv.exe is taken from the chosen install, so the path opens in that version of Visual
        // Studio and not in whichever one the shell would pick.
        var startInfo = new ProcessStartInfo(Path.Combine(visualStudio.InstallationPath, @"Common7\IDE\devenv.exe"))
        {
            UseShellExecute = false
        };
        startInfo.ArgumentList.Add(path);
        // The Process object is disposed at once; Visual Studio keeps running and is not waited
        // for.
        Process.Start(startInfo)?.Dispose();
    }

    /// <summary>
    /// The target server versions an install's SSIS extension offers: Visual Studio 2022 and later
    /// from SQL Server 2017 on, older ones up to SQL Server 2022. Never empty.
    /// </summary>
    public static IReadOnlyList<TargetSqlServerVersionOption> GetCompatibleTargetServerVersions(VisualStudioInstance visualStudio)
    {
        return TargetSqlServerVersionOption.All.Where(option => SupportsTargetServerVersion(visualStudio, option.Value)).ToList();
    }

    public static bool SupportsTargetServerVersion(VisualStudioInstance visualStudio, string? targetServerVersion)
    {
        // Unknown or null versions are never supported.
        int index = TargetSqlServerVersionOption.IndexOf(targetServerVersion);
        if (index < 0)
        {
            return false;
        }

        // Index 3 is SQLServer2017 and index 5 is SQLServer2022. Example: version 17 accepts
        // SQLServer2017 to SQLServer2025. Version 16 accepts SQLServer2012 to SQLServer2022, as
        // does an unparsed version of 0.
        return visualStudio.MajorVersion >= 17
            ? index >= 3
            : index <= 5;
    }
}
