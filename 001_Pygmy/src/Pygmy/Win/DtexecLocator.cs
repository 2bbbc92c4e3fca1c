using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Pygmy.Win;

/// <summary>
/// Finds DTExec.exe files under the Microsoft SQL Server folders in both Program Files roots and
/// describes each one for selection.
/// </summary>
internal sealed class DtexecLocator
{
    public IReadOnlyList<DtexecCandidate> FindCandidates()
    {
        // Keys compare case-insensitively and TryAdd keeps the first entry, so if both roots point
        // to the same folder, a file found twice keeps the "SQL Server" source.
        var paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        AddSqlServerInstallPaths(paths, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "SQL Server");
        AddSqlServerInstallPaths(paths, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "SQL Server x86");

        // A listed path can be gone by now, so it is checked again before its version is read.
        // Versions compare by number, newest first; an unreadable version sorts last.
        return paths
            .Where(pair => File.Exists(pair.Key))
            .Select(pair => BuildCandidate(pair.Key, pair.Value))
            .OrderByDescending(candidate => Version.TryParse(NormalizeDisplayVersion(candidate.Version), out var version) ? version : null)
            .ThenBy(candidate => candidate.Path, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static void AddSqlServerInstallPaths(IDictionary<string, string> paths, string? root, string source)
    {
        // A blank or null root, or a missing install folder, adds nothing.
        var installRoot = string.IsNullOrWhiteSpace(root) ? null : Path.Combine(root, "Microsoft SQL Server");
        if (string.IsNullOrWhiteSpace(installRoot) || !Directory.Exists(installRoot))
        {
            return;
        }

        // Only copies inside a DTS\Binn folder count, for example ...\Microsoft SQL
        // Server\150\DTS\Binn\DTExec.exe.
        foreach (var filePath in SafeEnumerateDtexecFiles(installRoot)
            .Where(path => path.Contains($"{Path.DirectorySeparatorChar}DTS{Path.DirectorySeparatorChar}Binn{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase)))
        {
            paths.TryAdd(filePath, source);
        }
    }

    private static IEnumerable<string> SafeEnumerateDtexecFiles(string root)
    {
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            MatchCasing = MatchCasing.CaseInsensitive
        };

        IEnumerable<string> files;
        // Only the call that starts the enumeration is guarded, because C# does not allow yield
        // return inside a try block that has a catch. IgnoreInaccessible skips folders that deny
        // access, and any other error raised while iterating reaches the caller.
        try
        {
            files = Directory.EnumerateFiles(root, "DTExec.exe", options);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            yield break;
        }

        foreach (var file in files)
        {
            yield return file;
        }
    }

    public static DtexecCandidate BuildCandidate(string path, string source)
    {
        string? version = null;

        try
        {
            version = FileVersionInfo.GetVersionInfo(path).FileVersion;
        }
        catch
        {
            // Version detection is best-effort; the executable can still be used.
        }

        // The architecture comes only from the path text, so any path without "Program Files
        // (x86)" is labelled x64.
        var architecture = path.Contains("Program Files (x86)", StringComparison.OrdinalIgnoreCase) ? "x86" : "x64";
        var versionLabel = $"{Path.GetFileName(path)} - {source} ({architecture})";
        var displayVersion = NormalizeDisplayVersion(version);
        if (!string.IsNullOrWhiteSpace(displayVersion))
        {
            versionLabel += $" {displayVersion}";
        }

        return new DtexecCandidate(path, versionLabel, source, version, architecture);
    }

    private static string? NormalizeDisplayVersion(string? version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return null;
        }

        var suffixStart = version.IndexOf('(', StringComparison.Ordinal);
        return (suffixStart >= 0 ? version[..suffixStart] : version).Trim();
    }
}
