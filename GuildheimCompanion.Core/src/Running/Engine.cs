/*
 * Runs the companion apart from its window. The constructor loads the saved settings and the sent
 * record. Each PassAsync reads the game's file, asks Planner what each guild needs, sends it
 * through a cached webhook with Sender, and saves progress as it goes. The file reading, the
 * per-guild statuses, the settings and the webhook cache are shared with the window's calls, so
 * they are touched only under gate, and the gate is never held across an await. Changed is raised
 * after each change, outside the gate, so the window can repaint.
 */
using System.Linq;
using System.Threading;

using GuildheimCompanion.Core.Discord;
using GuildheimCompanion.Core.Outbox;
using GuildheimCompanion.Core.Record;
using GuildheimCompanion.Core.Sending;

namespace GuildheimCompanion.Core.Running;

/// <summary>
/// What the running companion does, on its own of the window that shows it:
/// read the game's file, send to Discord, remember what was sent, and ask the
/// window to repaint. A pass at a time, always: two would send the same thing twice.
/// </summary>
public sealed class Engine
{
  /// <summary>
  /// Used as the suggested wait when the file could not be opened or the game was still writing it,
  /// instead of the normal interval.
  /// </summary>
  public static readonly TimeSpan NotReadyWait = TimeSpan.FromSeconds(5);

  private readonly CompanionFiles files;
  /// <summary>
  /// Called at most once per full address; Webhook caches what it returns.
  /// </summary>
  private readonly Func<WebhookAddress, IWebhook> webhookFor;
  private readonly Func<DateTimeOffset> clock;
  /// <summary>
  /// Keeps passes from running at the same time, and is held across awaits. This is why gate can
  /// stay a short, non-async lock.
  /// </summary>
  private readonly SemaphoreSlim oneAtATime = new(1, 1);
  /// <summary>
  /// Guards settings, guilds, file and webhooks; every use of it is a short synchronous section.
  /// </summary>
  private readonly Lock gate = new();
  private readonly Dictionary<string, IWebhook> webhooks = new(StringComparer.Ordinal);
  private readonly Dictionary<string, GuildStatus> guilds = new(StringComparer.Ordinal);
  /// <summary>
  /// One backoff shared by all guilds: a finished send resets it, and an unanswered one lengthens
  /// it.
  /// </summary>
  private readonly RetrySchedule retry = new();
  /// <summary>
  /// Only ever replaced by a new value in this class, never changed in place, so File can hand out
  /// the current value.
  /// </summary>
  private FileState file = new(null, null, "not read yet");

  public Engine(
    CompanionFiles files, Func<WebhookAddress, IWebhook> webhookFor, CompanionLog log, Func<DateTimeOffset>? clock = null)
  {
    this.files = files;
    this.webhookFor = webhookFor;
    this.clock = clock ?? (() => DateTimeOffset.Now);
    Log = log;

    // When the load reports a set-aside file, only its name is logged, and the settings it
    // returned are used as they are.
    SettingsLoad loaded = SettingsStore.Load(files.Settings);
    Settings = loaded.Settings;
    if (loaded.SetAside is not null)
      Log.Write($"settings.json did not read, so it was kept as {Path.GetFileName(loaded.SetAside)} and set-up starts afresh");
    RecordLoad record = RecordStore.Load(files.Sent);
    Record = record.Record;
    if (record.SetAside is not null)
      Log.Write($"sent.json did not read, so it was kept as {Path.GetFileName(record.SetAside)}; each guild starts afresh");

    // Seeds a status for each saved guild, so Guilds lists them before the first pass has read
    // anything.
    foreach ((string key, GuildSettings guild) in Settings.Guilds)
      StatusFor(key).Name = guild.Name;
    file = file with { Path = Settings.SavedFile };
    // Fills HasWebhook, the masked address and any standing problem for each saved guild.
    RefreshWebhooks();
  }

  public CompanionSettings Settings { get; }
  public SentRecord Record { get; }
  public CompanionLog Log { get; }
  public event Action? Changed;

  /// <summary>The file the companion watches for, and what its last reading of it was.</summary>
  public FileState File
  {
    get { using (gate.EnterScope()) return file; }
  }

  public IReadOnlyList<GuildStatus> Guilds
  {
    get
    {
      // Copies are returned, so the window never sees a status change mid-paint. Guilds found in
      // the last reading come first (true sorts before false when descending), and the rest follow
      // by name, ignoring case.
      using (gate.EnterScope())
        return [.. guilds.Values.Select(g => g.Copy()).OrderByDescending(g => g.InOutbox).ThenBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase)];
    }
  }

  /// <summary>The game's folder, the game and the account whose file is read.</summary>
  public void ChooseGame(string gameFolder, string game, string account)
  {
    using (gate.EnterScope())
    {
      Settings.GameFolder = gameFolder;
      Settings.Game = game;
      Settings.Account = account;
      // LastRead is cleared because the reading now refers to a different file.
      file = new FileState(Settings.SavedFile, null, "not read yet");
      SaveSettingsLocked();
    }
    // SavedFile is worked out from the folder, the game and the account, and can be null while any
    // of them is missing.
    string? fileName = Settings.SavedFile;
    if (fileName is not null) Log.Write($"Guildheim's file: {fileName}");
    Changed?.Invoke();
  }

  public void SetStartMode(StartMode mode)
  {
    using (gate.EnterScope())
    {
      Settings.StartMode = mode;
      SaveSettingsLocked();
    }
    Changed?.Invoke();
  }

  public void SetStartAtLogin(bool on)
  {
    using (gate.EnterScope())
    {
      Settings.StartAtLogin = on;
      SaveSettingsLocked();
    }
    Changed?.Invoke();
  }

  /// <summary>
  /// Paste a guild's webhook. An earlier refusal of the guild's webhook is cleared.
  /// </summary>
  public bool SetWebhook(string key, string text, out string why)
  {
    if (!WebhookAddress.TryParse(text, out WebhookAddress? address, out why))
      return false;
    string name;
    using (gate.EnterScope())
    {
      // With a null name, a guild not seen before is created under its key as its name, and
      // nothing is logged.
      GuildSettings guild = GuildSettingsFor(key, name: null);
      guild.Webhook = address.FullAddress;
      // Clearing the refusal is what lets PassCoreAsync send to this guild again.
      guild.Refused = null;
      name = guild.Name;
      SaveSettingsLocked();
      RefreshWebhooksLocked();
    }
    Log.Write($"{name}: webhook set, {address}");
    Changed?.Invoke();
    return true;
  }

  public void RemoveWebhook(string key)
  {
    string? name = null;
    using (gate.EnterScope())
      if (Settings.Guilds.TryGetValue(key, out GuildSettings? guild) && guild.Webhook is not null)
      {
        guild.Webhook = null;
        guild.Refused = null;
        name = guild.Name;
        SaveSettingsLocked();
        RefreshWebhooksLocked();
      }
    // A log line is written only when a webhook was actually removed, but Changed is raised either
    // way.
    if (name is not null) Log.Write($"{name}: webhook removed; nothing more is sent for it");
    Changed?.Invoke();
  }

  /// <summary>Post a small message to a guild's channel, to prove the address works.</summary>
  public async Task<WebhookResult> SendTestAsync(string key, CancellationToken cancel = default)
  {
    WebhookAddress? address = null;
    string name = key;
    using (gate.EnterScope())
      if (Settings.Guilds.TryGetValue(key, out GuildSettings? guild))
      {
        name = guild.Name;
        // When the saved address does not parse, address stays null and the refusal below is
        // returned.
        WebhookAddress.TryParse(guild.Webhook, out address, out _);
      }
    // An unknown key, a missing webhook and an unusable one all end here, without a network call.
    if (address is null)
      return new WebhookResult(
        WebhookOutcome.Refused, null, null, null, "paste the webhook's address first");

    // The post runs outside the gate. A dead webhook is refused below, while any other failure is
    // only logged.
    WebhookResult result = await Webhook(address).PostAsync(TestMessage(name), cancel).ConfigureAwait(false);
    Log.Write(result.IsOk ? $"{name}: test message posted" : $"{name}: test message not posted: {result.Detail}");
    if (result.Outcome is WebhookOutcome.WebhookDead)
      Refuse(key, result.Detail);
    Changed?.Invoke();
    return result;
  }

  public static string TestMessage(string guildName) =>
    $"**Guildheim Companion** is set up to post {guildName}'s raids, loot and attendance in this channel. (A test message: it can be deleted.)";

  /// <summary>
  /// One pass: reads the file, works out what is new, and sends it.
  /// Only one runs at a time; a second one waits for the first.
  /// </summary>
  public async Task<PassResult> PassAsync(CancellationToken cancel = default)
  {
    // Taken before the try, so a cancelled wait throws without releasing a slot it never took.
    await oneAtATime.WaitAsync(cancel).ConfigureAwait(false);
    try
    {
      return await PassCoreAsync(cancel).ConfigureAwait(false);
    }
    finally
    {
      oneAtATime.Release();
      // Raised after every pass, including one that returned early or threw.
      Changed?.Invoke();
    }
  }

  private async Task<PassResult> PassCoreAsync(CancellationToken cancel)
  {
    // Taken once and used for the read time, for the plan and for the retry times shown.
    DateTimeOffset now = clock();
    string? path = Settings.SavedFile;
    // Note is given a null read time here and for unreadable files, so the previous LastRead is
    // kept.
    if (path is null)
      return Note(null, null, "not set up: choose the game's folder, the game and the account on Set up");

    byte[] bytes;
    try
    {
      bytes = ReadShared(path);
    }
    catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
    {
      return Note(path, null, "no Guildheim file there yet: log in to the game with Guildheim on, then /reload");
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      // Come back shortly rather than at the normal interval.
      return Note(path, null, $"the file could not be read ({ex.Message}); trying again shortly", NotReadyWait);
    }

    OutboxReadResult read = OutboxReader.Read(bytes);
    switch (read.Status)
    {
      case OutboxStatus.NotReady:
        return Note(path, now, "the game is still writing the file; reading it again in a few seconds", NotReadyWait);
      case OutboxStatus.NoOutbox:
        return Note(
          path,
          now,
          "Guildheim's file has no posts for the companion yet: switch on \"Write posts for the Discord companion\" in Guildheim, then /reload");
      case OutboxStatus.TooNew:
        return Note(path, now, $"Guildheim is newer than this program: update Guildheim Companion ({read.Detail})");
      case OutboxStatus.Malformed:
        return Note(path, now, $"the file is not as Guildheim writes it ({read.Detail})");
    }

    // Every status returned on above has been handled, so reaching this point means the outbox was
    // read.
    GuildheimOutbox outbox = read.Outbox!;
    // Cleared first, so guilds that are no longer in the file fall to the end of Guilds.
    using (gate.EnterScope())
      foreach (GuildStatus known in guilds.Values)
        known.InOutbox = false;

    // Holds the shortest rate-limit wait among the guilds. Null leaves the caller's normal
    // interval in place.
    TimeSpan? again = null;
    int posts = 0;
    foreach (GuildSection section in outbox.Guilds)
    {
      posts += section.Posts.Count;
      GuildStatus status;
      GuildSettings settings;
      using (gate.EnterScope())
      {
        // Creates settings for a guild seen for the first time and logs it, or saves a new name
        // when the guild was renamed.
        settings = GuildSettingsFor(section.Key, section.Name);
        status = StatusFor(section.Key);
        status.Name = section.Name;
        status.InOutbox = true;
        status.Posts = section.Posts.Count;
        status.By = section.By;
        status.Warnings = OutboxWarnings(section);
      }

      // A guild that is skipped still counts its posts in the pass summary.
      if (settings.Webhook is null)
      {
        SetProblem(status, "no webhook yet: paste one on Set up");
        continue;
      }
      string? refused = settings.Refused;
      if (refused is not null)
      {
        SetProblem(status, refused);
        continue;
      }
      if (!WebhookAddress.TryParse(settings.Webhook, out WebhookAddress? address, out string? why))
      {
        SetProblem(status, $"the saved webhook address is not usable ({why}): paste it again on Set up");
        continue;
      }

      // The record is bound to one webhook id. If the saved record has id 111 and the pasted
      // address has 222, the record is replaced, so the start mode applies afresh.
      GuildRecord record = Record.Guild(section.Key);
      if (record.WebhookId != address.Id)
      {
        if (record.Started)
          Log.Write($"{section.Name}: another webhook, so this guild starts afresh ({StartModeText(Settings.StartMode)})");
        record = new GuildRecord { WebhookId = address.Id };
        Record.Guilds[section.Key] = record;
      }

      GuildPlan plan = Planner.Plan(section, record, Settings.StartMode, now);
      using (gate.EnterScope())
      {
        status.Warnings = plan.Warnings;
        status.Problem = null;
      }
      // Saved once the plan is made, even when the plan has nothing to send.
      SaveRecord();

      if (plan.Actions.Count > 0)
      {
        // SaveRecord is handed to Sender as a callback, and the same record object is passed
        // along, not a copy.
        PassReport report = await Sender.RunAsync(plan, record, Webhook(address), SaveRecord, cancel).ConfigureAwait(false);
        foreach (string line in report.Lines)
          Log.Write($"{section.Name}: {line}");
        using (gate.EnterScope())
        {
          if (report.Sent)
          {
            // clock() is read again, so the time recorded is the time after sending, not the start
            // of the pass.
            status.LastSent = clock();
            status.LastSentSummary = Summary(report);
          }
          // Cleared here, and set again below only when the outcome is a rate limit or no answer.
          status.NextTry = null;
        }

        switch (report.Outcome)
        {
          case PassOutcome.Finished:
            retry.Succeeded();
            break;
          case PassOutcome.WebhookDead:
            Refuse(section.Key, report.Problem);
            break;
          case PassOutcome.RateLimited:
            // Falls back to the client's default wait when Discord gave none. With waits of 30 s
            // and then 10 s, Sooner leaves again at 10 s.
            TimeSpan wait = report.RetryAfter ?? WebhookClient.DefaultWait;
            again = Sooner(again, wait);
            // Setting NextTry keeps this problem in place when RefreshWebhooksLocked runs.
            SetProblem(status, $"Discord asked for a wait; trying again at {now + wait:HH:mm}", now + wait);
            break;
          case PassOutcome.Unavailable:
            // No answer ends the whole pass: later guilds in the file are not handled until the
            // next pass, which is suggested after the backoff wait.
            TimeSpan later = retry.NextWait();
            SetProblem(status, $"no answer from Discord ({report.Problem}); trying again at {now + later:HH:mm}", now + later);
            return Note(path, now, $"read {Count(outbox.Guilds.Count, "guild")}, {Count(posts, "post")}; Discord did not answer", later);
        }
      }
    }

    // Finished and WebhookDead add no wait, so again is non-null only when some guild was
    // rate-limited.
    return Note(path, now, $"read {Count(outbox.Guilds.Count, "guild")}, {Count(posts, "post")}", again);
  }

  /// <summary>
  /// Count(1, "guild") gives "1 guild", and Count(3, "post") gives "3 posts".
  /// </summary>
  private static string Count(int n, string what) => $"{n} {what}{(n == 1 ? "" : "s")}";

  /// <summary>
  /// When a is null the result is b, so the first rate-limit wait always becomes the starting
  /// value.
  /// </summary>
  private static TimeSpan? Sooner(TimeSpan? a, TimeSpan b) => a is { } x && x < b ? x : b;

  /// <summary>
  /// Posted 2, edited 0 and removed 1 give "posted 2, removed 1". When all three are zero the
  /// result is an empty string.
  /// </summary>
  private static string Summary(PassReport report)
  {
    List<string> parts = [];
    if (report.Posted > 0) parts.Add($"posted {report.Posted}");
    if (report.Edited > 0) parts.Add($"edited {report.Edited}");
    if (report.Removed > 0) parts.Add($"removed {report.Removed}");
    return string.Join(", ", parts);
  }

  private static string StartModeText(StartMode mode) =>
    mode switch
    {
      StartMode.FromNow => "from now: what Guildheim holds counts as sent",
      _ => "posting what Guildheim holds",
    };

  /// <summary>
  /// What Guildheim said about the guild, shown with the rest of its section,
  /// including other players who post the same guild too.
  /// </summary>
  private static IReadOnlyList<string> OutboxWarnings(GuildSection section)
  {
    // Copies Guildheim's problems, then adds one line naming the others. For Others ["Ann"] it
    // reads "Ann has it on too: …".
    List<string> warnings = [.. section.Problems];
    if (section.Others.Count > 0)
      warnings.Add(
        $"{string.Join(", ", section.Others)} {(section.Others.Count == 1 ? "has" : "have")} it on too: every raid would be posted more than once");
    return warnings;
  }

  private void Refuse(string key, string? why)
  {
    string name;
    using (gate.EnterScope())
    {
      GuildSettings guild = GuildSettingsFor(key, name: null);
      // Used when Discord's answer gave no detail. Through RefreshWebhooksLocked, the same text
      // also becomes the status problem.
      guild.Refused = why ?? "Discord refused the webhook. Paste a new address.";
      name = guild.Name;
      SaveSettingsLocked();
      RefreshWebhooksLocked();
      StatusFor(key).Problem = guild.Refused;
    }
    Log.Write($"{name}: nothing more is sent to this webhook until a new address is pasted on Set up");
  }

  private void SetProblem(GuildStatus status, string? problem, DateTimeOffset? nextTry = null)
  {
    using (gate.EnterScope())
    {
      status.Problem = problem;
      status.NextTry = nextTry;
    }
  }

  /// <summary>
  /// A line is logged only when the summary or the path changed, so a file that keeps reading the
  /// same way writes one line, not one per pass.
  /// </summary>
  private PassResult Note(string? path, DateTimeOffset? read, string summary, TimeSpan? again = null)
  {
    bool changed;
    using (gate.EnterScope())
    {
      changed = file.Summary != summary || file.Path != path;
      file = new FileState(path, read ?? file.LastRead, summary);
    }
    if (changed) Log.Write(summary);
    return new PassResult(again, summary);
  }

  private IWebhook Webhook(WebhookAddress address)
  {
    using (gate.EnterScope())
    {
      // Keyed by the full address, so repeated sends to the same address reuse one client.
      // Refreshing the settings does not empty this cache.
      if (!webhooks.TryGetValue(address.FullAddress, out IWebhook? webhook))
      {
        webhook = webhookFor(address);
        webhooks[address.FullAddress] = webhook;
      }
      return webhook;
    }
  }

  /// <summary>
  /// Callers hold the gate, because a new or renamed guild is saved with SaveSettingsLocked.
  /// </summary>
  private GuildSettings GuildSettingsFor(string key, string? name)
  {
    if (!Settings.Guilds.TryGetValue(key, out GuildSettings? guild))
    {
      guild = new GuildSettings { Name = name ?? key };
      Settings.Guilds[key] = guild;
      SaveSettingsLocked();
      if (name is not null) Log.Write($"Guildheim names a guild: {name}. Paste its webhook on Set up.");
    }
    else if (name is not null && guild.Name != name)
    {
      guild.Name = name;
      SaveSettingsLocked();
    }
    return guild;
  }

  private GuildStatus StatusFor(string key)
  {
    // Starts out named by its key; the real name comes later from settings or from the file.
    if (!guilds.TryGetValue(key, out GuildStatus? status))
    {
      status = new GuildStatus { Key = key, Name = key };
      guilds[key] = status;
    }
    return status;
  }

  private void RefreshWebhooks()
  {
    using (gate.EnterScope())
      RefreshWebhooksLocked();
  }

  private void RefreshWebhooksLocked()
  {
    // The precedence is: a refusal first, then a missing webhook. Any other problem is cleared
    // only when no retry is scheduled, so "trying again at …" survives a settings change.
    foreach ((string key, GuildSettings guild) in Settings.Guilds)
    {
      GuildStatus status = StatusFor(key);
      status.HasWebhook = WebhookAddress.TryParse(guild.Webhook, out WebhookAddress? address, out _);
      status.WebhookMasked = address?.Masked;
      if (guild.Refused is not null)
        status.Problem = guild.Refused;
      else if (!status.HasWebhook)
        status.Problem = "no webhook yet: paste one on Set up";
      else if (status.Problem is not null && status.NextTry is null)
        status.Problem = null;
    }
  }

  // Callers hold the gate.
  private void SaveSettingsLocked() => SettingsStore.Save(files.Settings, Settings);

  /// <summary>
  /// Saved under the gate, since the window's calls can touch the engine while Sender calls this
  /// during a pass.
  /// </summary>
  private void SaveRecord()
  {
    using (gate.EnterScope())
      RecordStore.Save(files.Sent, Record);
  }

  /// <summary>
  /// Reads the whole file while letting the game keep writing or replacing it.
  /// </summary>
  private static byte[] ReadShared(string path)
  {
    using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
    using MemoryStream memory = new();
    // FileShare.ReadWrite and Delete let the game keep writing, replacing or deleting the file
    // while this copy is being taken.
    stream.CopyTo(memory);
    return memory.ToArray();
  }
}
