/*
 * Runs the real WebhookClient over HTTP against a WebhookStandIn on loopback, sending requests
 * there through the API-root environment variable. The test checks check, post, edit and delete, a
 * repeated delete, and a webhook the server does not know.
 */
using System.Net;
using System.Net.Sockets;
using GuildheimCompanion.Core.Discord;
using GuildheimCompanion.Stubs;

// The API root is read from the environment, which the test below sets for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GuildheimCompanion.Tests;

public sealed class StandInTests
{
    [Fact]
    public async Task The_webhook_client_posts_edits_and_deletes_at_the_stand_in()
    {
        // Port 0 lets the system pick a free port. The listener is stopped so that WebhookStandIn
        // can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var hook = WebhookStandIn.NewWebhook();
        using var standIn = new WebhookStandIn(port, [hook]);
        standIn.Start();
        Environment.SetEnvironmentVariable(WebhookAddress.ApiRootVariable, $"http://127.0.0.1:{port}/api");
        try
        {
            using var http = new HttpClient();
            // The link names discord.com, but requests go to the root set in the variable.
            WebhookAddress.TryParse("https://discord.com/api/webhooks/" + hook, out var address, out _);
            var client = new WebhookClient(address!, http);

            Assert.True((await client.CheckAsync()).IsOk);
            var posted = await client.PostAsync("hello <@everyone>");
            Assert.True(posted.IsOk);
            Assert.Equal(posted.Id, Assert.Single(standIn.Messages).Id);
            Assert.True((await client.EditAsync(posted.Id!, "changed")).IsOk);
            Assert.Equal("changed", standIn.Messages[0].Content);
            Assert.True((await client.DeleteAsync(posted.Id!)).IsOk);
            Assert.Empty(standIn.Messages);
            // Deleting the same message again reports MessageGone.
            Assert.Equal(WebhookOutcome.MessageGone, (await client.DeleteAsync(posted.Id!)).Outcome);

            // A new webhook id that was not given to the server comes back WebhookDead.
            WebhookAddress.TryParse("https://discord.com/api/webhooks/" + WebhookStandIn.NewWebhook(), out var unknown, out _);
            var dead = await new WebhookClient(unknown!, http).PostAsync("nobody");
            Assert.Equal(WebhookOutcome.WebhookDead, dead.Outcome);
            Assert.Contains("no such webhook", dead.Detail);
        }
        finally
        {
            // Clearing the variable keeps later tests on the normal API root.
            Environment.SetEnvironmentVariable(WebhookAddress.ApiRootVariable, null);
        }
    }
}
