/*
 * Immutable choice of source kind and device ID; following the system default is off unless set.
 */
namespace PCSubtitle.Core.Models;

public sealed record AudioDeviceSelection(AudioSourceKind SourceKind, string? DeviceId, bool FollowSystemDefault = false);
