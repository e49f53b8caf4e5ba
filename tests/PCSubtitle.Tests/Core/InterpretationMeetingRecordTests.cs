/*
 * Checks the meeting-record view from end to end. Events pushed into an
 * InterpretationDisplayComposer become transcript entries. The partial stabilizer projects those
 * entries with confirmed prefix lengths, and the paragraph composer groups the projection into
 * timed bilingual paragraphs. Further tests cover the stabilizer on its own, the follow-latest
 * counter, and the layout, font and scroll figures. Hand-built entries come from Entry, which
 * times each one as SubtitleEvents.Start plus a number of seconds.
 */
using PCSubtitle.Core.Models;
using PCSubtitle.Core.Subtitles;
using static PCSubtitle.Tests.Core.SubtitleEvents;

namespace PCSubtitle.Tests.Core;

public sealed class InterpretationMeetingRecordTests
{
    /// <summary>
    /// Handed to every Push as its string-pair check; it answers true for any two strings, so no
    /// push is turned away by it.
    /// </summary>
    private static readonly Func<string, string, bool> Always = (_, _) => true;

    [Fact]
    public void EventStreamBecomesParagraphsWithTimeRangesAndAConfirmedPrefix()
    {
        var composer = new InterpretationDisplayComposer();
        var stabilizer = new InterpretationMeetingRecordPartialStabilizer();
        composer.Push(Original("We reviewed the annual budget", true, hash: "a"), Always);
        composer.Push(Translation("我们审查了年度预算。", true, hash: "a", seconds: 1), Always);
        // This original repeats "the annual budget" at its head; the composer drops that overlap,
        // so the paragraph reads as one sentence.
        composer.Push(Original("the annual budget and hiring plans.", true, hash: "b", seconds: 3), Always);
        composer.Push(Translation("以及招聘计划。", true, hash: "b", seconds: 4), Always);
        IReadOnlyList<InterpretationMeetingRecordParagraph> paragraphs = [];
        // Each partial carries hash c, so the three updates revise one entry. The one stabilizer
        // is kept across the loop, which lets its confirmed prefix grow from update to update as a
        // live view would.
        foreach (var partial in new[] { "Next we turn to", "Next we turn to the staffing plan", "Next we turn to the staffing plans" })
        {
            composer.Push(Original(partial, false, hash: "c", seconds: 20), Always);
            paragraphs = InterpretationMeetingRecordParagraphComposer.Compose(stabilizer.Project(composer.TranscriptEntries));
        }

        // Hashes a and b (0 s and 3 s) join into one paragraph, while the partial 17 s later
        // starts its own.
        Assert.Equal(2, paragraphs.Count);
        var first = paragraphs[0];
        Assert.Equal("We reviewed the annual budget and hiring plans.", first.Original);
        // Translations join with no space between them, while the originals above joined with one.
        Assert.Equal("我们审查了年度预算。以及招聘计划。", first.Translation);
        Assert.False(first.IsPartial);
        Assert.Equal(new long[] { 1, 2 }, first.EntrySequenceIds);
        // The range runs from the first entry's time to the last one's; the translation pushed at
        // 4 s does not move the end past 3 s.
        Assert.Equal("09:30:00–09:30:03", InterpretationMeetingRecordParagraphComposer.FormatTimeRange(first.StartTimestamp, first.EndTimestamp));
        var second = paragraphs[1];
        // 15 is the length of "Next we turn to", the prefix that all three partials share.
        Assert.Equal((3L, "Next we turn to the staffing plans", 15), (second.SequenceId, second.Original, second.OriginalConfirmedLength));
        Assert.True(second.IsPartial);
        // A paragraph from a single entry shows one time, not a range.
        Assert.Equal("09:30:20", InterpretationMeetingRecordParagraphComposer.FormatTimeRange(second.StartTimestamp, second.EndTimestamp));
    }

    [Fact]
    public void ParagraphsSplitOnGapsAndSizeAndConfirmOnlyUpToTheFirstPartial()
    {
        Assert.Empty(InterpretationMeetingRecordParagraphComposer.Compose([]));
        Assert.Throws<ArgumentNullException>(() => InterpretationMeetingRecordParagraphComposer.Compose(null!));

        // Seven entries one second apart, given in reverse order, split as six then one, so the
        // size limit ends the first paragraph after six of these short entries.
        var steady = Enumerable.Range(1, 7).Select(index => Entry(index, index, $"part {index}.")).Reverse();
        Assert.Equal(new[] { 6, 1 }, InterpretationMeetingRecordParagraphComposer.Compose(steady).Select(paragraph => paragraph.EntrySequenceIds.Count));
        // A 7.9 s step keeps entries together; the third entry, 8 s after the second, opens a new
        // paragraph.
        var gaps = new[] { Entry(1, 0, "a."), Entry(2, 7.9, "b."), Entry(3, 15.9, "c.") };
        Assert.Equal(new[] { 2, 1 }, InterpretationMeetingRecordParagraphComposer.Compose(gaps).Select(paragraph => paragraph.EntrySequenceIds.Count));

        // Final text counts as confirmed only up to the first partial. "Hello there. " is 13
        // characters, and the partial's 3 stable ones make 16. The final "Fine." after the partial
        // is not counted, and the paragraph is not final.
        var mixed = InterpretationMeetingRecordParagraphComposer.Compose(new[]
        {
            Entry(1, 0, "Hello there."),
            Entry(2, 1, "How are you", final: false, stable: 3),
            Entry(3, 2, "Fine.")
        }).Single();
        Assert.Equal(("Hello there. How are you Fine.", 16, false), (mixed.Original, mixed.OriginalConfirmedLength, mixed.OriginalIsFinal));
        // With no stable partial prefix the count stops at the 12 characters of "Hello there.",
        // leaving out the joining space.
        var nothingStable = InterpretationMeetingRecordParagraphComposer.Compose(new[] { Entry(1, 0, "Hello there."), Entry(2, 1, "How", final: false) }).Single();
        Assert.Equal(12, nothingStable.OriginalConfirmedLength);

        // A repeated boundary is dropped only when it is long enough and whole words; text already
        // in the tail adds nothing.
        var repeated = InterpretationMeetingRecordParagraphComposer.Compose(new[]
        {
            Entry(1, 0, "We reviewed the annual budget"),
            Entry(2, 1, "THE ANNUAL BUDGET"),
            Entry(3, 2, "the budget is fine")
        }).Single();
        Assert.Equal("We reviewed the annual budget the budget is fine", repeated.Original);
        // Every tail of "会议开始。" ends in its full stop, so none of them begins the next text; both
        // texts are joined in full with no space.
        Assert.Equal("会议开始。会议开始了", InterpretationMeetingRecordParagraphComposer.Compose(new[] { Entry(1, 0, "会议开始。"), Entry(2, 1, "会议开始了") }).Single().Original);
        // Here the whole first text opens the next one, so it appears only once.
        Assert.Equal("会议开始。现在讨论", InterpretationMeetingRecordParagraphComposer.Compose(new[] { Entry(1, 0, "会议开始。"), Entry(2, 1, "会议开始。现在讨论") }).Single().Original);
    }

    [Fact]
    public void StabilizerConfirmsOnlyPrefixesThatSurviveAnUpdate()
    {
        var stabilizer = new InterpretationMeetingRecordPartialStabilizer();
        // Stable projects one entry and returns its confirmed length; the stabilizer remembers
        // earlier texts by entry id from call to call.
        int Stable(string text, bool final = false, long id = 1) => stabilizer.Project([Entry(id, 0, text, final)]).Single().OriginalDisplayStableLength;

        // The first two sightings confirm nothing, and the third confirms the 4 characters "今天我们".
        // A repeat keeps 4, and rewriting "我们" as "你们" cuts the count to the 2 characters "今天".
        Assert.Equal(new[] { 0, 0, 4, 4, 2 }, new[] { "今天我们", "今天我们开会", "今天我们开会讨论", "今天我们开会讨论", "今天你们" }.Select(text => Stable(text)));
        // A final entry counts its whole text as stable. In the Latin case below, 6 is "Hello "
        // with its space: "world" stays out even though it was whole in the previous update.
        Assert.Equal(4, Stable("今天你们", final: true));
        // A half-typed Latin word is never counted as settled.
        Assert.Equal(new[] { 0, 0, 6 }, new[] { "Hello wor", "Hello world", "Hello world is" }.Select(text => Stable(text, id: 2)));
        // Entries that leave the transcript are forgotten.
        stabilizer.Project([]);
        // After the empty projection, id 2 is new again, so its text confirms nothing; empty text
        // gives 0.
        Assert.Equal(0, Stable("Hello world is", id: 2));
        Assert.Equal(0, Stable("", id: 2));
    }

    [Fact]
    public void FollowStateCountsOnlyNewEntriesWhileTheReaderIsAway()
    {
        // While the reader is following, new entries are not counted as pending.
        var follow = new InterpretationMeetingRecordFollowState();
        follow.ObserveUpdate(addedEntry: true);
        Assert.Equal((true, 0), (follow.IsFollowingLatest, follow.PendingEntryCount));

        follow.PauseFollowing();
        // Updates that add no entry are not counted.
        follow.ObserveUpdate(addedEntry: false);
        follow.ObserveUpdate(addedEntry: true);
        follow.ObserveUpdate(addedEntry: true);
        Assert.Equal((false, 2), (follow.IsFollowingLatest, follow.PendingEntryCount));
        follow.ReturnToLatest();
        Assert.Equal((true, 0), (follow.IsFollowingLatest, follow.PendingEntryCount));
        follow.PauseFollowing();
        follow.ObserveUpdate(addedEntry: true);
        // Clear restores following as well as resetting the count.
        follow.Clear();
        Assert.Equal((true, 0), (follow.IsFollowingLatest, follow.PendingEntryCount));
    }

    [Fact]
    public void NarrowWindowsUseOneColumnAndWideWindowsTwo()
    {
        // Side-by-side columns start at exactly 1080; NaN and infinite widths fall back to one
        // column.
        Assert.False(InterpretationMeetingRecordLayout.UsesSideBySideColumns(800));
        Assert.False(InterpretationMeetingRecordLayout.UsesSideBySideColumns(1079.9));
        Assert.True(InterpretationMeetingRecordLayout.UsesSideBySideColumns(1080));
        Assert.True(InterpretationMeetingRecordLayout.UsesSideBySideColumns(1920));
        Assert.False(InterpretationMeetingRecordLayout.UsesSideBySideColumns(double.NaN));
        Assert.False(InterpretationMeetingRecordLayout.UsesSideBySideColumns(double.PositiveInfinity));

        // Medium gives 40 for the original and 36 for the translation; the ExtraSmall translation
        // size is checked to 9 decimal places.
        Assert.Equal((40d, 36d), (InterpretationMeetingRecordMetrics.FontSize(SubtitleSizePreset.Medium), InterpretationMeetingRecordMetrics.TranslationFontSize(SubtitleSizePreset.Medium)));
        Assert.Equal(18, InterpretationMeetingRecordMetrics.TranslationFontSize(SubtitleSizePreset.ExtraSmall), 9);

        // The third argument is taken from the second while an animation runs and from the first
        // otherwise: 300 − 120 = 180 and 500 − 120 = 380. Results stop at 0, and a zero step is
        // refused.
        Assert.Equal(180, InterpretationMeetingRecordScrollMotion.UpwardTarget(500, 300, 120, animationActive: true));
        Assert.Equal(380, InterpretationMeetingRecordScrollMotion.UpwardTarget(500, 300, 120, animationActive: false));
        Assert.Equal(0, InterpretationMeetingRecordScrollMotion.UpwardTarget(50, 0, 120, animationActive: false));
        Assert.Throws<ArgumentOutOfRangeException>(() => InterpretationMeetingRecordScrollMotion.UpwardTarget(50, 0, 0, animationActive: false));
    }

    /// <summary>
    /// Builds an entry with hash h{id}, an empty translation and a preset display-stable length,
    /// timed as seconds after SubtitleEvents.Start.
    /// </summary>
    private static InterpretationTranscriptEntry Entry(long id, double seconds, string original, bool final = true, int stable = 0)
        => new(id, Start.AddSeconds(seconds), $"h{id}", original, final, "", false) { OriginalDisplayStableLength = stable };
}
