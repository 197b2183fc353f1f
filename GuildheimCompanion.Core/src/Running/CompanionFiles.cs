namespace GuildheimCompanion.Core.Running;

/// <summary>
/// Where the companion keeps its settings, the record of what was sent, its log and its lock file: in the user's folder for
/// application settings rather than beside the program.
/// </summary>
public sealed class CompanionFiles(string folder)
{
    /// <summary>This user's, under their own folder for application settings.</summary>
    public static CompanionFiles ForThisUser() =>
        new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "GuildheimCompanion"));

    public string Folder { get; } = folder;

    /// <summary>The settings: which game and folder the game writes into, which guilds are run and what each one's webhook is.</summary>
    public string Settings => Path.Combine(Folder, "settings.json");

    /// <summary>What the companion has already sent.</summary>
    public string Sent => Path.Combine(Folder, "sent.json");

    public string Log => Path.Combine(Folder, "companion.log");

    public string Lock => Path.Combine(Folder, "running.lock");
}
