/*
 * Decides whether a license permits speech recognition or translation for a given protocol
 * language tag. Translation builds on recognition: it needs every recognition check to pass and
 * also the Chinese-English translation feature flag.
 */
using PCSubtitle.Core.Models;

namespace PCSubtitle.Core.Licensing;

public static class LicenseAccessPolicy
{
    /// <summary>
    /// Returns true only when the license is activated, includes original subtitles, and the
    /// language tag maps to a licensed language.
    /// </summary>
    public static bool CanUseRecognition(MockLicenseSettings license, string recognitionLanguage)
    {
        if (license.State != MockLicenseState.Activated)
            return false;
        if (!license.Features.HasFlag(LicensedFeature.OriginalSubtitles))
            return false;
        return HasLanguage(license.Languages, recognitionLanguage);
    }

    public static bool CanUseTranslation(MockLicenseSettings license, string recognitionLanguage)
    {
        if (!CanUseRecognition(license, recognitionLanguage))
            return false;
        return license.Features.HasFlag(LicensedFeature.ChineseEnglishTranslation);
    }

    private static bool HasLanguage(LicensedLanguage languages, string protocolLanguage)
    {
        // Tags match exactly and case-sensitively, so "EN" or "fr" fall to the default and deny
        // access.
        return protocolLanguage switch
        {
            "zh-CN" or "zh" or "cn" => languages.HasFlag(LicensedLanguage.Chinese),
            "en-US" or "en" => languages.HasFlag(LicensedLanguage.English),
            "de-DE" or "de" => languages.HasFlag(LicensedLanguage.German),
            _ => false
        };
    }
}
