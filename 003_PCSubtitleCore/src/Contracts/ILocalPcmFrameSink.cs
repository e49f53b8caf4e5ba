using PCSubtitle.Core.Models;

namespace PCSubtitle.Core.Contracts;

/// <summary>
/// Receives the paced 16 kHz mono PCM frames of local capture; false when the frame was not taken.
/// </summary>
public interface ILocalPcmFrameSink
{
    bool TryWrite(PcmAudioFrame frame);
}
