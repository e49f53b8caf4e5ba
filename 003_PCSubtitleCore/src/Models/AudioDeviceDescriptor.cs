namespace PCSubtitle.Core.Models;

/// <summary>
/// One input device as listed to the user; an unavailable device is still described.
/// </summary>
public sealed record AudioDeviceDescriptor(
    string Id,
    string DisplayName,
    AudioSourceKind SourceKind,
    bool IsDefault,
    bool IsAvailable);
