namespace GuildheimCompanion.Core.Record;

/// <summary>
/// Where a fresh log starts.
/// </summary>
public enum StartMode
{
    /// <remarks>
    /// A fresh log starts from now, rather than posting messages that were due before it.
    /// </remarks>
    FromNow,

    /// <summary>Empty log: the first pass posts whatever the window has open.</summary>
    PostWhatIsThere,
}
