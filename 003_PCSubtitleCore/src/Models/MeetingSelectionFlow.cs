namespace PCSubtitle.Core.Models;

/// <summary>
/// Drives the compact host-code card's selection sequence.
/// </summary>
/// <remarks>
/// <para>
/// A fresh flow <see cref="Step"/> is <see cref="MeetingSelectionStep.EnterHostCode"/>.
/// <see cref="CanLookup"/> tells whether a lookup may be issued for an entered host code.
/// </para>
/// <para>
/// On a lookup result <see cref="ShowLookupResult"/> moves to
/// <see cref="MeetingSelectionStep.ConfirmMeeting"/> showing the returned
/// meeting. <see cref="ReenterHostCode"/> returns to
/// <see cref="MeetingSelectionStep.EnterHostCode"/> with no pending meeting.
/// Cancel preserves the previous active meeting.
/// </para>
/// </remarks>
public sealed class MeetingSelectionFlow
{
    /// <summary>
    /// A null title means no meeting is active yet; the step starts at the enum default.
    /// </summary>
    public MeetingSelectionFlow(string? currentMeetingTitle = null)
    {
        CurrentMeetingTitle = currentMeetingTitle;
    }

    /// <summary>The current step of the selection flow.</summary>
    public MeetingSelectionStep Step { get; private set; }

    /// <summary>
    /// The meeting shown for confirmation, or <see langword="null"/> when none is pending.
    /// </summary>
    public MeetingLookupResult? PendingMeeting { get; private set; }

    /// <summary>
    /// The currently active meeting title, or <see langword="null"/>. Set by the
    /// constructor and by <see cref="ConfirmPendingMeeting"/>.
    /// </summary>
    public string? CurrentMeetingTitle { get; private set; }

    /// <summary>
    /// Indicates whether a host-code lookup may be issued for <paramref name="hostCode"/>,
    /// as decided by the transcript endpoint's host-code validation.
    /// </summary>
    public static bool CanLookup(string? hostCode) => Settings.TranscriptEndpoint.IsValidHostCode(hostCode);

    /// <summary>
    /// Shows the lookup result and advances to the confirmation step.
    /// </summary>
    public void ShowLookupResult(MeetingLookupResult meeting)
    {
        // A null result would leave the confirm step with nothing to confirm.
        ArgumentNullException.ThrowIfNull(meeting);
        PendingMeeting = meeting;
        // Set after the meeting so the confirm step never sees a missing pending meeting.
        Step = MeetingSelectionStep.ConfirmMeeting;
    }

    /// <summary>
    /// Discards the pending meeting and returns to host-code entry without
    /// changing <see cref="CurrentMeetingTitle"/>.
    /// </summary>
    public void ReenterHostCode()
    {
        PendingMeeting = null;
        Step = MeetingSelectionStep.EnterHostCode;
    }

    /// <summary>
    /// Cancels the flow, preserving the previous active meeting title.
    /// </summary>
    public void Cancel()
    {
        // Same effect as re-entering the host code; the current title is kept untouched.
        PendingMeeting = null;
        Step = MeetingSelectionStep.EnterHostCode;
    }

    /// <summary>
    /// Marks the pending meeting active: sets <see cref="CurrentMeetingTitle"/> to
    /// its <see cref="MeetingLookupResult.Title"/> and returns the confirmed meeting.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// There is no meeting pending confirmation.
    /// </exception>
    public MeetingLookupResult ConfirmPendingMeeting()
    {
        // Confirming is only valid from the confirm step, after a lookup result was shown.
        if (PendingMeeting is not { } meeting)
        {
            throw new InvalidOperationException("No meeting is pending confirmation.");
        }

        // The pending meeting and step are left as they are, so a second confirm returns the same
        // meeting again.
        CurrentMeetingTitle = meeting.Title;
        return meeting;
    }
}
