using PCSubtitle.Core.Contracts;

namespace PCSubtitle.Tests.Audio;

/// <summary>
/// A test clock that moves only when the test advances it. Delays wait until the clock reaches
/// their due time, so the pacer's ticks and the recovery backoff run without real waiting.
/// </summary>
internal sealed class ManualMonotonicClock : IMonotonicClock
{
    private readonly object _gate = new();
    private readonly List<(TimeSpan Due, TaskCompletionSource Wake)> _sleepers = [];
    private readonly List<TimeSpan> _requestedDelays = [];
    private TimeSpan _elapsed;

    public TimeSpan Elapsed
    {
        get { lock (_gate) return _elapsed; }
    }

    public IReadOnlyList<TimeSpan> RequestedDelays
    {
        get { lock (_gate) return _requestedDelays.ToArray(); }
    }

    public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        var wake = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate)
        {
            _requestedDelays.Add(delay);
            _sleepers.Add((_elapsed + delay, wake));
        }
        cancellationToken.Register(() =>
        {
            lock (_gate) _sleepers.RemoveAll(sleeper => sleeper.Wake == wake);
            wake.TrySetCanceled(cancellationToken);
        });
        return wake.Task;
    }

    /// <summary>Waits until the code under test is asleep on this clock.</summary>
    public async Task SleepingAsync()
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            lock (_gate)
            {
                if (_sleepers.Count > 0) return;
            }
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Nothing went to sleep on the clock.");
            await Task.Delay(1);
        }
    }

    public void Advance(TimeSpan step)
    {
        List<TaskCompletionSource> due;
        lock (_gate)
        {
            _elapsed += step;
            due = _sleepers.Where(sleeper => sleeper.Due <= _elapsed).Select(sleeper => sleeper.Wake).ToList();
            _sleepers.RemoveAll(sleeper => sleeper.Due <= _elapsed);
        }
        foreach (var wake in due) wake.TrySetResult();
    }

    /// <summary>Lets the sleeper wake once per step and waits until it sleeps again.</summary>
    public async Task TickAsync(TimeSpan step, int count = 1)
    {
        for (var tick = 0; tick < count; tick++)
        {
            await SleepingAsync();
            Advance(step);
        }
        await SleepingAsync();
    }
}
