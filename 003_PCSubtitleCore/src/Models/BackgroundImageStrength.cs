using System.Text.Json.Serialization;

namespace PCSubtitle.Core.Models;

/// <summary>
/// How strongly the imported background image shows; stored through its camelCase converter.
/// </summary>
[JsonConverter(typeof(BackgroundImageStrengthJsonConverter))]
public enum BackgroundImageStrength
{
    Subtle = 0,
    Standard = 1,
    Clear = 2
}
