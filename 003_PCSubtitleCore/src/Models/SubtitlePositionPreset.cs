/*
 * Three position presets; Top is value 0 and so the default.
 */
namespace PCSubtitle.Core.Models;

public enum SubtitlePositionPreset
{
    Top,
    Center,
    Bottom,
}
