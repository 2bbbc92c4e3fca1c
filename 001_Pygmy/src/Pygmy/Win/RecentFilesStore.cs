using System.Text.Json;

namespace Pygmy.Win;

/// <summary>
/// The recent files list, newest first: file paths, and SSIS catalog projects encoded as
/// "ssisdb:" + JSON (connection without password, folder, project). Holds as many entries as the
/// digit shortcuts 1-9 reach.
/// </summary>
internal sealed class RecentFilesStore
{
    public const int MaxEntries = 9;
    private const string SettingsKey = "RecentFiles";
    private const string CatalogPrefix = "ssisdb:";
    private readonly PygmyAppSettings _settings;

    public RecentFilesStore(PygmyAppSettings settings)
    {
        _settings = settings;
    }

    public IReadOnlyList<string> Load()
    {
        try
        {
            return JsonSerializer.Deserialize<List<string>>(_settings.GetString(SettingsKey) ?? "[]")?
                .Where(entry => !string.IsNullOrWhiteSpace(entry))
                .ToList() ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>Puts the entry first, dropping an equal one and whatever passes the limit.</summary>
    public IReadOnlyList<string> Add(string entry)
    {
        var entries = Load().Where(existing => !IsSameEntry(existing, entry)).Prepend(entry).Take(MaxEntries).ToList();
        Save(entries);
        return entries;
    }

    public IReadOnlyList<string> AddCatalogProject(SsisCatalogRecentProject project)
    {
        return Add(CatalogPrefix + JsonSerializer.Serialize(new StoredCatalogProject(
            SsisCatalogConnectionStore.ToStored(project.Connection),
            project.FolderName,
            project.ProjectName)));
    }

    public IReadOnlyList<string> Remove(string entry)
    {
        var entries = Load().Where(existing => !IsSameEntry(existing, entry)).ToList();
        Save(entries);
        return entries;
    }

    public static bool TryDecodeCatalogProject(string entry, out SsisCatalogRecentProject project)
    {
        project = null!;
        if (!entry.StartsWith(CatalogPrefix, StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            var stored = JsonSerializer.Deserialize<StoredCatalogProject>(entry[CatalogPrefix.Length..]);
            var connection = stored is null ? null : SsisCatalogConnectionStore.ToOptions(stored.Connection);
            if (connection is null || string.IsNullOrWhiteSpace(stored!.FolderName) || string.IsNullOrWhiteSpace(stored.ProjectName))
            {
                return false;
            }

            project = new SsisCatalogRecentProject(connection, stored.FolderName, stored.ProjectName);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static bool IsSameEntry(string left, string right)
    {
        // Paths compare as Windows compares them; catalog entries compare exactly.
        return string.Equals(left, right, left.StartsWith(CatalogPrefix, StringComparison.Ordinal)
            ? StringComparison.Ordinal
            : StringComparison.OrdinalIgnoreCase);
    }

    private void Save(IReadOnlyList<string> entries)
    {
        _settings.SetString(SettingsKey, JsonSerializer.Serialize(entries));
    }

    private sealed record StoredCatalogProject(
        SsisCatalogConnectionStore.StoredConnection Connection,
        string FolderName,
        string ProjectName);
}
