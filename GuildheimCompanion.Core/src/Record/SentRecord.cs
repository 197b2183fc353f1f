using System.Text.Json.Serialization;

namespace GuildheimCompanion.Core.Record;

/// <summary>What has been sent to Discord, per guild: kept in sent.json.</summary>
public sealed class SentRecord
{
    public Dictionary<string, GuildRecord> Guilds { get; set; } = new(StringComparer.Ordinal);

    /// <summary>The guild's record, made empty the first time.</summary>
    public GuildRecord Guild(string key)
    {
        if (!Guilds.TryGetValue(key, out var guild))
        {
            guild = new GuildRecord();
            Guilds[key] = guild;
        }
        return guild;
    }
}

/// <summary>What was sent for one guild, to one webhook.</summary>
public sealed class GuildRecord
{
    /// <summary>The id of the webhook these messages are in.</summary>
    public string? WebhookId { get; set; }

    /// <summary>Whether the guild's first pass has been planned.</summary>
    public bool Started { get; set; }

    /// <summary>The newest outbox's write time that was read, so an older one is refused.</summary>
    public long LastWritten { get; set; }

    public Dictionary<string, SentPost> Posts { get; set; } = new(StringComparer.Ordinal);
}

/// <summary>One post as it stands in Discord.</summary>
public sealed class SentPost
{
    public string Kind { get; set; } = "";
    public long At { get; set; }
    public bool Cancelled { get; set; }

    /// <summary>Taken as already there without being posted, so it has no message ids.</summary>
    public bool Baseline { get; set; }

    /// <summary>Each part's message; null where one was deleted.</summary>
    public List<SentPart?> Parts { get; set; } = [];

    public DateTimeOffset LastSeen { get; set; }

    /// <summary>When the post was first missing from the outbox.</summary>
    public DateTimeOffset? GoneSince { get; set; }

    /// <summary>Someone removed one of its messages in Discord, so it is left alone.</summary>
    public bool DeletedInDiscord { get; set; }

    /// <summary>Every part has its message.</summary>
    [JsonIgnore]
    public bool IsComplete => Parts.Count > 0 && Parts.All(part => part?.MessageId is not null);
}

/// <summary>One message of a post: its id in Discord and the text it holds.</summary>
public sealed class SentPart
{
    public string? MessageId { get; set; }
    public string? Text { get; set; }
}

/// <summary>Reads and writes sent.json.</summary>
public static class RecordStore
{
    public static RecordLoad Load(string path)
    {
        var (record, setAside) = Running.JsonFile.Load<SentRecord>(path);
        return new RecordLoad(record, setAside);
    }

    public static void Save(string path, SentRecord record) => Running.JsonFile.Save(path, record);
}
