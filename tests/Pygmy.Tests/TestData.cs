namespace Pygmy.Tests;

internal static class TestData
{
    public static string PathOf(string name) => Path.Combine(AppContext.BaseDirectory, "Data", name);

    public static string CreateTempDirectory()
    {
        var path = Path.Combine(Path.GetTempPath(), "pygmy-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
