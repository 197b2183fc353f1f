using System.Collections.Generic;

namespace GuildheimCompanion.Core.Record;

/// <summary>What to send for one guild, and what to warn about.</summary>
public sealed record GuildPlan(
    string GuildKey,
    IReadOnlyList<SendAction> Actions,
    IReadOnlyList<string> Warnings,
    bool Stale);
