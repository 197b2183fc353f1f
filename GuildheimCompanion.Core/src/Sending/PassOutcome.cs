namespace GuildheimCompanion.Core.Sending;

/// <summary>
/// How one pass ended, as far as the loop has to know.
/// </summary>
public enum PassOutcome
{
    /// <summary>The pass ran to its end.</summary>
    Finished,

    /// <summary>Discord could not be reached, or refused something other than the webhook.</summary>
    Unavailable,

    /// <summary>Discord asked for a wait, and it is not yet over.</summary>
    RateLimited,

    /// <summary>Discord has no such webhook any more.</summary>
    WebhookDead,
}
