namespace GuildheimCompanion.Core.Record;

/// <summary>How one action turned out, and the id of a message it posted.</summary>
public sealed record ActionResult(ActionStatus Status, string? MessageId = null)
{
    /// <summary>
    /// Shared instances, which is possible because records cannot change.
    /// </summary>
    public static readonly ActionResult Done = new(ActionStatus.Done);

    public static readonly ActionResult MessageGone = new(ActionStatus.MessageGone);

    /// <summary>
    /// The only result that carries a message id, which a posted part needs.
    /// </summary>
    public static ActionResult Posted(string messageId) => new(ActionStatus.Done, messageId);
}
