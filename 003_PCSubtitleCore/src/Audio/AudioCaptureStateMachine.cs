/*
 * Tracks the lifecycle of one audio capture session and chooses which input device to open.
 * AudioCaptureStateMachine's Try methods return false on a refused transition, while its Mark
 * methods overwrite the state unconditionally. A start or resume only reaches Starting, so the
 * caller must call MarkStarted once capture is running.
 */
using PCSubtitle.Core.Models;

namespace PCSubtitle.Core.Audio;

public static class AudioCallbackHealthPolicy
{
    /// <summary>
    /// True only for microphone sources whose current generation has already seen a callback; every
    /// other source kind never recovers here.
    /// </summary>
    public static bool ShouldRecoverFromNoSamples(AudioSourceKind sourceKind, bool generationReceivedCallback)
        => sourceKind == AudioSourceKind.Microphone && generationReceivedCallback;
}

public sealed class AudioCaptureStateMachine
{
    public AudioCaptureState State { get; private set; } = AudioCaptureState.Stopped;

    public bool TryStart()
    {
        // A start request is refused only while starting or capturing. A start is allowed from
        // Stopped, Paused, DeviceUnavailable or Faulted.
        if (State is AudioCaptureState.Starting or AudioCaptureState.Capturing) return false;
        State = AudioCaptureState.Starting; return true;
    }
    public void MarkStarted() => State = AudioCaptureState.Capturing;
    public bool TryPause() { if (State != AudioCaptureState.Capturing) return false; State = AudioCaptureState.Paused; return true; }
    /// <summary>
    /// Resume goes back through Starting rather than straight to Capturing, so MarkStarted must
    /// follow once the device runs again.
    /// </summary>
    public bool TryResume() { if (State != AudioCaptureState.Paused) return false; State = AudioCaptureState.Starting; return true; }
    /// <summary>
    /// Stop succeeds from every state except Stopped, including Starting and Faulted.
    /// </summary>
    public bool TryStop() { if (State == AudioCaptureState.Stopped) return false; State = AudioCaptureState.Stopped; return true; }
    public void MarkDeviceLost() => State = AudioCaptureState.DeviceUnavailable;
    public void MarkFaulted() => State = AudioCaptureState.Faulted;
}

public sealed record AudioDeviceResolution(AudioDeviceResolutionKind Kind, AudioDeviceDescriptor? Device);

public static class AudioDeviceSelectionResolver
{
    public static AudioDeviceResolution Resolve(AudioSourceKind source, string? savedDeviceId, IEnumerable<AudioDeviceDescriptor> devices, bool followSystemDefault = false)
    {
        var candidates = devices.Where(device => device.SourceKind == source && device.IsAvailable).ToList();
        // Following the system default ignores savedDeviceId and never falls back to a non-default
        // device.
        if (followSystemDefault)
        {
            var defaultDevice = candidates.FirstOrDefault(device => device.IsDefault);
            return defaultDevice is null ? new(AudioDeviceResolutionKind.NoDevice, null) : new(AudioDeviceResolutionKind.DefaultSelected, defaultDevice);
        }
        if (!string.IsNullOrWhiteSpace(savedDeviceId))
        {
            // A saved ID must match exactly with an ordinal, case-sensitive comparison; a missing
            // device yields NoDevice rather than a fallback.
            var selected = candidates.FirstOrDefault(device => string.Equals(device.Id, savedDeviceId, StringComparison.Ordinal));
            return selected is null ? new(AudioDeviceResolutionKind.NoDevice, null) : new(AudioDeviceResolutionKind.Selected, selected);
        }
        // Without a saved ID the default is preferred, else the first candidate; both report
        // DefaultSelected.
        var fallback = candidates.FirstOrDefault(device => device.IsDefault) ?? candidates.FirstOrDefault();
        return fallback is null ? new(AudioDeviceResolutionKind.NoDevice, null) : new(AudioDeviceResolutionKind.DefaultSelected, fallback);
    }
}
