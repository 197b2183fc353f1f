/*
 * Records for one part of a guild post, as a new part to send or as an edit to a sent part.
 */
namespace GuildheimCompanion.Core.Record;

/// <summary>
/// Only this record carries TotalParts; the edit record has none.
/// </summary>
public sealed record PostPart(
    string GuildKey,
    string PostId,
    int Part,
    int TotalParts,
    string Text
    ) : SendAction(GuildKey, PostId, Part);

/// <summary>
/// An edit carries a MessageId where a new post carries TotalParts.
/// </summary>
public sealed record EditPart(
    string GuildKey,
    string PostId,
    int Part,
    string MessageId,
    string Text) : SendAction(GuildKey, PostId, Part);
