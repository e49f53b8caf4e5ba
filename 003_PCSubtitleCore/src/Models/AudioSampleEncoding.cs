namespace PCSubtitle.Core.Models;

/// <summary>
/// Sample encoding of an endpoint's mix format.
/// </summary>
public enum AudioSampleEncoding
{
    Pcm16 = 0,
    Float32
}
