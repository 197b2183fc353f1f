using System.Text.RegularExpressions;

namespace GuildheimCompanion.Core.Record;

/// <summary>
/// The shape of the path of a Discord webhook's address, with its id and its token.
/// </summary>
public static partial class WebhookPath
{
    [GeneratedRegex(@"^/api/(?:v\d+/)?webhooks/(?<id>\d{15,21})/(?<token>[A-Za-z0-9_\-]{20,200})/?$")]
    internal static partial Regex Shape();
}
