/*
 * Routes captured PCM frames to whichever recognition session is currently bound, so sessions can
 * be swapped while audio keeps flowing. Attach swaps the binding atomically, Detach clears it only
 * if the caller's session is still bound, and TryWrite reads the binding once per frame and queues
 * the frame data on it. Binds, unbinds and unbound writes are recorded in diagnostics and logged.
 */
using PCSubtitle.Core.Audio;
using PCSubtitle.Core.Contracts;
using PCSubtitle.Core.Models;
using PCSubtitle.Infrastructure.Backend;

namespace PCSubtitle.Infrastructure.Audio;

/// <summary>
/// 라이브 세션 PCM sink입니다. 현재 RecognitionBackendSession을 참조 비교로 바인딩/해제하고,
/// 바인딩된 세션의 송신 큐로 PCM 프레임을 전달한다.
/// </summary>
public sealed class SwitchablePcmFrameSink : ILocalPcmFrameSink
{
    private readonly AudioUplinkDiagnostics _diagnostics;
    private readonly IPrivacySafeLogger? _logger;
    /// <summary>
    /// Changed only through Interlocked and read through Volatile, so the audio path sees the
    /// latest binding without a lock.
    /// </summary>
    private RecognitionBackendSession? _session;

    public SwitchablePcmFrameSink(
        AudioUplinkDiagnostics? diagnostics = null,
        IPrivacySafeLogger? logger = null)
    {
        _diagnostics = diagnostics ?? new AudioUplinkDiagnostics();
        _logger = logger;
    }

    public RecognitionBackendSession? Target => Volatile.Read(ref _session);

    public void Attach(RecognitionBackendSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // The replaced session is not detached or notified; the log only records whether one
        // existed.
        var previous = Interlocked.Exchange(ref _session, session);
        var generation = session.ConnectionGeneration;
        _diagnostics.RecordSinkBound(generation);
        TryLogInformation(
            "recognition.audio_sink_bind",
            $"ConnectionGeneration={generation};ReplacedExisting={previous is not null}.");
    }

    public bool Detach(RecognitionBackendSession expectedSession)
    {
        if (expectedSession is null)
        {
            return false;
        }

        var generation = expectedSession.ConnectionGeneration;
        // Compare-and-swap keeps a late Detach from unbinding a newer session: after Attach(A)
        // then Attach(B), Detach(A) leaves B bound and returns false.
        var previous = Interlocked.CompareExchange(
            ref _session,
            null,
            expectedSession);
        if (ReferenceEquals(previous, expectedSession))
        {
            _diagnostics.RecordSinkUnbound(generation);
            TryLogInformation(
                "recognition.audio_sink_unbind",
                $"ConnectionGeneration={generation};Removed=True.");
            return true;
        }

        TryLogInformation(
            "recognition.audio_sink_unbind_ignored",
            $"ConnectionGeneration={generation};TargetGeneration={previous?.ConnectionGeneration ?? 0};Reason=StaleTarget.");
        return false;
    }

    public bool TryWrite(PcmAudioFrame frame)
    {
        // Read once, so the null check and the queueing below use the same session even if Attach
        // or Detach runs meanwhile.
        var session = Volatile.Read(ref _session);
        if (session is null)
        {
            _diagnostics.RecordSendQueueRejectedNotConnected();
            return false;
        }

        _diagnostics.SetSinkTargetGeneration(session.ConnectionGeneration);
        return session.TryQueueAudio(frame.Data);
    }

    private void TryLogInformation(string eventName, string message)
    {
        try
        {
            _logger?.Information(eventName, message);
        }
        catch
        {
            // 마커 로그 실패는 오디오 경로를 막지 않는다.
        }
    }
}
