/*
 * Builds the list of text actions offered for a clip and turns the clip's text into bounded input
 * for them. AIAction.For picks a fixed list by content kind, and code gets one extra action.
 * AIInput.From rejects clips that are not text, are flagged sensitive or are blank. It then trims
 * the text to at most 6,000 text elements and 20,000 UTF-8 bytes and screens the result again for
 * sensitive data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Kept.Core;

internal sealed record AIAction(string Title, string Instruction)
{
    internal static IReadOnlyList<AIAction> For(ContentKind kind) =>
        kind == ContentKind.Code ? CodeActions : TextActions;

    private static readonly AIAction[] TextActions =
    {
        new("Summarize", "Summarize the text in a few short sentences."),
        new("Rewrite", "Rewrite the text clearly and naturally. Keep its meaning and tone."),
        new("Fix Spelling & Grammar", "Correct spelling, grammar and punctuation. Preserve the meaning and tone."),
        new("Make Formal", "Rewrite the text in a polite, professional tone."),
        new("Make Casual", "Rewrite the text in a relaxed, friendly tone."),
        new("Make Shorter", "Make the text about half as long while keeping the key points."),
        new("Turn into Bullet Points", "Turn the text into a concise list using a hyphen for each bullet."),
        new("List Tasks", "List the tasks and action items as bullets. If there are none, say so in the input language."),
        new("Find Dates & Addresses", "List the dates, times, places and postal addresses, one per line. If there are none, say so in the input language."),
    };

    /// <summary>
    /// Code actions are the text actions plus one appended entry, so both lists share the same
    /// first nine entries in the same order.
    /// </summary>
    private static readonly AIAction[] CodeActions = TextActions
        .Append(new AIAction("Explain Code", "Explain what this code does in plain language."))
        .ToArray();
}

internal readonly record struct AIInput(string Text, bool Truncated)
{
    internal const int CharacterLimit = 6_000;
    internal const int ByteLimit = 20_000;
    private const int TokenBackoff = 256;

    internal static AIInput? From(Clip clip)
    {
        if (clip.Type != ClipType.Text || clip.Sensitive is not null
            || string.IsNullOrWhiteSpace(clip.Text))
            return null;

        // Bound the scanned prefix first: one unit past the byte limit is enough to
        // tell whether the limit was exceeded.
        var trimmed = clip.Text.TrimStart();
        var scanned = trimmed.Substring(0, Math.Min(trimmed.Length, ByteLimit + 1));

        var e = StringInfo.GetTextElementEnumerator(scanned);
        var end = 0;
        var byteCount = 0;
        // The loop counts whole text elements rather than chars, so a surrogate pair or combining
        // sequence is never split, and end only moves forward when the whole element fits.
        for (var i = 0; i < CharacterLimit && e.MoveNext(); i++)
        {
            byteCount += Encoding.UTF8.GetByteCount(e.GetTextElement());
            if (byteCount > ByteLimit) break;
            end = e.ElementIndex + e.GetTextElement().Length;
        }
        // Truncated is true only when some non-whitespace text remains after end, so trailing
        // blanks alone never count as a cut.
        var cut = !trimmed.AsSpan(end).IsWhiteSpace();

        // Don't split a word in half. Back off to the last white space, but only
        // if that costs little — a giant token still produces a full prompt.
        if (cut && end < scanned.Length && !char.IsWhiteSpace(scanned[end]))
        {
            // The search looks back at most 256 chars: with end at 6,000 and the nearest space at
            // 5,700, no space is found and the cut stays mid-word.
            var backoff = end - TokenBackoff;
            for (var i = end - 1; i >= backoff && i > 0; i--)
                if (char.IsWhiteSpace(scanned[i])) { end = i; break; }
        }

        var input = scanned.Substring(0, end).TrimEnd();
        // The check runs again on the trimmed result, so the returned text itself is screened for
        // sensitive data.
        return input.Length > 0 && SensitiveData.Detect(input) is null
            ? new AIInput(input, cut) : null;
    }
}
