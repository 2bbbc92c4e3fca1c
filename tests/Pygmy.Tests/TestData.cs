/*
 * Finds test data copied beside the test binaries, the repository root that holds Pygmy.slnx, and
 * fresh temporary folders.
 */
namespace Pygmy.Tests;

internal static class TestData
{
    public static string PathOf(string name) => Path.Combine(AppContext.BaseDirectory, "Data", name);

    public static string RepositoryRoot
    {
        get
        {
            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up through parent folders and throws DirectoryNotFoundException once it passes
            // the root without finding Pygmy.slnx.
            while (!File.Exists(Path.Combine(directory.FullName, "Pygmy.slnx")))
            {
                directory = directory.Parent ?? throw new DirectoryNotFoundException("Pygmy.slnx not found.");
            }

            return directory.FullName;
        }
    }

    public static string DtexecStandIn => Path.Combine(RepositoryRoot, "stubs", "dtexec");

    public static string CreateTempDirectory()
    {
        // A GUID in N format gives each folder a unique name, and nothing here deletes the folder
        // afterwards.
        var path = Path.Combine(Path.GetTempPath(), "pygmy-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
