using GuildheimCompanion.Core.Discord;
using GuildheimCompanion.Core.Record;

namespace GuildheimCompanion.Core.Sending;

/// <summary>
/// How long to wait before trying again, one step longer after every failure: one minute first, then growing to a quarter of an
/// hour.
/// </summary>
public sealed class RetrySchedule
{
    private static readonly TimeSpan[] Waits = [
        TimeSpan.FromMinutes(1),
        TimeSpan.FromMinutes(2),
        TimeSpan.FromMinutes(4),
        TimeSpan.FromMinutes(8),
        TimeSpan.FromMinutes(15),
    ];

    private int failures;

    public TimeSpan NextWait()
    {
        var wait = Waits[Math.Min(failures, Waits.Length - 1)];
        failures++;
        return wait;
    }

    /// <summary>Called when a pass went through without a failure, so the next failure starts the schedule again.</summary>
    public void Succeeded() => failures = 0;
}

/// <summary>
/// What one pass did, with a line for each message it sent, removed or gave up on.
/// </summary>
public sealed record PassReport(
    string GuildKey,
    PassOutcome Outcome,
    int Posted,
    int Edited,
    int Removed,
    IReadOnlyList<string> Lines,
    TimeSpan? RetryAfter = null,
    string? Problem = null)
{
    /// <summary>Whether the pass put anything into Discord.</summary>
    public bool Sent => Posted + Edited + Removed > 0;
}

public static class Sender
{
    /// <summary>
    /// Carries out one plan, in order, and stops at the first message that cannot be sent; the next pass covers what was left.
    ///
    /// <para>A message that Discord refuses is given up on for this pass, and the other messages of its post are skipped; it is tried
    /// again when the file next changes.</para>
    ///
    /// <para><paramref name="recorded"/> is called every time the record was changed by a message that was sent.</para>
    /// </summary>
    public static async Task<PassReport> RunAsync(
        GuildPlan plan,
        GuildRecord record,
        IWebhook webhook,
        Action? recorded = null,
        CancellationToken cancel = default)
    {
        var lines = new List<string>();
        var posted = 0;
        var edited = 0;
        var removed = 0;
        // Posts Discord refused in this pass, so their remaining messages are not tried again.
        var refused = new HashSet<string>(StringComparer.Ordinal);

        PassReport Report(PassOutcome outcome, TimeSpan? retryAfter = null, string? problem = null) =>
            new(plan.GuildKey, outcome, posted, edited, removed, lines, retryAfter, problem);

        // A plan made before the file in the record changed is left to the next pass of this guild.
        if (plan.Stale)
            return Report(PassOutcome.Finished);

        foreach (var action in plan.Actions)
        {
            if (refused.Contains(action.PostId))
                continue;

            var result = action switch
            {
                PostPart part => await webhook.PostAsync(part.Text, cancel),
                EditPart part => await webhook.EditAsync(part.MessageId, part.Text, cancel),
                DeleteMessage delete => await webhook.DeleteAsync(delete.MessageId, cancel),

                // Every plan comes from the planner, which knows of no other sort of message.
                _ => throw new ArgumentException(
                    "an action this program does not know: " + action.GetType().Name, nameof(plan)),
            };

            switch (result.Outcome)
            {
                case WebhookOutcome.Ok:
                    Recorder.Apply(record, action, action is PostPart
                        ? ActionResult.Posted(result.Id!)
                        : ActionResult.Done);
                    recorded?.Invoke();
                    switch (action)
                    {
                        case PostPart part:
                            posted++;
                            lines.Add(part.TotalParts == 1
                                ? "posted " + part.PostId
                                : $"posted {part.PostId}, part {part.Part + 1} of {part.TotalParts}");
                            break;
                        case EditPart part:
                            edited++;
                            lines.Add($"edited {part.PostId}, part {part.Part + 1}");
                            break;
                        default:
                            removed++;
                            lines.Add("removed a message of " + action.PostId);
                            break;
                    }
                    break;

                case WebhookOutcome.MessageGone when action is EditPart:
                    // Discord no longer has the message this part was going to change, for instance because someone deleted it.
                    Recorder.Apply(record, action, ActionResult.MessageGone);
                    recorded?.Invoke();
                    lines.Add(action.PostId + ": a message of it was deleted in Discord, so it is not posted again");
                    break;

                case WebhookOutcome.MessageGone when action is DeleteMessage:
                    Recorder.Apply(record, action, ActionResult.Done);
                    recorded?.Invoke();
                    lines.Add("a message of " + action.PostId + " was already gone from Discord");
                    break;

                case WebhookOutcome.MessageGone:
                case WebhookOutcome.Refused:
                    refused.Add(action.PostId);
                    lines.Add(action.PostId + " not sent: " + (result.Detail ?? "Discord refused it")
                        + "; it is tried again when the file next changes");
                    break;

                case WebhookOutcome.WebhookDead:
                    lines.Add("stopped: " + result.Detail);
                    return Report(PassOutcome.WebhookDead, problem: result.Detail);

                case WebhookOutcome.RateLimited:
                    lines.Add("stopped: " + result.Detail);
                    return Report(PassOutcome.RateLimited, result.RetryAfter, result.Detail);

                default:
                    lines.Add("stopped: " + (result.Detail ?? "no answer from Discord"));
                    return Report(PassOutcome.Unavailable, problem: result.Detail);
            }
        }

        return Report(PassOutcome.Finished);
    }
}
