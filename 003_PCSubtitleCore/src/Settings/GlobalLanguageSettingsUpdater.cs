/*
 * Returns updated copies of AppSettings for a language change. Each copy passes through
 * SettingsValidator.Normalize before it is returned.
 */
using PCSubtitle.Core.Models;
using System;

namespace PCSubtitle.Core.Settings;

public static class GlobalLanguageSettingsUpdater
{
    public static AppSettings WithRecognitionLanguage(AppSettings current, string value) =>
        SettingsValidator.Normalize(current with { RecognitionLanguage = value });

    /// <summary>
    /// Translation is turned on for any target except the exact, case-sensitive value "none". For
    /// example, "None" still enables it.
    /// </summary>
    public static AppSettings WithTranslationLanguage(AppSettings current, string value) =>
        SettingsValidator.Normalize(current with
        {
            TranslationTargetLanguage = value,
            TranslationEnabled = !string.Equals(value, "none", StringComparison.Ordinal)
        });
}
