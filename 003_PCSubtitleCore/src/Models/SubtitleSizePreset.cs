/*
 * Five size presets; implicit values place ExtraSmall at 3 and Smaller at 4, after Large at 2.
 */
namespace PCSubtitle.Core.Models;

public enum SubtitleSizePreset
{
    Small,
    Medium,
    Large,
    ExtraSmall,
    Smaller,
}
