using System.Text.Json.Serialization;

namespace PCSubtitle.Core.Models;

/// <summary>
/// How the interpretation screen reads: the live scrolling view or the meeting record.
/// </summary>
[JsonConverter(typeof(InterpretationReadingModeJsonConverter))]
public enum InterpretationReadingMode
{
    LiveScroll = 0,
    MeetingRecord = 1
}
