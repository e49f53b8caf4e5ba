namespace PCSubtitle.Core.Contracts;

/// <summary>
/// A clock that only moves forward, read as the time elapsed since an arbitrary start. The audio
/// pacer and capture recovery wait on it, so their timing can be driven without real time.
/// </summary>
public interface IMonotonicClock
{
    TimeSpan Elapsed { get; }

    Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken);
}
