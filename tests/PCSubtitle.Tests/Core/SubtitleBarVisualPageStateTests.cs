/*
 * Tests the page state behind the subtitle bar: offered events become shown pages, and pending,
 * applied and exit notices move them on. The first test checks that the diagnostic snapshot's
 * queue depth follows RecordPending and RecordDequeued. The second runs a first page into its exit
 * while a second page waits. It checks that a late notice or revision cannot restart the exit, and
 * that completing the exit promotes the waiting page.
 */
using PCSubtitle.Core.Subtitles;
using static PCSubtitle.Tests.Core.SubtitleEvents;

namespace PCSubtitle.Tests.Core;

public sealed class SubtitleBarVisualPageStateTests
{
    [Fact]
    public void DiagnosticSnapshotReportsTheCoalescingQueueAsQueueDepth()
    {
        var state = new SubtitleBarVisualPageState();
        // With an accept-everything predicate the offer returns a page, which this test needs
        // before recording a pending update.
        Assert.NotNull(state.Offer(Original("Hello", false, 1), Start, (_, _, _, _) => true, _ => false));

        // One pending update with replaced set makes the depth one, and the counters expect one
        // created node and one dropped stale partial.
        state.RecordPending(replaced: true, Start);
        var snapshot = state.Snapshot(Start);
        Assert.Equal(1, snapshot.QueueDepth);
        Assert.Equal((0L, 1L, 1L), (snapshot.VisualNodeRecreated, snapshot.VisualNodeCreated, snapshot.StalePartialDropped));
        state.RecordDequeued();
        Assert.Equal(0, state.Snapshot(Start).QueueDepth);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void AnExitingPageStaysExitingUntilItsExitCompletes(bool reviseDuringExit)
    {
        var state = new SubtitleBarVisualPageState();
        // The predicate looks only at its first argument and returns true only when it is empty.
        Func<string, string, string, string, bool> onlyOnEmptyPage = (original, _, _, _) => original.Length == 0;
        state.Offer(Original("Hello", true, 1, hash: "a"), Start, onlyOnEmptyPage, _ => false);
        // The translation shares hash "a" with the first original, so both land on one page, the
        // one kept for the applied notice and exit.
        var shown = state.Offer(Translation("Hallo", false, "Hello", 2, hash: "a"), Start, onlyOnEmptyPage, _ => false)!;
        state.Offer(Original("World", true, 3, hash: "b"), Start, onlyOnEmptyPage, _ => false);
        state.Offer(Translation("Welt", true, "World", 4, hash: "b"), Start, onlyOnEmptyPage, _ => false);
        state.RecordApplied(shown, Start);
        // Exit can start one second later, only after the page was recorded as applied; the
        // returned exit carries the correlation needed to complete it.
        var exit = state.TryBeginExit(Start.AddSeconds(1))!;

        // A late applied notice or a translation revision for the exiting page.
        if (reviseDuringExit)
            state.Offer(Translation("Hallo du", false, "Hello", 5, hash: "a"), Start.AddSeconds(1), onlyOnEmptyPage, _ => false);
        else
            state.RecordApplied(shown, Start.AddSeconds(1));

        // A second exit attempt gets null in both theory cases, so the page stays exiting whatever
        // arrived meanwhile.
        Assert.Null(state.TryBeginExit(Start.AddSeconds(2)));
        // Completing the exit by its correlation promotes the waiting page, whose original is
        // "World" from hash "b".
        var promoted = state.CompleteExit(exit.Correlation, Start.AddSeconds(2), (_, _, _, _) => true, _ => false);
        Assert.Equal("World", promoted?.Group.OriginalSnapshot);
    }
}
