namespace PCSubtitle.Infrastructure.Audio;

/// <summary>
/// What the pacer sent on one tick: a buffered real frame, or silence because none was waiting.
/// </summary>
public sealed record RealtimeAudioOutputStatus(bool IsSilence);
