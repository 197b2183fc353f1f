namespace GuildheimCompanion.Core.Discord;

/// <summary>A Discord webhook that alerts are posted to, edited on and deleted from.</summary>
public interface IWebhook
{
    /// <summary>
    /// The address every request is sent to.
    /// </summary>
    WebhookAddress Address { get; }

    /// <summary>
    /// A post's Ok result carries the new message's id, which the edit and the delete need.
    /// </summary>
    Task<WebhookResult> PostAsync(string text, CancellationToken cancel = default);

    Task<WebhookResult> EditAsync(string messageId, string text, CancellationToken cancel = default);

    /// <summary>
    /// A message that is already gone ends as MessageGone rather than as a dead webhook.
    /// </summary>
    Task<WebhookResult> DeleteAsync(string messageId, CancellationToken cancel = default);

    Task<WebhookResult> CheckAsync(CancellationToken cancel = default);
}
