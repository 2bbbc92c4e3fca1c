/*
 * Checks the stores that persist app choices in one settings.json through PygmyAppSettings:
 * execution profiles, the preferred engine, other-tool preferences, catalog connections and recent
 * files. Each test writes through one instance and reads back through a new one, so only what
 * reached the file counts. Unreadable stored values fall back to defaults instead of throwing.
 */
using Pygmy.Win;

namespace Pygmy.Tests.App;

public class StoreTests
{
    /// <summary>
    /// Every store in a test shares the same settings.json in a fresh temporary folder.
    /// </summary>
    private static PygmyAppSettings NewSettings(string directory) => new(Path.Combine(directory, "settings.json"));

    [Fact]
    public void ExecutionProfileStore_KeepsOneProfilePerPackageAndThePreferredEngine()
    {
        var directory = TestData.CreateTempDirectory();
        var store = new ExecutionProfileStore(NewSettings(directory));
        var profile = new ExecutionProfile
        {
            Engine = PackageExecutionEngine.VisualStudioDebug,
            RunMode = DtexecRunMode.Profile,
            ProfileRuns = 9,
            ReportingOptions = DtexecReportingOptions.Errors | DtexecReportingOptions.Warnings,
            ParameterOverrides =
            [
                new ExecutionParameterOverride { Name = "Region", Value = "North" },
                new ExecutionParameterOverride { Name = "Secret", Value = "x", IsSensitive = true },
                new ExecutionParameterOverride { Name = "ApiToken", Value = "y" }
            ]
        };
        store.Save(Path.Combine(directory, "A.ispac"), "One.dtsx", profile);

        var reloaded = new ExecutionProfileStore(NewSettings(directory));
        // Saved under "A.ispac" and loaded under "a.ispac": the archive path is matched without
        // regard to case.
        var loaded = reloaded.Load(Path.Combine(directory, "a.ispac"), "One.dtsx");

        Assert.Equal(PackageExecutionEngine.VisualStudioDebug, loaded.Engine);
        Assert.Equal(DtexecRunMode.Profile, loaded.RunMode);
        // Nine profile runs are saved, but the reloaded profile is expected to hold 5.
        Assert.Equal(5, loaded.ProfileRuns);
        Assert.Equal(DtexecReportingOptions.Errors | DtexecReportingOptions.Warnings, loaded.ReportingOptions);
        // Only the Region override is kept: the one flagged sensitive and ApiToken are not stored.
        Assert.Equal(["Region"], loaded.ParameterOverrides.Select(value => value.Name));
        Assert.Equal(PackageExecutionEngine.VisualStudioDebug, reloaded.LoadPreferredEngine());
        // Another package in the same archive has no saved profile and gets the default Execute
        // mode.
        Assert.Equal(DtexecRunMode.Execute, reloaded.Load(Path.Combine(directory, "A.ispac"), "Two.dtsx").RunMode);
    }

    [Fact]
    public void ExecutionProfileStore_FallsBackWhenTheStoredValueIsUnreadable()
    {
        var directory = TestData.CreateTempDirectory();
        var store = new ExecutionProfileStore(NewSettings(directory));
        store.Save("Package.dtsx", "", new ExecutionProfile { RunMode = DtexecRunMode.Validate });
        var path = Path.Combine(directory, "settings.json");
        var values = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))!;
        // Profiles are stored as JSON text under keys that start with "ExecutionProfile:".
        var key = values.Keys.Single(name => name.StartsWith("ExecutionProfile:"));
        // Truncated JSON for the profile and an engine number outside the enum stand in for
        // corrupt stored values.
        values[key] = "{ \"RunMode\": ";
        values["PreferredExecutionEngine"] = "42";
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(values));

        var reloaded = new ExecutionProfileStore(NewSettings(directory));

        // The broken profile falls back to the default Execute mode, and the unknown engine reads
        // as null.
        Assert.Equal(DtexecRunMode.Execute, reloaded.Load("Package.dtsx", "").RunMode);
        Assert.Null(reloaded.LoadPreferredEngine());
        // A settings file that is not JSON at all yields null instead of an exception.
        File.WriteAllText(path, "not json");
        Assert.Null(new PygmyAppSettings(path).GetString("PreferredExecutionEngine"));
    }

    [Fact]
    public void VisualStudioPreferenceStore_KeepsEachPreferenceUnderItsOwnKey()
    {
        var directory = TestData.CreateTempDirectory();
        var store = new VisualStudioPreferenceStore(NewSettings(directory));
        store.Save("vs-main");
        store.SaveDebugInstance("vs-debug");
        store.SaveTargetServerVersion("SQLServer2019");
        // Clear removes only the main preference; the debug instance and target server version
        // stay under their own keys.
        store.Clear();

        var reloaded = new VisualStudioPreferenceStore(NewSettings(directory));

        Assert.Null(reloaded.Load());
        Assert.Equal("vs-debug", reloaded.LoadDebugInstance());
        Assert.Equal("SQLServer2019", reloaded.LoadTargetServerVersion());
        // A name of only whitespace is refused.
        Assert.Throws<ArgumentException>(() => store.Save(" "));
    }

    [Fact]
    public void SsisCatalogConnectionStore_StoresNoPasswordAndRejectsAnUnusableEntry()
    {
        var directory = TestData.CreateTempDirectory();
        var settings = NewSettings(directory);
        var store = new SsisCatalogConnectionStore(settings);
        // Server and user name are trimmed on save, and the file must contain no password entry in
        // any casing.
        store.Save(new SsisCatalogConnectionOptions(" sql01 ", SsisCatalogAuthentication.SqlServer, " etl ", true, false));

        Assert.Equal(new SsisCatalogConnectionOptions("sql01", SsisCatalogAuthentication.SqlServer, "etl", true, false),
            new SsisCatalogConnectionStore(NewSettings(directory)).Load());
        Assert.DoesNotContain("assword", File.ReadAllText(Path.Combine(directory, "settings.json")));

        // Server login without a user name is stored but reads back as null, as is an unknown
        // authentication value.
        store.Save(new SsisCatalogConnectionOptions("sql01", SsisCatalogAuthentication.SqlServer, null, true, false));
        Assert.Null(store.Load());
        settings.SetString("SsisCatalogConnection", "{\"Server\":\"sql01\",\"Authentication\":\"7\"}");
        Assert.Null(store.Load());
    }

    [Fact]
    public void RecentFilesStore_KeepsNewestFirstWithoutDuplicatesUpToNineEntries()
    {
        var directory = TestData.CreateTempDirectory();
        var store = new RecentFilesStore(NewSettings(directory));
        // Ten adds against a nine-entry limit drop P1. Re-adding p5 in another casing moves it to
        // the front under the new spelling, and removing P10 leaves 8: p5, P9, P8, P7, P6, P4, P3,
        // P2.
        for (var index = 1; index <= 10; index++)
        {
            store.Add($@"C:\packages\P{index}.dtsx");
        }

        store.Add(@"c:\PACKAGES\p5.dtsx");
        var entries = store.Remove(@"C:\packages\P10.dtsx");

        Assert.Equal(8, entries.Count);
        Assert.Equal(@"c:\PACKAGES\p5.dtsx", entries[0]);
        Assert.Equal(@"C:\packages\P9.dtsx", entries[1]);
        Assert.DoesNotContain(@"C:\packages\P1.dtsx", entries);
        Assert.Equal(entries, new RecentFilesStore(NewSettings(directory)).Load());
    }

    [Fact]
    public void RecentFilesStore_EncodesCatalogProjectsWithoutPasswords()
    {
        var directory = TestData.CreateTempDirectory();
        var store = new RecentFilesStore(NewSettings(directory));
        var project = new SsisCatalogRecentProject(
            new SsisCatalogConnectionOptions("sql01", SsisCatalogAuthentication.SqlServer, "etl", true, true),
            "Finance",
            "Ledger");

        store.Add(@"C:\packages\A.dtsx");
        // Adding a catalog project returns the list newest first, and its encoded entry decodes
        // back to an equal project.
        var entry = store.AddCatalogProject(project)[0];

        Assert.True(RecentFilesStore.TryDecodeCatalogProject(entry, out var decoded));
        Assert.Equal(project, decoded);
        // A plain path and a catalog-prefixed entry with broken JSON both fail to decode.
        Assert.False(RecentFilesStore.TryDecodeCatalogProject(@"C:\packages\A.dtsx", out _));
        Assert.False(RecentFilesStore.TryDecodeCatalogProject("ssisdb:{broken", out _));
        Assert.Equal([@"C:\packages\A.dtsx"], store.Remove(entry));
    }

    [Theory]
    [InlineData("Client_Secret", true)]
    [InlineData("DB-Password", true)]
    [InlineData("KeyColumn", true)]
    [InlineData("ServerName", false)]
    [InlineData(" ", false)]
    public void SensitiveValueClassifier_MatchesSecretLookingNames(string name, bool sensitive)
    {
        // Names with secret, password or key parts count as sensitive, while ServerName and a
        // blank name do not.
        Assert.Equal(sensitive, SensitiveValueClassifier.IsSensitiveName(name));
    }
}
