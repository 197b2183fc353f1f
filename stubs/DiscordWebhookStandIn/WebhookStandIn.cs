// A stand-in for Discord's webhook API, for runs and tests on a machine that cannot reach Discord. It is not Discord: it
// keeps messages in memory, on 127.0.0.1, for the webhooks it is started with, and does only what WebhookClient calls.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace GuildheimCompanion.Stubs;

public static class Program
{
    /// <summary>Arguments: the port, then any number of webhooks as id/token; with none, two are made.</summary>
    public static async Task Main(string[] args)
    {
        var port = int.Parse(args[0]);
        using var standIn = new WebhookStandIn(port, args.Length > 1 ? args[1..] : [WebhookStandIn.NewWebhook(), WebhookStandIn.NewWebhook()]);
        standIn.Changed += Console.WriteLine;
        standIn.Start();
        Console.WriteLine($"Discord webhook stand-in on http://127.0.0.1:{port}/api; set GUILDHEIM_DISCORD_API to that.");
        foreach (var webhook in standIn.Webhooks)
            Console.WriteLine($"paste: https://discord.com/api/webhooks/{webhook}");
        Console.WriteLine($"what it holds: http://127.0.0.1:{port}/messages");
        await Task.Delay(Timeout.Infinite);
    }
}

public sealed partial class WebhookStandIn(int port, IEnumerable<string> webhooks) : IDisposable
{
    private readonly HttpListener listener = new() { Prefixes = { $"http://127.0.0.1:{port}/" } };
    private readonly Lock gate = new();
    private readonly List<Message> messages = [];
    private long nextId = 1_300_000_000_000_000_000;

    /// <summary>The webhooks it answers for, as id/token.</summary>
    public IReadOnlyList<string> Webhooks { get; } = [.. webhooks];

    /// <summary>A line for every message posted, edited or deleted.</summary>
    public event Action<string>? Changed;

    public sealed record Message(string Id, string Webhook, string Content);

    /// <summary>The messages it holds now, oldest first.</summary>
    public IReadOnlyList<Message> Messages { get { using (gate.EnterScope()) return [.. messages]; } }

    public static string NewWebhook() =>
        $"{Random.Shared.NextInt64(100_000_000_000_000_000, 999_999_999_999_999_999)}/{Convert.ToHexString(Guid.NewGuid().ToByteArray()).ToLowerInvariant()}{Random.Shared.Next(1000, 9999)}";

    public void Start()
    {
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
                try { await AnswerAsync(context); }
                finally { context.Response.Close(); }
            }
        });
    }

    public void Dispose() => listener.Close();

    [GeneratedRegex(@"^/api(?:/v\d+)?/webhooks/(?<hook>\d+/[^/]+)(?:/messages/(?<message>[^/]+))?/?$")]
    private static partial Regex Route();

    private async Task AnswerAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url!.AbsolutePath;
        if (request.HttpMethod == "GET" && path == "/messages")
        {
            await Send(context, 200, JsonSerializer.SerializeToNode(Messages, JsonSerializerOptions.Web)!);
            return;
        }
        var route = Route().Match(path);
        if (!route.Success)
        {
            await Send(context, 404, Error("404: Not Found", 0));
            return;
        }
        var hook = route.Groups["hook"].Value;
        if (!Webhooks.Contains(hook))
        {
            await Send(context, 404, Error("Unknown Webhook", 10015));
            return;
        }
        var id = hook[..hook.IndexOf('/')];
        var messageId = route.Groups["message"].Success ? route.Groups["message"].Value : null;

        // No request here ever gets a 429, unlike Discord, which rate-limits webhooks.
        switch (request.HttpMethod, messageId)
        {
            case ("GET", null):
                // Discord's webhook object has further fields, such as its channel and guild ids;
                // this one gives only id, type and name.
                await Send(context, 200, new JsonObject { ["id"] = id, ["type"] = 1, ["name"] = "Stand-in " + id });
                return;
            case ("POST", null):
                // Discord answers a post made without wait=true with 204 and no body. Here every
                // post gets 200 and the message.
                var posted = new Message((nextId++).ToString(), hook, await ContentAsync(request));
                using (gate.EnterScope()) messages.Add(posted);
                Changed?.Invoke($"posted {posted.Id} to {id}: {posted.Content}");
                await Send(context, 200, JsonSerializer.SerializeToNode(posted, JsonSerializerOptions.Web)!);
                return;
            case ("PATCH" or "DELETE" or "GET", { } wanted):
                Message? found;
                using (gate.EnterScope()) found = messages.Find(m => m.Id == wanted && m.Webhook == hook);
                if (found is null)
                {
                    await Send(context, 404, Error("Unknown Message", 10008));
                    return;
                }
                if (request.HttpMethod == "DELETE")
                {
                    using (gate.EnterScope()) messages.Remove(found);
                    Changed?.Invoke($"deleted {wanted}");
                    context.Response.StatusCode = 204;
                    return;
                }
                if (request.HttpMethod == "PATCH")
                {
                    var edited = found with { Content = await ContentAsync(request) };
                    using (gate.EnterScope()) messages[messages.IndexOf(found)] = edited;
                    Changed?.Invoke($"edited {wanted}: {edited.Content}");
                    found = edited;
                }
                await Send(context, 200, JsonSerializer.SerializeToNode(found, JsonSerializerOptions.Web)!);
                return;
            default:
                await Send(context, 405, Error("405: Method Not Allowed", 0));
                return;
        }
    }

    private static async Task<string> ContentAsync(HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        // Only content is read. A missing or empty content posts an empty message here, where
        // Discord refuses a message with nothing in it.
        return JsonNode.Parse(await reader.ReadToEndAsync())?["content"]?.GetValue<string>() ?? "";
    }

    private static JsonObject Error(string message, int code) => new() { ["message"] = message, ["code"] = code };

    private static async Task Send(HttpListenerContext context, int status, JsonNode body)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        await context.Response.OutputStream.WriteAsync(bytes);
    }
}
