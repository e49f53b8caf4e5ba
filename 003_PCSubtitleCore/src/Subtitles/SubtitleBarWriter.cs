/*
 * Three writer kinds; AsrOriginal is value 0 and the default.
 */
namespace PCSubtitle.Core.Subtitles;

public enum SubtitleBarWriter
{
    AsrOriginal,
    TransTranslation,
    TransBilingual,
}
