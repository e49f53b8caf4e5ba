/*
 * Groups recognition entries into meeting-record paragraphs and turns each group into a single
 * original text and a single translation text. Compose sorts the entries and splits them into
 * groups, Build makes one paragraph per group, and ComposeTrack runs separately over each language
 * side. ComposeTrack joins the entries' texts, drops any exact overlap where one entry's text ends
 * and the next begins, and tracks how many leading characters are confirmed. A paragraph counts as
 * final only when both sides are final.
 */
using System.Globalization;
using System.Linq;
using System.Text;

namespace PCSubtitle.Core.Subtitles;

/// <summary>
/// Converts recognition updates into meeting-record prose. Live recognition may
/// revise a phrase, so only appended text is exposed as immutable.
/// </summary>
public static class InterpretationMeetingRecordParagraphComposer
{
    public const int MaximumEntriesPerParagraph = 6;

    /// <summary>
    /// The gap is measured from the previous entry in the group, not from the first one, so a
    /// steady stream of entries can stay in one paragraph until the entry cap is reached.
    /// </summary>
    public static readonly TimeSpan ParagraphGap = TimeSpan.FromSeconds(8);

    public static IReadOnlyList<InterpretationMeetingRecordParagraph> Compose(
        IEnumerable<InterpretationTranscriptEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);

        // Sequence id breaks ties between equal timestamps, so entries always group in the same
        // order.
        var ordered = entries
            .OrderBy(entry => entry.Timestamp)
            .ThenBy(entry => entry.SequenceId)
            .ToArray();
        if (ordered.Length == 0) return Array.Empty<InterpretationMeetingRecordParagraph>();

        var paragraphs = new List<InterpretationMeetingRecordParagraph>();
        var current = new List<InterpretationTranscriptEntry>(MaximumEntriesPerParagraph);
        foreach (var entry in ordered)
        {
            // Example: entries at 0 s, 5 s and 14 s give the paragraphs [0 s, 5 s] and [14 s],
            // because 14 − 5 = 9 s is at least the 8 s gap. A seventh entry always starts a new
            // paragraph, whatever the timing.
            var startsNewParagraph = current.Count >= MaximumEntriesPerParagraph ||
                (current.Count > 0 &&
                    entry.Timestamp - current[^1].Timestamp >= ParagraphGap);
            if (startsNewParagraph)
            {
                paragraphs.Add(Build(current));
                current.Clear();
            }

            current.Add(entry);
        }

        // The group is never empty when Build is called, because a flush only happens once an
        // entry has been added, so Build can read entries[0] and entries[^1] without checks.
        if (current.Count > 0) paragraphs.Add(Build(current));
        return paragraphs;
    }

    public static string FormatTimeRange(DateTimeOffset startLocal, DateTimeOffset endLocal)
    {
        var start = startLocal.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        // Equal instants show a single time. Otherwise the output looks like "09:15:02–09:15:40",
        // in each offset's own clock time.
        if (startLocal == endLocal) return start;
        return start + "–" + endLocal.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
    }

    private static InterpretationMeetingRecordParagraph Build(
        List<InterpretationTranscriptEntry> entries)
    {
        var original = ComposeTrack(
            entries,
            entry => entry.Original,
            entry => entry.OriginalIsFinal,
            entry => entry.OriginalDisplayStableLength);
        var translation = ComposeTrack(
            entries,
            entry => entry.Translation,
            entry => entry.TranslationIsFinal,
            entry => entry.TranslationDisplayStableLength);

        return new InterpretationMeetingRecordParagraph(
            entries[0].SequenceId,
            entries[0].Timestamp,
            entries[^1].Timestamp,
            entries.Select(entry => entry.SequenceId).ToArray(),
            original.Text,
            original.ConfirmedLength,
            original.IsFinal,
            translation.Text,
            translation.ConfirmedLength,
            translation.IsFinal);
    }

    /// <summary>
    /// A track is final only if it has some text and no in-progress entry was seen. A side where
    /// every entry has empty text is therefore never final, and its paragraph stays partial.
    /// </summary>
    private static ComposedTrack ComposeTrack(
        IEnumerable<InterpretationTranscriptEntry> entries,
        Func<InterpretationTranscriptEntry, string> textSelector,
        Func<InterpretationTranscriptEntry, bool> finalSelector,
        Func<InterpretationTranscriptEntry, int> stableLengthSelector)
    {
        var text = new StringBuilder();
        var confirmedLength = 0;
        var seenInProgressEntry = false;
        var hasContent = false;

        foreach (var entry in entries)
        {
            var next = textSelector(entry);
            if (string.IsNullOrEmpty(next)) continue;
            hasContent = true;

            // Recognizer punctuation, sentence case and spacing often revise
            // slightly between the tail of one final and the head of the next.
            // The meeting record has no "delete previous display" operation, so
            // remove only this exact boundary overlap before appending.
            var overlap = BoundaryOverlapLength(text, next);
            // An entry fully covered by the existing tail adds nothing. Its final or in-progress
            // flag is also skipped, so it neither confirms text nor stops confirmation.
            if (overlap == next.Length) continue;
            var addition = next[overlap..];
            var additionStart = text.Length;
            if (SubtitleTextBoundary.NeedsSeparator(text.ToString(), addition))
                text.Append(' ');
            var payloadStart = text.Length;

            text.Append(addition);
            // Example: the text so far is 20 characters and a separator is added, so the addition
            // starts at 21. An in-progress entry with no overlap and stable length 5 sets
            // confirmed to 26. With stable length 0, confirmed falls back to 20, so the separator
            // itself is not confirmed.
            if (!seenInProgressEntry)
            {
                if (finalSelector(entry))
                {
                    // A final entry confirms everything appended so far.
                    confirmedLength = text.Length;
                }
                else
                {
                    // The stable length counts from the start of the whole entry text, so the
                    // overlap is subtracted to measure it inside the appended addition only.
                    var stable = stableLengthSelector(entry) - overlap;
                    var payloadConfirmed = Math.Clamp(stable, 0, addition.Length);
                    confirmedLength = payloadConfirmed == 0
                        ? additionStart
                        : payloadStart + payloadConfirmed;
                    // After the first in-progress entry the confirmed length
                    // no longer advances.
                    seenInProgressEntry = true;
                }
            }
        }

        return new ComposedTrack(
            text.ToString(),
            confirmedLength,
            hasContent && !seenInProgressEntry);
    }

    /// <summary>
    /// Returns the longest matching boundary, because lengths are tried from longest to shortest.
    /// Example: existing "We approved the budget plan" and next "The budget plan passed" match at
    /// length 15 ("the budget plan", ignoring case), leaving " passed" to append.
    /// </summary>
    private static int BoundaryOverlapLength(StringBuilder existing, string next)
    {
        var maximum = Math.Min(existing.Length, next.Length);
        for (var length = maximum; length >= 4; length--)
        {
            if (IsMeaningfulOverlap(existing, next, length))
            {
                // Short revisions can legitimately share a few ASCII letters;
                // require the exact case-folded boundary equality to match.
                var exact = true;
                var existingStart = existing.Length - length;
                for (var offset = 0; offset < length; offset++)
                {
                    if (char.ToUpperInvariant(existing[existingStart + offset]) !=
                        char.ToUpperInvariant(next[offset]))
                    {
                        exact = false;
                        break;
                    }
                }

                if (exact) return length;
            }
        }

        return 0;
    }

    private static bool IsMeaningfulOverlap(StringBuilder existing, string next, int length)
    {
        var containsCjk = false;
        var meaningfulCount = 0;
        var existingStart = existing.Length - length;
        for (var offset = 0; offset < length; offset++)
        {
            var character = existing[existingStart + offset];
            if (char.IsLetterOrDigit(character)) meaningfulCount++;
            // Only the existing tail is checked for characters in the U+3400–U+9FFF CJK ideograph
            // range. When any are present, the needed count of letters or digits drops from 10 to
            // 4.
            containsCjk |= character is >= '\u3400' and <= '\u9fff';
        }

        if (meaningfulCount < (containsCjk ? 4 : 10)) return false;

        // The overlap must not begin or end in the middle of a word.
        var existingStandsAlone =
            existingStart == 0 || !char.IsLetterOrDigit(existing[existingStart - 1]);
        // On the next side, the overlap is word-aligned if it covers all of next, or if the
        // character after it or its own last character is not a letter or digit.
        var nextStandsAlone =
            length == next.Length ||
            !char.IsLetterOrDigit(next[length]) ||
            !char.IsLetterOrDigit(next[length - 1]);
        return existingStandsAlone && nextStandsAlone;
    }

    private sealed record ComposedTrack(
        string Text,
        int ConfirmedLength,
        bool IsFinal);
}
