using System.Text.Json.Serialization;

namespace PCSubtitle.Core.Models;

/// <summary>
/// Colour theme of the interpretation screen; stored through its camelCase converter.
/// </summary>
[JsonConverter(typeof(InterpretationColorThemeJsonConverter))]
public enum InterpretationColorTheme
{
    BlueGold = 0,
    CyanAmber = 1,
    HighContrast = 2
}
