namespace GuildheimCompanion.Core.Running;

/// <summary>The loaded settings, and where an unreadable settings.json was moved to.</summary>
public sealed record SettingsLoad(CompanionSettings Settings, string? SetAside);

/// <summary>Reads and writes settings.json.</summary>
public static class SettingsStore
{
    public static SettingsLoad Load(string path)
    {
        var (settings, setAside) = JsonFile.Load<CompanionSettings>(path);
        return new SettingsLoad(settings, setAside);
    }

    public static void Save(string path, CompanionSettings settings) => JsonFile.Save(path, settings);
}
