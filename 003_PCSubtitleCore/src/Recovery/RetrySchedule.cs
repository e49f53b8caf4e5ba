/*
 * Hands out retry delays of 1, 2, 5, 10 and 30 seconds in turn, repeating 30 seconds after the
 * fifth call until Reset restarts the sequence.
 */
namespace PCSubtitle.Core.Recovery;

public sealed class RetrySchedule
{
    private static readonly TimeSpan[] DefaultDelays =
    {
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(30)
    };

    private int _attempt;

    public TimeSpan NextDelay()
    {
        var delay = DefaultDelays[Math.Min(_attempt, DefaultDelays.Length - 1)];
        _attempt++;
        return delay;
    }

    public void Reset() => _attempt = 0;
}
