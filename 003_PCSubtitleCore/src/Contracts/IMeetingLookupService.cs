using PCSubtitle.Core.Models;

namespace PCSubtitle.Core.Contracts;

/// <summary>
/// Looks a remote meeting up by host code. A failed lookup throws InvalidOperationException whose
/// message the selection dialog shows; CancelPendingAsync drops a lookup in flight or its result.
/// </summary>
public interface IMeetingLookupService : IAsyncDisposable
{
    Task<MeetingLookupResult> LookupAsync(string hostCode);

    Task CancelPendingAsync();
}
