/*
 * Result of reading one package: the typed package, its generic element tree, a format family, a
 * compatibility version and an optional source path.
 */
namespace DtsxParser.Models;

public sealed class DtsxPackageDocument
{
    public required DtsxPackage Package { get; init; }
    public required DtsxEntity RootEntity { get; init; }
    public DtsxFormatFamily FormatFamily { get; init; }
    public SsisCompatibilityVersion CompatibilityVersion { get; init; }
    public string? SourcePath { get; init; }
}
