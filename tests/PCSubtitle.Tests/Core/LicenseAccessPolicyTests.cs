/*
 * Checks that recognition needs an activated license, the OriginalSubtitles feature and a licensed
 * language, and that translation also needs ChineseEnglishTranslation.
 */
using PCSubtitle.Core.Licensing;
using PCSubtitle.Core.Models;

namespace PCSubtitle.Tests.Core;

public sealed class LicenseAccessPolicyTests
{
    [Fact]
    public void AccessNeedsActivationFeatureAndLanguage()
    {
        var original = new MockLicenseSettings
        {
            State = MockLicenseState.Activated,
            Features = LicensedFeature.OriginalSubtitles,
            Languages = LicensedLanguage.Chinese | LicensedLanguage.German
        };

        Assert.True(LicenseAccessPolicy.CanUseRecognition(original, "zh-CN"));
        Assert.True(LicenseAccessPolicy.CanUseRecognition(original, "de"));
        Assert.False(LicenseAccessPolicy.CanUseRecognition(original, "en"));
        // Language codes are matched as written: "zh-CN" passes but "ZH" does not.
        Assert.False(LicenseAccessPolicy.CanUseRecognition(original, "ZH"));
        Assert.False(LicenseAccessPolicy.CanUseTranslation(original, "zh"));

        var full = original with { Features = LicensedFeature.OriginalSubtitles | LicensedFeature.ChineseEnglishTranslation };
        // "cn" is accepted as Chinese for translation.
        Assert.True(LicenseAccessPolicy.CanUseTranslation(full, "cn"));
        Assert.False(LicenseAccessPolicy.CanUseTranslation(full, "en-US"));
        Assert.False(LicenseAccessPolicy.CanUseRecognition(full with { State = MockLicenseState.Expired }, "zh"));
        // The translation feature alone is refused; OriginalSubtitles must be present too.
        Assert.False(LicenseAccessPolicy.CanUseTranslation(full with { Features = LicensedFeature.ChineseEnglishTranslation }, "zh"));
    }
}
