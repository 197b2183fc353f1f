/*
 * Builds a three-tab window (Set up, Status, Log) in code and keeps it in step with the Engine and
 * Runner it is given. On Set up, choices cascade from folder to game to account. Each step refills
 * the next list while `filling` is set, so selections made by code don't fire the handlers. Choose
 * passes the triple to the engine and starts the runner only when it differs from the saved
 * settings. Engine.Changed events, which the lock lets arrive from any thread, are merged by
 * QueueRefresh into one posted Refresh that rebuilds the guild cards and the status page from
 * engine.Guilds. Log lines are posted to the UI thread and appended to a read-only box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using GuildheimCompanion.Core.Record;
using GuildheimCompanion.Core.Running;

namespace GuildheimCompanion.App;

/// <summary>
/// The window behind both the tray icon and the Dock icon: where each guild's webhook is pasted, and
/// what the companion has been doing since it started. Closing it keeps the companion in the tray or
/// menu bar; only Quit really closes it.
/// </summary>
public sealed class MainWindow : Window
{
    /// <summary>Where the companion keeps running when this window is closed, as named on each system.</summary>
    private static string Tray => OperatingSystem.IsMacOS() ? "the menu bar" : "the tray";

    /// <summary>The window's close button, as named on each system.</summary>
    private static string CloseButton => OperatingSystem.IsMacOS() ? "its red button" : "the X";

    /// <summary>
    /// The engine and runner are shared with the rest of the program; quit is called only from the
    /// Status page's Quit button, after the person confirms.
    /// </summary>
    public MainWindow(Engine engine, Runner runner, Action quit)
    {
        this.engine = engine;
        this.runner = runner;
        this.quit = quit;

        Title = "Guildheim Companion";
        Icon = App.AppIcon;
        Width = 820;
        Height = 660;
        MinWidth = 580;
        MinHeight = 440;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // Set up and Status sit in scroll viewers with horizontal scrolling turned off, so their
        // notes wrap to the window's width. Log goes in as it is, and its text box scrolls its own
        // unwrapped lines.
        var tabs = new TabControl
        {
            ItemsSource = new TabItem[]
            {
                new TabItem { Header = "Set up", Content = Scroll(SetUpPage()) },
                new TabItem { Header = "Status", Content = Scroll(StatusPage()) },
                new TabItem { Header = "Log", Content = LogPage() },
            },
            Margin = new Thickness(8, 4),
        };
        Content = tabs;

        // Log lines are marshalled with Dispatcher.UIThread.Post because a control may only be
        // changed on the UI thread. Changed goes through QueueRefresh, which does the same but
        // merges bursts.
        engine.Changed += QueueRefresh;
        engine.Log.Added += line => Dispatcher.UIThread.Post(() => AppendLog(line));
        // Seeds the box with the lines logged before this window existed; later ones arrive
        // through Added.
        logBox.Text = string.Join(Environment.NewLine, engine.Log.Lines);

        // firstOpen lets a missing game folder be looked for once. Refresh then fills the cards
        // and status at once, rather than waiting for the first Changed.
        FillGameChoices(firstOpen: true);
        Refresh();
        // Once the window is shown, the caret moves to the end so the log opens at its newest
        // lines.
        Opened += (_, _) => logBox.CaretIndex = logBox.Text?.Length ?? 0;
    }

    private readonly Engine engine;
    private readonly Runner runner;
    private readonly Action quit;

    // Set up
    private readonly TextBox gameFolderBox = new() { IsReadOnly = true };
    private readonly ComboBox gameBox = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly ComboBox accountBox = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly TextBlock fileText = Note("");
    private readonly StackPanel guildCards = new() { Spacing = 10 };
    /// <summary>
    /// Mirrors engine.Guilds by guild key after each RefreshCards, so a card and what was typed in
    /// it survive a refresh.
    /// </summary>
    private readonly Dictionary<string, GuildCard> cards = new(StringComparer.Ordinal);
    private readonly TextBlock noGuilds = Note("No guild yet. Guildheim names each guild here once \"Write posts for the Discord companion\" is switched on in Guildheim and you have typed /reload in the game.");
    private readonly RadioButton fromNow = new() { GroupName = "start", Content = "Start from now: what Guildheim already holds counts as sent (recommended)" };
    private readonly RadioButton postAll = new() { GroupName = "start", Content = "Post everything Guildheim holds now" };
    private readonly CheckBox atLogin = new() { Content = "Start when I log in to the computer (in " + Tray + ", with no window)" };
    private readonly TextBlock atLoginNote = Note("");
    /// <summary>
    /// games[i] and accounts[i] are the entries behind item i of gameBox and accountBox; the two
    /// are always replaced together.
    /// </summary>
    private IReadOnlyList<GameChoice> games = [];
    private IReadOnlyList<AccountChoice> accounts = [];
    /// <summary>
    /// Set while code changes selections or check states; every handler returns early while it is
    /// true, so those changes are not taken as the person's choice.
    /// </summary>
    private bool filling;

    // Status
    private readonly StackPanel statusPanel = new() { Spacing = 12 };

    // Log
    private readonly TextBox logBox = new()
    {
        IsReadOnly = true,
        AcceptsReturn = true,
        TextWrapping = TextWrapping.NoWrap,
        FontFamily = new FontFamily("Cascadia Mono, Consolas, Menlo, monospace"),
        FontSize = 12,
    };
    /// <summary>
    /// Guards refreshQueued, which QueueRefresh sets on the thread that raises Changed and the
    /// posted callback clears on the UI thread.
    /// </summary>
    private readonly Lock refreshGate = new();
    private bool refreshQueued;

    // ===== Set up =====

    private Control SetUpPage()
    {
        var chooseFolder = new Button { Content = "Choose…" };
        chooseFolder.Click += async (_, _) => await ChooseGameFolderAsync();
        var findIt = new Button { Content = "Look for it" };
        findIt.Click += (_, _) =>
        {
            // With a null argument, Find searches the usual places; when it finds nothing, the
            // note replaces the file line.
            var found = GameFolders.Find(null);
            if (found == null)
                fileText.Text = "World of Warcraft is not in the usual places: click Choose… and pick its folder.";
            else
                SetGameFolder(found);
        };

        gameBox.SelectionChanged += (_, _) =>
        {
            if (filling) return;
            // Passing null leaves no account to prefer, so the new game's first account is
            // selected; Choose then hands the triple to the engine.
            FillAccounts(null);            // the account list belongs to the game just chosen
            Choose();
        };
        accountBox.SelectionChanged += (_, _) => { if (!filling) Choose(); };

        // Checking one radio button unchecks the other, which also fires. Only the button becoming
        // checked calls SetStartMode, so a switch writes once.
        fromNow.IsCheckedChanged += (_, _) => { if (!filling && fromNow.IsChecked == true) engine.SetStartMode(StartMode.FromNow); };
        postAll.IsCheckedChanged += (_, _) => { if (!filling && postAll.IsChecked == true) engine.SetStartMode(StartMode.PostWhatIsThere); };
        // Where login items are not supported, the box stays disabled and unchecked.
        atLogin.IsEnabled = LoginItem.IsSupported;
        atLogin.IsCheckedChanged += (_, _) => { if (!filling) SetStartAtLogin(atLogin.IsChecked == true); };

        // The states read from the settings and the system are set under `filling`, so the
        // handlers do not write them straight back.
        filling = true;
        (engine.Settings.StartMode == StartMode.FromNow ? fromNow : postAll).IsChecked = true;
        atLogin.IsChecked = LoginItem.IsSupported && LoginItem.IsOn();
        filling = false;

        var panel = new StackPanel { Spacing = 8, Margin = new Thickness(4, 8, 16, 16) };
        panel.Children.Add(Heading("1. The game"));
        panel.Children.Add(Label("World of Warcraft's folder"));
        panel.Children.Add(Row(gameFolderBox, chooseFolder, findIt));
        panel.Children.Add(Label("The game in it"));
        panel.Children.Add(gameBox);
        panel.Children.Add(Label("The account (the folder under WTF\\Account)"));
        panel.Children.Add(accountBox);
        panel.Children.Add(fileText);

        panel.Children.Add(Heading("2. Each guild's webhook"));
        panel.Children.Add(Note("In Discord: the channel's settings (the gear beside its name), Integrations, Webhooks, New Webhook, then Copy Webhook URL. Paste it below. Anyone who has that address can post in the channel, so it is kept only on this computer and never shown in full again."));
        panel.Children.Add(noGuilds);
        panel.Children.Add(guildCards);

        panel.Children.Add(Heading("3. Starting"));
        panel.Children.Add(Note("For each guild, the first time it sends:"));
        panel.Children.Add(fromNow);
        panel.Children.Add(postAll);
        panel.Children.Add(atLogin);
        panel.Children.Add(atLoginNote);
        return panel;
    }

    /// <summary>
    /// Puts the saved folder, game and account back into the boxes. On the first open with no saved
    /// folder, a found folder is handed to SetGameFolder, which also commits it through Choose.
    /// Otherwise a saved game or account that is no longer listed leaves the game box empty or
    /// falls back to the first account. Choose is not called on this path, so restoring the boxes
    /// writes nothing to the engine.
    /// </summary>
    private void FillGameChoices(bool firstOpen)
    {
        var settings = engine.Settings;
        if (firstOpen && settings.GameFolder == null)
        {
            var found = GameFolders.Find(null);
            if (found != null) { SetGameFolder(found); return; }
        }

        filling = true;
        gameFolderBox.Text = settings.GameFolder ?? "";
        games = settings.GameFolder != null ? GameFolders.Games(settings.GameFolder) : [];
        gameBox.ItemsSource = games.Select(g => g.Label).ToList();
        // Matching ignores case; a null or missing saved game gives -1, which clears the
        // selection.
        gameBox.SelectedIndex = IndexOf(games.Select(g => g.Folder), settings.Game);
        filling = false;
        FillAccounts(settings.Account);
        ShowFile();
    }

    /// <summary>A new folder was chosen: list the games in it and take the first.</summary>
    private void SetGameFolder(string folder)
    {
        filling = true;
        gameFolderBox.Text = folder;
        games = GameFolders.Games(folder);
        gameBox.ItemsSource = games.Select(g => g.Label).ToList();
        gameBox.SelectedIndex = games.Count > 0 ? 0 : -1;
        filling = false;
        FillAccounts(null);
        Choose();
    }

    /// <summary>Lists the accounts of the chosen game and selects <paramref name="pick"/>, or else the first.</summary>
    private void FillAccounts(string? pick)
    {
        filling = true;
        var folder = Text(gameFolderBox);
        var game = gameBox.SelectedIndex >= 0 && gameBox.SelectedIndex < games.Count ? games[gameBox.SelectedIndex].Folder : null;
        accounts = folder != null && game != null ? GameFolders.Accounts(folder, game) : [];
        accountBox.ItemsSource = accounts.Select(a => a.Label).ToList();
        var at = IndexOf(accounts.Select(a => a.Folder), pick);
        accountBox.SelectedIndex = at >= 0 ? at : (accounts.Count > 0 ? 0 : -1);
        filling = false;
    }

    /// <summary>
    /// Reads the three choices from the boxes' indexes (null where nothing is selected). The engine
    /// is told only when one of them differs from its settings; the comparison here uses ==, which
    /// is case-sensitive.
    /// </summary>
    private void Choose()
    {
        var gameFolder = Text(gameFolderBox);
        var game = gameBox.SelectedIndex >= 0 && gameBox.SelectedIndex < games.Count ? games[gameBox.SelectedIndex].Folder : null;
        var account = accountBox.SelectedIndex >= 0 && accountBox.SelectedIndex < accounts.Count ? accounts[accountBox.SelectedIndex].Folder : null;

        if (gameFolder == engine.Settings.GameFolder && game == engine.Settings.Game && account == engine.Settings.Account)
        {
            ShowFile();
            return;
        }
        // The runner is started after the engine has the new choice, so it works from the new
        // saved file.
        engine.ChooseGame(gameFolder, game, account);
        runner.Start();
        ShowFile();
    }

    /// <summary>
    /// With no saved file yet, two cases are told apart: a folder is set but holds no game, or the
    /// choices are unfinished. With a saved file, it says whether the file is there and when it was
    /// last written, in local time.
    /// </summary>
    private void ShowFile()
    {
        var file = engine.Settings.SavedFile;
        if (file == null)
        {
            fileText.Text = games.Count == 0 && Text(gameFolderBox) != null
                ? "No game found in that folder: pick World of Warcraft's own folder (the one with _retail_ or _forever_ in it)."
                : "Choose the folder, the game and the account.";
            return;
        }
        var info = new FileInfo(file);
        fileText.Text = info.Exists
            ? $"Guildheim's file: {file}\nWritten {info.LastWriteTime:d MMM yyyy, HH:mm}."
            : $"Guildheim's file will be at {file}\nIt is not there yet: log in to the game with Guildheim on, then /reload.";
    }

    private async Task ChooseGameFolderAsync()
    {
        var picked = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "World of Warcraft's folder",
            AllowMultiple = false,
        });
        // Nothing is done when the picker is cancelled or the item has no local path.
        if (picked.Count == 0 || picked[0].TryGetLocalPath() is not { } chosen) return;

        // The folder may be World of Warcraft itself or the one above it: both are what a person points at.
        var folder = chosen;
        // Climbs from the chosen folder toward the root and keeps the first folder in which Games
        // lists a game. If none qualifies, the chosen folder is kept as it is, and ShowFile then
        // reports that no game was found.
        for (var look = new DirectoryInfo(chosen); look != null; look = look.Parent)
            if (GameFolders.Games(look.FullName).Count > 0)
            {
                folder = look.FullName;
                break;
            }
        SetGameFolder(folder);
    }

    /// <summary>Writes the login item; where that fails, puts the box back rather than showing a lie.</summary>
    private void SetStartAtLogin(bool on)
    {
        // The system login item is written first and the engine's setting only after, so a failure
        // leaves the setting unchanged. Any exception outside the four caught types propagates.
        try
        {
            // A null process path becomes an InvalidOperationException, so it is reported through
            // the same catch.
            var command = Environment.ProcessPath
                ?? throw new InvalidOperationException("this program's own path is not known");
            LoginItem.Set(on, command);
            engine.SetStartAtLogin(on);
            atLoginNote.Text = on ? $"It will start in {Tray} when you log in." : "";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or SecurityException)
        {
            atLoginNote.Text = "That could not be set: " + ex.Message;
            // The box is re-read from the system under `filling`, so correcting it does not call
            // this method again.
            filling = true;
            atLogin.IsChecked = LoginItem.IsOn();
            filling = false;
        }
    }

    /// <summary>One guild's box: its name, whether a webhook is there, the paste, Save and Test.</summary>
    private GuildCard MakeCard(string key)
    {
        var name = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 15 };
        var webhookText = Note("");
        // Masks the pasted address while it is in the box.
        var paste = new TextBox { PasswordChar = '•', PlaceholderText = "Paste the webhook's address here" };
        var save = new Button { Content = "Save" };
        var test = new Button { Content = "Send a test message" };
        var remove = new Button { Content = "Remove the webhook" };
        var result = Note("");

        var card = new GuildCard
        {
            Box = new Border
            {
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.Parse("#40808080")),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12),
                Child = new StackPanel
                {
                    Spacing = 6,
                    Children =
                    {
                        name,
                        webhookText,
                        Row(paste, save),
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 8,
                            Children = { test, remove },
                        },
                        result,
                    },
                },
            },
            Name = name,
            Webhook = webhookText,
            Paste = paste,
            Test = test,
            Remove = remove,
            Result = result,
        };

        // Shared by the Save button and the Enter key. On success the box is cleared, so the
        // address does not stay on screen, and the runner is asked for a pass, as the Read now
        // button does. On failure the engine's reason is shown in red.
        void Save()
        {
            if (engine.SetWebhook(key, paste.Text, out var rejected))
            {
                paste.Text = "";
                Say(card, "Saved. Use Send a test message to see it reach the channel.", true);
                runner.Request();
            }
            else Say(card, "Not saved: " + rejected + ".", false);
        }

        save.Click += (_, _) => Save();
        paste.KeyDown += (_, e) => { if (e.Key == Key.Enter) Save(); };
        test.Click += async (_, _) =>
        {
            // The button is disabled while the send is awaited, so repeated clicks cannot start
            // more sends; it comes back whatever the result.
            test.IsEnabled = false;
            Say(card, "Sending…", null);
            var posted = await engine.SendTestAsync(key);
            test.IsEnabled = true;
            if (posted.IsOk)
                Say(card, "Posted. Look in the channel: it is from \"Guildheim\". You can delete it there.", true);
            else
                Say(card, "Not posted: " + posted.Detail, false);
        };
        remove.Click += (_, _) =>
        {
            // The first click only arms removal and relabels the button. A one-shot timer disarms
            // it after four seconds, so only a second click within that time calls RemoveWebhook.
            if (!card.ConfirmRemove)
            {
                card.ConfirmRemove = true;
                remove.Content = "Click again to remove it";
                DispatcherTimer.RunOnce(() =>
                {
                    card.ConfirmRemove = false;
                    remove.Content = "Remove the webhook";
                }, TimeSpan.FromSeconds(4));
                return;
            }
            card.ConfirmRemove = false;
            remove.Content = "Remove the webhook";
            engine.RemoveWebhook(key);
            Say(card, "Removed: nothing more is sent for this guild until a webhook is pasted.", null);
        };
        return card;
    }

    /// <summary>
    /// Shared by cards and the status page; set explicitly, whereas neutral text uses the theme's
    /// colour.
    /// </summary>
    private static readonly IBrush ProblemBrush = new SolidColorBrush(Color.Parse("#D9534F"));
    private static readonly IBrush GoodBrush = new SolidColorBrush(Color.Parse("#4CAF50"));

    /// <summary><c>true</c> in green, <c>false</c> in red, null back to the theme's own colour.</summary>
    private static void Say(GuildCard card, string text, bool? good)
    {
        card.Result.Text = text;
        // ClearValue lets the theme's foreground apply again rather than leaving green or red set.
        if (good == null) card.Result.ClearValue(TextBlock.ForegroundProperty);
        else card.Result.Foreground = good.Value ? GoodBrush : ProblemBrush;
    }

    /// <summary>
    /// Keys missing from guilds are removed first; the ToList snapshot allows cards to be changed
    /// during that loop. New guilds get a card appended at the end, so the cards keep the order
    /// they were created in. For example, after [A, B], a list [B, C] removes A, keeps B and adds C
    /// below it.
    /// </summary>
    private void RefreshCards(IReadOnlyList<GuildStatus> guilds)
    {
        foreach (var key in cards.Keys.Except(guilds.Select(g => g.Key)).ToList())
        {
            guildCards.Children.Remove(cards[key].Box);
            cards.Remove(key);
        }
        foreach (var guild in guilds)
        {
            if (!cards.TryGetValue(guild.Key, out var card))
            {
                card = MakeCard(guild.Key);
                cards[guild.Key] = card;
                guildCards.Children.Add(card.Box);
            }
            card.Name.Text = guild.Name + (guild.InOutbox ? "" : "  (not in Guildheim's file now)");
            card.Webhook.Text = guild.HasWebhook ? "Webhook: " + guild.WebhookMasked : "No webhook yet.";
            // Cleared on every pass, so a red problem from an earlier pass does not stay once it
            // is gone.
            card.Webhook.ClearValue(TextBlock.ForegroundProperty);
            // A problem waiting with a retry due is normal weather, not an error to sit in red.
            if (guild.Problem is { } problem && guild.HasWebhook && guild.NextTry == null)
            {
                card.Webhook.Text += "\n" + problem;
                card.Webhook.Foreground = ProblemBrush;
            }
            // Test and Remove need a saved webhook; Save stays enabled, so one can always be
            // pasted.
            card.Test.IsEnabled = guild.HasWebhook;
            card.Remove.IsEnabled = guild.HasWebhook;
        }
        // The hint shows only while the engine reports no guilds.
        noGuilds.IsVisible = guilds.Count == 0;
    }

    // ===== Status =====

    private Control StatusPage()
    {
        var readNow = new Button { Content = "Read Guildheim's file now" };
        readNow.Click += (_, _) => runner.Request();
        var quitButton = new Button { Content = "Quit (stops posting to Discord)" };
        quitButton.Click += async (_, _) =>
        {
            // quit runs only when AskAsync reports that the person confirmed.
            if (await AskWindow.AskAsync(this, "Quit Guildheim Companion?", "Quit Guildheim Companion?",
                    "While it is not running, nothing is posted to Discord. What changes in Guildheim meanwhile is posted the next time it starts."))
                quit();
        };

        var panel = new StackPanel { Spacing = 12, Margin = new Thickness(4, 8, 16, 16) };
        panel.Children.Add(Note($"It reads Guildheim's file each time the game writes it (at /reload and logout), and posts or edits what changed. It keeps running in {Tray} when this window is closed."));
        panel.Children.Add(readNow);
        panel.Children.Add(statusPanel);
        panel.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Color.Parse("#40808080")), Margin = new Thickness(0, 12, 0, 0) });
        panel.Children.Add(Note($"Closing this window with {CloseButton} keeps it running in {Tray}. To stop it:"));
        panel.Children.Add(quitButton);
        return panel;
    }

    /// <summary>
    /// Rebuilt from scratch on every refresh. Unlike the card, a guild's problem shows here in red
    /// even while a retry is due; with no problem, it names the masked webhook in green.
    /// </summary>
    private void RefreshStatus(IReadOnlyList<GuildStatus> guilds)
    {
        statusPanel.Children.Clear();
        var file = engine.File;
        statusPanel.Children.Add(Heading("Guildheim's file"));
        statusPanel.Children.Add(Note(file.Path ?? "not chosen yet"));
        statusPanel.Children.Add(new TextBlock { Text = file.Summary, TextWrapping = TextWrapping.Wrap });
        // The last-read and next-try lines appear only once those times exist.
        if (file.LastRead is { } read) statusPanel.Children.Add(Note("Last read " + When(read) + "."));
        if (runner.NextTry is { } next)
            statusPanel.Children.Add(Note("Next look without waiting for the game: " + When(next) + "."));

        foreach (var guild in guilds)
        {
            statusPanel.Children.Add(Heading(guild.Name));
            var lines = new StackPanel { Spacing = 2 };
            if (guild.InOutbox)
                lines.Children.Add(Note(Plural(guild.Posts, "post") + " in Guildheim's file" + (guild.By != null ? ", written by " + guild.By : "") + "."));
            else
                lines.Children.Add(Note("Not in Guildheim's file now."));
            lines.Children.Add(guild.Problem is { } problem
                ? new TextBlock { Text = problem, Foreground = ProblemBrush, TextWrapping = TextWrapping.Wrap }
                : new TextBlock { Text = "Sending to " + guild.WebhookMasked, Foreground = GoodBrush, TextWrapping = TextWrapping.Wrap });
            if (guild.LastSent is { } sent)
                lines.Children.Add(Note($"Last sent {When(sent)}: {guild.LastSentSummary}."));
            foreach (var warning in guild.Warnings)
                lines.Children.Add(new TextBlock { Text = "Warning: " + warning, Foreground = ProblemBrush, TextWrapping = TextWrapping.Wrap });
            statusPanel.Children.Add(lines);
        }
    }

    /// <summary>
    /// Times on today's date show only the clock, e.g. "at 14:05:09"; others show the day as well,
    /// e.g. "on 3 Mar, 09:10"; both are in local time.
    /// </summary>
    private static string When(DateTimeOffset at) =>
        at.ToLocalTime().Date == DateTimeOffset.Now.Date ? $"at {at.ToLocalTime():HH:mm:ss}" : $"on {at.ToLocalTime():d MMM, HH:mm}";

    /// <summary>
    /// For example, 1 gives "1 post", and 0 or 2 give "0 posts" and "2 posts".
    /// </summary>
    private static string Plural(int n, string what) => $"{n} {what}{(n == 1 ? "" : "s")}";

    // ===== Log =====

    private Control LogPage()
    {
        var openFolder = new Button { Content = "Open the folder with its files" };
        openFolder.Click += async (_, _) =>
        {
            // The folder is created first, so there is something to open even before the companion
            // has written a file there; creating one that already exists does nothing.
            var folder = CompanionFiles.ForThisUser().Folder;
            Directory.CreateDirectory(folder);
            await Launcher.LaunchDirectoryInfoAsync(new DirectoryInfo(folder));
        };

        var panel = new DockPanel { Margin = new Thickness(4, 8, 4, 8) };
        var head = new StackPanel { Spacing = 6, Margin = new Thickness(0, 0, 0, 8) };
        head.Children.Add(Note("What it did, newest at the bottom. The log names posts and counts, never a webhook's address in full."));
        head.Children.Add(openFolder);
        DockPanel.SetDock(head, Dock.Top);
        panel.Children.Add(head);
        panel.Children.Add(logBox);
        return panel;
    }

    /// <summary>
    /// The whole text is reassigned for each line. Moving the caret to the end keeps the newest
    /// line in view.
    /// </summary>
    private void AppendLog(string line)
    {
        logBox.Text = string.IsNullOrEmpty(logBox.Text) ? line : logBox.Text + Environment.NewLine + line;
        logBox.CaretIndex = logBox.Text.Length;
    }

    // ===== Shared =====

    /// <summary>
    /// One refresh serves every change queued before it runs: several writes landing together must not
    /// walk the window four times.
    /// </summary>
    private void QueueRefresh()
    {
        lock (refreshGate)
        {
            if (refreshQueued) return;
            refreshQueued = true;
        }
        Dispatcher.UIThread.Post(() =>
        {
            lock (refreshGate) refreshQueued = false;
            Refresh();
        });
    }

    /// <summary>
    /// Cards and status are built from a single read of engine.Guilds, so both show the same list.
    /// The file line is redrawn only while a saved file is chosen, so a message such as the one
    /// from Look for it is not replaced by the generic prompt.
    /// </summary>
    private void Refresh()
    {
        var guilds = engine.Guilds;
        RefreshCards(guilds);
        RefreshStatus(guilds);
        if (engine.Settings.SavedFile != null) ShowFile();
    }

    /// <summary>
    /// A null item gives -1; otherwise matching ignores case, as folder names may differ in case.
    /// </summary>
    private static int IndexOf(IEnumerable<string> items, string? item) =>
        item == null ? -1 : items.ToList().FindIndex(i => string.Equals(i, item, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Blank or whitespace-only text counts as no value, so an empty folder box means no folder.
    /// </summary>
    private static string? Text(TextBox box) => string.IsNullOrWhiteSpace(box.Text) ? null : box.Text;

    private static ScrollViewer Scroll(Control content) => new() { Content = content, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };

    private static TextBlock Heading(string text) => new()
    {
        Text = text,
        FontSize = 18,
        FontWeight = FontWeight.SemiBold,
        Margin = new Thickness(0, 10, 0, 2),
    };

    private static TextBlock Label(string text) => new() { Text = text, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 4, 0, 0) };

    private static TextBlock Note(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap, Opacity = 0.8 };

    /// <summary>A control that takes the row's slack, with fixed-width controls after it.</summary>
    private static Grid Row(Control stretch, params Control[] after)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.Children.Add(stretch);
        for (var i = 0; i < after.Length; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            after[i].Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(after[i], i + 1);
            grid.Children.Add(after[i]);
        }
        return grid;
    }

    /// <summary>One guild's box on the Set up page.</summary>
    private sealed class GuildCard
    {
        public required Border Box { get; init; }
        public required TextBlock Name { get; init; }
        public required TextBlock Webhook { get; init; }
        public required TextBox Paste { get; init; }
        public required Button Test { get; init; }
        public required Button Remove { get; init; }
        public required TextBlock Result { get; init; }

        /// <summary>The first click on Remove only asks; the second removes.</summary>
        public bool ConfirmRemove { get; set; }
    }
}
