using PCSubtitle.Core.Audio;
using PCSubtitle.Core.Contracts;
using PCSubtitle.Core.Models;

namespace PCSubtitle.Infrastructure.Audio;

/// <summary>
/// Paces captured audio to the sink in real time: every 100 ms tick sends exactly one frame, the
/// oldest buffered real frame or, when none is waiting, a frame of silence, so the recognition
/// stream never stalls while capture is quiet or restarting. A tick that comes late is counted as
/// missed ticks and still sends one frame; the lost time is never made up with a burst.
/// </summary>
public sealed class RealtimeAudioOutputPipeline : IAsyncDisposable
{
    public static readonly TimeSpan FramePeriod = TimeSpan.FromMilliseconds(100);

    // At most half a second of real audio waits for the pacer. Beyond that the oldest frame is
    // dropped, so capture running ahead of the pacer cannot build up delay.
    private const int BufferCapacity = 5;
    private static readonly byte[] SilenceFrame = new byte[Pcm16FrameChunker.FrameBytes];

    private readonly ILocalPcmFrameSink _sink;
    private readonly AudioUplinkDiagnostics _diagnostics;
    private readonly IMonotonicClock _clock;
    private readonly Queue<byte[]> _frames = new();
    private readonly object _gate = new();
    private long _highWatermark;
    private long _generation;
    private CancellationTokenSource? _pacerCancellation;
    private Task? _pacerTask;

    public event Action<RealtimeAudioOutputStatus>? FramePaced;

    public RealtimeAudioOutputPipeline(
        ILocalPcmFrameSink sink,
        AudioUplinkDiagnostics diagnostics,
        IMonotonicClock? clock = null)
    {
        _sink = sink;
        _diagnostics = diagnostics;
        _clock = clock ?? new SystemMonotonicClock();
    }

    /// <summary>
    /// Starts a pacer for one local session; its frames carry that session ID and are numbered from
    /// zero. Any previous pacer is stopped and buffered frames are dropped first. The first tick
    /// falls one period after this call.
    /// </summary>
    public async Task StartAsync(string localSessionId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        await StopAsync(cancellationToken).ConfigureAwait(false);
        var cancellation = new CancellationTokenSource();
        var generation = Interlocked.Increment(ref _generation);
        var firstTick = _clock.Elapsed + FramePeriod;
        _diagnostics.RecordPacerStarted(generation);
        _pacerCancellation = cancellation;
        _pacerTask = Task.Run(() => PaceAsync(localSessionId, generation, firstTick, cancellation.Token));
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        var cancellation = _pacerCancellation;
        var pacer = _pacerTask;
        _pacerCancellation = null;
        _pacerTask = null;
        if (cancellation is not null)
        {
            cancellation.Cancel();
            await pacer!.WaitAsync(cancellationToken).ConfigureAwait(false);
            cancellation.Dispose();
        }
        Clear();
    }

    /// <summary>
    /// Queues one chunked real frame for the next free tick.
    /// </summary>
    public void WriteRealFrame(byte[] frame)
    {
        long depth;
        long highWatermark;
        var droppedOldest = false;
        lock (_gate)
        {
            if (_frames.Count >= BufferCapacity)
            {
                _frames.Dequeue();
                droppedOldest = true;
            }
            _frames.Enqueue(frame);
            depth = _frames.Count;
            highWatermark = _highWatermark = Math.Max(_highWatermark, depth);
        }
        _diagnostics.RecordCaptureFrameBuffered(depth, highWatermark, droppedOldest);
    }

    /// <summary>
    /// Drops every buffered real frame, so the next ticks send silence until new audio arrives.
    /// </summary>
    public void Clear()
    {
        lock (_gate)
        {
            _frames.Clear();
        }
        _diagnostics.RecordCaptureBufferCleared();
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync(CancellationToken.None).ConfigureAwait(false);
    }

    private async Task PaceAsync(
        string localSessionId,
        long generation,
        TimeSpan nextTick,
        CancellationToken cancellationToken)
    {
        long sequence = 0;
        try
        {
            while (true)
            {
                var wait = nextTick - _clock.Elapsed;
                if (wait > TimeSpan.Zero)
                {
                    await _clock.DelayAsync(wait, cancellationToken).ConfigureAwait(false);
                }
                cancellationToken.ThrowIfCancellationRequested();
                // Whole periods past the due tick are missed ticks; the schedule skips them, so
                // the next tick stays on the original grid.
                var missedTicks = Math.Max(0, (_clock.Elapsed - nextTick).Ticks / FramePeriod.Ticks);
                nextTick += TimeSpan.FromTicks(FramePeriod.Ticks * (missedTicks + 1));
                SendFrame(localSessionId, sequence++, missedTicks);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        finally
        {
            _diagnostics.RecordPacerStopped(generation);
        }
    }

    private void SendFrame(string localSessionId, long sequence, long missedTicks)
    {
        byte[]? frame = null;
        long depth = 0;
        lock (_gate)
        {
            if (_frames.Count > 0)
            {
                frame = _frames.Dequeue();
                depth = _frames.Count;
            }
        }
        var isSilence = frame is null;
        if (!isSilence)
        {
            _diagnostics.RecordCaptureFrameDequeued(depth);
        }
        _diagnostics.RecordPacerFrame(isSilence, missedTicks);
        _sink.TryWrite(new PcmAudioFrame(localSessionId, sequence, frame ?? SilenceFrame));
        FramePaced?.Invoke(new RealtimeAudioOutputStatus(isSilence));
    }
}
