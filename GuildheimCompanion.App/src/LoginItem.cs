/*
 * Starting at login. On Linux and the like, an XDG autostart entry in the user's config folder
 * starts the program with Program.TrayArgument; other systems are not supported here.
 */
using System;
using System.IO;

namespace GuildheimCompanion.App;

public static class LoginItem
{
  public static bool IsSupported => OperatingSystem.IsLinux() || OperatingSystem.IsFreeBSD();

  private static string Entry => Path.Combine(
    Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } config
      ? config
      : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config"),
    "autostart",
    "guildheim-companion.desktop");

  public static bool IsOn() => IsSupported && File.Exists(Entry);

  /// <summary>Writes or removes the entry that starts <paramref name="command"/> in the tray at login.</summary>
  public static void Set(bool on, string command)
  {
    if (!IsSupported) throw new InvalidOperationException("starting at login is not supported on this system");
    if (!on)
    {
      File.Delete(Entry);
      return;
    }
    Directory.CreateDirectory(Path.GetDirectoryName(Entry)!);
    File.WriteAllText(Entry, $"""
      [Desktop Entry]
      Type=Application
      Name=Guildheim Companion
      Exec={Quote(command)} {Program.TrayArgument}
      Terminal=false
      X-GNOME-Autostart-enabled=true

      """);
  }

  /// <summary>A path as the Exec key takes it: in double quotes, with \, ", ` and $ escaped.</summary>
  private static string Quote(string path) =>
    "\"" + path.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("`", "\\`").Replace("$", "\\$") + "\"";
}
