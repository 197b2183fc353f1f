namespace GuildheimCompanion.Core.Record;

/// <summary>One message to post, edit or delete: which guild, which post, which of its parts.</summary>
public abstract record SendAction(string GuildKey, string PostId, int Part);
