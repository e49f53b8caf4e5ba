/*
 * Guards a final original subtitle so a following partial cannot evict it until it has been
 * rendered and then visible for at least 800 ms. BeginFinal starts waiting for a render sequence.
 * RecordRendered stops the wait and starts the clock using the injected TimeProvider.
 * ShouldDeferPartial and Remaining read that state, and Clear drops it.
 */
namespace PCSubtitle.Core.Subtitles;

public sealed class OriginalFinalVisibilityProtection
{
    public static readonly TimeSpan MinimumVisibleDuration = TimeSpan.FromMilliseconds(800);
    private readonly TimeProvider _timeProvider;
    private long? _awaitingRenderSequence;
    /// <summary>
    /// A TimeProvider timestamp, so elapsed time comes from GetElapsedTime.
    /// </summary>
    private long? _renderedTimestamp;

    public OriginalFinalVisibilityProtection(TimeProvider? timeProvider = null)
    {
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// True from BeginFinal until the final's render is recorded; no visible time has started yet.
    /// </summary>
    public bool IsAwaitingRender => _awaitingRenderSequence is not null;

    public void BeginFinal(long sequence)
    {
        _awaitingRenderSequence = sequence;
        _renderedTimestamp = null;
    }

    /// <summary>
    /// Any rendered sequence at or past the awaited one counts: awaiting 7, a render of 8 returns
    /// true, while 6 returns false and keeps waiting.
    /// </summary>
    public bool RecordRendered(long renderedSequence)
    {
        if (_awaitingRenderSequence is not { } expected || renderedSequence < expected)
        {
            return false;
        }

        _awaitingRenderSequence = null;
        _renderedTimestamp = _timeProvider.GetTimestamp();
        return true;
    }

    /// <summary>
    /// Only partials that would evict the final are deferred; with no final tracked, nothing is.
    /// </summary>
    public bool ShouldDeferPartial(bool wouldRequireEviction)
    {
        if (!wouldRequireEviction)
        {
            return false;
        }

        if (_awaitingRenderSequence is not null)
        {
            return true;
        }

        if (_renderedTimestamp is not { } timestamp)
        {
            return false;
        }

        return _timeProvider.GetElapsedTime(timestamp) < MinimumVisibleDuration;
    }

    /// <summary>
    /// While awaiting render the full 800 ms is returned because the clock has not started; with
    /// 300 ms elapsed it returns 500 ms, and never less than zero.
    /// </summary>
    public TimeSpan Remaining()
    {
        if (_awaitingRenderSequence is not null)
        {
            return MinimumVisibleDuration;
        }

        if (_renderedTimestamp is not { } timestamp)
        {
            return TimeSpan.Zero;
        }

        var remaining = MinimumVisibleDuration - _timeProvider.GetElapsedTime(timestamp);
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }

    public TimeSpan VisibleDuration()
    {
        return _renderedTimestamp is { } timestamp
            ? _timeProvider.GetElapsedTime(timestamp)
            : TimeSpan.Zero;
    }

    public void Clear()
    {
        _awaitingRenderSequence = null;
        _renderedTimestamp = null;
    }
}
