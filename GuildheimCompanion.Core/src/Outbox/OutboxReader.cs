using System.Text;
using GuildheimCompanion.Core.Lua;

namespace GuildheimCompanion.Core.Outbox;

/// <summary>Every guild section in Guildheim's outbox.</summary>
public sealed class GuildheimOutbox
{
    public IReadOnlyList<GuildSection> Guilds { get; init; } = [];
}

/// <summary>One guild's part of the outbox: who wrote it and when, its posts, and what Guildheim warns about.</summary>
public sealed class GuildSection
{
    public required string Key { get; init; }
    public required string Name { get; init; }
    public string? By { get; init; }
    public long Written { get; init; }
    public IReadOnlyList<OutboxPost> Posts { get; init; } = [];
    public IReadOnlyList<string> Problems { get; init; } = [];

    /// <summary>Other players who also write posts for this guild.</summary>
    public IReadOnlyList<string> Others { get; init; } = [];
}

/// <summary>One post, in the parts that each fit in a Discord message.</summary>
public sealed record OutboxPost(string Id, string Kind, long At, bool Cancelled, IReadOnlyList<string> Parts);

public sealed record OutboxReadResult(OutboxStatus Status, GuildheimOutbox? Outbox, string? Detail = null);

/// <summary>
/// Reads the outbox from Guildheim's SavedVariables file: the global <c>GuildheimOutbox</c> with <c>version</c> and
/// <c>guilds</c>, keyed by guild, as the README shows.
/// </summary>
public static class OutboxReader
{
    public const string Global = "GuildheimOutbox";

    /// <summary>The newest format this reads.</summary>
    public const int Version = 1;

    public static OutboxReadResult Read(byte[] bytes)
    {
        var lua = LuaReader.Read(Encoding.UTF8.GetString(bytes));
        if (lua.Status == ReadStatus.Truncated)
            return new OutboxReadResult(OutboxStatus.NotReady, null, lua.Detail);
        if (lua.Globals is null)
            return new OutboxReadResult(OutboxStatus.Malformed, null, lua.Detail);
        if (lua.Globals.Get(Global) is not LuaTable outbox)
            return lua.Globals.Get(Global) is null
                ? new OutboxReadResult(OutboxStatus.NoOutbox, null)
                : Malformed($"{Global} is not a table");

        if (outbox.GetInteger("version") is not { } version)
            return Malformed("the outbox has no version");
        if (version > Version)
            return new OutboxReadResult(OutboxStatus.TooNew, null, $"its outbox is version {version}, this reads {Version}");
        if (outbox.Get("guilds") is not (null or LuaTable))
            return Malformed("guilds is not a table");

        var guilds = new List<GuildSection>();
        foreach (var (key, value) in outbox.GetTable("guilds")?.Fields ?? [])
        {
            if (key is not string guildKey || value is not LuaTable guild)
                return Malformed($"the guild {key} is not a table under a name");
            if (guild.GetString("name") is not { } name)
                return Malformed($"the guild {guildKey} has no name");
            var posts = new List<OutboxPost>();
            foreach (var entry in guild.GetTable("posts")?.Array() ?? [])
            {
                if (entry is not LuaTable post || post.GetString("id") is not { } id)
                    return Malformed($"a post of {guildKey} has no id");
                if (Texts(post.GetTable("parts")) is not { Count: > 0 } parts)
                    return Malformed($"the post {id} of {guildKey} has no text");
                posts.Add(new OutboxPost(id, post.GetString("kind") ?? "", post.GetInteger("at") ?? 0, post.GetBool("cancelled") ?? false, parts));
            }
            guilds.Add(new GuildSection
            {
                Key = guildKey, Name = name, By = guild.GetString("by"), Written = guild.GetInteger("written") ?? 0, Posts = posts,
                Problems = Texts(guild.GetTable("problems")) ?? [], Others = Texts(guild.GetTable("others")) ?? [],
            });
        }
        return new OutboxReadResult(OutboxStatus.Ok, new GuildheimOutbox { Guilds = guilds });
    }

    private static OutboxReadResult Malformed(string detail) => new(OutboxStatus.Malformed, null, detail);

    /// <summary>The table's list of strings; null when an entry is not one.</summary>
    private static List<string>? Texts(LuaTable? table)
    {
        var texts = new List<string>();
        foreach (var entry in table?.Array() ?? [])
            if (entry is string text) texts.Add(text);
            else return null;
        return texts;
    }
}
