/*
 * Builds a changed copy of AppSettings through with-expressions, nesting into Appearance for size
 * and opacity and changing one setting per method, except that setting the translation language
 * also sets TranslationEnabled. The input object is not modified.
 */
using PCSubtitle.Core.Models;

namespace PCSubtitle.App.Controls;

internal static class SubtitleBarQuickSettings
{
    public static AppSettings WithSize(AppSettings settings, SubtitleSizePreset value)
        => settings with { Appearance = settings.Appearance with { SizePreset = value } };

    public static AppSettings WithBackgroundOpacity(AppSettings settings, double value)
        => settings with
        {
            Appearance = settings.Appearance with { BackgroundOpacity = value }
        };

    public static AppSettings WithDisplayMode(AppSettings settings, SubtitleDisplayMode value)
        => settings with { SubtitleDisplayMode = value };

    public static AppSettings WithRecognitionLanguage(AppSettings settings, string value)
        => settings with { RecognitionLanguage = value };

    /// <summary>
    /// Translation is enabled unless the value is exactly "none" under an ordinal, case-sensitive
    /// comparison, so "None" would enable it.
    /// </summary>
    public static AppSettings WithTranslationLanguage(AppSettings settings, string value)
        => settings with
        {
            TranslationTargetLanguage = value,
            TranslationEnabled = !string.Equals(value, "none", StringComparison.Ordinal)
        };
}
