/*
 * Describes incoming audio by sample rate, channel count, bit depth and sample encoding.
 */
namespace PCSubtitle.Core.Models;

public sealed record InputAudioFormat(
    int SampleRate,
    int Channels,
    int BitsPerSample,
    AudioSampleEncoding Encoding);
