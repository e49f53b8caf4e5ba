namespace PCSubtitle.Core.Models;

/// <summary>
/// Lifecycle of local audio capture as reported to the UI.
/// </summary>
public enum AudioCaptureState
{
    Stopped = 0,
    Starting,
    Capturing,
    Paused,
    DeviceUnavailable,
    PermissionDenied,
    Faulted
}
