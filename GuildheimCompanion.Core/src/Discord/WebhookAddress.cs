using System.Diagnostics.CodeAnalysis;
using GuildheimCompanion.Core.Record;

namespace GuildheimCompanion.Core.Discord;

/// <summary>
/// A Discord webhook's address, as pasted from Discord. Its token lets anyone post, so it is shown only masked.
/// </summary>
public sealed class WebhookAddress
{
    /// <summary>Points the API root elsewhere, for instance at the stand-in in stubs/.</summary>
    public const string ApiRootVariable = "GUILDHEIM_DISCORD_API";

    public const string DefaultApiRoot = "https://discord.com/api";

    private static readonly string[] Hosts = ["discord.com", "discordapp.com", "ptb.discord.com", "canary.discord.com"];

    private WebhookAddress(string fullAddress, string id, string token)
    {
        FullAddress = fullAddress;
        Id = id;
        Token = token;
    }

    public string Id { get; }

    private string Token { get; }

    /// <summary>The address as it was pasted, which the settings keep.</summary>
    public string FullAddress { get; }

    /// <summary>What requests go to: the API root, then /webhooks/id/token.</summary>
    public string ApiBase =>
        (Environment.GetEnvironmentVariable(ApiRootVariable) is { Length: > 0 } root ? root : DefaultApiRoot).TrimEnd('/')
        + $"/webhooks/{Id}/{Token}";

    /// <summary>The address with its token hidden.</summary>
    public string Masked => $"…/webhooks/{Id}/{Token[..4]}…";

    /// <summary>Hides the token wherever it appears in <paramref name="text"/>.</summary>
    public string Scrub(string text) => text.Replace(Token, "…", StringComparison.Ordinal);

    public override string ToString() => Masked;

    public static bool TryParse(string? text, [NotNullWhen(true)] out WebhookAddress? address, out string why)
    {
        address = null;
        text = text?.Trim();
        if (string.IsNullOrEmpty(text))
        {
            why = "nothing was pasted";
            return false;
        }
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            why = "that is not a link";
            return false;
        }
        if (!Hosts.Contains(uri.Host, StringComparer.OrdinalIgnoreCase))
        {
            why = "that is not a link to Discord";
            return false;
        }
        var shape = WebhookPath.Shape().Match(uri.AbsolutePath);
        if (!shape.Success)
        {
            why = "that is a link to Discord, but not to a webhook: use Copy Webhook URL";
            return false;
        }
        address = new WebhookAddress(text, shape.Groups["id"].Value, shape.Groups["token"].Value);
        why = "";
        return true;
    }
}
