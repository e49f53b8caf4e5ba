namespace PCSubtitle.Core.Models;

/// <summary>
/// States of a recognition or transcript session, and the visible states the UI derives from them.
/// </summary>
public enum BackendSessionState
{
    Idle = 0,
    Connecting,
    Connected,
    Recognizing,
    ActiveCapturing,
    Finalizing,
    KeepAlive,
    Paused,
    Reconnecting,
    Disconnected,
    SessionEnded,
    Stopped,
    Failed,
    RecognitionServerNotConfigured,
    UnsupportedLanguage
}
