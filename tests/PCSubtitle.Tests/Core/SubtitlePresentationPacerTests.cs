/*
 * Tests the presentation pacer, which reveals subtitle text a step per Advance call. A
 * ManualTimeProvider supplies the clock, so each test moves time by hand between ticks. The tests
 * cover Chinese text revealed by characters, English by whole words, a late partial catching up in
 * one step, and a final revealed, committed and then held. They also cover a newer partial
 * replacing the one shown and Clear emptying both tracks. Snapshot counters per kind give each
 * case's counts.
 */
using PCSubtitle.Core.Models;
using PCSubtitle.Core.Subtitles;
using static PCSubtitle.Tests.Core.SubtitleEvents;

namespace PCSubtitle.Tests.Core;

public sealed class SubtitlePresentationPacerTests
{
    [Fact]
    public void FinalsAreRevealedInStepsThenCommittedAndHeld()
    {
        var clock = new ManualTimeProvider(Start);
        var tracker = new SubtitleCorrelationTracker();
        var pacer = new SubtitlePresentationPacer(clock);
        // The tracker gives both events the first local id, which every revealed step must keep.
        pacer.Enqueue(tracker.Assign(Original("今天我们开会讨论", true, sequence: 1)));
        pacer.Enqueue(tracker.Assign(Translation("We meet today", true, sequence: 2)));

        var steps = new List<IReadOnlyList<BackendSubtitleEvent>>();
        // Five ticks, the clock moved by one tick length after each Advance, so timing never
        // triggers catch-up here.
        for (var tick = 0; tick < 5; tick++)
        {
            steps.Add(pacer.Advance());
            clock.Advance(TimeSpan.FromMilliseconds(SubtitlePresentationPacer.TickMilliseconds));
        }

        // The eight-character original shows four, then six, then eight characters, while the
        // translation moves by words.
        Assert.Equal(new[] { "今天我们", "We " }, steps[0].Select(value => value.Text));
        Assert.All(steps[0], value => Assert.Equal("L00000000001", value.ProtocolCorrelationHash));
        Assert.Equal(new[] { "今天我们开会", "We meet" }, steps[1].Select(value => value.Text));
        Assert.Equal("今天我们开会讨论", steps[2][0].Text);
        // The full text appears first as a final-stage step that is not yet final; the commit with
        // IsFinal set comes a tick later.
        Assert.True(steps[2][0].IsFinalPresentationStage);
        Assert.False(steps[2][0].IsFinal);
        Assert.Equal(("今天我们开会讨论", true), (steps[3][0].Text, steps[3][0].IsFinal));
        // The original is held after its commit while the translation goes on.
        Assert.Equal(new[] { BackendSubtitleKind.Translation }, steps[4].Select(value => value.Kind));
        var original = pacer.Snapshot(BackendSubtitleKind.Original);
        Assert.Equal((1L, 1L, 1L), (original.FinalEnqueued, original.FinalStarted, original.FinalCompleted));
        // One tick of the hold has passed, so the remaining count is FinalHoldTicks minus one.
        Assert.Equal(SubtitlePresentationPacer.FinalHoldTicks - 1, original.FinalHoldRemainingTicks);
    }

    [Fact]
    public void EnglishOriginalsMoveByWholeWordsAndLateTextCatchesUp()
    {
        var clock = new ManualTimeProvider(Start);
        var pacer = new SubtitlePresentationPacer(clock);

        pacer.Enqueue(Original("We will now review the budget", false));
        // English partials advance by whole words: three words and their trailing space on the
        // first tick.
        Assert.Equal("We will now ", pacer.Advance().Single().Text);
        // Waiting the catch-up time before the next tick makes the pacer show the rest of the
        // partial at once.
        clock.Advance(TimeSpan.FromMilliseconds(SubtitlePresentationPacer.CatchUpAfterMilliseconds));
        var caughtUp = pacer.Advance().Single();
        Assert.Equal("We will now review the budget", caughtUp.Text);
        Assert.False(caughtUp.IsFinalPresentationStage);
        Assert.Equal(1, pacer.Snapshot(BackendSubtitleKind.Original).CatchUpTotal);

        // The final continues from what is already shown.
        pacer.Enqueue(Original("We will now review the budget.", true));
        // The final adds only the period to what is shown, so its whole text comes out in one
        // tick, and its commit the next.
        Assert.Equal("We will now review the budget.", pacer.Advance().Single().Text);
        Assert.True(pacer.Advance().Single().IsFinal);
        // A late partial that repeats the committed final is dropped, and nothing else is due.
        pacer.Enqueue(Original("We will now", false));
        Assert.Empty(pacer.Advance());

        var snapshot = pacer.Snapshot(BackendSubtitleKind.Original);
        // Two partials were received, the late one discarded because of the committed final, and
        // nothing is pending.
        Assert.Equal((2L, 1L, 0), (snapshot.PartialReceived, snapshot.PartialDiscardedByFinal, snapshot.PendingSentences));
    }

    [Fact]
    public void NewerPartialReplacesTheOneBeingShownAndClearEmptiesBothTracks()
    {
        var clock = new ManualTimeProvider(Start);
        var pacer = new SubtitlePresentationPacer(clock);

        pacer.Enqueue(Original("大家好欢迎参加", false));
        // The seven-character partial shows four characters on the first tick.
        Assert.Equal("大家好欢", pacer.Advance().Single().Text);
        pacer.Enqueue(Original("大家好欢迎参加会议", false));
        pacer.Enqueue(Original("大家好欢迎参加会议", false));
        // A longer partial replaces the one shown and reveal goes on from it; the duplicate
        // enqueue adds no second replacement.
        Assert.Equal("大家好欢迎参", pacer.Advance().Single().Text);
        Assert.Equal(1, pacer.Snapshot(BackendSubtitleKind.Original).PartialReplaced);

        pacer.Enqueue(Translation("Hello everyone", false));
        Assert.Equal(1, pacer.Snapshot(BackendSubtitleKind.Original).PendingSentences);
        Assert.Equal(1, pacer.Snapshot(BackendSubtitleKind.Translation).PendingSentences);
        pacer.Clear();
        Assert.Empty(pacer.Advance());
        Assert.Equal(0, pacer.Snapshot(BackendSubtitleKind.Translation).PendingSentences);
    }
}
