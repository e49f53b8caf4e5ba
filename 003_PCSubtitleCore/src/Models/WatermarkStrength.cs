using System.Text.Json.Serialization;

namespace PCSubtitle.Core.Models;

/// <summary>
/// Stored as camelCase text by <see cref="WatermarkStrengthJsonConverter"/>; the numeric values are
/// never written to JSON, and an unknown value reads as Standard.
/// </summary>
[JsonConverter(typeof(WatermarkStrengthJsonConverter))]
public enum WatermarkStrength
{
    Subtle = 0,
    Standard = 1,
    Strong = 2
}
