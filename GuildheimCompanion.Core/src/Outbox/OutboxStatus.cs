namespace GuildheimCompanion.Core.Outbox;

/// <summary>What reading the outbox found.</summary>
public enum OutboxStatus
{
    /// <summary>
    /// The outbox was read.
    /// </summary>
    Ok = 0,

    NoOutbox = 1,

    NotReady = 2,

    Malformed = 3,

    /// <summary>
    /// The outbox is from a newer version than this one can read.
    /// </summary>
    TooNew = 4,
}
