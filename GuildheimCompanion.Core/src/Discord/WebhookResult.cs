namespace GuildheimCompanion.Core.Discord;

/// <summary>
/// How one request ended: a post's Ok carries the new message's id, a check's Ok the webhook's name, a rate limit the wait.
/// </summary>
public sealed record WebhookResult(
    WebhookOutcome Outcome,
    string? Id = null,
    string? Name = null,
    TimeSpan? RetryAfter = null,
    string? Detail = null)
{
    public bool IsOk => Outcome == WebhookOutcome.Ok;
}
