namespace GuildheimCompanion.Core.Running;

/// <summary>The file the companion reads, when it last read it, and what it found.</summary>
public sealed record FileState(string? Path, DateTimeOffset? LastRead, string Summary);

/// <summary>How a pass ended, and how soon to pass again without waiting for the file to change.</summary>
public sealed record PassResult(TimeSpan? Again, string Summary);

/// <summary>What the window shows for one guild.</summary>
public sealed class GuildStatus
{
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";

    /// <summary>Whether the last reading of the file held this guild.</summary>
    public bool InOutbox { get; set; }

    public int Posts { get; set; }
    public string? By { get; set; }
    public IReadOnlyList<string> Warnings { get; set; } = [];
    public string? Problem { get; set; }
    public DateTimeOffset? NextTry { get; set; }
    public DateTimeOffset? LastSent { get; set; }
    public string? LastSentSummary { get; set; }
    public bool HasWebhook { get; set; }
    public string? WebhookMasked { get; set; }

    public GuildStatus Copy() => (GuildStatus)MemberwiseClone();
}
