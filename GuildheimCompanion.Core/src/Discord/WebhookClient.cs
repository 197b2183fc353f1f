using System.Buffers;
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace GuildheimCompanion.Core.Discord;

public sealed class WebhookClient : IWebhook
{
    /// <remarks>
    /// The username Discord shows on the alert.
    /// </remarks>
    public const string Username = "Guildheim";

    /// <remarks>
    /// Discord's flag that suppresses the embeds of a message, so a bare link stays a link.
    /// </remarks>
    public const int SuppressEmbeds = 1 << 2;

    /// <summary>
    /// The most retries of the kind a server asks for after too many answers in a row, so
    /// a server that never unlocks costs only these ones instead of one per message.
    /// </summary>
    // This bounds the number of retries and none of the waiting.
    public const int MostTooManyInARow = 3;

    /// <summary>Past this a wait is not sat out here: the send is handed back as rate-limited.</summary>
    public static readonly TimeSpan LongestWait = TimeSpan.FromSeconds(60);

    /// <summary>What stands in when a 429 asks for nothing: the minute Discord resets over.</summary>
    public static readonly TimeSpan DefaultWait = TimeSpan.FromSeconds(60);

    private readonly HttpClient http;
    private readonly Func<TimeSpan, CancellationToken, Task> delay;
    private readonly Func<DateTimeOffset> clock;

    // The moment the bucket from the last response resets; nothing is sent before it.
    private DateTimeOffset notBefore = DateTimeOffset.MinValue;

    public WebhookClient(WebhookAddress address, HttpClient http,
        Func<TimeSpan, CancellationToken, Task>? delay = null, Func<DateTimeOffset>? clock = null,
        string userAgent = "GuildheimCompanion/0.1")
    {
        Address = address;
        this.http = http;
        this.delay = delay ?? Task.Delay;
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
        UserAgent = userAgent;
    }

    public WebhookAddress Address { get; }

    /// <summary>The User-Agent every request carries.</summary>
    public string UserAgent { get; }

    /// <remarks>
    /// The message content Discord reads: <c>content</c> and the two things that keep it
    /// honest. <c>allowed_mentions.parse</c> is empty because a player made this alert,
    /// not us, and <c>&lt;@everyone&gt;</c> in it must stay text: <c>parse: []</c> is a
    /// statement about who may be pinged. <c>flags</c> suppresses the embed.
    /// </remarks>
    public Task<WebhookResult> PostAsync(string text, CancellationToken cancel = default) =>
        SendAsync(Kind.Post, () => Request(HttpMethod.Post, Address.ApiBase + "?wait=true", Body(text, withUsername: true)), cancel);

    public Task<WebhookResult> EditAsync(string messageId, string text, CancellationToken cancel = default)
    {
        var uri = MessageUri(messageId);

        return SendAsync(Kind.Edit, () => Request(HttpMethod.Patch, uri, Body(text, withUsername: false)), cancel);
    }

    public Task<WebhookResult> DeleteAsync(string messageId, CancellationToken cancel = default)
    {
        var uri = MessageUri(messageId);

        return SendAsync(Kind.Delete, () => Request(HttpMethod.Delete, uri, null), cancel);
    }

    public Task<WebhookResult> CheckAsync(CancellationToken cancel = default) =>
        SendAsync(Kind.Check, () => Request(HttpMethod.Get, Address.ApiBase, null), cancel);

    private string MessageUri(string messageId)
    {
        // An id that is not digits is ours to reject, rather than a path to spell out wrongly.
        if (messageId.Length == 0 || !messageId.All(char.IsAsciiDigit))
        {
            throw new ArgumentException("a Discord message id is digits", nameof(messageId));
        }

        return Address.ApiBase + "/messages/" + messageId;
    }

    private HttpRequestMessage Request(HttpMethod method, string uri, HttpContent? content)
    {
        var request = new HttpRequestMessage(method, uri) { Content = content };
        request.Headers.UserAgent.ParseAdd(UserAgent);

        return request;
    }

    /// <summary>
    /// <paramref name="withUsername"/> is false for an edit: the message is already
    /// Guildheim's, and an edit need not restate it.
    /// </summary>
    private static ByteArrayContent Body(string text, bool withUsername)
    {
        var buffer = new ArrayBufferWriter<byte>();
        using (var json = new Utf8JsonWriter(buffer))
        {
            json.WriteStartObject();
            json.WriteString("content", text);
            if (withUsername)
            {
                json.WriteString("username", Username);
            }

            json.WriteStartObject("allowed_mentions");
            json.WriteStartArray("parse");
            json.WriteEndArray();
            json.WriteEndObject();
            json.WriteNumber("flags", SuppressEmbeds);
            json.WriteEndObject();
        }

        return new ByteArrayContent(buffer.WrittenSpan.ToArray())
        {
            Headers = { ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" } },
        };
    }

    private async Task<WebhookResult> SendAsync(Kind kind, Func<HttpRequestMessage> make, CancellationToken cancel)
    {
        int tooMany = 0;
        for (;;)
        {
            var holding = notBefore - clock();
            if (holding > TimeSpan.Zero)
            {
                // A bucket spent by an earlier send holds back this one too, so the wait is shared
                // across every call on this client.
                await delay(holding, cancel);
            }

            HttpResponseMessage response;
            try
            {
                // The request is built afresh on each pass of the loop, because an
                // HttpRequestMessage that has been sent cannot be sent again.
                using var request = make();
                response = await http.SendAsync(request, cancel);
            }
            catch (HttpRequestException ex)
            {
                return new WebhookResult(WebhookOutcome.Unavailable,
                    Detail: Address.Scrub($"no answer from Discord ({ex.Message})"));
            }
            catch (TaskCanceledException) when (!cancel.IsCancellationRequested)
            {
                return new WebhookResult(WebhookOutcome.Unavailable, Detail: "Discord did not answer in time");
            }

            using (response)
            {
                // The bucket is noted before the status is looked at, so a 429 or an error that
                // spent the bucket still holds back the next send.
                NoteBucket(response);

                var status = (int)response.StatusCode;
                if (status is >= 200 and < 300)
                {
                    return await SucceededAsync(kind, response, cancel);
                }

                // The body is read before the 429 branch because Discord's retry_after there can
                // be finer than the header's whole seconds.
                var error = await ErrorAsync(response, cancel);

                if (status == 429)
                {
                    var wait = RetryAfter(response, error) ?? DefaultWait;

                    // A wait over LongestWait, or a fourth 429 in a row, goes back as RateLimited;
                    // e.g. a 429 asking for 75 seconds is handed back at once, with no retry.
                    if (wait <= LongestWait && tooMany < MostTooManyInARow)
                    {
                        await delay(wait, cancel);
                        // The count grows only on 429s, so a success ends the run and a later call
                        // starts again from zero.
                        ++tooMany;

                        continue;
                    }

                    return new WebhookResult(WebhookOutcome.RateLimited, RetryAfter: wait,
                        Detail: "Discord asked for a wait of " + Seconds(wait));
                }

                // A 404 with code 10008 on an edit or a delete means only that message is gone;
                // any other 404 falls through to the webhook being dead.
                if (status == 404 && kind is Kind.Edit or Kind.Delete && error.Code == UnknownMessage)
                {
                    return new WebhookResult(WebhookOutcome.MessageGone, Detail: "the message is no longer in Discord");
                }

                if (status is 401 or 403 or 404)
                {
                    return new WebhookResult(WebhookOutcome.WebhookDead,
                        Detail: Address.Scrub(DeadReason(status, error)));
                }

                if (status >= 500)
                {
                    return new WebhookResult(WebhookOutcome.Unavailable,
                        Detail: $"Discord had trouble ({status})");
                }

                // Any other 4xx, such as a 400 for bad content, is not retried, since sending it
                // again would get the same answer.
                return new WebhookResult(WebhookOutcome.Refused,
                    Detail: Address.Scrub($"Discord refused it ({status}{(error.Code is { } code ? $", code {code}" : "")}: {error.Message ?? "no reason given"})"));
            }
        }
    }

    private static async Task<WebhookResult> SucceededAsync(Kind kind, HttpResponseMessage response, CancellationToken cancel)
    {
        if (kind is Kind.Edit or Kind.Delete)
        {
            return new WebhookResult(WebhookOutcome.Ok);
        }

        // Post and Check answer with a JSON object.
        string? id = null;
        try
        {
            // A post answers with the new message's id and a check with the webhook's name; an
            // edit or delete's body is never read.
            using var document = JsonDocument.Parse(await response.Content.ReadAsStreamAsync(cancel));
            var wanted = kind == Kind.Post ? "id" : "name";

            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty(wanted, out var value)
                && value.ValueKind == JsonValueKind.String)
            {
                id = value.GetString();
            }
        }
        catch (JsonException)
        {
            // A 2xx that is not JSON carries no id or name.
        }

        // A post that succeeds with no id is treated as unavailable, because without an id the
        // message could never be edited or deleted.
        return kind == Kind.Post
            ? id is { Length: > 0 }
                ? new WebhookResult(WebhookOutcome.Ok, Id: id)
                : new WebhookResult(WebhookOutcome.Unavailable, Detail: "Discord's answer to a post had no message id")
            : new WebhookResult(WebhookOutcome.Ok, Name: id ?? "");
    }

    private static string DeadReason(int status, DiscordError error) => error.Code switch
    {
        UnknownWebhook => "Discord has no such webhook: it was deleted, or the address is wrong. Paste a new address.",

        InvalidWebhookToken => "Discord refused the webhook's token: the address is wrong or was changed. " +
                               "Paste a new address.",

        _ => $"Discord refused the webhook ({status}" +
             (error.Message is { } message ? ": " + message : "") + "). Paste a new address.",
    };

    /// <summary>
    /// The bucket's own answer, when it has spent the last one: nothing is sent again
    /// until it has reset.
    /// </summary>
    private void NoteBucket(HttpResponseMessage response)
    {
        // Only a bucket with none left sets the hold; e.g. Remaining "0" and Reset-After "1.5"
        // keep every send back for 1.5 seconds from now.
        if (Header(response, "X-RateLimit-Remaining") == "0" &&
            double.TryParse(Header(response, "X-RateLimit-Reset-After"), NumberStyles.Float, CultureInfo.InvariantCulture, out var resetAfter) &&
            resetAfter > 0)
        {
            notBefore = clock() + TimeSpan.FromSeconds(resetAfter);
        }
    }

    /// <summary>
    /// What a 429 said: the Retry-After header or the body's fractional one, whichever
    /// is the more: rounding Discord's up by a hair costs a share of a second, but
    /// rounding it down only meets another 429.
    /// </summary>
    private static TimeSpan? RetryAfter(HttpResponseMessage response, DiscordError error)
    {
        var fromHeader = response.Headers.RetryAfter?.Delta;
        // Retry-After that is not whole seconds does not come through as a Delta, so it is parsed
        // here as a number.
        if (fromHeader is null && double.TryParse(Header(response, "Retry-After"), NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
        {
            fromHeader = TimeSpan.FromSeconds(seconds);
        }

        var fromBody = error.RetryAfter is { } bodySeconds ? TimeSpan.FromSeconds(bodySeconds) : (TimeSpan?)null;

        if (fromHeader is null)
        {
            // A wait of zero or less counts as no answer, and the caller then falls back on
            // DefaultWait.
            return fromBody > TimeSpan.Zero ? fromBody : null;
        }

        if (fromBody is null)
        {
            return fromHeader.Value > TimeSpan.Zero ? fromHeader : null;
        }

        // Header 2 and body 1.2 choose 2 seconds: the longer one is always kept.
        var chosen = fromHeader.Value > fromBody.Value ? fromHeader.Value : fromBody.Value;

        return chosen > TimeSpan.Zero ? chosen : null;
    }

    private static string? Header(HttpResponseMessage response, string name) =>
        response.Headers.TryGetValues(name, out var values) ? values.FirstOrDefault() : null;

    private static async Task<DiscordError> ErrorAsync(HttpResponseMessage response, CancellationToken cancel)
    {
        try
        {
            // An error body that is not a JSON object leaves code, message and retry_after all
            // null.
            using var document = JsonDocument.Parse(await response.Content.ReadAsStreamAsync(cancel));
            var root = document.RootElement;

            if (root.ValueKind != JsonValueKind.Object)
            {
                return new DiscordError(null, null, null);
            }

            return new DiscordError(
                root.TryGetProperty("code", out var code) && code.ValueKind == JsonValueKind.Number && code.TryGetInt32(out var number) ? number : null,
                root.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.String ? message.GetString() : null,
                root.TryGetProperty("retry_after", out var retry) && retry.ValueKind == JsonValueKind.Number ? retry.GetDouble() : null);
        }
        catch (JsonException)
        {
            // No JSON answer we can use; the status on it speaks for itself.
            return new DiscordError(null, null, null);
        }
    }

    private static string Seconds(TimeSpan span) =>
        span.TotalSeconds < 90 ? $"{Math.Ceiling(span.TotalSeconds)} seconds" : $"{Math.Ceiling(span.TotalMinutes)} minutes";

    /// <summary>What Discord says when the webhook or the message is not there to be had.</summary>
    public const int UnknownMessage = 10008;

    public const int UnknownWebhook = 10015;
    public const int InvalidWebhookToken = 50027;

    private enum Kind
    {
        Post,
        Edit,
        Delete,
        Check,
    }

    private sealed record DiscordError(int? Code, string? Message, double? RetryAfter);
}
