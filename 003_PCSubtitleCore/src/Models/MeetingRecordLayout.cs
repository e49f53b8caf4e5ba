using System.Text.Json.Serialization;

namespace PCSubtitle.Core.Models;

/// <summary>
/// Columns shown by the meeting record.
/// </summary>
[JsonConverter(typeof(MeetingRecordLayoutJsonConverter))]
public enum MeetingRecordLayout
{
    SideBySide = 0,
    OriginalOnly = 1,
    TranslationOnly = 2
}
