/*
 * Sets up the desktop app and keeps it living in the notification area. A second launch only shows
 * the already-running note and shuts down once that closes. A first launch builds a log and an
 * engine that makes webhook clients over one shared HttpClient. It then wraps the engine in a
 * runner, adds the tray icon and starts the runner. The main window is made on first request on
 * the UI thread and hides on close unless quitting is set. Quit and the lifetime's shutdown
 * request both pass through StopRunning, which sets that flag and disposes the runner once.
 */
using System;
using System.Net.Http;
using GuildheimCompanion.Core.Discord;
using GuildheimCompanion.Core.Running;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Threading;

namespace GuildheimCompanion.App;

public class App : Application
{
  /// <summary>The app icon, used for windows. Loaded from the packed asset on first use.</summary>
  public static WindowIcon AppIcon => field ??= new WindowIcon(
    AssetLoader.Open(new Uri("avares://GuildheimCompanion/Assets/icon.png")));

  /// <summary>Identifies the app when it talks to Discord.</summary>
  public static string UserAgent => "GuildheimCompanion/" + typeof(App).Assembly.GetName().Version?.ToString(3);

  /// <summary>
  /// Every webhook client the engine creates shares this one client, and each request gives up
  /// after 30 seconds.
  /// </summary>
  private readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
  private Engine? engine;
  private Runner? runner;
  private MainWindow? window;
  /// <summary>
  /// Set only by StopRunning. While it is false, the window's Closing handler cancels the close and
  /// hides the window instead.
  /// </summary>
  private bool quitting;

  public override void Initialize() => AvaloniaXamlLoader.Load(this);

  public override void OnFrameworkInitializationCompleted()
  {
    if (this.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
    {
      // A second launch stands down with a note - it does not start another read loop.
      if (Program.AlreadyRunning)
      {
        var duplicate = new AlreadyRunningWindow();
        duplicate.Closed += (_, _) => desktop.Shutdown();
        duplicate.Show();
        // The base call still runs on this early-return path, just as it does at the end of the
        // normal path.
        base.OnFrameworkInitializationCompleted();
        return;
      }

      var files = CompanionFiles.ForThisUser();
      var log = new CompanionLog(files.Log);
      log.Write("Guildheim Companion " + typeof(App).Assembly.GetName().Version?.ToString(3) + " started");

      this.engine = new Engine(
        files,
        address => new WebhookClient(address, this.http, userAgent: UserAgent),
        log);
      this.runner = new Runner(this.engine);

      // Quit really quitting needs the app to say so, otherwise the window's close handler would keep it in the tray.
      desktop.ShutdownRequested += (_, _) => this.StopRunning();

      // If someone opens the app again, show the window this copy already has.
      if (this.TryGetFeature<IActivatableLifetime>() is { } activatable)
      {
        activatable.Activated += (_, e) => { if (e.Kind == ActivationKind.Reopen) { this.ShowWindow(); } };
      }

      this.MakeTrayIcon();

      // A null saved file counts as a first run. The window then shows even when StartInTray is
      // true, so a new user sees the window rather than only a tray icon.
      var firstRun = this.engine.Settings.SavedFile is null;
      if (!Program.StartInTray || firstRun)
      {
        this.ShowWindow();
      }

      // The runner starts only after the tray icon and any first window exist.
      this.runner.Start();
    }

    base.OnFrameworkInitializationCompleted();
  }

  private void MakeTrayIcon()
  {
    var open = new NativeMenuItem("Open Guildheim Companion");
    open.Click += (_, _) => this.ShowWindow();
    var readNow = new NativeMenuItem("Read Guildheim's file now");
    readNow.Click += (_, _) => this.runner?.Request();
    var quit = new NativeMenuItem("Quit");
    quit.Click += (_, _) => this.Quit();

    var icon = new TrayIcon
    {
      Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://GuildheimCompanion/Assets/tray.png"))),
      ToolTipText = "Guildheim Companion",
      Menu = new NativeMenu { open, readNow, new NativeMenuItemSeparator(), quit },
      IsVisible = true
    };
    icon.Clicked += (_, _) => this.ShowWindow();
    // Registers the icon set on this application, which puts the icon in the tray with its menu.
    TrayIcon.SetIcons(this, new TrayIcons { icon });
  }

  /// <summary>Shows the window, making one the first time. The work happens on the UI thread, not on the read loop's thread.</summary>
  private void ShowWindow() => Dispatcher.UIThread.Post(() =>
  {
    // The engine and runner are null only on the duplicate-launch path, and then there is no
    // window to show.
    if (this.engine is null || this.runner is null)
    {
      return;
    }

    if (this.window is null)
    {
      // The window receives Quit so that its own controls can end the app the same way the tray
      // menu does.
      this.window = new MainWindow(this.engine, this.runner, this.Quit);
      // The close button hides the window instead of closing it - the app lives in the tray.
      this.window.Closing += (_, e) => { if (!this.quitting && e.CloseReason is not (WindowCloseReason.ApplicationShutdown or WindowCloseReason.OSShutdown)) { e.Cancel = true; this.window.Hide(); } };
    }

    this.window.Show();
    // A minimized window is set back to Normal so that Activate brings it forward where it can be
    // seen.
    if (this.window.WindowState == WindowState.Minimized)
    {
      this.window.WindowState = WindowState.Normal;
    }

    this.window.Activate();
  });

  private void Quit()
  {
    // StopRunning has to come first, so that quitting is true before Close. The Closing handler
    // then lets the window close instead of hiding it.
    this.StopRunning();
    this.window?.Close();
    if (this.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
    {
      // Any later StopRunning call from ShutdownRequested returns at once, because the flag is
      // already set.
      desktop.Shutdown();
    }
  }

  /// <summary>Tells the read loop to wind down, once.</summary>
  private void StopRunning()
  {
    // This guard makes Quit and the shutdown handler log the quit and dispose the runner only once
    // between them.
    if (this.quitting)
    {
      return;
    }

    this.quitting = true;
    this.engine?.Log.Write("Guildheim Companion quit");
    this.runner?.Dispose();
  }
}
