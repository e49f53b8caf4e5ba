/*
 * Checks that RetrySchedule waits 1, 2, 5, 10 and then 30 seconds on every later call, and that
 * Reset starts again at 1 second.
 */
using PCSubtitle.Core.Recovery;

namespace PCSubtitle.Tests.Core;

public sealed class RetryScheduleTests
{
    [Fact]
    public void DelaysBackOffToThirtySecondsAndRestartAfterReset()
    {
        var schedule = new RetrySchedule();

        var delays = Enumerable.Range(0, 7).Select(_ => schedule.NextDelay().TotalSeconds).ToArray();
        Assert.Equal(new double[] { 1, 2, 5, 10, 30, 30, 30 }, delays);
        schedule.Reset();
        Assert.Equal(TimeSpan.FromSeconds(1), schedule.NextDelay());
    }
}
