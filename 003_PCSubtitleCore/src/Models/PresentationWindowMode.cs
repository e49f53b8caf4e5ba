using System.Text.Json;
using System.Text.Json.Serialization;

namespace PCSubtitle.Core.Models;

/// <summary>
/// Serialized by member name only; renaming a member breaks previously saved settings, while the
/// numeric values are not written.
/// </summary>
[JsonConverter(typeof(PresentationWindowModeJsonConverter))]
public enum PresentationWindowMode
{
    SubtitleBar = 0,
    InterpretationScreen = 1,
    SubtitleBarAndInterpretationScreen = 2
}

public sealed class PresentationWindowModeJsonConverter
    : JsonConverter<PresentationWindowMode>
{
    public override PresentationWindowMode Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // Numeric JSON such as 1 is rejected here, so stored settings must hold the name string.
        if (reader.TokenType != JsonTokenType.String)
        {
            throw new JsonException(
                $"PresentationWindowMode must be a string, but encountered {reader.TokenType}");
        }

        var value = reader.GetString();

        // Matching is exact and case-sensitive; "subtitlebar" or a null string throws
        // JsonException.
        return value switch
        {
            nameof(PresentationWindowMode.SubtitleBar)
                => PresentationWindowMode.SubtitleBar,

            nameof(PresentationWindowMode.InterpretationScreen)
                => PresentationWindowMode.InterpretationScreen,

            nameof(PresentationWindowMode.SubtitleBarAndInterpretationScreen)
                => PresentationWindowMode.SubtitleBarAndInterpretationScreen,

            _ => throw new JsonException(
                $"Unsupported PresentationWindowMode value: {value}")
        };
    }

    public override void Write(
        Utf8JsonWriter writer,
        PresentationWindowMode value,
        JsonSerializerOptions options)
    {
        // A cast integer outside the declared members would otherwise be written as a number
        // string that Read rejects.
        if (!Enum.IsDefined(typeof(PresentationWindowMode), value))
        {
            throw new JsonException(
                $"Cannot serialize invalid PresentationWindowMode: {value}");
        }

        writer.WriteStringValue(value.ToString());
    }
}
