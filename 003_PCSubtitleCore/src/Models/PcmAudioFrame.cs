/*
 * One chunk of PCM audio bytes, tagged with its local session and sequence number.
 */
namespace PCSubtitle.Core.Models;

public sealed record PcmAudioFrame(string LocalSessionId, long Sequence, ReadOnlyMemory<byte> Data);
