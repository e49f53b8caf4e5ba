/*
 * Drives the capture recovery supervisor with a manual clock and a restart callback that throws or
 * succeeds by attempt number, recording every health state it raises. Each test steps the clock
 * through the backoff sleeps the supervisor requests. It awaits SleepingAsync before each Advance
 * because a delay's due time is set from the clock when the delay is registered, so advancing
 * earlier would leave that sleeper asleep.
 */
using PCSubtitle.Core.Audio;
using PCSubtitle.Core.Models;
using PCSubtitle.Infrastructure.Audio;

namespace PCSubtitle.Tests.Audio;

public sealed class CaptureRecoverySupervisorTests
{
    private readonly ManualMonotonicClock _clock = new();
    private readonly List<AudioInputHealthState> _states = [];
    private int _restarts;

    /// <summary>
    /// Attempts are counted from 1 over the supervisor's whole life, not per fault, so
    /// restartSucceeds sees the running total; every supervisor made here already has a session
    /// started.
    /// </summary>
    private CaptureRecoverySupervisor Create(Func<int, bool> restartSucceeds)
    {
        var supervisor = new CaptureRecoverySupervisor(
            _ =>
            {
                var attempt = Interlocked.Increment(ref _restarts);
                return restartSucceeds(attempt)
                    ? ValueTask.CompletedTask
                    : ValueTask.FromException(new InvalidOperationException("endpoint gone"));
            },
            CaptureRecoveryOptions.Default,
            _clock);
        supervisor.StateChanged += state => { lock (_states) _states.Add(state); };
        supervisor.StartSession();
        return supervisor;
    }

    [Fact]
    public async Task FailingRestartsBackOffThenGiveUpAsDegradedUntilTheNextSession()
    {
        using var supervisor = Create(_ => false);

        var fault = supervisor.ReportFaultAsync();
        // A second fault while recovery runs starts nothing of its own.
        await supervisor.ReportFaultAsync();
        // Each backoff entry is one sleep the test must wake; the asserts below expect exactly
        // these delays in order and one failed restart per sleep.
        foreach (var step in CaptureRecoveryOptions.Default.RestartBackoff)
        {
            await _clock.SleepingAsync();
            _clock.Advance(step);
        }
        await fault;

        Assert.Equal(CaptureRecoveryOptions.Default.RestartBackoff, _clock.RequestedDelays);
        Assert.Equal(3, _restarts);
        Assert.Equal(3, supervisor.RestartCount);
        Assert.Equal(
            new[] { AudioInputHealthState.Restarting, AudioInputHealthState.Restarting, AudioInputHealthState.Restarting, AudioInputHealthState.Degraded },
            _states);

        // Once Degraded, a further fault in the same session raises no new state.
        await supervisor.ReportFaultAsync();
        Assert.Equal(4, _states.Count);

        // A new session clears the give-up, so the next fault raises Restarting again and
        // RestartCount reads 1 before any delay has elapsed.
        supervisor.StartSession();
        _ = supervisor.ReportFaultAsync();
        Assert.Equal(AudioInputHealthState.Restarting, _states[^1]);
        Assert.Equal(1, supervisor.RestartCount);
    }

    [Fact]
    public async Task RestartReportsOkThenRecoveredOnTheFirstRealSamplesAndStopOrPauseEndsRecovery()
    {
        // Attempt 1 fails and attempt 2 succeeds, so the fault needs two sleeps; the 250 ms and 1
        // s steps below are enough to wake each one.
        using var supervisor = Create(attempt => attempt >= 2);

        // Samples before the fault raise no state; after recovery, only the first of the two calls
        // gives Recovered.
        supervisor.NotifyRealSamples();
        var fault = supervisor.ReportFaultAsync();
        await _clock.SleepingAsync();
        _clock.Advance(TimeSpan.FromMilliseconds(250));
        await _clock.SleepingAsync();
        _clock.Advance(TimeSpan.FromSeconds(1));
        await fault;
        supervisor.NotifyRealSamples();
        supervisor.NotifyRealSamples();

        Assert.Equal(
            new[] { AudioInputHealthState.Restarting, AudioInputHealthState.Restarting, AudioInputHealthState.Ok, AudioInputHealthState.Recovered },
            _states);

        // A stop during the backoff cancels the restart without giving up.
        var stopped = supervisor.ReportFaultAsync();
        await _clock.SleepingAsync();
        supervisor.StopSession();
        await stopped;
        // Still two restarts: the stop cancelled the sleep before a third attempt, and no Degraded
        // state follows.
        Assert.Equal(2, _restarts);
        Assert.Equal(AudioInputHealthState.Restarting, _states[^1]);

        // While paused, and outside a session, faults are ignored.
        supervisor.StartSession();
        supervisor.SetPaused(true);
        await supervisor.ReportFaultAsync();
        supervisor.StopSession();
        await supervisor.ReportFaultAsync();
        // Five states: the four above plus the Restarting from the stopped fault; the paused fault
        // and the out-of-session fault add none.
        Assert.Equal(5, _states.Count);
    }

    [Fact]
    public async Task MissingSamplesRestartOnlyPastTheThresholdOnAnActiveEndpointAndOncePerCooldown()
    {
        using var supervisor = Create(_ => true);
        var threshold = CaptureRecoveryOptions.Default.NoSamplesThreshold;

        // Each of these three misses one condition: a gap one second short of the threshold, an
        // inactive endpoint, or a recorder that is not running. Each returns false without
        // sleeping.
        Assert.False(await supervisor.ObserveNoSamplesAsync(threshold - TimeSpan.FromSeconds(1), true, true, true));
        Assert.False(await supervisor.ObserveNoSamplesAsync(threshold, true, true, endpointActive: false));
        Assert.False(await supervisor.ObserveNoSamplesAsync(threshold, recorderRunning: false, true, true));

        var observed = supervisor.ObserveNoSamplesAsync(threshold, true, true, true);
        await _clock.SleepingAsync();
        _clock.Advance(TimeSpan.FromMilliseconds(250));
        Assert.True(await observed);
        Assert.Equal(1, _restarts);

        // Inside the cooldown, the same gap gives false at once with no restart; advancing by the
        // cooldown lets the next one through, woken this time by a 1 s step.
        Assert.False(await supervisor.ObserveNoSamplesAsync(threshold, true, true, true));
        _clock.Advance(CaptureRecoveryOptions.Default.NoSamplesRestartCooldown);
        observed = supervisor.ObserveNoSamplesAsync(threshold, true, true, true);
        await _clock.SleepingAsync();
        _clock.Advance(TimeSpan.FromSeconds(1));
        Assert.True(await observed);
        Assert.Equal(2, _restarts);

        // Only a microphone that has already delivered a callback is restarted for missing samples.
        Assert.True(AudioCallbackHealthPolicy.ShouldRecoverFromNoSamples(AudioSourceKind.Microphone, true));
        Assert.False(AudioCallbackHealthPolicy.ShouldRecoverFromNoSamples(AudioSourceKind.Microphone, false));
        Assert.False(AudioCallbackHealthPolicy.ShouldRecoverFromNoSamples(AudioSourceKind.SystemOutputLoopback, true));
    }
}
