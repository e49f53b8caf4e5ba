using System.Threading.Channels;

namespace PCSubtitle.Infrastructure.Backend;

/// <summary>
/// One local recognition session. Captured PCM reaches it through SwitchablePcmFrameSink and waits
/// in a bounded send queue; a frame offered while the session is not connected or the queue is full
/// is refused.
/// </summary>
public sealed class RecognitionBackendSession
{
    private const int SendQueueCapacity = 64;
    private static long s_lastConnectionGeneration;

    private readonly Channel<ReadOnlyMemory<byte>> _sendQueue =
        Channel.CreateBounded<ReadOnlyMemory<byte>>(new BoundedChannelOptions(SendQueueCapacity)
        {
            SingleReader = true,
            FullMode = BoundedChannelFullMode.Wait,
        });

    private volatile bool _connected;

    /// <summary>
    /// Process-wide connection number, taken when the session connects; 0 until then.
    /// </summary>
    public long ConnectionGeneration { get; private set; }

    /// <summary>
    /// Copies the frame into the send queue, since the caller may reuse its buffer.
    /// </summary>
    public bool TryQueueAudio(ReadOnlyMemory<byte> pcm) =>
        _connected && !pcm.IsEmpty && _sendQueue.Writer.TryWrite(pcm.ToArray());

    private void MarkConnected()
    {
        ConnectionGeneration = Interlocked.Increment(ref s_lastConnectionGeneration);
        _connected = true;
    }
}
