/*
 * Holds a package's extension, format version label and CozyRoc flag.
 */
namespace Pygmy.Win.Packages;

internal sealed record PackageTelemetryMetadata(string FileExtension, string PackageFormatVersion, bool HasCozyRoc);
