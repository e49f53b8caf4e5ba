/*
 * Three width presets, Small through Large, with implicit values 0 to 2.
 */
namespace PCSubtitle.Core.Models;

public enum SubtitleWidthPreset
{
    Small,
    Medium,
    Large,
}
