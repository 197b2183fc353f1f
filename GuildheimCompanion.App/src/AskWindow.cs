/*
 * Builds a modal yes/no dialog whose result is the button pressed. AskAsync creates one, shows it
 * over the owner window and awaits the answer.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;

namespace GuildheimCompanion.App;

/// <summary>A small yes/no question window.</summary>
public sealed class AskWindow : Window
{
  private AskWindow(string title, string question, string detail)
  {
    this.Title = title;
    this.Icon = App.AppIcon;
    this.SizeToContent = SizeToContent.WidthAndHeight;
    this.CanResize = false;
    this.ShowInTaskbar = false;
    this.WindowStartupLocation = WindowStartupLocation.CenterOwner;

    var yes = new Button { Content = "Yes", MinWidth = 80, HorizontalContentAlignment = HorizontalAlignment.Center };
    // No is the default and cancel button and takes focus on open, so Enter and Escape both answer
    // no.
    var no = new Button { Content = "No", MinWidth = 80, HorizontalContentAlignment = HorizontalAlignment.Center, IsDefault = true, IsCancel = true };
    yes.Click += (_, _) => this.Close(true);
    no.Click += (_, _) => this.Close(false);

    this.Content = new StackPanel
    {
      Margin = new Avalonia.Thickness(24),
      Spacing = 12,
      MaxWidth = 440,
      Children =
      {
        new TextBlock { Text = question, FontWeight = Avalonia.Media.FontWeight.SemiBold, FontSize = 15, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
        new TextBlock { Text = detail, Opacity = 0.8, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
        new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Margin = new Avalonia.Thickness(0, 8, 0, 0), Children = { yes, no } }
      }
    };
    // Focus is set only once the window has opened, which leaves no as the focused button.
    this.Opened += (_, _) => no.Focus();
  }

  public static async Task<bool> AskAsync(Window owner, string title, string question, string detail)
  {
    var window = new AskWindow(title, question, detail);
    // ShowDialog gives null when the window closes without Close(bool), for example through the
    // title bar, and ?? false counts that as a no.
    return await window.ShowDialog<bool?>(owner) ?? false;
  }
}
