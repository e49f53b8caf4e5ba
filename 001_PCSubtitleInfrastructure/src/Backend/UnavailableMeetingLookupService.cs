using PCSubtitle.Core.Contracts;
using PCSubtitle.Core.Models;

namespace PCSubtitle.Infrastructure.Backend;

/// <summary>
/// Stands in until the remote lookup service is set up: every lookup fails with a message the
/// dialog shows, and there is never anything to cancel.
/// </summary>
public sealed class UnavailableMeetingLookupService : IMeetingLookupService
{
    public Task<MeetingLookupResult> LookupAsync(string hostCode) =>
        Task.FromException<MeetingLookupResult>(
            new InvalidOperationException("Remote meeting lookup is not available."));

    public Task CancelPendingAsync() => Task.CompletedTask;

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
