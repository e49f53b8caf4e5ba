using PCSubtitle.Core.Subtitles;
using static PCSubtitle.Tests.Core.SubtitleEvents;

namespace PCSubtitle.Tests.Core;

public sealed class SubtitleBarVisualPageStateTests
{
    [Fact]
    public void DiagnosticSnapshotReportsTheCoalescingQueueAsQueueDepth()
    {
        var state = new SubtitleBarVisualPageState();
        Assert.NotNull(state.Offer(Original("Hello", false, 1), Start, (_, _, _, _) => true, _ => false));

        state.RecordPending(replaced: true, Start);
        var snapshot = state.Snapshot(Start);
        Assert.Equal(1, snapshot.QueueDepth);
        Assert.Equal((0L, 1L, 1L), (snapshot.VisualNodeRecreated, snapshot.VisualNodeCreated, snapshot.StalePartialDropped));
        state.RecordDequeued();
        Assert.Equal(0, state.Snapshot(Start).QueueDepth);
    }
}
