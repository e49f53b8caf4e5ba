using System.Text.Json.Serialization;

namespace PCSubtitle.Core.Models;

/// <summary>
/// Written and read as camelCase text by <see cref="SubtitleSourceModeJsonConverter"/>; an unknown
/// value reads as LocalAudio.
/// </summary>
[JsonConverter(typeof(SubtitleSourceModeJsonConverter))]
public enum SubtitleSourceMode
{
    LocalAudio = 0,
    RemoteSubtitles = 1
}
