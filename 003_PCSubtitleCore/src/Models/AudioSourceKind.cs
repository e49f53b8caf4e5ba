namespace PCSubtitle.Core.Models;

/// <summary>
/// Where captured audio comes from: the system output (loopback) or a capture input.
/// </summary>
public enum AudioSourceKind
{
    SystemOutputLoopback = 0,
    Microphone = 1
}
