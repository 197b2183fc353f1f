using System;
using System.Collections.Generic;
using System.Linq;
using GuildheimCompanion.Core.Outbox;

namespace GuildheimCompanion.Core.Record;

/// <summary>
/// Works out what to send for one guild: what is new, what was edited, what was cancelled.
/// </summary>
public static class Planner
{
    /// <summary>
    /// How long a post is remembered once it has disappeared from the outbox.
    /// </summary>
    public static readonly TimeSpan ForgetAfter = TimeSpan.FromDays(30);

    /// <summary>
    /// Works out one guild's plan and updates the record in step: ids, kinds, times, baselines and
    /// forgetting are written here, while message ids and texts are written only once results come
    /// back.
    /// </summary>
    public static GuildPlan Plan(GuildSection section, GuildRecord record, StartMode mode, DateTimeOffset now)
    {
        // Problems already found in the section come first, ahead of the warnings added below.
        var warnings = new List<string>(section.Problems);
        if (section.Others.Count > 0)
        {
            warnings.Add(string.Join(", ", section.Others) + " " +
                         (section.Others.Count == 1 ? "has" : "have") +
                         " it on too: every raid would be posted more than once");
        }

        // An outbox written before the last one read would undo newer state, so it is refused
        // whole and the record is left as it was.
        if (record.Started && section.Written < record.LastWritten)
        {
            warnings.Add("this outbox is older than one already read, so nothing from it is sent");
            return new GuildPlan(section.Key, Array.Empty<SendAction>(), warnings, Stale: true);
        }

        if (!record.Started)
        {
            record.Started = true;
            // Starting from here takes every post already in the outbox as posted, so the first
            // run sends nothing.
            if (mode == StartMode.FromNow)
            {
                foreach (var post in section.Posts)
                {
                    if (!record.Posts.ContainsKey(post.Id))
                    {
                        record.Posts[post.Id] = new SentPost
                        {
                            Kind = post.Kind, At = post.At, Cancelled = post.Cancelled,
                            Baseline = true, Parts = post.Parts.Select(text => new SentPart { Text = text }).ToList(),
                            LastSeen = now
                        };
                    }
                }
                // Max keeps the mark from ever moving backwards.
                record.LastWritten = Math.Max(record.LastWritten, section.Written);
                return new GuildPlan(section.Key, Array.Empty<SendAction>(), warnings, Stale: false);
            }
        }

        var actions = new List<SendAction>();
        var present = new HashSet<string>(StringComparer.Ordinal);

        foreach (var post in section.Posts)
        {
            present.Add(post.Id);
            // A post never seen before gets an empty entry, with no parts, so it falls to the
            // repost branch and is posted whole.
            if (!record.Posts.TryGetValue(post.Id, out var sent))
            {
                sent = new SentPost();
                record.Posts[post.Id] = sent;
                if (post.Cancelled)
                {
                    // A cancellation seen for the first time is taken as already there, so it
                    // is only posted once its text changes.
                    sent.Baseline = true;
                    sent.Parts = post.Parts.Select(text => new SentPart { Text = text }).ToList();
                }
            }

            sent.Kind = post.Kind;
            sent.At = post.At;
            sent.LastSeen = now;
            sent.GoneSince = null;
            // A post whose message was removed by hand is still tracked but never touched again.
            if (sent.DeletedInDiscord) continue;

            var texts = post.Parts;
            if (sent.Baseline)
            {
                // A baseline has no message ids, so any change can only be sent as a fresh post.
                if (!SameTexts(sent, texts)) PostAll(actions, section.Key, post);
            }
            else if (sent.IsComplete && texts.Count <= sent.Parts.Count)
            {
                // Only changed parts are edited; parts past the new end are deleted.
                for (var part = 0; part < texts.Count; part++)
                {
                    var sentPart = sent.Parts[part];
                    if (sentPart.Text != texts[part])
                        actions.Add(new EditPart(section.Key, post.Id, part, sentPart.MessageId, texts[part]));
                }
                // Example: three parts sent, two now wanted: parts 0 and 1 are compared and part 2
                // is deleted.
                for (var part = texts.Count; part < sent.Parts.Count; part++)
                    actions.Add(new DeleteMessage(section.Key, post.Id, part, sent.Parts[part].MessageId));
            }
            else
            {
                // A post with messages missing, or one that grew: every message still standing
                // is deleted and the whole post is posted again.
                for (var part = 0; part < sent.Parts.Count; part++)
                {
                    // Null parts are gaps left by deletes, and nothing is left of them to remove.
                    if (sent.Parts[part]?.MessageId is { } lost)
                        actions.Add(new DeleteMessage(section.Key, post.Id, part, lost));
                }
                PostAll(actions, section.Key, post);
            }

            // Written after the actions are chosen.
            sent.Cancelled = post.Cancelled;
        }

        // Copied with ToList so entries can be removed while looping.
        foreach (var (id, sent) in record.Posts.ToList())
        {
            if (present.Contains(id)) continue;
            // The first absence is kept, so the clock is not restarted on later runs.
            sent.GoneSince ??= now;
            // Forgotten only slowly: a post that comes back after a fortnight spent behind an
            // outage is still recognised, while the list still cannot grow without end.
            if (now - sent.GoneSince.Value >= ForgetAfter)
                record.Posts.Remove(id);
        }

        // Reached on the first run in every mode but starting from here, and on every later run.
        record.LastWritten = Math.Max(record.LastWritten, section.Written);
        return new GuildPlan(section.Key, actions, warnings, Stale: false);
    }

    private static void PostAll(List<SendAction> actions, string guildKey, OutboxPost post)
    {
        for (var part = 0; part < post.Parts.Count; part++)
            actions.Add(new PostPart(guildKey, post.Id, part, post.Parts.Count, post.Parts[part]));
    }

    /// <summary>
    /// Gaps compare as null, so a post with a deleted part never matches its full text.
    /// </summary>
    private static bool SameTexts(SentPost sent, IReadOnlyList<string> texts) =>
        sent.Parts.Count == texts.Count && sent.Parts.Select(p => p?.Text).SequenceEqual(texts);
}
