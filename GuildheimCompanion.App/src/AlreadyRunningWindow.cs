/*
 * Builds a fixed-size note, centred on screen, telling the user another copy is running. Its only
 * button closes it, and App shuts this copy down when the note's Closed event fires.
 */
using Avalonia.Controls;
using Avalonia.Layout;

namespace GuildheimCompanion.App;

/// <summary>The window shown when another copy is already running. Closing it quits this extra copy without touching the running one.</summary>
public sealed class AlreadyRunningWindow : Window
{
  public AlreadyRunningWindow()
  {
    this.Title = "Guildheim Companion";
    this.Icon = App.AppIcon;
    this.SizeToContent = SizeToContent.WidthAndHeight;
    this.CanResize = false;
    this.WindowStartupLocation = WindowStartupLocation.CenterScreen;

    // OK is both the default and the cancel button, so Enter, Escape or a click all close the
    // note.
    var ok = new Button
    {
      Content = "OK",
      HorizontalAlignment = HorizontalAlignment.Right,
      IsDefault = true,
      IsCancel = true
    };
    ok.Click += (_, _) => this.Close();

    this.Content = new StackPanel
    {
      Margin = new Avalonia.Thickness(24),
      Spacing = 16,
      MaxWidth = 420,
      Children =
      {
        new TextBlock
        {
          Text = "Guildheim Companion is already running. Open it from its icon in the notification area (beside the clock) or the menu bar.",
          TextWrapping = Avalonia.Media.TextWrapping.Wrap
        },
        ok
      }
    };
  }
}
