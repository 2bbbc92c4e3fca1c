/*
 * Derives telemetry fields from a package file on disk: a normalized extension, a format version
 * label, and whether the bytes contain the text "CozyRoc". Extract scans the file itself, then
 * chooses a parser by extension. A .dtsx is parsed directly. An .ispac or .zip parses one inner
 * .dtsx entry, and a .dtproj parses the project and then one package file beside it. Those nested
 * reads also scan the inner bytes and may set the same flag through a ref parameter.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using DtsxParser;
using DtsxParser.Models;

namespace Pygmy.Win.Packages;

internal sealed class PackageTelemetryMetadataExtractor
{
    private static readonly byte[] CozyRocTextBytes = "CozyRoc"u8.ToArray();

    private readonly DtsxPackageParser _packageParser = new();
    private readonly DtprojParser _dtprojParser = new();

    public PackageTelemetryMetadata Extract(string filePath)
    {
        // Normalizing first means the parser switch sees only the four listed extensions, or
        // "other", which falls to a null document.
        var extension = NormalizeExtension(Path.GetExtension(filePath));
        // The read sits outside the try, so a missing or unreadable file throws to the caller
        // rather than becoming "unknown".
        var content = File.ReadAllBytes(filePath);
        var hasCozyRoc = ContainsCozyRoc(content);
        // Passed by ref so the archive and project paths can turn the flag on; nothing turns it
        // off again.
        var version = TryResolvePackageFormatVersion(filePath, extension, content, ref hasCozyRoc);
        return new PackageTelemetryMetadata(extension, version, hasCozyRoc);
    }

    private string TryResolvePackageFormatVersion(string filePath, string extension, byte[] content, ref bool hasCozyRoc)
    {
        try
        {
            var document = extension switch
            {
                ".dtsx" => ParseDtsx(content, filePath),
                ".ispac" => ParseFirstArchivePackage(content, filePath, ref hasCozyRoc),
                ".zip" => ParseFirstArchivePackage(content, filePath, ref hasCozyRoc),
                ".dtproj" => ParseFirstProjectPackage(filePath, content, ref hasCozyRoc),
                _ => null
            };

            return ResolvePackageFormatVersion(document);
        }
        catch
        {
            // Any failure, such as an invalid zip or an unparsable package, gives "unknown". The
            // flag keeps any value set before the throw.
            return "unknown";
        }
    }

    private DtsxPackageDocument ParseDtsx(byte[] content, string sourcePath)
    {
        using var stream = new MemoryStream(content, writable: false);
        return _packageParser.Parse(stream, sourcePath);
    }

    private DtsxPackageDocument? ParseFirstArchivePackage(byte[] content, string sourcePath, ref bool hasCozyRoc)
    {
        using var sourceStream = new MemoryStream(content, writable: false);
        using var archive = new ZipArchive(sourceStream, ZipArchiveMode.Read, false);
        // Only one package is examined: the first .dtsx by case-insensitive full name. For
        // example, entries "b.dtsx" and "A.dtsx" give "A.dtsx".
        var entry = archive.Entries
            .Where(entry => entry.FullName.EndsWith(".dtsx", StringComparison.OrdinalIgnoreCase))
            .OrderBy(entry => entry.FullName, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();

        if (entry is null)
        {
            return null;
        }

        using var entryStream = entry.Open();
        using var buffer = new MemoryStream();
        entryStream.CopyTo(buffer);
        var entryContent = buffer.ToArray();
        hasCozyRoc = hasCozyRoc || ContainsCozyRoc(entryContent);
        // The source path marks the entry inside the archive, e.g. "pkg.ispac!/A.dtsx".
        return ParseDtsx(entryContent, sourcePath + "!/" + entry.FullName);
    }

    private DtsxPackageDocument? ParseFirstProjectPackage(string filePath, byte[] content, ref bool hasCozyRoc)
    {
        using var stream = new MemoryStream(content, writable: false);
        var document = _dtprojParser.Parse(stream, filePath);
        // Sorting descending on IsEntryPoint puts entry points first, then paths in order. With
        // Load.dtsx and an entry-point Main.dtsx, Main.dtsx is chosen.
        var package = document.Project.Packages
            .OrderByDescending(package => package.IsEntryPoint)
            .ThenBy(package => package.EntryPath, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();

        if (package is null || string.IsNullOrWhiteSpace(package.EntryPath))
        {
            return null;
        }

        // EntryPath is resolved against the project file's folder. A bare file name has an empty
        // directory and gives null.
        var directory = Path.GetDirectoryName(filePath);
        if (string.IsNullOrWhiteSpace(directory))
        {
            return null;
        }

        var packagePath = Path.GetFullPath(Path.Combine(directory, package.EntryPath));
        // A referenced package missing on disk yields null, and so "unknown", rather than an
        // exception.
        if (!File.Exists(packagePath))
        {
            return null;
        }

        var packageContent = File.ReadAllBytes(packagePath);
        hasCozyRoc = hasCozyRoc || ContainsCozyRoc(packageContent);
        return ParseDtsx(packageContent, packagePath);
    }

    private static bool ContainsCozyRoc(byte[] content)
    {
        // Plain byte search for the UTF-8 bytes. It is case-sensitive, so "cozyroc" does not
        // match.
        return content.AsSpan().IndexOf(CozyRocTextBytes) >= 0;
    }

    private static string ResolvePackageFormatVersion(DtsxPackageDocument? document)
    {
        // Culture-invariant text keeps the number form stable before matching.
        var value = document?.Package.PackageFormatVersion?.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (string.IsNullOrWhiteSpace(value))
        {
            return "unknown";
        }

        // Listed numbers map to release labels, and any other value passes through as its raw
        // text, e.g. "7" stays "7".
        return value switch
        {
            "2" => "SQL Server 2005",
            "3" => "SQL Server 2008",
            "6" => "SQL Server 2012",
            "8" => "SQL Server 2016",
            "9" => "SQL Server 2019",
            "10" => "SQL Server 2022",
            "11" => "SQL Server 2025",
            _ => value
        };
    }

    private static string NormalizeExtension(string extension)
    {
        // Trims and lowercases, so ".DTSX " becomes ".dtsx". An empty extension becomes "unknown",
        // which is not a listed value, so it ends as "other".
        var normalized = string.IsNullOrWhiteSpace(extension)
            ? "unknown"
            : extension.Trim().ToLowerInvariant();

        return normalized is ".dtsx" or ".dtproj" or ".ispac" or ".zip"
            ? normalized
            : "other";
    }
}
