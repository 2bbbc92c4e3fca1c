/*
 * Keeps one connection override as JSON under a single settings key and rebuilds it on load. Save
 * maps the options to a stored record, trimming the server and user name and writing the
 * authentication value by name. Load reads that string back and returns null for missing,
 * malformed or incomplete data rather than throwing. ToStored and ToOptions are the two halves of
 * this mapping, and ToOptions also turns away records that could not form valid options.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pygmy.Win;

/// <summary>Stores an explicit SSIS Catalog connection override in local application settings.</summary>
internal sealed class SsisCatalogConnectionStore
{
    /// <summary>
    /// Load and Save both use this one entry, so changing the name leaves any previously saved
    /// override unread.
    /// </summary>
    private const string SettingsKey = "SsisCatalogConnection";
    private readonly PygmyAppSettings _settings;

    /// <summary>Initializes the store with the application settings used for overrides.</summary>
    public SsisCatalogConnectionStore(PygmyAppSettings settings)
    {
        _settings = settings;
    }

    /// <summary>Loads the last explicit connection override, returning null when none exists.</summary>
    public SsisCatalogConnectionOptions Load()
    {
        var storedValue = _settings.GetString(SettingsKey);
        if (string.IsNullOrWhiteSpace(storedValue))
        {
            return null;
        }

        try
        {
            // The JSON literal null deserializes to a null record, which ToOptions turns into a
            // null result like any other bad data.
            return ToOptions(JsonSerializer.Deserialize<StoredConnection>(storedValue));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Saves an explicit connection override without storing the SQL password.</summary>
    public void Save(SsisCatalogConnectionOptions options)
    {
        _settings.SetString(SettingsKey, JsonSerializer.Serialize(ToStored(options)));
    }

    /// <summary>
    /// A blank user name is stored as null. Other values are trimmed, so " sqlhost " is saved as
    /// "sqlhost".
    /// </summary>
    internal static StoredConnection ToStored(SsisCatalogConnectionOptions options)
    {
        return new StoredConnection(
            options.Server.Trim(),
            options.Authentication.ToString(),
            string.IsNullOrWhiteSpace(options.UserName) ? null : options.UserName.Trim(),
            options.Encrypt,
            options.TrustServerCertificate);
    }

    internal static SsisCatalogConnectionOptions ToOptions(StoredConnection stored)
    {
        // Enum.TryParse also accepts numeric text such as "42". IsDefined then rejects it unless
        // 42 is an actual member, so only real authentication modes load.
        if (stored is null
            || string.IsNullOrWhiteSpace(stored.Server)
            || !Enum.TryParse(stored.Authentication, out SsisCatalogAuthentication authentication)
            || !Enum.IsDefined(authentication))
        {
            return null;
        }

        // A SqlServer record with a blank user name is treated as having no override at all.
        return authentication == SsisCatalogAuthentication.SqlServer && string.IsNullOrWhiteSpace(stored.UserName)
            ? null
            : new SsisCatalogConnectionOptions(
                stored.Server,
                authentication,
                stored.UserName,
                stored.Encrypt,
                stored.TrustServerCertificate);
    }

    internal sealed record StoredConnection(
        string Server,
        string Authentication,
        string UserName,
        bool Encrypt,
        bool TrustServerCertificate);
}
