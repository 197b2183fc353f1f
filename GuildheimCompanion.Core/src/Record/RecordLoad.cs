/*
 * Pairs a loaded sent record with an optional set-aside value.
 */
namespace GuildheimCompanion.Core.Record;

public sealed record RecordLoad(SentRecord Record, string? SetAside);
