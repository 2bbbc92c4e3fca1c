/*
 * One node of a generic element tree, keeping an element's name, namespace, text, attributes,
 * children and source slice.
 */
namespace DtsxParser.Models;

public sealed class DtsxEntity
{
    public required string LocalName { get; init; }
    public required string NamespaceUri { get; init; }
    public string? Value { get; init; }
    public DtsxRawXmlFragment? RawXmlFragment { get; init; }
    /// <summary>
    /// Rebuilt from the fragment on each read, so the fragment's indentation stripping applies;
    /// null when there is no fragment.
    /// </summary>
    public string? RawXml => RawXmlFragment?.ToString();

    public Dictionary<string, string> Attributes { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    public List<DtsxEntity> Children { get; } = [];
}
