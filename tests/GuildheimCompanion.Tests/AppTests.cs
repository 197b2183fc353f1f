/*
 * Tests two parts of the app's startup: the login item, which writes and removes an autostart
 * desktop entry under the folder that XDG_CONFIG_HOME names, and Program.Hold, which takes a lock
 * file so that only one running copy holds it at a time.
 */
using GuildheimCompanion.App;

namespace GuildheimCompanion.Tests;

public sealed class AppTests
{
    [Fact]
    public void The_login_item_is_written_to_start_in_the_tray_and_removed()
    {
        using var place = new Place();
        var before = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // Pointing XDG_CONFIG_HOME at the temporary folder keeps the entry out of the real config.
        // The finally block puts back the earlier value, even when that value was null.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", place.Root);
        try
        {
            Assert.True(LoginItem.IsSupported);
            Assert.False(LoginItem.IsOn());
            LoginItem.Set(true, "/opt/Guildheim Companion/GuildheimCompanion");
            Assert.True(LoginItem.IsOn());
            var entry = File.ReadAllText(Path.Combine(place.Root, "autostart", "guildheim-companion.desktop"));
            // The path contains a space, so the entry must quote it before the tray argument.
            Assert.Contains("Exec=\"/opt/Guildheim Companion/GuildheimCompanion\" " + Program.TrayArgument, entry);
            LoginItem.Set(false, "/opt/Guildheim Companion/GuildheimCompanion");
            Assert.False(LoginItem.IsOn());
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", before);
        }
    }

    [Fact]
    public void Only_one_copy_holds_the_lock_until_it_ends()
    {
        using var place = new Place();
        var lockFile = place.Files.Lock;
        var first = Program.Hold(lockFile);
        Assert.NotNull(first);
        // While the first hold is alive, a second Hold on the same file returns null. After
        // Dispose, the file can be held again.
        Assert.Null(Program.Hold(lockFile));
        first.Dispose();
        using var next = Program.Hold(lockFile);
        Assert.NotNull(next);
    }
}
