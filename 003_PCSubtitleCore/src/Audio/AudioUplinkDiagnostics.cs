/*
 * Collects lock-free counters, gauges and timestamps for an audio path that runs from capture
 * callbacks through conversion, chunking, a capture buffer and a pacer to a sink and a send queue.
 * Producers on any thread call the Record and Set methods, which update each field separately with
 * Interlocked operations and take no lock. Snapshot reads every field into one record. Running
 * flags hold the generation passed to a Started call and are negated only by the matching Stopped
 * call. Timestamps are Stopwatch ticks where 0 means never, and Snapshot reports them as ages in
 * milliseconds or -1.
 */
using System.Diagnostics;
using System.Threading;

namespace PCSubtitle.Core.Audio;

public sealed class AudioUplinkDiagnostics
{
    /// <summary>
    /// Every field is a long that is read and written only through Interlocked, so 64-bit values
    /// stay untorn on any platform; totals only grow until Reset, and high watermarks only grow
    /// through ObserveMaximum.
    /// </summary>
    private long _captureStartTotal;
    private long _captureStopTotal;
    private long _capturePauseTotal;
    private long _captureResumeTotal;
    private long _captureGeneration;
    /// <summary>
    /// Holds the generation of the running consumer, or that generation negated once it stops;
    /// Snapshot reports any positive value as 1 and anything else as 0.
    /// </summary>
    private long _captureConsumerState;
    private long _captureCallbacks;
    private long _captureBytes;
    private long _captureMaxCallbackGapMilliseconds;
    /// <summary>
    /// Timestamp fields keep raw Stopwatch ticks, and 0 is the sentinel for no event yet, which
    /// GetAgeMilliseconds turns into -1.
    /// </summary>
    private long _lastCaptureTimestamp;
    private long _captureQueueAccepted;
    private long _captureQueueRejected;
    private long _captureQueueHighWatermark;
    private long _convertedPcmBytes;
    private long _chunkedFrames;
    private long _lastChunkedFrameTimestamp;
    private long _captureFramesBuffered;
    private long _captureBufferDepth;
    private long _captureBufferHighWatermark;
    private long _captureBufferDroppedOldest;
    private long _pacerRealFrames;
    private long _pacerSilenceFrames;
    private long _pacerUnderflows;
    private long _pacerMissedTicks;
    /// <summary>
    /// Uses the same generation scheme as _captureConsumerState, so a stop from an older pacer run
    /// cannot mark a newer run as stopped.
    /// </summary>
    private long _pacerState;
    private long _sinkBindTotal;
    private long _sinkUnbindTotal;
    private long _sinkTargetGeneration;
    private long _sinkLastBindTimestamp;
    private long _sinkLastUnbindTimestamp;
    private long _sendQueueAccepted;
    private long _sendQueueRejectedNotConnected;
    private long _sendQueueRejectedFull;
    private long _sendQueueDroppedOldest;
    private long _sendQueueDepth;
    private long _oldestQueuedFrameTimestamp;
    private long _sendQueueHighWatermark;
    private long _sendQueueDequeued;
    private long _sendQueueAbandoned;
    private long _sendStarted;
    private long _sendCompleted;
    private long _sendFailed;
    private long _sendCancelled;
    private long _sendTimeouts;
    private long _sendInflight;
    private long _sendMaxDurationMilliseconds;
    private long _lastSendFrameAgeMilliseconds;
    private long _transportAbortTotal;
    private long _transportRecoveryTotal;
    private long _connectionGeneration;
    private long _sendLoopState;
    private long _lastSendStartedTimestamp;
    private long _lastSendCompletedTimestamp;

    /// <summary>
    /// Zeroes each field one at a time, so a Snapshot taken while this runs can mix old and cleared
    /// values; the next BeginCaptureGeneration returns 1 again.
    /// </summary>
    public void Reset()
    {
        Interlocked.Exchange(ref _captureStartTotal, 0);
        Interlocked.Exchange(ref _captureStopTotal, 0);
        Interlocked.Exchange(ref _capturePauseTotal, 0);
        Interlocked.Exchange(ref _captureResumeTotal, 0);
        Interlocked.Exchange(ref _captureGeneration, 0);
        Interlocked.Exchange(ref _captureConsumerState, 0);
        Interlocked.Exchange(ref _captureCallbacks, 0);
        Interlocked.Exchange(ref _captureBytes, 0);
        Interlocked.Exchange(ref _captureMaxCallbackGapMilliseconds, 0);
        Interlocked.Exchange(ref _lastCaptureTimestamp, 0);
        Interlocked.Exchange(ref _captureQueueAccepted, 0);
        Interlocked.Exchange(ref _captureQueueRejected, 0);
        Interlocked.Exchange(ref _captureQueueHighWatermark, 0);
        Interlocked.Exchange(ref _convertedPcmBytes, 0);
        Interlocked.Exchange(ref _chunkedFrames, 0);
        Interlocked.Exchange(ref _lastChunkedFrameTimestamp, 0);
        Interlocked.Exchange(ref _captureFramesBuffered, 0);
        Interlocked.Exchange(ref _captureBufferDepth, 0);
        Interlocked.Exchange(ref _captureBufferHighWatermark, 0);
        Interlocked.Exchange(ref _captureBufferDroppedOldest, 0);
        Interlocked.Exchange(ref _pacerRealFrames, 0);
        Interlocked.Exchange(ref _pacerSilenceFrames, 0);
        Interlocked.Exchange(ref _pacerUnderflows, 0);
        Interlocked.Exchange(ref _pacerMissedTicks, 0);
        Interlocked.Exchange(ref _pacerState, 0);
        Interlocked.Exchange(ref _sinkBindTotal, 0);
        Interlocked.Exchange(ref _sinkUnbindTotal, 0);
        Interlocked.Exchange(ref _sinkTargetGeneration, 0);
        Interlocked.Exchange(ref _sinkLastBindTimestamp, 0);
        Interlocked.Exchange(ref _sinkLastUnbindTimestamp, 0);
        Interlocked.Exchange(ref _sendQueueAccepted, 0);
        Interlocked.Exchange(ref _sendQueueRejectedNotConnected, 0);
        Interlocked.Exchange(ref _sendQueueRejectedFull, 0);
        Interlocked.Exchange(ref _sendQueueDroppedOldest, 0);
        Interlocked.Exchange(ref _sendQueueDepth, 0);
        Interlocked.Exchange(ref _oldestQueuedFrameTimestamp, 0);
        Interlocked.Exchange(ref _sendQueueHighWatermark, 0);
        Interlocked.Exchange(ref _sendQueueDequeued, 0);
        Interlocked.Exchange(ref _sendQueueAbandoned, 0);
        Interlocked.Exchange(ref _sendStarted, 0);
        Interlocked.Exchange(ref _sendCompleted, 0);
        Interlocked.Exchange(ref _sendFailed, 0);
        Interlocked.Exchange(ref _sendCancelled, 0);
        Interlocked.Exchange(ref _sendTimeouts, 0);
        Interlocked.Exchange(ref _sendInflight, 0);
        Interlocked.Exchange(ref _sendMaxDurationMilliseconds, 0);
        Interlocked.Exchange(ref _lastSendFrameAgeMilliseconds, 0);
        Interlocked.Exchange(ref _transportAbortTotal, 0);
        Interlocked.Exchange(ref _transportRecoveryTotal, 0);
        Interlocked.Exchange(ref _connectionGeneration, 0);
        Interlocked.Exchange(ref _sendLoopState, 0);
        Interlocked.Exchange(ref _lastSendStartedTimestamp, 0);
        Interlocked.Exchange(ref _lastSendCompletedTimestamp, 0);
    }

    /// <summary>
    /// Returns the new generation number, starting at 1 after construction or Reset, for the caller
    /// to pass to the Started and Stopped methods.
    /// </summary>
    public long BeginCaptureGeneration() => Interlocked.Increment(ref _captureGeneration);
    public void RecordCaptureStart() => Interlocked.Increment(ref _captureStartTotal);
    public void RecordCaptureStop() => Interlocked.Increment(ref _captureStopTotal);
    public void RecordCapturePause() => Interlocked.Increment(ref _capturePauseTotal);
    public void RecordCaptureResume() => Interlocked.Increment(ref _captureResumeTotal);
    public void RecordCaptureConsumerStarted(long generation) => Interlocked.Exchange(ref _captureConsumerState, generation);
    /// <summary>
    /// Negates the state only if it still holds this generation, so with generation 3 running, a
    /// late stop for 2 leaves 3 in place, while a stop for 3 stores -3 and Snapshot shows 0.
    /// </summary>
    public void RecordCaptureConsumerStopped(long generation) => Interlocked.CompareExchange(ref _captureConsumerState, -generation, generation);

    /// <summary>
    /// Rejects a negative byte count before any counter changes, then tracks the longest gap
    /// between consecutive callbacks.
    /// </summary>
    public void RecordCaptureCallback(int byteCount)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(byteCount);
        Interlocked.Increment(ref _captureCallbacks);
        Interlocked.Add(ref _captureBytes, byteCount);

        long now = Stopwatch.GetTimestamp();
        // Exchange hands each caller the exact timestamp it replaces, so concurrent callbacks each
        // measure against their own predecessor.
        long previous = Interlocked.Exchange(ref _lastCaptureTimestamp, now);
        // The first callback after construction or Reset has no predecessor and only stores its
        // timestamp.
        if (previous != 0)
        {
            TimeSpan gap = Stopwatch.GetElapsedTime(previous, now);
            // Gaps round up to whole milliseconds, so a gap of 10.2 ms is recorded as 11.
            ObserveMaximum(
                ref _captureMaxCallbackGapMilliseconds,
                (long)Math.Ceiling(gap.TotalMilliseconds));
        }
    }

    /// <summary>
    /// The caller passes the queue's own high watermark, and only a larger value replaces the
    /// stored one.
    /// </summary>
    public void RecordCaptureQueueAccepted(long highWatermark)
    {
        Interlocked.Increment(ref _captureQueueAccepted);
        ObserveMaximum(ref _captureQueueHighWatermark, highWatermark);
    }

    public void RecordCaptureQueueRejected() =>
        Interlocked.Increment(ref _captureQueueRejected);

    public void RecordConvertedPcmBytes(int byteCount)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(byteCount);
        Interlocked.Add(ref _convertedPcmBytes, byteCount);
    }

    public void RecordChunkedFrame()
    {
        Interlocked.Increment(ref _chunkedFrames);
        Interlocked.Exchange(
            ref _lastChunkedFrameTimestamp,
            Stopwatch.GetTimestamp());
    }

    /// <summary>
    /// Depth is overwritten with the latest value, while the high watermark only grows and
    /// evictions of the oldest frame are counted separately.
    /// </summary>
    public void RecordCaptureFrameBuffered(long depth, long highWatermark, bool droppedOldest)
    {
        Interlocked.Increment(ref _captureFramesBuffered);
        Interlocked.Exchange(ref _captureBufferDepth, depth);
        ObserveMaximum(ref _captureBufferHighWatermark, highWatermark);
        if (droppedOldest)
        {
            Interlocked.Increment(ref _captureBufferDroppedOldest);
        }
    }

    public void RecordCaptureFrameDequeued(long remainingDepth) =>
        Interlocked.Exchange(ref _captureBufferDepth, remainingDepth);

    public void RecordCaptureBufferCleared() =>
        Interlocked.Exchange(ref _captureBufferDepth, 0);

    public void RecordPacerStarted(long generation) =>
        Interlocked.Exchange(ref _pacerState, generation);

    public void RecordPacerStopped(long generation) =>
        Interlocked.CompareExchange(ref _pacerState, -generation, generation);

    /// <summary>
    /// A silence frame counts both as a silence frame and as an underflow, so the two counters stay
    /// equal; missed ticks of zero or less are ignored.
    /// </summary>
    public void RecordPacerFrame(bool silence, long missedTicks)
    {
        if (silence)
        {
            Interlocked.Increment(ref _pacerSilenceFrames);
            Interlocked.Increment(ref _pacerUnderflows);
        }
        else
        {
            Interlocked.Increment(ref _pacerRealFrames);
        }

        if (missedTicks > 0)
        {
            Interlocked.Add(ref _pacerMissedTicks, missedTicks);
        }
    }

    public void RecordSinkBound(long connectionGeneration)
    {
        Interlocked.Increment(ref _sinkBindTotal);
        // Records which connection generation the sink now targets and when, overwriting any
        // earlier bind.
        Interlocked.Exchange(ref _sinkTargetGeneration, connectionGeneration);
        Interlocked.Exchange(ref _sinkLastBindTimestamp, Stopwatch.GetTimestamp());
    }

    public void RecordSinkUnbound(long connectionGeneration)
    {
        Interlocked.Increment(ref _sinkUnbindTotal);
        // Clears the target only if it still names the generation being unbound, so unbinding
        // generation 4 after generation 5 is bound leaves 5 in place.
        Interlocked.CompareExchange(ref _sinkTargetGeneration, 0, connectionGeneration);
        Interlocked.Exchange(ref _sinkLastUnbindTimestamp, Stopwatch.GetTimestamp());
    }

    public void SetSinkTargetGeneration(long connectionGeneration) =>
        Interlocked.Exchange(ref _sinkTargetGeneration, connectionGeneration);

    public void RecordSendQueueAccepted(long highWatermark)
    {
        Interlocked.Increment(ref _sendQueueAccepted);
        ObserveMaximum(ref _sendQueueHighWatermark, highWatermark);
    }

    public void RecordSendQueueRejectedNotConnected() =>
        Interlocked.Increment(ref _sendQueueRejectedNotConnected);
    public void RecordSendQueueRejectedFull() =>
        Interlocked.Increment(ref _sendQueueRejectedFull);
    public void RecordSendQueueDroppedOldest() =>
        Interlocked.Increment(ref _sendQueueDroppedOldest);

    /// <summary>
    /// A zero oldestQueuedFrameTimestamp makes Snapshot report the oldest frame's age as -1.
    /// </summary>
    public void SetSendQueueState(long depth, long oldestQueuedFrameTimestamp)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(depth);
        Interlocked.Exchange(ref _sendQueueDepth, depth);
        Interlocked.Exchange(ref _oldestQueuedFrameTimestamp, oldestQueuedFrameTimestamp);
    }

    public void RecordSendQueueDequeued() => Interlocked.Increment(ref _sendQueueDequeued);

    public void RecordSendQueueAbandoned(long frameCount)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(frameCount);
        Interlocked.Add(ref _sendQueueAbandoned, frameCount);
    }

    /// <summary>
    /// Returns the start timestamp that the caller must hand to exactly one of RecordSendCompleted,
    /// RecordSendFailed, RecordSendCancelled or RecordSendTimeout, each of which decrements the
    /// in-flight count this increments.
    /// </summary>
    public long RecordSendStarted(long frameEnqueuedTimestamp = 0)
    {
        Interlocked.Increment(ref _sendStarted);
        Interlocked.Increment(ref _sendInflight);
        long now = Stopwatch.GetTimestamp();
        // A zero enqueue timestamp means the enqueue time is unknown, so the age is measured from
        // now and recorded as 0.
        long enqueued = frameEnqueuedTimestamp == 0 ? now : frameEnqueuedTimestamp;
        Interlocked.Exchange(
            ref _lastSendFrameAgeMilliseconds,
            (long)Math.Ceiling(Stopwatch.GetElapsedTime(enqueued, now).TotalMilliseconds));
        Interlocked.Exchange(ref _lastSendStartedTimestamp, now);
        return now;
    }

    /// <summary>
    /// Only a successful completion updates the last-completed timestamp; all four outcomes feed
    /// the maximum send duration.
    /// </summary>
    public void RecordSendCompleted(long startedTimestamp)
    {
        Interlocked.Increment(ref _sendCompleted);
        Interlocked.Decrement(ref _sendInflight);
        Interlocked.Exchange(ref _lastSendCompletedTimestamp, Stopwatch.GetTimestamp());
        RecordSendDuration(startedTimestamp);
    }

    public void RecordSendFailed(long startedTimestamp)
    {
        Interlocked.Increment(ref _sendFailed);
        Interlocked.Decrement(ref _sendInflight);
        RecordSendDuration(startedTimestamp);
    }

    public void RecordSendCancelled(long startedTimestamp)
    {
        Interlocked.Increment(ref _sendCancelled);
        Interlocked.Decrement(ref _sendInflight);
        RecordSendDuration(startedTimestamp);
    }

    public void RecordSendTimeout(long startedTimestamp)
    {
        Interlocked.Increment(ref _sendTimeouts);
        Interlocked.Decrement(ref _sendInflight);
        RecordSendDuration(startedTimestamp);
    }

    public void RecordTransportAbort() =>
        Interlocked.Increment(ref _transportAbortTotal);

    public void RecordTransportRecovery() =>
        Interlocked.Increment(ref _transportRecoveryTotal);

    public void SetConnectionGeneration(long generation) =>
        Interlocked.Exchange(ref _connectionGeneration, generation);

    public void RecordSendLoopStarted(long generation) =>
        Interlocked.Exchange(ref _sendLoopState, generation);

    public void RecordSendLoopStopped(long generation) =>
        Interlocked.CompareExchange(ref _sendLoopState, -generation, generation);

    /// <summary>
    /// Arguments are positional and must follow the record's constructor order; each field is read
    /// separately, so the values are not one atomic point in time, and the generation states are
    /// reduced to 1 or 0.
    /// </summary>
    public AudioUplinkDiagnosticSnapshot Snapshot()
    {
        return new(
            Interlocked.Read(ref _captureStartTotal),
            Interlocked.Read(ref _captureStopTotal),
            Interlocked.Read(ref _capturePauseTotal),
            Interlocked.Read(ref _captureResumeTotal),
            Interlocked.Read(ref _captureGeneration),
            Interlocked.Read(ref _captureConsumerState) > 0 ? 1 : 0,
            Interlocked.Read(ref _captureCallbacks),
            Interlocked.Read(ref _captureBytes),
            Interlocked.Read(ref _captureMaxCallbackGapMilliseconds),
            GetAgeMilliseconds(ref _lastCaptureTimestamp),
            Interlocked.Read(ref _captureQueueAccepted),
            Interlocked.Read(ref _captureQueueRejected),
            Interlocked.Read(ref _captureQueueHighWatermark),
            Interlocked.Read(ref _convertedPcmBytes),
            Interlocked.Read(ref _chunkedFrames),
            GetAgeMilliseconds(ref _lastChunkedFrameTimestamp),
            Interlocked.Read(ref _captureFramesBuffered),
            Interlocked.Read(ref _captureBufferDepth),
            Interlocked.Read(ref _captureBufferHighWatermark),
            Interlocked.Read(ref _captureBufferDroppedOldest),
            Interlocked.Read(ref _pacerRealFrames),
            Interlocked.Read(ref _pacerSilenceFrames),
            Interlocked.Read(ref _pacerUnderflows),
            Interlocked.Read(ref _pacerMissedTicks),
            Interlocked.Read(ref _pacerState) > 0 ? 1 : 0,
            Interlocked.Read(ref _sinkBindTotal),
            Interlocked.Read(ref _sinkUnbindTotal),
            Interlocked.Read(ref _sinkTargetGeneration),
            GetAgeMilliseconds(ref _sinkLastBindTimestamp),
            GetAgeMilliseconds(ref _sinkLastUnbindTimestamp),
            Interlocked.Read(ref _sendQueueAccepted),
            Interlocked.Read(ref _sendQueueRejectedNotConnected),
            Interlocked.Read(ref _sendQueueRejectedFull),
            Interlocked.Read(ref _sendQueueDroppedOldest),
            Interlocked.Read(ref _sendQueueDepth),
            Interlocked.Read(ref _sendQueueHighWatermark),
            Interlocked.Read(ref _sendQueueDequeued),
            Interlocked.Read(ref _sendQueueAbandoned),
            Interlocked.Read(ref _sendStarted),
            Interlocked.Read(ref _sendCompleted),
            Interlocked.Read(ref _sendFailed),
            Interlocked.Read(ref _sendCancelled),
            Interlocked.Read(ref _sendTimeouts),
            Interlocked.Read(ref _sendInflight),
            Interlocked.Read(ref _sendMaxDurationMilliseconds),
            Interlocked.Read(ref _lastSendFrameAgeMilliseconds),
            GetAgeMilliseconds(ref _oldestQueuedFrameTimestamp),
            Interlocked.Read(ref _transportAbortTotal),
            Interlocked.Read(ref _transportRecoveryTotal),
            GetAgeMilliseconds(ref _lastSendCompletedTimestamp),
            Interlocked.Read(ref _connectionGeneration),
            Interlocked.Read(ref _sendLoopState) > 0 ? 1 : 0,
            GetAgeMilliseconds(ref _lastSendStartedTimestamp),
            GetAgeMilliseconds(ref _lastSendCompletedTimestamp));
    }

    /// <summary>
    /// Returns -1 for the 0 sentinel, otherwise the elapsed time from the stored ticks to now,
    /// rounded up, so a timestamp set 2.3 ms ago reads as 3.
    /// </summary>
    private static long GetAgeMilliseconds(ref long timestamp)
    {
        long value = Interlocked.Read(ref timestamp);
        if (value == 0)
        {
            return -1;
        }

        return (long)Math.Ceiling(Stopwatch.GetElapsedTime(value).TotalMilliseconds);
    }

    /// <summary>
    /// Measures from the timestamp returned by RecordSendStarted to now and keeps only the longest
    /// duration, rounded up to whole milliseconds.
    /// </summary>
    private void RecordSendDuration(long startedTimestamp)
    {
        TimeSpan duration = Stopwatch.GetElapsedTime(startedTimestamp);
        ObserveMaximum(
            ref _sendMaxDurationMilliseconds,
            (long)Math.Ceiling(duration.TotalMilliseconds));
    }

    /// <summary>
    /// Raises target to candidate without a lock: the compare-exchange succeeds only if no other
    /// thread changed the value since it was read, and otherwise the loop retries against the newer
    /// value. With 5 stored and candidate 8, it stores 8; if another thread stores 9 first, the
    /// retry sees 9 and stops.
    /// </summary>
    private static void ObserveMaximum(ref long target, long candidate)
    {
        long observed = Interlocked.Read(ref target);
        while (candidate > observed)
        {
            long previous = Interlocked.CompareExchange(ref target, candidate, observed);
            if (previous == observed)
            {
                break;
            }

            observed = previous;
        }
    }
}
