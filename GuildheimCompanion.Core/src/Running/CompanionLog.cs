namespace GuildheimCompanion.Core.Running;

/// <summary>
/// What the companion records about itself, kept in memory and, when a file is given, appended to that file.
///
/// <para>The file is rewritten with the last <see cref="Keep"/> lines after every two hundred lines appended, so that it stays small
/// without being rewritten on every line.</para>
/// </summary>
public sealed class CompanionLog
{
    /// <summary>How many lines are kept.</summary>
    public const int Keep = 2000;

    private readonly string? file;
    private readonly Func<DateTimeOffset> clock;
    private readonly List<string> lines = [];
    private readonly Lock gate = new();
    private int sinceTrim;

    public CompanionLog(string? file, Func<DateTimeOffset>? clock = null)
    {
        this.file = file;
        this.clock = clock ?? (() => DateTimeOffset.Now);

        // The last lines of an earlier run are read back.
        if (file is not null && File.Exists(file))
        {
            try { lines.AddRange(File.ReadAllLines(file).TakeLast(Keep)); }
            catch (IOException) { }
        }
    }

    /// <summary>The kept lines, oldest first.</summary>
    public IReadOnlyList<string> Lines { get { lock (gate) return lines.ToList(); } }

    /// <summary>Handed each line as it is written.</summary>
    public event Action<string>? Added;

    public void Write(string text)
    {
        var line = $"{clock():yyyy-MM-dd HH:mm:ss}  {text.ReplaceLineEndings(" ")}";
        lock (gate)
        {
            lines.Add(line);
            if (lines.Count > Keep)
                lines.RemoveRange(0, lines.Count - Keep);

            if (file is not null)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
                    File.AppendAllLines(file, [line]);
                    if (++sinceTrim >= 200)
                    {
                        sinceTrim = 0;
                        File.WriteAllLines(file, lines);
                    }
                }
                catch (IOException)
                {
                    // Being unable to keep the log must not stop anything else.
                }
            }
        }

        Added?.Invoke(line);
    }
}
