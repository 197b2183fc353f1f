namespace GuildheimCompanion.Core.Lua;

/// <summary>What reading one of the player's files found.</summary>
public enum ReadStatus
{
    /// <summary>The file was read.</summary>
    Ok,

    /// <summary>There is no file at that path.</summary>
    Missing,

    /// <summary>The file ends part way through a value.</summary>
    Truncated,

    /// <summary>The file is not in this shape.</summary>
    Malformed,
}
