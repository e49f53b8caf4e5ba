using System.Text.Json.Serialization;

namespace PCSubtitle.Core.Models;

/// <summary>
/// Serialized as camelCase text by <see cref="PresentationWindowModeJsonConverter"/>; the numeric
/// values are not written, and an unknown value reads as SubtitleBar.
/// </summary>
[JsonConverter(typeof(PresentationWindowModeJsonConverter))]
public enum PresentationWindowMode
{
    SubtitleBar = 0,
    InterpretationScreen = 1,
    SubtitleBarAndInterpretationScreen = 2
}
