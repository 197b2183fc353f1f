namespace GuildheimCompanion.Core.Running;

/// <summary>
/// Runs the engine's passes in the background, one at a time: at start, when the game's file changes, when asked, and again when
/// a pass asks for it.
/// </summary>
public sealed class Runner(Engine engine) : IDisposable
{
    private readonly SemaphoreSlim wake = new(0, 1);
    private readonly CancellationTokenSource stop = new();
    private readonly Lock gate = new();
    private Task? loop;
    private FileSystemWatcher? watcher;
    private string? watched;

    /// <summary>When the next pass runs without waiting for the file, if one is due.</summary>
    public DateTimeOffset? NextTry { get; private set; }

    /// <summary>Starts the passes, or, when they run already, watches the file now chosen and passes at once.</summary>
    public void Start()
    {
        using (gate.EnterScope())
        {
            if (stop.IsCancellationRequested) return;
            Watch(engine.Settings.SavedFile);
            loop ??= Task.Run(LoopAsync);
        }
        Request();
    }

    /// <summary>Asks for a pass as soon as the one running, if any, ends.</summary>
    public void Request()
    {
        try { wake.Release(); }
        catch (SemaphoreFullException) { }
        catch (ObjectDisposedException) { }
    }

    public void Dispose()
    {
        using (gate.EnterScope())
        {
            stop.Cancel();
            watcher?.Dispose();
            watcher = null;
        }
    }

    private async Task LoopAsync()
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                var wait = NextTry is { } at ? Max(at - DateTimeOffset.Now, TimeSpan.Zero) : Timeout.InfiniteTimeSpan;
                await wake.WaitAsync(wait, stop.Token).ConfigureAwait(false);
                var result = await engine.PassAsync(stop.Token).ConfigureAwait(false);
                NextTry = result.Again is { } again ? DateTimeOffset.Now + again : null;
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                engine.Log.Write("a pass failed: " + ex.Message);
            }
        }
    }

    private static TimeSpan Max(TimeSpan a, TimeSpan b) => a > b ? a : b;

    /// <summary>
    /// Watches the file's folder, or the nearest folder above it that is there yet, so that the file appearing is seen too.
    /// </summary>
    private void Watch(string? file)
    {
        if (file == watched) return;
        watcher?.Dispose();
        watcher = null;
        watched = file;
        if (file is null) return;

        var folder = Path.GetDirectoryName(Path.GetFullPath(file));
        while (folder is not null && !Directory.Exists(folder))
            folder = Path.GetDirectoryName(folder);
        if (folder is null) return;

        var full = Path.GetFullPath(file);
        watcher = new FileSystemWatcher(folder)
        {
            IncludeSubdirectories = folder != Path.GetDirectoryName(full),
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size,
        };
        FileSystemEventHandler changed = (_, e) => { if (e.FullPath == full) Request(); };
        watcher.Changed += changed;
        watcher.Created += changed;
        watcher.Renamed += (_, e) => { if (e.FullPath == full) Request(); };
        watcher.EnableRaisingEvents = true;
    }
}
