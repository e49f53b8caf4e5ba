using System.Text.Json;
using System.Text.Json.Serialization;

namespace PCSubtitle.Core.Models;

/// <summary>
/// Written and read by member name only, so renaming a member invalidates saved settings.
/// </summary>
[JsonConverter(typeof(SubtitleSourceModeJsonConverter))]
public enum SubtitleSourceMode
{
    LocalAudio = 0,
    RemoteSubtitles = 1
}

public sealed class SubtitleSourceModeJsonConverter
    : JsonConverter<SubtitleSourceMode>
{
    public override SubtitleSourceMode Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // Only string tokens are accepted; a numeric value like 0 throws instead of mapping to
        // LocalAudio.
        if (reader.TokenType != JsonTokenType.String)
        {
            throw new JsonException(
                $"SubtitleSourceMode must be a string, but encountered {reader.TokenType}");
        }

        var value = reader.GetString();

        // Case-sensitive exact match; any other text, including null, throws JsonException.
        return value switch
        {
            nameof(SubtitleSourceMode.LocalAudio)
                => SubtitleSourceMode.LocalAudio,

            nameof(SubtitleSourceMode.RemoteSubtitles)
                => SubtitleSourceMode.RemoteSubtitles,

            _ => throw new JsonException($"Unsupported SubtitleSourceMode value: {value}")
        };
    }

    public override void Write(
        Utf8JsonWriter writer,
        SubtitleSourceMode value,
        JsonSerializerOptions options)
    {
        // Guards against writing an undefined cast value that Read could never parse back.
        if (!Enum.IsDefined(typeof(SubtitleSourceMode), value))
        {
            throw new JsonException(
                $"Cannot serialize invalid SubtitleSourceMode: {value}");
        }

        writer.WriteStringValue(value.ToString());
    }
}
