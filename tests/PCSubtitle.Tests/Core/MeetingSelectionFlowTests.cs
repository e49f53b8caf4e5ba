/*
 * Drives MeetingSelectionFlow through its two steps. A host-code lookup result becomes a pending
 * meeting, and confirming it makes it current. Re-entering the code or cancelling goes back to
 * code entry while the current meeting stays.
 */
using PCSubtitle.Core.Models;

namespace PCSubtitle.Tests.Core;

public sealed class MeetingSelectionFlowTests
{
    [Fact]
    public void LookupConfirmAndReenterMoveThroughTheSteps()
    {
        var flow = new MeetingSelectionFlow();
        Assert.Equal(MeetingSelectionStep.EnterHostCode, flow.Step);
        // A whitespace-only host code cannot be looked up.
        Assert.False(MeetingSelectionFlow.CanLookup(" "));
        Assert.True(MeetingSelectionFlow.CanLookup("H-1234"));

        flow.ShowLookupResult(new MeetingLookupResult("Board meeting"));
        Assert.Equal(MeetingSelectionStep.ConfirmMeeting, flow.Step);
        Assert.Equal("Board meeting", flow.ConfirmPendingMeeting().Title);
        Assert.Equal("Board meeting", flow.CurrentMeetingTitle);

        flow.ShowLookupResult(new MeetingLookupResult("Other meeting"));
        // Re-entering drops the unconfirmed "Other meeting" and leaves the confirmed one in place.
        flow.ReenterHostCode();
        Assert.Equal(MeetingSelectionStep.EnterHostCode, flow.Step);
        Assert.Null(flow.PendingMeeting);
        Assert.Equal("Board meeting", flow.CurrentMeetingTitle);
    }

    [Fact]
    public void CancelKeepsTheActiveMeetingAndConfirmNeedsAPendingOne()
    {
        var flow = new MeetingSelectionFlow("Weekly");
        // A title given to the constructor is current, but nothing is pending, so confirming
        // throws.
        Assert.Throws<InvalidOperationException>(() => flow.ConfirmPendingMeeting());
        Assert.Throws<ArgumentNullException>(() => flow.ShowLookupResult(null!));

        flow.ShowLookupResult(new MeetingLookupResult("Other"));
        flow.Cancel();
        Assert.Equal(MeetingSelectionStep.EnterHostCode, flow.Step);
        Assert.Equal("Weekly", flow.CurrentMeetingTitle);
        Assert.Throws<InvalidOperationException>(() => flow.ConfirmPendingMeeting());
    }
}
