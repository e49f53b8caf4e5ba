using System.Diagnostics;
using PCSubtitle.Core.Contracts;

namespace PCSubtitle.Infrastructure.Audio;

/// <summary>
/// The real monotonic clock: Stopwatch time since the clock was made, and Task.Delay for waits.
/// </summary>
public sealed class SystemMonotonicClock : IMonotonicClock
{
    private readonly long _start = Stopwatch.GetTimestamp();

    public TimeSpan Elapsed => Stopwatch.GetElapsedTime(_start);

    public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken) =>
        Task.Delay(delay, cancellationToken);
}
