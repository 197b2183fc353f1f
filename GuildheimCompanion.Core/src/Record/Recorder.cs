/*
 * Folds the reported result of one send action back into a guild record, so the next planning pass
 * compares against the messages that were actually posted. Posting a part stores the new message
 * id and text in that part's slot. An edit updates the stored text, or marks the whole post as
 * deleted when the message is gone. A delete clears the slot and trims empty slots from the end.
 */
using System;
using System.Collections.Generic;

namespace GuildheimCompanion.Core.Record;

/// <summary>
/// Relates one of the actions the program has just been told its result for back to the guild
/// record.
/// </summary>
public static class Recorder
{
    public static void Apply(GuildRecord record, SendAction action, ActionResult result)
    {
        // A result can arrive for a post the record has already forgotten, so a fresh entry is
        // made to keep it.
        if (!record.Posts.TryGetValue(action.PostId, out var sent))
        {
            sent = new SentPost();
            record.Posts[action.PostId] = sent;
        }

        switch (action)
        {
            case PostPart post:
                if (result.Status != ActionStatus.Done || result.MessageId is null)
                    throw new ArgumentException("a new message needs the id Discord gave it", nameof(result));
                // For example, three stored slots and TotalParts 2 drops the last slot; zero slots
                // gives two nulls, and the unposted one stays null until its own result arrives.
                Resize(sent.Parts, post.TotalParts);
                sent.Parts[post.Part] = new SentPart { MessageId = result.MessageId, Text = post.Text };
                // Once cleared, later plans edit changed parts by message id instead of reposting
                // the whole post.
                sent.Baseline = false;
                break;
            case EditPart edit:
                if (result.Status == ActionStatus.MessageGone)
                {
                    // The planner skips a post flagged this way on every later run.
                    sent.DeletedInDiscord = true;
                }
                else if (edit.Part < sent.Parts.Count
                         && sent.Parts[edit.Part] is { } edited
                         && edited.MessageId == edit.MessageId)
                {
                    edited.Text = edit.Text;
                }
                // An edit that names a part or an id the record no longer has is dropped.
                break;
            case DeleteMessage delete:
                // The id check means a slot already refilled by a newer message is left alone.
                if (delete.Part < sent.Parts.Count && sent.Parts[delete.Part]?.MessageId == delete.MessageId)
                {
                    sent.Parts[delete.Part] = null;
                }
                // Trailing gaps carry no meaning.
                while (sent.Parts.Count > 0 && sent.Parts[^1] is null)
                    sent.Parts.RemoveAt(sent.Parts.Count - 1);
                break;
            default:
                throw new ArgumentException("an action this program does not know: " + action.GetType().Name, nameof(action));
        }
    }

    private static void Resize(List<SentPart?> parts, int count)
    {
        if (parts.Count > count)
            parts.RemoveRange(count, parts.Count - count);
        while (parts.Count < count)
            parts.Add(null);
    }
}
