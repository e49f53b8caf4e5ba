namespace PCSubtitle.Infrastructure.Backend;

/// <summary>
/// The transcript server knows no meeting for the host code. It is an InvalidOperationException so
/// the meeting selection dialog shows its message.
/// </summary>
public sealed class RemoteMeetingRejectedException(Exception? innerException = null)
    : InvalidOperationException("No meeting was found for this host code.", innerException);
