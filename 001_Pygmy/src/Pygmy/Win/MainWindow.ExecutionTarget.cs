/*
 * Picks what dtexec should run for a source file, chosen by its extension, compared
 * case-insensitively. An .ispac becomes a Project target and a .dtsx a File target, both using the
 * source path itself. A .dtproj is turned into the package file it names. Any other extension
 * gives null.
 */
using System.IO;
using Microsoft.UI.Xaml;
using WinRT.Interop;

// ReSharper disable once CheckNamespace
namespace Pygmy.Win;

public sealed partial class MainWindow : Window
{
    private static DtexecExecutionTarget? ResolveExecutionTarget(string sourcePath, DesktopPackageContext context)
    {
        var extension = Path.GetExtension(sourcePath);
        if (string.Equals(extension, ".ispac", StringComparison.OrdinalIgnoreCase))
        {
            return new DtexecExecutionTarget(
                DtexecExecutionTargetKind.Project,
                sourcePath,
                context.PackageEntryPath,
                context.PackageDisplayName);
        }

        if (string.Equals(extension, ".dtsx", StringComparison.OrdinalIgnoreCase))
        {
            return new DtexecExecutionTarget(
                DtexecExecutionTargetKind.File,
                sourcePath,
                context.PackageEntryPath,
                context.PackageDisplayName);
        }

        if (string.Equals(extension, ".dtproj", StringComparison.OrdinalIgnoreCase))
        {
            var directory = Path.GetDirectoryName(sourcePath);
            // Without a folder or a package entry there is nothing to resolve against, so null is
            // returned.
            if (string.IsNullOrWhiteSpace(directory) || string.IsNullOrWhiteSpace(context.PackageEntryPath))
            {
                return null;
            }

            // Forward slashes in the entry become the platform separator, so folder C:\p and entry
            // "pkgs/a.dtsx" give C:\p\pkgs\a.dtsx on Windows.
            var packagePath = Path.GetFullPath(Path.Combine(directory, context.PackageEntryPath.Replace('/', Path.DirectorySeparatorChar)));
            // A package file that is not on disk gives null.
            return File.Exists(packagePath)
                ? new DtexecExecutionTarget(
                    DtexecExecutionTargetKind.File,
                    packagePath,
                    context.PackageEntryPath,
                    context.PackageDisplayName)
                : null;
        }

        return null;
    }
}
