using System.Collections;

namespace GuildheimCompanion.Core.Lua;

/// <summary>
/// Lua's one compound type: an ordered map from keys to values. Keys are
/// strings, numbers, booleans, or nested tables. A table that is used
/// with consecutive integer keys starting at 1 also behaves as a list
/// (the sequence part).
/// </summary>
public sealed class LuaTable
{
    /// <summary>
    /// Every key goes through NormaliseKey, so int and integral double keys are stored as long.
    /// </summary>
    private readonly Dictionary<object, object?> fields = new();

    /// <summary>The non-field (sequence) entries 1..PositionalCount. Set by the parser.</summary>
    public int PositionalCount { get; internal set; }

    public int Count => fields.Count;

    /// <summary>
    /// Largest integer an f64 holds exactly. A double past it is not turned into an integer key.
    /// </summary>
    private const double MaxExactInteger = 9007199254740992.0;

    /// <summary>
    /// Doubles that are integral within <see cref="MaxExactInteger"/> become <c>long</c>, so
    /// <c>1</c> from one source and <c>1.0</c> from another address the same slot.
    /// Non-integral values and NaN pass through and stay exact.
    /// </summary>
    public static object? NormaliseKey(object? key) => key switch {
        double d when d == Math.Floor(d) && Math.Abs(d) <= MaxExactInteger => (long)d,
        int i => (long)i,
        _ => key,
    };

    /// <summary>
    /// Assignment. A null value removes the key.
    /// </summary>
    internal void Set(object? key, object? value)
    {
        // Normalising before both branches lets a null assigned under 1.0 remove an entry stored
        // under 1.
        key = NormaliseKey(key);
        if (value is null)
            fields.Remove(key!);
        else
            fields[key!] = value;
    }

    /// <summary>
    /// Raw lookup by any key. The key is normalised first.
    /// </summary>
    public object? Get(object? key) =>
        fields.TryGetValue(NormaliseKey(key)!, out var v) ? v : null;

    public object? this[string key] => Get(key);
    public object? this[long index] => Get(index);

    public string? GetString(string key) => Get(key) as string;
    /// <summary>
    /// Only double values count, so a long value gives null here.
    /// </summary>
    public double? GetNumber(string key) => Get(key) is double d ? d : null;

    /// <summary>Integer value for a key, or null if absent or not integral.</summary>
    public long? GetInteger(string key) =>
        Get(key) is double d && d == Math.Floor(d) && Math.Abs(d) <= MaxExactInteger
            ? (long)d
            : null;

    public bool? GetBool(string key) => Get(key) is bool b ? b : null;
    public LuaTable? GetTable(string key) => Get(key) as LuaTable;

    public IEnumerable<KeyValuePair<object, object?>> Fields => fields;

    /// <summary>Keys that are strings.</summary>
    public IEnumerable<string> StringKeys => fields.Keys.OfType<string>();

    /// <summary>The sequence part as an actual list, in index order.</summary>
    public IReadOnlyList<object?> Array()
    {
        // Starts from the parser's count and keeps extending while key n+1 exists, so entries
        // assigned one past the end after parsing still join the list. The n+1 probe is a boxed
        // long, which matches because integral keys are stored as long.
        long n = PositionalCount;
        while (fields.ContainsKey(n + 1)) n++;
        // The capacity is capped because List takes an int, but n itself is not capped.
        var list = new List<object?>((int)Math.Min(n, int.MaxValue));
        // A gap inside 1..PositionalCount yields null at that position rather than shortening the
        // list.
        for (long i = 1; i <= n; i++) list.Add(Get(i));
        return list;
    }
}
