using System.Text.Json.Serialization;
using GuildheimCompanion.Core.Record;

namespace GuildheimCompanion.Core.Running;

/// <summary>
/// What the player told the companion: the folder the game writes into, the game, the account, which guilds are run with their
/// webhooks, and how the companion is started.
/// </summary>
public sealed class CompanionSettings
{
    /// <summary>The version of these settings.</summary>
    public int Version { get; set; } = 1;

    /// <summary>The folder the game writes into.</summary>
    public string? GameFolder { get; set; }

    /// <summary>The game whose file the companion reads.</summary>
    public string? Game { get; set; }

    /// <summary>The player's account, which together with <see cref="GameFolder"/> and <see cref="Game"/> names the saved file.</summary>
    public string? Account { get; set; }

    /// <summary>The saved file, when the folder, the game and the account are all known.</summary>
    [JsonIgnore]
    public string? SavedFile => GameFolder is { Length: > 0 }
            && Game is { Length: > 0 } && Account is { Length: > 0 }
            ? GameFolders.SavedFile(GameFolder, Game, Account) : null;

    /// <summary>Every guild that the companion is to send for, keyed by the guild.</summary>
    public Dictionary<string, GuildSettings> Guilds { get; set; } = new(StringComparer.Ordinal);

    /// <summary>Whether the companion starts when the player logs in.</summary>
    public bool StartAtLogin { get; set; }

    public StartMode StartMode { get; set; }
}

/// <summary>
/// One guild's part of the companion's settings.
/// </summary>
public sealed class GuildSettings
{
    /// <summary>The address of the webhook the guild's messages are sent to.</summary>
    public string? Webhook { get; set; }

    public string? Refused { get; set; }

    public string Name { get; set; } = "";

}
