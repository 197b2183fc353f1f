/*
 * Shared fixtures for the tests. Place makes temporary companion and game folders, writes outbox
 * files in the game's Lua form, and builds Engines set up for guild "g1". FakeWebhook records each
 * call as a string and answers Ok with new ids. FixedAnswer is an HttpMessageHandler that gives
 * every request the same response, so the real WebhookClient can be tested without a network.
 */
using System.Net;
using System.Text;
using GuildheimCompanion.Core.Discord;
using GuildheimCompanion.Core.Running;

namespace GuildheimCompanion.Tests;

/// <summary>A temporary companion folder and game folder, with Guildheim's file written as the game would.</summary>
public sealed class Place : IDisposable
{
    public const string Hook = "https://discord.com/api/webhooks/123456789012345678/abcdefghijklmnopqrstuvwxyz0123456789_-ABCDEFGHIJKLMNOPQRSTUVWXYZ0123";

    public Place()
    {
        // Making the SavedVariables folder for account PLAYER up front lets Write save the file
        // without creating folders.
        Directory.CreateDirectory(Path.Combine(Root, "wow", "_retail_", "WTF", "Account", "PLAYER", "SavedVariables"));
        Files = new CompanionFiles(Path.Combine(Root, "companion"));
    }

    /// <summary>
    /// A property initializer runs before the constructor body, so Root already exists when the
    /// constructor combines paths with it.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("guildheim-").FullName;
    public CompanionFiles Files { get; }
    public string GameFolder => Path.Combine(Root, "wow");
    public string Saved => GameFolders.SavedFile(GameFolder, "_retail_", "PLAYER");

    /// <summary>An engine set up for the guild "g1" with <see cref="Hook"/>.</summary>
    public Engine Engine(Func<WebhookAddress, IWebhook> webhookFor, bool withHook = true)
    {
        var engine = new Engine(Files, webhookFor, new CompanionLog(null));
        engine.ChooseGame(GameFolder, "_retail_", "PLAYER");
        // PostWhatIsThere makes the first pass post everything already in the file. Tests that
        // need FromNow set it again afterwards.
        engine.SetStartMode(Core.Record.StartMode.PostWhatIsThere);
        // The assert makes a rejected Hook fail here rather than later in a test.
        if (withHook) Assert.True(engine.SetWebhook("g1", Hook, out _));
        return engine;
    }

    /// <summary>Writes an outbox of guild g1 holding one post with these parts.</summary>
    public void Write(long written, params string[] parts) =>
        File.WriteAllText(Saved, Outbox(written, parts));

    /// <summary>
    /// In a $$ raw string, {{ }} interpolates and single braces stay as Lua table braces. Parts are
    /// wrapped in quotes without escaping, so a part must not hold a quote or a backslash. With no
    /// parts, the table is empty.
    /// </summary>
    public static string Outbox(long written, params string[] parts) => $$"""
        GuildheimOutbox = {
          ["version"] = 1,
          ["guilds"] = {
            ["g1"] = {
              ["name"] = "Guild One", ["by"] = "Arda", ["written"] = {{written}},
              ["posts"] = {
                { ["id"] = "raid-1", ["kind"] = "raid", ["at"] = 1766000000, ["cancelled"] = false,
                  ["parts"] = { {{string.Join(", ", parts.Select(p => "\"" + p + "\""))}} } },
              },
            },
          },
        }
        """;

    public void Dispose() => Directory.Delete(Root, recursive: true);
}

/// <summary>A webhook that keeps what it is sent, answering Ok with new ids or with <see cref="Answer"/>.</summary>
public sealed class FakeWebhook(WebhookAddress address) : IWebhook
{
    public List<string> Calls { get; } = [];
    public WebhookResult? Answer { get; set; }
    /// <summary>
    /// Ids start at 100, and each post takes the next one.
    /// </summary>
    private int next = 100;

    public WebhookAddress Address { get; } = address;

    private Task<WebhookResult> Do(string call, WebhookResult ok)
    {
        // The lock guards the list, since calls may come from tasks other than the test's own.
        lock (Calls) Calls.Add(call);
        // When Answer is set, it replaces every result, including the id a post would return.
        return Task.FromResult(Answer ?? ok);
    }

    public Task<WebhookResult> PostAsync(string text, CancellationToken cancel = default) =>
        Do("post " + text, new WebhookResult(WebhookOutcome.Ok, Id: (next++).ToString()));

    public Task<WebhookResult> EditAsync(string messageId, string text, CancellationToken cancel = default) =>
        Do($"edit {messageId} {text}", new WebhookResult(WebhookOutcome.Ok));

    public Task<WebhookResult> DeleteAsync(string messageId, CancellationToken cancel = default) =>
        Do("delete " + messageId, new WebhookResult(WebhookOutcome.Ok));

    public Task<WebhookResult> CheckAsync(CancellationToken cancel = default) =>
        Do("check", new WebhookResult(WebhookOutcome.Ok, Name: "hook"));
}

/// <summary>Answers every request with one status and JSON body, as Discord would.</summary>
public sealed class FixedAnswer(HttpStatusCode status, string json) : HttpMessageHandler
{
    public int Requests { get; private set; }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
    {
        // Requests counts every send, so tests can tell whether a pass reached the network.
        Requests++;
        return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") });
    }
}
