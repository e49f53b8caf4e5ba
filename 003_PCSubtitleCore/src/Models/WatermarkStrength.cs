using System.Text.Json;
using System.Text.Json.Serialization;

namespace PCSubtitle.Core.Models;

/// <summary>
/// Stored as the member name; the numeric values are never written to JSON.
/// </summary>
[JsonConverter(typeof(WatermarkStrengthJsonConverter))]
public enum WatermarkStrength
{
    Subtle = 0,
    Standard = 1,
    Strong = 2
}

public sealed class WatermarkStrengthJsonConverter : JsonConverter<WatermarkStrength>
{
    public override WatermarkStrength Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // Rejects numbers and null tokens, so settings must store the strength as its name.
        if (reader.TokenType != JsonTokenType.String)
        {
            throw new JsonException(
                $"WatermarkStrength must be a string, but encountered {reader.TokenType}");
        }

        var value = reader.GetString();

        // Exact, case-sensitive names only; unknown text throws rather than falling back to
        // Standard.
        return value switch
        {
            nameof(WatermarkStrength.Subtle) => WatermarkStrength.Subtle,
            nameof(WatermarkStrength.Standard) => WatermarkStrength.Standard,
            nameof(WatermarkStrength.Strong) => WatermarkStrength.Strong,

            _ => throw new JsonException(
                $"Unsupported WatermarkStrength value: {value}")
        };
    }

    public override void Write(
        Utf8JsonWriter writer,
        WatermarkStrength value,
        JsonSerializerOptions options)
    {
        // Refuses undefined cast values so every written value round-trips through Read.
        if (!Enum.IsDefined(typeof(WatermarkStrength), value))
        {
            throw new JsonException(
                $"Cannot serialize invalid WatermarkStrength: {value}");
        }

        writer.WriteStringValue(value.ToString());
    }
}
