using System.Text.Json;

namespace Pygmy.Win;

/// <summary>
/// String settings kept in a JSON file, by default %LOCALAPPDATA%/Welrerio/Pygmy/settings.json.
/// Every change is written through; an unreadable file starts empty.
/// </summary>
internal sealed class PygmyAppSettings
{
    private readonly object _gate = new();
    private readonly string _path;
    private readonly Dictionary<string, string> _values;

    public PygmyAppSettings(string? path = null)
    {
        _path = path ?? Path.Combine(DataDirectory, "settings.json");
        _values = Read(_path);
    }

    /// <summary>The app's data folder, shared with the WebView2 data and telemetry.</summary>
    public static string DataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Welrerio",
        "Pygmy");

    public string? GetString(string key)
    {
        lock (_gate)
        {
            return _values.TryGetValue(key, out var value) ? value : null;
        }
    }

    public void SetString(string key, string value)
    {
        lock (_gate)
        {
            _values[key] = value;
            Write();
        }
    }

    public void Remove(string key)
    {
        lock (_gate)
        {
            if (_values.Remove(key))
            {
                Write();
            }
        }
    }

    private static Dictionary<string, string> Read(string path)
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? []
                : [];
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    private void Write()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        string temporaryPath = _path + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(_values, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temporaryPath, _path, overwrite: true);
    }
}
