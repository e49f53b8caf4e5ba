using System.Buffers.Binary;
using PCSubtitle.Core.Models;

namespace PCSubtitle.Infrastructure.Audio;

/// <summary>
/// Converts an endpoint's mix format (float32, or 16, 24 or 32-bit integer PCM, at any rate and
/// channel count) into 16 kHz mono s16le. WASAPI hands over buffers of any length, so a sample
/// block split across two calls is carried to the next call, and so is the resampler's position,
/// which keeps the output continuous. Any other format is refused when the converter is made.
/// </summary>
public sealed class AudioFormatConverter
{
    public const int OutputSampleRate = 16000;

    private readonly InputAudioFormat _format;
    private readonly int _bytesPerSample;
    private readonly int _blockAlign;
    private readonly byte[] _partialBlock;
    private int _partialBlockLength;
    // Input samples per output sample, for example 3 for 48 kHz.
    private readonly double _step;
    // When the rate goes down, a moving average over about one output period removes most of the
    // content that would fold back below 8 kHz. When it goes up, the history holds one sample.
    private readonly float[] _history;
    private int _historyIndex;
    // Position of the next output sample, measured in input samples after _previous.
    private double _position = 1d;
    private float _previous;

    public AudioFormatConverter(InputAudioFormat format)
    {
        var supported = format.SampleRate > 0
            && format.Channels > 0
            && (format.Encoding == AudioSampleEncoding.Float32
                ? format.BitsPerSample == 32
                : format.BitsPerSample is 16 or 24 or 32);
        if (!supported)
        {
            throw new NotSupportedException(
                $"Unsupported capture format: {format.Encoding}, {format.BitsPerSample} bit, {format.Channels} channel(s), {format.SampleRate} Hz.");
        }
        _format = format;
        _bytesPerSample = format.BitsPerSample / 8;
        _blockAlign = _bytesPerSample * format.Channels;
        _partialBlock = new byte[_blockAlign];
        _step = format.SampleRate / (double)OutputSampleRate;
        _history = new float[Math.Max(1, (int)Math.Ceiling(_step))];
    }

    /// <summary>
    /// Converts one captured buffer. The level is the linear peak and RMS (0-1 full scale) of all
    /// input samples in it, as AudioLevelMeter expects.
    /// </summary>
    public AudioConversionResult Convert(ReadOnlySpan<byte> input)
    {
        var blocks = (_partialBlockLength + input.Length) / _blockAlign;
        var output = new byte[((int)(blocks / _step) + 2) * 2];
        var written = 0;
        var peak = 0d;
        var sumOfSquares = 0d;
        var sampleCount = 0;

        if (_partialBlockLength > 0)
        {
            var needed = Math.Min(_blockAlign - _partialBlockLength, input.Length);
            input[..needed].CopyTo(_partialBlock.AsSpan(_partialBlockLength));
            _partialBlockLength += needed;
            input = input[needed..];
            if (_partialBlockLength < _blockAlign)
            {
                return new AudioConversionResult([], new AudioLevel(0, 0));
            }
            ConvertBlock(_partialBlock, output, ref written, ref peak, ref sumOfSquares, ref sampleCount);
            _partialBlockLength = 0;
        }

        while (input.Length >= _blockAlign)
        {
            ConvertBlock(input[.._blockAlign], output, ref written, ref peak, ref sumOfSquares, ref sampleCount);
            input = input[_blockAlign..];
        }
        input.CopyTo(_partialBlock);
        _partialBlockLength = input.Length;

        var rms = sampleCount == 0 ? 0d : Math.Sqrt(sumOfSquares / sampleCount);
        return new AudioConversionResult(output.AsSpan(0, written).ToArray(), new AudioLevel(peak, rms));
    }

    /// <summary>
    /// Drops a partial sample block kept from the last call.
    /// </summary>
    public void DiscardInputResidual() => _partialBlockLength = 0;

    private void ConvertBlock(
        ReadOnlySpan<byte> block,
        byte[] output,
        ref int written,
        ref double peak,
        ref double sumOfSquares,
        ref int sampleCount)
    {
        // The channels are averaged into one mono sample.
        var mixed = 0f;
        for (var channel = 0; channel < _format.Channels; channel++)
        {
            var sample = ReadSample(block.Slice(channel * _bytesPerSample, _bytesPerSample));
            var magnitude = Math.Abs(sample);
            if (magnitude > peak)
            {
                peak = magnitude;
            }
            sumOfSquares += sample * (double)sample;
            sampleCount++;
            mixed += sample;
        }
        mixed /= _format.Channels;

        _history[_historyIndex] = mixed;
        _historyIndex = (_historyIndex + 1) % _history.Length;
        var filtered = 0f;
        foreach (var value in _history)
        {
            filtered += value;
        }
        filtered /= _history.Length;

        // Every output sample that falls between the previous and this input sample is
        // interpolated linearly between the two.
        while (_position <= 1d)
        {
            var value = _previous + (filtered - _previous) * (float)_position;
            var pcm = (short)Math.Clamp(MathF.Round(value * 32767f), short.MinValue, short.MaxValue);
            BinaryPrimitives.WriteInt16LittleEndian(output.AsSpan(written), pcm);
            written += 2;
            _position += _step;
        }
        _position -= 1d;
        _previous = filtered;
    }

    private float ReadSample(ReadOnlySpan<byte> bytes) => _format.Encoding == AudioSampleEncoding.Float32
        ? BinaryPrimitives.ReadSingleLittleEndian(bytes)
        : _format.BitsPerSample switch
        {
            16 => BinaryPrimitives.ReadInt16LittleEndian(bytes) / 32768f,
            24 => (bytes[0] | bytes[1] << 8 | (sbyte)bytes[2] << 16) / 8388608f,
            _ => BinaryPrimitives.ReadInt32LittleEndian(bytes) / 2147483648f
        };
}

/// <summary>
/// One converted buffer: 16 kHz mono s16le bytes (possibly none) and the input's linear level.
/// </summary>
public sealed record AudioConversionResult(byte[] Pcm16, AudioLevel Level);
