/*
 * Checks the readers. LuaReader is tested on literal syntax and on text that ends early or is
 * otherwise bad. OutboxReader is tested on the fields of a guild outbox. GameFolders is tested on
 * listing game flavours and accounts and on finding the game folder under a parent folder.
 */
using System.Text;
using GuildheimCompanion.Core.Lua;
using GuildheimCompanion.Core.Outbox;
using GuildheimCompanion.Core.Running;

namespace GuildheimCompanion.Tests;

public sealed class ReaderTests
{
    [Fact]
    public void Lua_values_tables_strings_and_comments_are_read()
    {
        // The text covers a positional nil, a keyed [10], hex 0x10 (16), decimal and hex escapes
        // \65\x42 ("AB"), \z skipping the line break and indent, and a level-2 long bracket that
        // ends only at ]==].
        var read = LuaReader.Read("""
            -- a comment
            A = { 1, "two", nil, [10] = true, name = 'it''s', ["k"] = { -2.5, 0x10 }, }; --[[ block
            comment ]]
            B = "tab\there\n\"q\" \65\x42 \z
                 end"
            C = [==[long ]] text]==]
            """.Replace("''", "\\'"));
        Assert.Equal(ReadStatus.Ok, read.Status);
        var a = read.Globals!.GetTable("A")!;
        // The nil counts as a position, so A has 3 positional values; [10] is keyed and not
        // counted.
        Assert.Equal(3, a.PositionalCount);
        Assert.Equal([1.0, "two", null], a.Array());
        Assert.Equal(true, a[10]);
        Assert.Equal("it's", a.GetString("name"));
        Assert.Equal([-2.5, 16.0], a.GetTable("k")!.Array());
        Assert.Equal("tab\there\n\"q\" AB end", read.Globals.GetString("B"));
        Assert.Equal("long ]] text", read.Globals.GetString("C"));
    }

    /// <summary>
    /// Text that stops in the middle of a value is Truncated. A fault found before the end is
    /// Malformed: a missing separator, an unknown escape, a bare name as a value, or an assignment
    /// with no name.
    /// </summary>
    [Theory]
    [InlineData("A = { 1, 2", ReadStatus.Truncated)]
    [InlineData("A = \"unfinished", ReadStatus.Truncated)]
    [InlineData("A =", ReadStatus.Truncated)]
    [InlineData("A = { 1 2 }", ReadStatus.Malformed)]
    [InlineData("A = \"a\\q\"", ReadStatus.Malformed)]
    [InlineData("A = print", ReadStatus.Malformed)]
    [InlineData("= 1", ReadStatus.Malformed)]
    public void Lua_that_ends_early_is_truncated_and_other_faults_malformed(string text, ReadStatus status) =>
        Assert.Equal(status, LuaReader.Read(text).Status);

    [Fact]
    public void The_outbox_gives_each_guild_with_its_posts_problems_and_others()
    {
        // Adds problems and others lists after the "by" field.
        var text = Place.Outbox(7, "a", "b").Replace("[\"by\"] = \"Arda\",",
            "[\"by\"] = \"Arda\", [\"problems\"] = { \"p\" }, [\"others\"] = { \"Bren\" },");
        var read = OutboxReader.Read(Encoding.UTF8.GetBytes(text));
        Assert.Equal(OutboxStatus.Ok, read.Status);
        var guild = Assert.Single(read.Outbox!.Guilds);
        Assert.Equal(("g1", "Guild One", "Arda", 7L), (guild.Key, guild.Name, guild.By, guild.Written));
        Assert.Equal(["p"], guild.Problems);
        Assert.Equal(["Bren"], guild.Others);
        Assert.Equal(("raid-1", "raid", 1766000000L, false), (guild.Posts[0].Id, guild.Posts[0].Kind, guild.Posts[0].At, guild.Posts[0].Cancelled));
        Assert.Equal(["a", "b"], guild.Posts[0].Parts);

        // A post with no parts is Malformed, and Detail names the post's id.
        var noText = OutboxReader.Read(Encoding.UTF8.GetBytes(Place.Outbox(7)));
        Assert.Equal(OutboxStatus.Malformed, noText.Status);
        Assert.Contains("raid-1", noText.Detail);
    }

    [Fact]
    public void Game_folders_list_games_and_accounts_and_are_found_under_a_folder()
    {
        using var place = new Place();
        // Data is not a flavour, and a SavedVariables folder under Account is not an account.
        // Games come sorted by display name.
        Directory.CreateDirectory(Path.Combine(place.GameFolder, "_classic_era_", "WTF", "Account", "SECOND"));
        Directory.CreateDirectory(Path.Combine(place.GameFolder, "Data"));
        Directory.CreateDirectory(Path.Combine(place.GameFolder, "_retail_", "WTF", "Account", "SavedVariables"));

        Assert.Equal([new GameChoice("Classic Era", "_classic_era_"), new GameChoice("Retail", "_retail_")], GameFolders.Games(place.GameFolder));
        Assert.Equal([new AccountChoice("PLAYER", "PLAYER")], GameFolders.Accounts(place.GameFolder, "_retail_"));
        Assert.Empty(GameFolders.Accounts(place.GameFolder, "_missing_"));

        var games = Directory.CreateDirectory(Path.Combine(place.Root, "Games")).FullName;
        // Find looks for a child folder named GameName, so after the move the Games folder finds
        // it and Root does not.
        Directory.Move(place.GameFolder, Path.Combine(games, GameFolders.GameName));
        Assert.Equal(Path.Combine(games, GameFolders.GameName), GameFolders.Find(games));
        Assert.Null(GameFolders.Find(place.Root));
    }
}
