/*
 * Starts the desktop app. Before Avalonia starts, it takes the lock file that CompanionFiles names
 * and holds it for the life of the process; when another copy holds it, App shows only the
 * already-running note. Started with --tray (as the login item does), the window stays hidden.
 */
using System;
using System.IO;
using System.Linq;
using GuildheimCompanion.Core.Running;
using Avalonia;

namespace GuildheimCompanion.App;

public static class Program
{
  /// <summary>The argument the login item starts the program with.</summary>
  public const string TrayArgument = "--tray";

  /// <summary>Kept open, and so locked, until the process ends.</summary>
  private static FileStream? held;

  /// <summary>True when another copy holds the lock file.</summary>
  public static bool AlreadyRunning { get; private set; }

  /// <summary>True when started by the login item, to live in the tray with no window.</summary>
  public static bool StartInTray { get; private set; }

  [STAThread]
  public static int Main(string[] args)
  {
    StartInTray = args.Contains(TrayArgument);
    held = Hold(CompanionFiles.ForThisUser().Lock);
    AlreadyRunning = held is null;
    return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
  }

  public static AppBuilder BuildAvaloniaApp() =>
    AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().LogToTrace();

  /// <summary>Opens the lock file for this process alone; null when another process has it open.</summary>
  internal static FileStream? Hold(string lockFile)
  {
    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(lockFile))!);
    try
    {
      return new FileStream(lockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }
    catch (IOException)
    {
      return null;
    }
  }
}
