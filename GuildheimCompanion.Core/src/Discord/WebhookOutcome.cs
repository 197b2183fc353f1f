namespace GuildheimCompanion.Core.Discord;

/// <summary>How one request to the webhook ended.</summary>
public enum WebhookOutcome
{
    /// <summary>Discord accepted it.</summary>
    Ok = 0,

    /// <summary>The message to edit or delete is no longer in Discord.</summary>
    MessageGone = 1,

    /// <summary>Discord has no such webhook, or refused its token.</summary>
    WebhookDead = 2,

    /// <summary>Discord asked for a wait longer than is sat out.</summary>
    RateLimited = 3,

    /// <summary>Discord refused the request itself.</summary>
    Refused = 4,

    /// <summary>Discord could not be reached, or had trouble of its own.</summary>
    Unavailable = 5,
}
