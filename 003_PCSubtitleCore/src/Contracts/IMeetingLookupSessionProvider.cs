using PCSubtitle.Core.Models;

namespace PCSubtitle.Core.Contracts;

/// <summary>
/// Hands over the transcript session that a lookup opened for the confirmed meeting, once; null when
/// none is pending for it. The caller owns and disposes the session it takes.
/// </summary>
public interface IMeetingLookupSessionProvider
{
    IAsyncDisposable? TakePendingSession(MeetingLookupResult meeting);
}
