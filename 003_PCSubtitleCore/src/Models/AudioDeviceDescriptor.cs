namespace PCSubtitle.Core.Models;

/// <summary>
/// One input device as listed to the user; an unavailable device is still described.
/// </summary>
public sealed record AudioDeviceDescriptor(
    string Id,
    string DisplayName,
    AudioSourceKind SourceKind,
    bool IsDefault,
    bool IsAvailable)
{
    /// <summary>
    /// Stands for whichever microphone is the system default when capture starts. Its empty ID
    /// means the default is followed rather than one endpoint.
    /// </summary>
    public static AudioDeviceDescriptor DefaultMicrophone { get; } =
        new(string.Empty, "Default microphone", AudioSourceKind.Microphone, true, true);

    /// <summary>
    /// Stands for whichever output is the system default when capture starts, captured as loopback.
    /// </summary>
    public static AudioDeviceDescriptor DefaultSystemLoopback { get; } =
        new(string.Empty, "Default system output", AudioSourceKind.SystemOutputLoopback, true, true);
}
