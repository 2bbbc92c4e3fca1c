/*
 * Keeps three user preferences as strings in PygmyAppSettings under fixed keys: the preferred
 * Visual Studio instance id, the preferred debug instance id and the preferred target server
 * version. Each load returns whatever GetString gives for its key, and each save rejects null,
 * empty or whitespace input with an exception before writing.
 */
using System;

namespace Pygmy.Win;

internal sealed class VisualStudioPreferenceStore
{
    private const string SettingsKey = "PreferredVisualStudioInstanceId";
    private const string TargetServerVersionSettingsKey = "PreferredTargetServerVersion";
    private const string DebugSettingsKey = "PreferredDebugVisualStudioInstanceId";
    private readonly PygmyAppSettings _settings;

    public VisualStudioPreferenceStore(PygmyAppSettings settings)
    {
        _settings = settings;
    }

    public string? Load()
    {
        return _settings.GetString(SettingsKey);
    }

    public string? LoadTargetServerVersion()
    {
        return _settings.GetString(TargetServerVersionSettingsKey);
    }

    public string? LoadDebugInstance()
    {
        return _settings.GetString(DebugSettingsKey);
    }

    public void SaveDebugInstance(string instanceId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(instanceId);
        _settings.SetString(DebugSettingsKey, instanceId);
    }

    public void Save(string instanceId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(instanceId);
        _settings.SetString(SettingsKey, instanceId);
    }

    public void SaveTargetServerVersion(string targetServerVersion)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(targetServerVersion);
        _settings.SetString(TargetServerVersionSettingsKey, targetServerVersion);
    }

    /// <summary>
    /// Only the main instance and target server version keys have a clear method; the debug
    /// instance key is never removed here.
    /// </summary>
    public void Clear()
    {
        _settings.Remove(SettingsKey);
    }

    public void ClearTargetServerVersion()
    {
        _settings.Remove(TargetServerVersionSettingsKey);
    }
}
