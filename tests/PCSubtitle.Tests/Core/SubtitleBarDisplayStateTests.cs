/*
 * Checks the timing of SubtitleBarDisplayState. A shown line is replaced through TryBeginExit and
 * then CompleteExit, and the next line is returned only after the current one has had its readable
 * hold.
 */
using PCSubtitle.Core.Subtitles;
using static PCSubtitle.Tests.Core.SubtitleEvents;

namespace PCSubtitle.Tests.Core;

public sealed class SubtitleBarDisplayStateTests
{
    [Fact]
    public void AnOriginalOnlyLineGivesWayToTheNextAfterItsReadableHold()
    {
        var state = new SubtitleBarDisplayState();
        var shown = state.Offer(Original("Hello there", true, 1, hash: "a"), Start)!;
        state.RecordApplied(shown, Start);
        state.Offer(Original("Next line", true, 2, hash: "b"), Start.AddSeconds(1));

        // One second after it appeared the line is still held; at two seconds the exit can begin.
        Assert.Null(state.TryBeginExit(Start.AddSeconds(1)));
        var exit = state.TryBeginExit(Start.AddSeconds(2));
        Assert.NotNull(exit);
        Assert.Equal("Next line", state.CompleteExit(exit.Correlation, Start.AddSeconds(2.5))?.Group.OriginalSnapshot);
    }

    [Fact]
    public void AnExitingLineStaysExitingWhenALateRenderIsApplied()
    {
        var state = new SubtitleBarDisplayState();
        state.Offer(Original("Hello there", true, 1, hash: "a"), Start);
        // The translation carries the original text and the same hash a, so it pairs with the
        // first line.
        var paired = state.Offer(Translation("Hallo", true, "Hello there", 2, hash: "a"), Start)!;
        state.RecordApplied(paired, Start);
        state.Offer(Original("Next line", true, 3, hash: "b"), Start.AddSeconds(1));
        var exit = state.TryBeginExit(Start.AddSeconds(2))!;

        // A late RecordApplied for the exiting pair does not stop its exit.
        state.RecordApplied(paired, Start.AddSeconds(2));
        Assert.Equal("Next line", state.CompleteExit(exit.Correlation, Start.AddSeconds(2.5))?.Group.OriginalSnapshot);
    }
}
