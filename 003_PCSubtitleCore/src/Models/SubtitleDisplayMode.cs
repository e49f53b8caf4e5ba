/*
 * Three display modes with fixed explicit numbers 0, 1 and 2.
 */
namespace PCSubtitle.Core.Models;

public enum SubtitleDisplayMode
{
    OriginalOnly = 0,
    OriginalAndTranslation = 1,
    TranslationOnly = 2,
}
