using System.Threading.Channels;

namespace PCSubtitle.Infrastructure.Audio;

/// <summary>
/// The queue between the WASAPI callback and the capture consumer. It holds at most the given
/// number of unread packets and keeps the newest: a write to a full queue evicts the oldest packet
/// and hands it back, so the writer can release it. A packet counts as unread until the consumer
/// calls MarkRead after taking it from Reader.
/// </summary>
public sealed class BoundedAudioPacketBuffer<T>
    where T : class
{
    private readonly Channel<T> _channel = Channel.CreateUnbounded<T>(
        new UnboundedChannelOptions { SingleWriter = true });
    private readonly object _gate = new();
    private readonly int _capacity;
    private int _depth;
    private int _highWatermark;
    private bool _completed;

    public BoundedAudioPacketBuffer(int capacity)
    {
        _capacity = capacity;
    }

    public ChannelReader<T> Reader => _channel.Reader;

    /// <summary>The largest number of unread packets seen at once.</summary>
    public int HighWatermark => Volatile.Read(ref _highWatermark);

    /// <summary>
    /// False once the queue is complete; the packet is then not taken and stays the caller's.
    /// </summary>
    public bool TryWriteLatest(T packet, out T? replacedPacket)
    {
        replacedPacket = null;
        lock (_gate)
        {
            if (_completed)
            {
                return false;
            }
            if (_depth >= _capacity && _channel.Reader.TryRead(out var oldest))
            {
                replacedPacket = oldest;
                _depth--;
            }
            _channel.Writer.TryWrite(packet);
            _depth++;
            if (_depth > _highWatermark)
            {
                Volatile.Write(ref _highWatermark, _depth);
            }
            return true;
        }
    }

    public void MarkRead()
    {
        lock (_gate)
        {
            _depth--;
        }
    }

    /// <summary>
    /// Refuses further writes. The reader still gets the packets already queued, then ends.
    /// </summary>
    public void Complete()
    {
        lock (_gate)
        {
            _completed = true;
            _channel.Writer.TryComplete();
        }
    }
}
