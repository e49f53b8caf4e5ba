namespace PCSubtitle.Core.Models;

/// <summary>
/// Steps of the host-code selection card; a fresh flow starts at the default.
/// </summary>
public enum MeetingSelectionStep
{
    EnterHostCode = 0,
    ConfirmMeeting = 1
}
