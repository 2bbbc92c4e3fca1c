/*
 * Data shapes for a project file: the root element name and attributes, selected header values,
 * its properties, the packages it lists and its connection manager paths. Every collection here is
 * created empty and can only be filled, never replaced.
 */
namespace DtsxParser.Models;

public sealed class DtprojProject
{
    public string ElementName { get; init; } = string.Empty;
    /// <summary>
    /// Attribute names are matched ignoring case, so two names differing only in case share one
    /// key.
    /// </summary>
    public Dictionary<string, string> Attributes { get; } =
        new(StringComparer.OrdinalIgnoreCase);
    public string? Name { get; set; }
    public string? ProductVersion { get; set; }
    public string? SchemaVersion { get; set; }
    public string? TargetServerVersion { get; set; }
    public string? ProtectionLevel { get; set; }
    public List<DtprojProperty> Properties { get; } = [];
    public List<DtprojPackageReference> Packages { get; } = [];
    public List<string> ConnectionManagerPaths { get; } = [];
}

public sealed class DtprojPackageReference
{
    public string EntryPath { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public bool IsEntryPoint { get; init; }
    /// <summary>
    /// Settable after construction, unlike the reference's other members, and null until assigned.
    /// </summary>
    public DtprojPackageMetadata? Metadata { get; set; }
}

public sealed class DtprojPackageMetadata
{
    public string EntryPath { get; init; } = string.Empty;
    public string? Name { get; init; }
    public string? CreationDate { get; init; }
    public string? CreatorComputerName { get; init; }
    public string? CreatorName { get; init; }
    public string? LocaleId { get; init; }
    public string? VersionBuild { get; init; }
}

public sealed class DtprojProperty
{
    public string Name { get; init; } = string.Empty;
    public string? Value { get; init; }
}
