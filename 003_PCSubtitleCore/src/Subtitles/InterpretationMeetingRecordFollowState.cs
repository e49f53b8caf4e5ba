namespace PCSubtitle.Core.Subtitles;

/// <summary>
/// Starts in follow-latest mode with no pending entries.
/// </summary>
public sealed class InterpretationMeetingRecordFollowState
{
    public bool IsFollowingLatest { get; private set; } = true;

    public int PendingEntryCount { get; private set; }

    public void PauseFollowing()
    {
        IsFollowingLatest = false;
    }

    public void ObserveUpdate(bool addedEntry)
    {
        // Updating an in-progress paragraph can be frequent. Only a newly
        // added entry is reported to the reader as a waiting addition.
        if (!IsFollowingLatest && addedEntry)
        {
            // Counts only additions that arrive while following is paused.
            PendingEntryCount++;
        }
    }

    public void ReturnToLatest()
    {
        IsFollowingLatest = true;
        PendingEntryCount = 0;
    }

    /// <summary>
    /// Has the same effect as ReturnToLatest.
    /// </summary>
    public void Clear()
    {
        IsFollowingLatest = true;
        PendingEntryCount = 0;
    }
}
