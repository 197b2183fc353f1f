namespace GuildheimCompanion.Core.Record;

/// <summary>
/// How an action a player asked for on a posted message ended.
/// </summary>
public enum ActionStatus
{
    /// <summary>Done, and recorded.</summary>
    Done,

    /// <summary>That message is already gone from Discord, so there is nothing to do.</summary>
    MessageGone,
}
