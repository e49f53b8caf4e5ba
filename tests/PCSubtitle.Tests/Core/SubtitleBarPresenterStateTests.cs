/*
 * Checks the subtitle-bar presenter, which filters each offered event for the active display mode
 * and returns a render request or null. OriginalPartialUiSlot keeps the newest original partial
 * waiting for the UI. OriginalFinalVisibilityProtection holds partials back until a final has been
 * visible long enough, measured on a clock the test advances by hand. Snapshot exposes counters
 * for what was accepted and what was ignored.
 */
using PCSubtitle.Core.Models;
using PCSubtitle.Core.Subtitles;
using static PCSubtitle.Tests.Core.SubtitleEvents;

namespace PCSubtitle.Tests.Core;

public sealed class SubtitleBarPresenterStateTests
{
    [Fact]
    public void OriginalOnlyPartialsCoalesceAndWaitWhileTheFinalIsProtected()
    {
        var clock = new ManualTimeProvider(Start);
        var presenter = new SubtitleBarPresenterState(SubtitleDisplayMode.OriginalOnly);
        var slot = new OriginalPartialUiSlot();
        var protection = new OriginalFinalVisibilityProtection(clock);

        var first = presenter.Offer(Original("今天", false, 1))!;
        Assert.Equal((SubtitleBarWriter.AsrOriginal, "今天", "", false), (first.Writer, first.Original, first.Translation, first.IsFinal));
        // The slot keeps only the newest partial. Offer answers false when the slot was empty and
        // true when it replaced a waiting partial, and Take returns the replacement.
        Assert.False(slot.Offer(first));
        var second = presenter.Offer(Original("今天我们", false, 2))!;
        // Tokens here are single Chinese characters: "今天" gives the 2 shared ones, and nothing was
        // taken back.
        Assert.Equal((2, 0), (second.LongestCommonPrefixTokens, second.RawRollbackTokens));
        Assert.True(slot.Offer(second));
        Assert.Same(second, slot.Take());

        var final = presenter.Offer(Original("今天我们开会。", true, 3))!;
        Assert.True(final.IsFinal);
        // Right after BeginFinal, partials are deferred and the full minimum duration remains.
        protection.BeginFinal(final.Sequence);
        Assert.False(slot.Offer(presenter.Offer(Original("下面", false, 4))!));
        Assert.True(protection.ShouldDeferPartial(true));
        Assert.Equal(OriginalFinalVisibilityProtection.MinimumVisibleDuration, protection.Remaining());
        // Rendering sequence 2, older than the final's 3, is not recorded as the final's render,
        // while 5 is.
        Assert.False(protection.RecordRendered(2));
        Assert.True(protection.RecordRendered(5));
        // 500 ms later, 300 ms remain, so the minimum is 800 ms; at 800 ms nothing remains.
        // Passing false never defers.
        clock.Advance(TimeSpan.FromMilliseconds(500));
        Assert.True(protection.ShouldDeferPartial(true));
        Assert.False(protection.ShouldDeferPartial(false));
        Assert.Equal(TimeSpan.FromMilliseconds(300), protection.Remaining());
        clock.Advance(TimeSpan.FromMilliseconds(300));
        Assert.False(protection.ShouldDeferPartial(true));
        Assert.Equal(TimeSpan.Zero, protection.Remaining());
        // The deferred partial waited in the slot and is taken once the protection ends.
        Assert.Equal("下面", slot.Take()!.Original);
        Assert.Equal(0, slot.PendingCount);

        var snapshot = presenter.Snapshot();
        // Partials 1, 2 and 4 make three received, and 4 is the newest accepted sequence.
        Assert.Equal((3L, 1L, 4L), (snapshot.OriginalPartialReceived, snapshot.OriginalPartialRevision, snapshot.LatestAcceptedSequence));
    }

    [Fact]
    public void OriginalOnlyIgnoresRepeatsEmptyTextAndTranslations()
    {
        var presenter = new SubtitleBarPresenterState();

        presenter.Offer(Original("今天我们", false, 1));
        // Whitespace around the text is ignored, so this counts as a duplicate partial.
        Assert.Null(presenter.Offer(Original(" 今天我们 ", false, 2)));
        var rewritten = presenter.Offer(Original("今天你", false, 3))!;
        // Going from "今天我们" to "今天你" keeps 2 characters and takes back the 2 of "我们".
        Assert.Equal((2, 2), (rewritten.LongestCommonPrefixTokens, rewritten.RawRollbackTokens));
        Assert.Null(presenter.Offer(Original(" \r\n", false, 4)));
        Assert.NotNull(presenter.Offer(Original("今天你好。", true, 5)));
        Assert.Null(presenter.Offer(Original("今天你好。", true, 6)));
        // The parameterless presenter ignores translations as wrong-writer events, as the
        // original-only mode does.
        Assert.Null(presenter.Offer(Translation("Hello.", true, "今天你好。", 7)));

        var snapshot = presenter.Snapshot();
        Assert.Equal(1, snapshot.OriginalPartialDuplicateIgnored);
        Assert.Equal(1, snapshot.OriginalPartialEmptyIgnored);
        Assert.Equal(1, snapshot.DuplicateFinalsIgnored);
        Assert.Equal(1, snapshot.WrongWriterEventsIgnored);
        Assert.Equal(2, snapshot.RawRollbackTokens);
        // Sequence 7 was received, but 5 is the last one accepted.
        Assert.Equal((7L, 5L), (snapshot.LatestReceivedSequence, snapshot.LatestAcceptedSequence));
    }

    [Fact]
    public void BilingualModeShowsOnlyCompletePairsAndCountsTheirRevisions()
    {
        var presenter = new SubtitleBarPresenterState(SubtitleDisplayMode.OriginalAndTranslation);

        // In this mode an original alone counts as a wrong writer, and a translation without its
        // original counts as an incomplete pair; only a complete pair is shown.
        Assert.Null(presenter.Offer(Original("我们见面", false, 1)));
        Assert.Null(presenter.Offer(Translation("We meet", false, null, 2)));
        var pair = presenter.Offer(Translation("We meet", false, "我们见面", 3))!;
        Assert.Equal((SubtitleBarWriter.TransBilingual, "我们见面", "We meet", 1L), (pair.Writer, pair.Original, pair.Translation, pair.PairRevision));
        var revised = presenter.Offer(Translation("We met today", false, "我们今天见面", 4))!;
        // Replacing "meet" with "met today" takes back 1 word and raises the pair revision to 2.
        Assert.Equal((2L, 1), (revised.PairRevision, revised.RawRollbackTokens));
        Assert.Null(presenter.Offer(Translation("We met today", false, "我们今天见面", 5)));
        Assert.True(presenter.Offer(Translation("We met today.", true, "我们今天见面。", 6))!.IsFinal);
        Assert.Null(presenter.Offer(Translation("We met today.", true, "我们今天见面。", 7)));
        // After a final, the next pair starts again at revision 1.
        Assert.Equal(1L, presenter.Offer(Translation("Next", false, "下一个", 8))!.PairRevision);

        var snapshot = presenter.Snapshot();
        Assert.Equal((1L, 1L, 1L, 1L), (snapshot.BilingualIncompletePairIgnored, snapshot.BilingualPairDuplicateIgnored,
            snapshot.DuplicateFinalsIgnored, snapshot.WrongWriterEventsIgnored));
        Assert.Equal((2L, 1), (snapshot.BilingualPairRevision, snapshot.BilingualActivePairCount));
    }

    [Fact]
    public void TranslationOnlyHoldsBackNewWordsAndModeSwitchReplaysOnlyFreshEvents()
    {
        var presenter = new SubtitleBarPresenterState(SubtitleDisplayMode.TranslationOnly);

        Assert.Equal("a b c", presenter.Offer(Translation("a b c", false, sequence: 1))!.Translation);
        var held = presenter.Offer(Translation("a b d e", false, sequence: 2))!;
        // The rewrite takes back "c", and the newest word "e" is held back from display; the final
        // then shows every word.
        Assert.Equal(("a b d", 1, 1), (held.Translation, held.RawRollbackTokens, held.UiRollbackTokens));
        Assert.Equal("a b d e f", presenter.Offer(Translation("a b d e f", true, sequence: 3))!.Translation);

        presenter.Offer(Original("原文", false, 4, seconds: 10));
        // Setting the current mode again returns null and does not count as a mode switch.
        Assert.Null(presenter.SetMode(SubtitleDisplayMode.TranslationOnly, Start));
        // The original offered at 10 s is half a second old, so switching to OriginalOnly replays
        // it with Reset.
        var replay = presenter.SetMode(SubtitleDisplayMode.OriginalOnly, Start.AddSeconds(10.5))!;
        Assert.Equal(("原文", true, SubtitleBarWriter.AsrOriginal), (replay.Original, replay.Reset, replay.Writer));
        // Switching back finds no fresh translation to replay, so it sends a blank reset line
        // keyed mode-switch.
        var blank = presenter.SetMode(SubtitleDisplayMode.TranslationOnly, Start.AddSeconds(10.5))!;
        Assert.Equal(("mode-switch", "", "", true), (blank.SegmentKey, blank.Original, blank.Translation, blank.Reset));
        Assert.Equal(2, presenter.Snapshot().ModeSwitches);
    }

    [Fact]
    public void SlotTakesOnlyOriginalPartialsAndProtectionRestartsPerFinal()
    {
        var presenter = new SubtitleBarPresenterState();
        var slot = new OriginalPartialUiSlot();
        var final = presenter.Offer(Original("完了。", true, 1))!;
        // The slot refuses finals, and partials from any other mode, with ArgumentException.
        Assert.Throws<ArgumentException>(() => slot.Offer(final));
        Assert.Throws<ArgumentException>(() => slot.Offer(final with { IsFinal = false, Mode = SubtitleDisplayMode.OriginalAndTranslation }));
        // Clearing an empty slot returns null.
        Assert.Null(slot.Clear());

        var clock = new ManualTimeProvider(Start);
        var protection = new OriginalFinalVisibilityProtection(clock);
        Assert.False(protection.ShouldDeferPartial(true));
        protection.BeginFinal(1);
        protection.RecordRendered(1);
        clock.Advance(TimeSpan.FromMilliseconds(700));
        // A new BeginFinal restarts the protection: visible time drops to zero and partials are
        // deferred again.
        protection.BeginFinal(2);
        Assert.Equal(TimeSpan.Zero, protection.VisibleDuration());
        Assert.True(protection.ShouldDeferPartial(true));
        // Clear ends the protection at once.
        protection.Clear();
        Assert.False(protection.ShouldDeferPartial(true));
    }
}
