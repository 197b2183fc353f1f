namespace GuildheimCompanion.Core.Record;

/// <summary>Deletes one message of a post.</summary>
public sealed record DeleteMessage(string GuildKey, string PostId, int Part, string MessageId)
    : SendAction(GuildKey, PostId, Part);
