using PCSubtitle.Core.Audio;
using PCSubtitle.Core.Contracts;
using PCSubtitle.Core.Models;

namespace PCSubtitle.Infrastructure.Audio;

/// <summary>
/// Restarts capture after a fault. Each restart waits the next step of the options' backoff and
/// raises Restarting first; a restart that returns raises Ok, and the first real samples after it
/// raise Recovered. A failed restart is followed by the next one until the session's restart limit
/// is used up, which raises Degraded and ends recovery until the next session. Faults that come
/// while a restart is under way, while paused or outside a session are ignored.
/// </summary>
public sealed class CaptureRecoverySupervisor : IDisposable
{
    private readonly Func<CancellationToken, ValueTask> _restartCapture;
    private readonly CaptureRecoveryOptions _options;
    private readonly IMonotonicClock _clock;
    private readonly object _gate = new();
    private CancellationTokenSource? _sessionCancellation;
    // The session whose recovery is under way, so a second fault of that session is ignored.
    private CancellationTokenSource? _restartingSession;
    private bool _paused;
    private bool _degraded;
    private int _restartCount;
    private TimeSpan? _lastNoSamplesRestart;
    private int _awaitingRealSamples;

    public CaptureRecoverySupervisor(
        Func<CancellationToken, ValueTask> restartCapture,
        CaptureRecoveryOptions? options = null,
        IMonotonicClock? clock = null)
    {
        _restartCapture = restartCapture;
        _options = options ?? CaptureRecoveryOptions.Default;
        _clock = clock ?? new SystemMonotonicClock();
    }

    public event Action<AudioInputHealthState>? StateChanged;

    /// <summary>Restarts attempted in the current session.</summary>
    public int RestartCount => Volatile.Read(ref _restartCount);

    /// <summary>
    /// Begins a new capture session with a fresh restart budget; recovery of an earlier session
    /// that is still waiting is cancelled.
    /// </summary>
    public void StartSession()
    {
        lock (_gate)
        {
            _sessionCancellation?.Cancel();
            _sessionCancellation = new CancellationTokenSource();
            _paused = false;
            _degraded = false;
            _restartCount = 0;
            _lastNoSamplesRestart = null;
            Volatile.Write(ref _awaitingRealSamples, 0);
        }
    }

    /// <summary>
    /// Ends the session: a waiting restart is cancelled and later faults are ignored.
    /// </summary>
    public void StopSession()
    {
        lock (_gate)
        {
            _sessionCancellation?.Cancel();
            _sessionCancellation = null;
            Volatile.Write(ref _awaitingRealSamples, 0);
        }
    }

    public void SetPaused(bool paused)
    {
        lock (_gate)
        {
            _paused = paused;
        }
    }

    /// <summary>
    /// Called on every real capture callback, so it costs one read unless a restart waits for
    /// samples.
    /// </summary>
    public void NotifyRealSamples()
    {
        if (Volatile.Read(ref _awaitingRealSamples) == 1
            && Interlocked.Exchange(ref _awaitingRealSamples, 0) == 1)
        {
            StateChanged?.Invoke(AudioInputHealthState.Recovered);
        }
    }

    public async Task ReportFaultAsync()
    {
        CancellationTokenSource session;
        lock (_gate)
        {
            if (_sessionCancellation is null || _paused || _degraded
                || ReferenceEquals(_restartingSession, _sessionCancellation))
            {
                return;
            }
            session = _sessionCancellation;
            _restartingSession = session;
        }
        var cancellationToken = session.Token;
        try
        {
            while (true)
            {
                TimeSpan? backoff = null;
                lock (_gate)
                {
                    // A stop or pause that came meanwhile owns the state now; recovery ends quietly.
                    if (cancellationToken.IsCancellationRequested || _paused)
                    {
                        return;
                    }
                    if (_restartCount < _options.MaximumRestartsPerSession)
                    {
                        var steps = _options.RestartBackoff;
                        backoff = steps[Math.Min(_restartCount, steps.Count - 1)];
                        _restartCount++;
                    }
                    else
                    {
                        _degraded = true;
                    }
                }
                if (backoff is null)
                {
                    StateChanged?.Invoke(AudioInputHealthState.Degraded);
                    return;
                }

                StateChanged?.Invoke(AudioInputHealthState.Restarting);
                await _clock.DelayAsync(backoff.Value, cancellationToken).ConfigureAwait(false);
                try
                {
                    await _restartCapture(cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is not OutOfMemoryException)
                {
                    // The next pass retries with the next backoff step, or gives up.
                    continue;
                }
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
                StateChanged?.Invoke(AudioInputHealthState.Ok);
                Volatile.Write(ref _awaitingRealSamples, 1);
                return;
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        finally
        {
            lock (_gate)
            {
                if (ReferenceEquals(_restartingSession, session))
                {
                    _restartingSession = null;
                }
            }
        }
    }

    /// <summary>
    /// Weighs a capture that delivers no samples. Only a recorder and consumer that are running
    /// on an active endpoint, silent for at least the options' threshold, are restarted, and at
    /// most once per cooldown; a missing recorder, a stopped consumer or a lost endpoint are left
    /// to the fault and device handlers. The caller first asks AudioCallbackHealthPolicy whether
    /// the source may be restarted for missing samples at all. True when a restart was started.
    /// </summary>
    public async Task<bool> ObserveNoSamplesAsync(
        TimeSpan callbackAge,
        bool recorderRunning,
        bool consumerAlive,
        bool endpointActive)
    {
        if (!recorderRunning || !consumerAlive || !endpointActive
            || callbackAge < _options.NoSamplesThreshold)
        {
            return false;
        }
        lock (_gate)
        {
            var now = _clock.Elapsed;
            if (_sessionCancellation is null || _paused || _degraded
                || ReferenceEquals(_restartingSession, _sessionCancellation)
                || now - _lastNoSamplesRestart < _options.NoSamplesRestartCooldown)
            {
                return false;
            }
            _lastNoSamplesRestart = now;
        }
        await ReportFaultAsync().ConfigureAwait(false);
        return true;
    }

    public void Dispose() => StopSession();
}
