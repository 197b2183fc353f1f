using System.Text.Json;
using System.Text.Json.Serialization;

namespace GuildheimCompanion.Core.Running;

/// <summary>The companion's JSON files: a missing one reads as new, one that does not read is moved aside.</summary>
internal static class JsonFile
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>The file's value, and where an unreadable file was moved to.</summary>
    public static (T Value, string? SetAside) Load<T>(string path) where T : new()
    {
        try
        {
            return (JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options) ?? throw new JsonException("null"), null);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return (new T(), null);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            var aside = Path.ChangeExtension(path, $".unreadable-{DateTime.Now:yyyyMMdd-HHmmss}.json");
            File.Move(path, aside, overwrite: true);
            return (new T(), aside);
        }
    }

    /// <summary>Written beside the file and then moved over it, so a crash leaves the old file whole.</summary>
    public static void Save<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temp = path + ".new";
        File.WriteAllText(temp, JsonSerializer.Serialize(value, Options));
        File.Move(temp, path, overwrite: true);
    }
}
