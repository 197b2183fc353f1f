using System.Globalization;

namespace GuildheimCompanion.Core.Running;

/// <summary>A game in the game's folder: <see cref="Folder"/> is its folder's name, such as _retail_.</summary>
public sealed record GameChoice(string Label, string Folder);

/// <summary>An account: <see cref="Folder"/> is its folder's name under WTF/Account.</summary>
public sealed record AccountChoice(string Label, string Folder);

/// <summary>
/// The game's folder holds one folder per game (_retail_, _classic_, _forever_ and the like); each game keeps its accounts under
/// WTF/Account, and each account Guildheim's file under SavedVariables.
/// </summary>
public static class GameFolders
{
    public const string GameName = "World of Warcraft";

    /// <summary>
    /// The game's folder in or under <paramref name="where"/>; with null, in the usual places of this system. Null when none holds a
    /// game.
    /// </summary>
    public static string? Find(string? where)
    {
        IEnumerable<string> roots = where is not null ? [where] : UsualPlaces();
        foreach (var root in roots)
            foreach (var folder in new[] { root, Path.Combine(root, GameName) })
                if (Games(folder).Count > 0)
                    return Path.GetFullPath(folder);
        return null;
    }

    private static IEnumerable<string> UsualPlaces()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        yield return @"C:\Program Files (x86)";
        yield return "/Applications";
        yield return Path.Combine(home, "Games", "world-of-warcraft", "drive_c", "Program Files (x86)");
        yield return Path.Combine(home, ".wine", "drive_c", "Program Files (x86)");
    }

    /// <summary>The games in the game's folder: folders named between underscores.</summary>
    public static IReadOnlyList<GameChoice> Games(string folder) =>
        [.. Folders(folder)
            .Where(name => name.Length > 2 && name.StartsWith('_') && name.EndsWith('_'))
            .Select(name => new GameChoice(CultureInfo.InvariantCulture.TextInfo.ToTitleCase(name.Trim('_').Replace('_', ' ')), name))];

    public static IReadOnlyList<AccountChoice> Accounts(string folder, string game) =>
        [.. Folders(Path.Combine(folder, game, "WTF", "Account"))
            .Where(name => name != "SavedVariables")
            .Select(name => new AccountChoice(name, name))];

    public static string SavedFile(string folder, string game, string account) =>
        Path.Combine(folder, game, "WTF", "Account", account, "SavedVariables", "Guildheim.lua");

    private static IEnumerable<string> Folders(string folder)
    {
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return [];
        try
        {
            return Directory.GetDirectories(folder).Select(Path.GetFileName).OfType<string>()
                .Order(StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }
}
