/*
 * Reads a project XML document from a file path, stream or string into a DtprojProjectDocument
 * that holds both a typed project summary and a generic tree of the root element. Every public
 * entry point funnels into the XDocument overload, which checks the root before building both
 * views. The typed view takes version values from the root, then looks for a nested Project
 * element in the namespace held by SsisNamespaceUri, whose properties, package metadata, packages
 * and connection manager paths fill the summary. Package references are matched to metadata by
 * normalized path or by bare file name. Elements and attributes are matched by local name only,
 * except in that nested Project lookup.
 */
using System.Xml.Linq;
using DtsxParser.Abstractions;
using DtsxParser.Models;

namespace DtsxParser;

public sealed class DtprojParser : IDtprojParser
{
    private const string SsisNamespaceUri = "www.microsoft.com/SqlServer/SSIS";

    public DtprojProjectDocument ParseFile(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        // The stream is disposed when ParseFile returns, which is safe because XDocument.Load
        // reads it fully first; filePath becomes sourcePath so the project name can fall back to
        // the file name.
        using var stream = File.OpenRead(filePath);
        return Parse(stream, filePath);
    }

    public DtprojProjectDocument Parse(Stream stream, string? sourcePath = null)
    {
        ArgumentNullException.ThrowIfNull(stream);

        // Line info is recorded for callers of the tree; the preserved whitespace does not reach
        // parsed element values, because GetElementValue trims them.
        var document = XDocument.Load(stream, LoadOptions.PreserveWhitespace | LoadOptions.SetLineInfo);
        return Parse(document, sourcePath);
    }

    public DtprojProjectDocument Parse(string xml, string? sourcePath = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(xml);

        var document = XDocument.Parse(xml, LoadOptions.PreserveWhitespace | LoadOptions.SetLineInfo);
        return Parse(document, sourcePath);
    }

    public DtprojProjectDocument Parse(XDocument document, string? sourcePath = null)
    {
        ArgumentNullException.ThrowIfNull(document);

        // An XDocument with no root element raises FormatException instead of a null dereference
        // later.
        var root = document.Root ?? throw new FormatException("DTPROJ XML document does not have a root element.");
        // Only the local name is compared, so a Project root in any namespace is accepted.
        if (!NameEquals(root, "Project"))
        {
            throw new FormatException("DTPROJ root element must be a Project.");
        }

        return new DtprojProjectDocument
        {
            SourcePath = sourcePath,
            Project = ParseProject(root, sourcePath),
            RootEntity = ParseEntity(root)
        };
    }

    /// <summary>
    /// When no nested project element exists, only the version values, root attributes and a name
    /// derived from sourcePath are set; a null sourcePath leaves Name null.
    /// </summary>
    private static DtprojProject ParseProject(XElement root, string? sourcePath)
    {
        var project = new DtprojProject
        {
            ElementName = root.Name.LocalName,
            ProductVersion = GetChildValue(root, "ProductVersion"),
            SchemaVersion = GetChildValue(root, "SchemaVersion"),
            TargetServerVersion = root.Descendants()
                .FirstOrDefault(element => NameEquals(element, "TargetServerVersion"))?
                .Value?.Trim()
        };

        foreach (var attribute in root.Attributes())
        {
            // Namespaced attributes are keyed as {namespace}local by GetExpandedName, so
            // same-named attributes from different namespaces do not collide.
            project.Attributes[GetExpandedName(attribute.Name)] = attribute.Value;
        }

        // The local name is compared ordinally but the namespace ignores case; the root itself is
        // not a descendant, so it is never returned here.
        var ssisProject = root.Descendants()
            .FirstOrDefault(element =>
                string.Equals(element.Name.LocalName, "Project", StringComparison.Ordinal) &&
                string.Equals(element.Name.NamespaceName, SsisNamespaceUri, StringComparison.OrdinalIgnoreCase));

        if (ssisProject is null)
        {
            project.Name = Path.GetFileNameWithoutExtension(sourcePath);
            return project;
        }

        project.ProtectionLevel = GetAttributeValue(ssisProject, "ProtectionLevel");

        foreach (var property in ParseSsisProperties(ssisProject))
        {
            project.Properties.Add(property);
        }

        // The Name property is matched case-insensitively; if it is missing or blank, the file
        // name without extension is used, trimmed by FirstNonEmpty.
        project.Name = FirstNonEmpty(
            project.Properties.FirstOrDefault(property => string.Equals(property.Name, "Name", StringComparison.OrdinalIgnoreCase))?.Value,
            Path.GetFileNameWithoutExtension(sourcePath));

        // Metadata must be indexed before packages are enumerated, because ParsePackages looks
        // each package up in this dictionary.
        var packageMetadataByPath = ParsePackageMetadata(ssisProject);

        foreach (var package in ParsePackages(ssisProject, packageMetadataByPath))
        {
            project.Packages.Add(package);
        }

        foreach (var connectionManagerPath in ParseConnectionManagerPaths(ssisProject))
        {
            project.ConnectionManagerPaths.Add(connectionManagerPath);
        }

        return project;
    }

    /// <summary>
    /// Each PackageMetaData element is stored under its normalized path and also its file name, so
    /// "Sub\Load.dtsx" is reachable as "Sub/Load.dtsx" and as "Load.dtsx"; keys ignore case.
    /// </summary>
    private static Dictionary<string, DtprojPackageMetadata> ParsePackageMetadata(XElement ssisProject)
    {
        var metadataByPath = new Dictionary<string, DtprojPackageMetadata>(StringComparer.OrdinalIgnoreCase);

        foreach (var metadata in ssisProject.Descendants().Where(element => NameEquals(element, "PackageMetaData")))
        {
            // The Name attribute is preferred; a Name property is the fallback, and entries with
            // neither are skipped.
            var entryPath = FirstNonEmpty(GetAttributeValue(metadata, "Name"), ReadSsisProperty(metadata, "Name"));
            if (string.IsNullOrWhiteSpace(entryPath))
            {
                continue;
            }

            var normalizedPath = NormalizeRelativePath(entryPath);
            var package = new DtprojPackageMetadata
            {
                EntryPath = normalizedPath,
                Name = ReadSsisProperty(metadata, "Name"),
                CreationDate = ReadSsisProperty(metadata, "CreationDate"),
                CreatorComputerName = ReadSsisProperty(metadata, "CreatorComputerName"),
                CreatorName = ReadSsisProperty(metadata, "CreatorName"),
                LocaleId = ReadSsisProperty(metadata, "LocaleID"),
                VersionBuild = ReadSsisProperty(metadata, "VersionBuild")
            };

            // The indexer lets a later entry with the same path replace an earlier one.
            metadataByPath[package.EntryPath] = package;

            var fileName = Path.GetFileName(package.EntryPath);
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                // TryAdd keeps the first entry for a file name and never overwrites a full-path
                // key that happens to equal a file name.
                metadataByPath.TryAdd(fileName, package);
            }
        }

        return metadataByPath;
    }

    private static IEnumerable<DtprojPackageReference> ParsePackages(
        XElement ssisProject,
        IReadOnlyDictionary<string, DtprojPackageMetadata> packageMetadataByPath)
    {
        // Only direct children of the nested project element are searched, whereas metadata is
        // collected from all descendants.
        var packagesElement = ssisProject.Elements().FirstOrDefault(element => NameEquals(element, "Packages"));
        if (packagesElement is null)
        {
            yield break;
        }

        foreach (var package in packagesElement.Elements().Where(element => NameEquals(element, "Package")))
        {
            var entryPath = GetAttributeValue(package, "Name");
            if (string.IsNullOrWhiteSpace(entryPath))
            {
                continue;
            }

            var normalizedPath = NormalizeRelativePath(entryPath);
            // A miss leaves metadata null; the file-name key then lets a package listed as
            // "Load.dtsx" find metadata recorded as "Sub/Load.dtsx".
            packageMetadataByPath.TryGetValue(normalizedPath, out var metadata);
            metadata ??= packageMetadataByPath.TryGetValue(Path.GetFileName(normalizedPath), out var namedMetadata)
                ? namedMetadata
                : null;

            yield return new DtprojPackageReference
            {
                EntryPath = normalizedPath,
                DisplayName = Path.GetFileName(normalizedPath),
                IsEntryPoint = ParseBoolean(GetAttributeValue(package, "EntryPoint")) ?? false,
                Metadata = metadata
            };
        }
    }

    /// <summary>
    /// Lazily yields normalized Name attributes of ConnectionManager children, skipping blank
    /// names.
    /// </summary>
    private static IEnumerable<string> ParseConnectionManagerPaths(XElement ssisProject)
    {
        var connectionManagersElement = ssisProject.Elements()
            .FirstOrDefault(element => NameEquals(element, "ConnectionManagers"));

        if (connectionManagersElement is null)
        {
            yield break;
        }

        foreach (var connectionManager in connectionManagersElement.Elements().Where(element => NameEquals(element, "ConnectionManager")))
        {
            var entryPath = GetAttributeValue(connectionManager, "Name");
            if (!string.IsNullOrWhiteSpace(entryPath))
            {
                yield return NormalizeRelativePath(entryPath);
            }
        }
    }

    /// <summary>
    /// Properties without a Name attribute are skipped; values are trimmed, and blank values become
    /// null.
    /// </summary>
    private static IEnumerable<DtprojProperty> ParseSsisProperties(XElement element)
    {
        foreach (var property in EnumeratePropertyElements(element))
        {
            var name = GetAttributeValue(property, "Name");
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            yield return new DtprojProperty
            {
                Name = name,
                Value = GetElementValue(property)
            };
        }
    }

    private static string? ReadSsisProperty(XElement element, string propertyName)
    {
        // The first matching property wins, with case-insensitive name matching; unlike
        // GetElementValue, a whitespace-only value comes back as an empty string rather than null.
        return EnumeratePropertyElements(element)
            .FirstOrDefault(candidate =>
                NameEquals(candidate, "Property") &&
                string.Equals(GetAttributeValue(candidate, "Name"), propertyName, StringComparison.OrdinalIgnoreCase))?
            .Value?.Trim();
    }

    /// <summary>
    /// Direct Property children are yielded before those inside Properties containers, so in
    /// ReadSsisProperty a direct child shadows a nested one with the same name.
    /// </summary>
    private static IEnumerable<XElement> EnumeratePropertyElements(XElement element)
    {
        foreach (var child in element.Elements().Where(candidate => NameEquals(candidate, "Property")))
        {
            yield return child;
        }

        foreach (var propertiesContainer in element.Elements().Where(candidate => NameEquals(candidate, "Properties")))
        {
            foreach (var child in propertiesContainer.Elements().Where(candidate => NameEquals(candidate, "Property")))
            {
                yield return child;
            }
        }
    }

    /// <summary>
    /// Recursively copies the element, its attributes and its children; Value is set only for leaf
    /// elements, so text mixed in with child elements is not kept.
    /// </summary>
    private static DtsxEntity ParseEntity(XElement element)
    {
        var entity = new DtsxEntity
        {
            LocalName = element.Name.LocalName,
            NamespaceUri = element.Name.NamespaceName,
            Value = element.HasElements ? null : GetElementValue(element)
        };

        foreach (var attribute in element.Attributes())
        {
            entity.Attributes[GetExpandedName(attribute.Name)] = attribute.Value;
        }

        foreach (var child in element.Elements())
        {
            entity.Children.Add(ParseEntity(child));
        }

        return entity;
    }

    private static string NormalizeRelativePath(string value)
    {
        // Backslashes become forward slashes before trimming, so "Pkgs\Load.dtsx " yields
        // "Pkgs/Load.dtsx".
        return value.Replace('\\', '/').Trim();
    }

    /// <summary>
    /// Returns the first non-blank value trimmed, or null when every value is null or whitespace.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return null;
    }

    private static string? GetChildValue(XElement parent, string localName)
    {
        return parent.Elements()
            .FirstOrDefault(element => NameEquals(element, localName))?
            .Value?.Trim();
    }

    private static bool NameEquals(XElement element, string localName)
    {
        return string.Equals(element.Name.LocalName, localName, StringComparison.Ordinal);
    }

    private static string? GetAttributeValue(XElement element, string localName)
    {
        return element.Attributes()
            .FirstOrDefault(attribute => string.Equals(attribute.Name.LocalName, localName, StringComparison.Ordinal))?
            .Value;
    }

    private static bool? ParseBoolean(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // bool.TryParse accepts "true" or "false" in any letter case; any other value except "1"
        // and "0", such as "yes", yields null.
        if (bool.TryParse(value, out var booleanValue))
        {
            return booleanValue;
        }

        return value switch
        {
            "1" => true,
            "0" => false,
            _ => null
        };
    }

    private static string? GetElementValue(XElement element)
    {
        var value = element.Value;
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private static string GetExpandedName(XName name)
    {
        // An attribute in no namespace keeps its plain local name; any other becomes
        // {namespace}local.
        return name.Namespace == XNamespace.None
            ? name.LocalName
            : $"{{{name.NamespaceName}}}{name.LocalName}";
    }
}
