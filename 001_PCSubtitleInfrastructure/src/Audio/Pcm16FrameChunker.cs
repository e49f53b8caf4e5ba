namespace PCSubtitle.Infrastructure.Audio;

/// <summary>
/// Cuts the converted 16 kHz mono s16le stream into 100 ms frames of 3200 bytes. Bytes short of a
/// whole frame are kept for the next push until DiscardResidual drops them.
/// </summary>
public sealed class Pcm16FrameChunker
{
    public const int FrameBytes = AudioFormatConverter.OutputSampleRate / 10 * sizeof(short);

    private readonly byte[] _residual = new byte[FrameBytes];
    private int _residualLength;

    public IReadOnlyList<byte[]> Push(ReadOnlySpan<byte> pcm16)
    {
        var frames = new List<byte[]>();
        while (!pcm16.IsEmpty)
        {
            var taken = Math.Min(FrameBytes - _residualLength, pcm16.Length);
            pcm16[..taken].CopyTo(_residual.AsSpan(_residualLength));
            _residualLength += taken;
            pcm16 = pcm16[taken..];
            if (_residualLength == FrameBytes)
            {
                frames.Add(_residual.ToArray());
                _residualLength = 0;
            }
        }
        return frames;
    }

    public void DiscardResidual() => _residualLength = 0;
}
