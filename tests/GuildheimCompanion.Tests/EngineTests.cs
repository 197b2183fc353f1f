/*
 * Drives Engine end to end against a temporary Place, rewriting the outbox file between passes and
 * checking what reaches the webhook. Most tests use a FakeWebhook that records each call as text.
 * OverHttp runs the real WebhookClient over a FixedAnswer instead, so the status codes 429, 404
 * and 502 show how a pass handles rate limits, dead webhooks and growing waits. Other tests cover
 * start modes, pasting webhooks, unreadable settings and sent files, and the Runner that passes
 * again when the file changes.
 */
using System.Net;
using GuildheimCompanion.Core.Discord;
using GuildheimCompanion.Core.Record;
using GuildheimCompanion.Core.Running;

namespace GuildheimCompanion.Tests;

public sealed class EngineTests : IDisposable
{
    private readonly Place place = new();
    /// <summary>
    /// The factory fills this field on first use, so a hook that stays null proves no webhook was
    /// ever created.
    /// </summary>
    private FakeWebhook? hook;

    /// <summary>
    /// The ??= hands back the same FakeWebhook for every address, so all calls land in one list.
    /// </summary>
    private Engine Engine(bool withHook = true) => place.Engine(a => hook ??= new FakeWebhook(a), withHook);

    public void Dispose() => place.Dispose();

    [Fact]
    public async Task A_pass_posts_then_edits_then_deletes()
    {
        var engine = Engine();
        place.Write(1, "first", "second");
        await engine.PassAsync();
        // Each part is posted on its own. The fake gives out ids from 100 up, so "first" gets 100
        // and "second" gets 101.
        Assert.Equal(["post first", "post second"], hook!.Calls);

        place.Write(2, "first", "changed");
        await engine.PassAsync();
        // Only the changed part is edited, through its message id of 101.
        Assert.Equal("edit 101 changed", hook.Calls[^1]);

        place.Write(3, "first");
        var result = await engine.PassAsync();
        // Dropping the second part deletes message 101. The count of 4 (two posts, one edit, one
        // delete) shows that nothing else was sent.
        Assert.Equal("delete 101", hook.Calls[^1]);
        Assert.Equal(4, hook.Calls.Count);
        Assert.Equal("read 1 guild, 1 post", result.Summary);

        // What was sent survives a restart: the same file again sends nothing.
        hook = null;
        // A new engine over the same files reads back what was sent. withHook: false skips pasting
        // the webhook again, and hook staying null shows that the file already matched the record.
        var again = place.Engine(a => hook ??= new FakeWebhook(a), withHook: false);
        await again.PassAsync();
        Assert.Null(hook);
    }

    [Fact]
    public async Task Starting_from_now_counts_what_is_there_as_sent()
    {
        var engine = Engine();
        // FromNow overrides the PostWhatIsThere mode that Place.Engine sets. The first file's
        // content is counted as sent without making a webhook.
        engine.SetStartMode(StartMode.FromNow);
        place.Write(1, "old");
        await engine.PassAsync();
        Assert.Null(hook);

        place.Write(2, "new");
        await engine.PassAsync();
        Assert.Equal(["post new"], hook!.Calls);
    }

    [Fact]
    public async Task An_older_outbox_is_refused_whole()
    {
        var engine = Engine();
        place.Write(5, "one");
        await engine.PassAsync();
        // A written value of 4 after 5 makes the whole guild outbox be ignored, and a warning
        // about it being older is kept.
        place.Write(4, "older text");
        await engine.PassAsync();
        Assert.Equal(["post one"], hook!.Calls);
        Assert.Contains(engine.Guilds.Single().Warnings, w => w.Contains("older"));
    }

    [Fact]
    public void Pasting_a_webhook_keeps_good_ones_and_says_why_bad_ones_are_refused()
    {
        var engine = Engine(withHook: false);
        // Spaces around the pasted link are trimmed before it is stored.
        Assert.True(engine.SetWebhook("g1", " " + Place.Hook + " ", out _));
        Assert.Equal(Place.Hook, engine.Settings.Guilds["g1"].Webhook);
        var status = engine.Guilds.Single();
        Assert.True(status.HasWebhook);
        // The mask keeps the webhook id and hides the token.
        Assert.StartsWith("…/webhooks/123456789012345678/", status.WebhookMasked);
        Assert.DoesNotContain("abcdefghijklmnop", status.WebhookMasked);

        // Each bad paste returns false with a reason, and the webhook stored earlier stays in
        // place.
        Assert.False(engine.SetWebhook("g1", "", out var why));
        Assert.Contains("nothing", why);
        Assert.False(engine.SetWebhook("g1", "hello there", out why));
        Assert.Contains("not a link", why);
        Assert.False(engine.SetWebhook("g1", "https://example.com/api/webhooks/123456789012345678/abcdefghijklmnopqrstuvwxyz", out why));
        Assert.Contains("not a link to Discord", why);
        Assert.False(engine.SetWebhook("g1", "https://discord.com/channels/123456789012345678/123456789012345678", out why));
        Assert.Contains("not to a webhook", why);
        Assert.Equal(Place.Hook, engine.Settings.Guilds["g1"].Webhook);
    }

    [Fact]
    public void The_address_goes_to_the_api_root_and_its_token_is_scrubbed()
    {
        // ApiBase is the API root followed by the id and the token. Scrub swaps the token for "…"
        // in any text, and ToString never shows it.
        Assert.True(WebhookAddress.TryParse(Place.Hook, out var address, out _));
        var token = Place.Hook[(Place.Hook.LastIndexOf('/') + 1)..];
        Assert.Equal("https://discord.com/api/webhooks/123456789012345678/" + token, address.ApiBase);
        Assert.Equal("failed at …/x", address.Scrub($"failed at {token}/x"));
        Assert.DoesNotContain(token, address.ToString());
    }

    [Fact]
    public async Task The_test_message_is_posted_and_needs_a_webhook()
    {
        var engine = Engine(withHook: false);
        // Without a webhook the test message is Refused before any client is made.
        var missing = await engine.SendTestAsync("g1");
        Assert.Equal(WebhookOutcome.Refused, missing.Outcome);
        Assert.Null(hook);

        engine.SetWebhook("g1", Place.Hook, out _);
        var posted = await engine.SendTestAsync("g1");
        Assert.True(posted.IsOk);
        Assert.Equal(["post " + Core.Running.Engine.TestMessage("g1")], hook!.Calls);
    }

    private Engine OverHttp(FixedAnswer answer) =>
        place.Engine(a => new WebhookClient(a, new HttpClient(answer), (_, _) => Task.CompletedTask));

    [Fact]
    public async Task A_long_rate_limit_ends_the_pass_with_a_time_to_try_again()
    {
        // The 429 answer's retry_after of 120 seconds becomes the pass's Again. A single request
        // shows that the pass stopped rather than waiting out the limit.
        var answer = new FixedAnswer((HttpStatusCode)429, """{"message": "You are being rate limited.", "retry_after": 120.0, "global": false}""");
        var engine = OverHttp(answer);
        place.Write(1, "first");
        var result = await engine.PassAsync();
        Assert.Equal(TimeSpan.FromSeconds(120), result.Again);
        Assert.Equal(1, answer.Requests);
        Assert.Contains("wait", engine.Guilds.Single().Problem);
        Assert.NotNull(engine.Guilds.Single().NextTry);
    }

    [Fact]
    public async Task A_dead_webhook_is_refused_until_a_new_one_is_pasted()
    {
        // A 404 naming an unknown webhook stores a Refused reason in the guild's settings.
        var answer = new FixedAnswer(HttpStatusCode.NotFound, """{"message": "Unknown Webhook", "code": 10015}""");
        var engine = OverHttp(answer);
        place.Write(1, "first");
        await engine.PassAsync();
        Assert.NotNull(engine.Settings.Guilds["g1"].Refused);
        var tried = answer.Requests;

        place.Write(2, "second");
        await engine.PassAsync();
        // The request count does not change: a refused guild sends nothing, and its Problem shows
        // the stored reason.
        Assert.Equal(tried, answer.Requests);
        Assert.Equal(engine.Settings.Guilds["g1"].Refused, engine.Guilds.Single().Problem);

        engine.SetWebhook("g1", Place.Hook, out _);
        // Pasting a webhook clears the refusal.
        Assert.Null(engine.Settings.Guilds["g1"].Refused);
    }

    [Fact]
    public async Task No_answer_from_Discord_waits_longer_each_time()
    {
        // Every request gets a 502, and the wait doubles on each pass: 1 minute, then 2.
        var answer = new FixedAnswer(HttpStatusCode.BadGateway, "{}");
        var engine = OverHttp(answer);
        place.Write(1, "first");
        Assert.Equal(TimeSpan.FromMinutes(1), (await engine.PassAsync()).Again);
        Assert.Equal(TimeSpan.FromMinutes(2), (await engine.PassAsync()).Again);
    }

    [Fact]
    public async Task A_truncated_or_too_new_outbox_is_not_sent()
    {
        var engine = Engine();
        var whole = Place.Outbox(1, "first");
        // Half a file reads as truncated, so the pass asks to come back after NotReadyWait.
        File.WriteAllText(place.Saved, whole[..(whole.Length / 2)]);
        var truncated = await engine.PassAsync();
        Assert.Equal(Core.Running.Engine.NotReadyWait, truncated.Again);
        Assert.Contains("still writing", truncated.Summary);

        // Version 2 is newer than the reader accepts. No retry time is given, because waiting
        // would not change the file.
        File.WriteAllText(place.Saved, whole.Replace("[\"version\"] = 1", "[\"version\"] = 2"));
        var tooNew = await engine.PassAsync();
        Assert.Null(tooNew.Again);
        Assert.Contains("newer", tooNew.Summary);
        Assert.Null(hook);
    }

    [Fact]
    public async Task A_file_without_an_outbox_or_of_the_wrong_shape_says_so()
    {
        var engine = Engine();
        // No file exists at Saved yet.
        Assert.Contains("no Guildheim file", (await engine.PassAsync()).Summary);
        // Valid Lua, but without the outbox global.
        File.WriteAllText(place.Saved, "GuildheimDB = { [\"x\"] = 1 }");
        Assert.Contains("no posts for the companion", (await engine.PassAsync()).Summary);
        // Removing the guild's name field makes the outbox the wrong shape.
        File.WriteAllText(place.Saved, Place.Outbox(1, "a").Replace("[\"name\"] = \"Guild One\",", ""));
        Assert.Contains("has no name", (await engine.PassAsync()).Summary);
        Assert.Null(hook);
    }

    [Fact]
    public void A_corrupt_sent_json_or_settings_json_is_set_aside()
    {
        // The Engine constructor reads both files. Each unreadable one is renamed with an
        // "unreadable-" prefix, defaults are used in its place, and one "did not read" line is
        // logged for it.
        Directory.CreateDirectory(place.Files.Folder);
        File.WriteAllText(place.Files.Settings, "{ not json");
        File.WriteAllText(place.Files.Sent, "[1, 2");
        var log = new CompanionLog(null);
        var engine = new Engine(place.Files, a => new FakeWebhook(a), log);

        Assert.Null(engine.Settings.GameFolder);
        Assert.Empty(engine.Record.Guilds);
        Assert.False(File.Exists(place.Files.Sent));
        var aside = Directory.GetFiles(place.Files.Folder).Select(Path.GetFileName).ToList();
        Assert.Contains(aside, f => f!.StartsWith("settings.unreadable-"));
        Assert.Contains(aside, f => f!.StartsWith("sent.unreadable-"));
        Assert.Equal(2, log.Lines.Count(l => l.Contains("did not read")));
    }

    [Fact]
    public async Task The_runner_passes_again_when_the_file_changes()
    {
        var engine = Engine();
        using var runner = new Runner(engine);
        runner.Start();
        place.Write(1, "first");
        await Until(() => hook?.Calls.Count == 1);
        place.Write(2, "second");
        await Until(() => hook?.Calls.Count == 2);
        // Only one post exists, so the second write edits message 100.
        Assert.Equal("edit 100 second", hook!.Calls[1]);
    }

    private static async Task Until(Func<bool> done)
    {
        // Polls every 100 ms up to 100 times (about 10 seconds), then asserts, so a timeout fails
        // with the condition still false.
        for (var i = 0; i < 100 && !done(); i++) await Task.Delay(100);
        Assert.True(done());
    }
}
