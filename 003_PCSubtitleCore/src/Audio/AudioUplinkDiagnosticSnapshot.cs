/*
 * Holds one point-in-time set of counters for the audio uplink and writes them out as a single log
 * line. The counters cover capture callbacks, PCM conversion and chunking, the capture buffer, the
 * pacer, sink binding, the send queue, send attempts and transport recovery. The record only
 * stores the values and formats them; whatever builds it must fill every field at the same moment
 * for the line to be consistent.
 */
namespace PCSubtitle.Core.Audio;

/// <summary>
/// Every field is a long, so liveness-style fields such as CaptureConsumerAlive, PacerAlive and
/// SendLoopAlive are logged as numbers. Being a positional record, two snapshots with the same
/// counters compare equal, and `with` can copy one while changing selected counters.
/// </summary>
public sealed record AudioUplinkDiagnosticSnapshot(
    long CaptureStartTotal,
    long CaptureStopTotal,
    long CapturePauseTotal,
    long CaptureResumeTotal,
    long CaptureGeneration,
    long CaptureConsumerAlive,
    long CaptureCallbacks,
    long CaptureBytes,
    long CaptureMaxCallbackGapMilliseconds,
    long LastCaptureCallbackAgeMilliseconds,
    long CaptureQueueAccepted,
    long CaptureQueueRejected,
    long CaptureQueueHighWatermark,
    long ConvertedPcmBytes,
    long ChunkedFrames,
    long LastChunkedFrameAgeMilliseconds,
    long CaptureFramesBuffered,
    long CaptureBufferDepth,
    long CaptureBufferHighWatermark,
    long CaptureBufferDroppedOldest,
    long PacerRealFrames,
    long PacerSilenceFrames,
    long PacerUnderflows,
    long PacerMissedTicks,
    long PacerAlive,
    long SinkBindTotal,
    long SinkUnbindTotal,
    long SinkTargetGeneration,
    long SinkLastBindAgeMilliseconds,
    long SinkLastUnbindAgeMilliseconds,
    long SendQueueAccepted,
    long SendQueueRejectedNotConnected,
    long SendQueueRejectedFull,
    long SendQueueDroppedOldest,
    long SendQueueDepth,
    long SendQueueHighWatermark,
    long SendQueueDequeued,
    long SendQueueAbandoned,
    long SendStarted,
    long SendCompleted,
    long SendFailed,
    long SendCancelled,
    long SendTimeouts,
    long SendInflight,
    long SendMaxDurationMilliseconds,
    long LastSendFrameAgeMilliseconds,
    long OldestQueuedFrameAgeMilliseconds,
    long TransportAbortTotal,
    long TransportRecoveryTotal,
    long LastSuccessfulSendAgeMilliseconds,
    long ConnectionGeneration,
    long SendLoopAlive,
    long LastSendStartedAgeMilliseconds,
    long LastSendCompletedAgeMilliseconds)
{
    // Only the long counters and the two caller-supplied strings reach the output, so no audio or
    // transcript content is included. reason and sessionHash are inserted unescaped, so they
    // should not contain ';' or '=' if the line is to be split back into pairs. A null value
    // prints as an empty value, for example "Reason=;".
    public string ToPrivacySafeLogMessage(string reason, string sessionHash = "none")
    {
        // Keys follow a hand-written order that differs from the constructor order.
        // ConnectionGeneration comes right after SessionHash and SendLoopAlive sits among the send
        // counters. Millisecond fields use a shorter "Ms" suffix, as in CaptureMaxGapMs. A new
        // constructor parameter does not appear here until it is added by hand. For example,
        // calling ToPrivacySafeLogMessage("stall") with ConnectionGeneration 3 begins
        // "Reason=stall;SessionHash=none;ConnectionGeneration=3;" and ends with a period.
        return $"Reason={reason};SessionHash={sessionHash};ConnectionGeneration={ConnectionGeneration};" +
               $"CaptureStartTotal={CaptureStartTotal};CaptureStopTotal={CaptureStopTotal};CapturePauseTotal={CapturePauseTotal};CaptureResumeTotal={CaptureResumeTotal};" +
               $"CaptureGeneration={CaptureGeneration};CaptureConsumerAlive={CaptureConsumerAlive};" +
               $"CaptureCallbacks={CaptureCallbacks};CaptureBytes={CaptureBytes};CaptureMaxGapMs={CaptureMaxCallbackGapMilliseconds};LastCaptureCallbackAgeMs={LastCaptureCallbackAgeMilliseconds};" +
               $"CaptureQueueAccepted={CaptureQueueAccepted};CaptureQueueRejected={CaptureQueueRejected};CaptureQueueHighWatermark={CaptureQueueHighWatermark};" +
               $"ConvertedPcmBytes={ConvertedPcmBytes};ChunkedFrames={ChunkedFrames};LastChunkedFrameAgeMs={LastChunkedFrameAgeMilliseconds};" +
               $"CaptureFramesBuffered={CaptureFramesBuffered};CaptureBufferDepth={CaptureBufferDepth};CaptureBufferHighWatermark={CaptureBufferHighWatermark};CaptureBufferDroppedOldest={CaptureBufferDroppedOldest};" +
               $"PacerRealFrames={PacerRealFrames};PacerSilenceFrames={PacerSilenceFrames};PacerUnderflows={PacerUnderflows};PacerMissedTicks={PacerMissedTicks};PacerAlive={PacerAlive};" +
               $"SinkBindTotal={SinkBindTotal};SinkUnbindTotal={SinkUnbindTotal};SinkTargetGeneration={SinkTargetGeneration};" +
               $"SinkLastBindAgeMs={SinkLastBindAgeMilliseconds};SinkLastUnbindAgeMs={SinkLastUnbindAgeMilliseconds};" +
               $"SendQueueAccepted={SendQueueAccepted};SendQueueRejectedNotConnected={SendQueueRejectedNotConnected};" +
               $"SendQueueRejectedFull={SendQueueRejectedFull};SendQueueDroppedOldest={SendQueueDroppedOldest};SendQueueDepth={SendQueueDepth};SendQueueHighWatermark={SendQueueHighWatermark};" +
               $"SendQueueDequeued={SendQueueDequeued};SendQueueAbandoned={SendQueueAbandoned};" +
               $"SendStarted={SendStarted};SendCompleted={SendCompleted};SendFailed={SendFailed};SendCancelled={SendCancelled};SendTimeouts={SendTimeouts};SendInflight={SendInflight};" +
               $"SendMaxDurationMs={SendMaxDurationMilliseconds};LastSendFrameAgeMs={LastSendFrameAgeMilliseconds};OldestQueuedFrameAgeMs={OldestQueuedFrameAgeMilliseconds};SendLoopAlive={SendLoopAlive};" +
               $"TransportAbortTotal={TransportAbortTotal};TransportRecoveryTotal={TransportRecoveryTotal};LastSuccessfulSendAgeMs={LastSuccessfulSendAgeMilliseconds};" +
               $"LastSendStartedAgeMs={LastSendStartedAgeMilliseconds};LastSendCompletedAgeMs={LastSendCompletedAgeMilliseconds}.";
    }
}
