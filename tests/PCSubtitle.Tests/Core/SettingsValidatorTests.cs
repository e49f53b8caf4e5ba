/*
 * Checks SettingsValidator and GlobalLanguageSettingsUpdater. Normalize takes settings as loaded
 * from JSON, older schemas included, and lifts them to the current schema. It replaces unknown or
 * out-of-range values with defaults and trims and canonicalizes text, and its result must
 * serialize and read back equal. MergeImmediateUpdate takes display choices from a proposed copy
 * while keeping the task languages and window geometry of the current one.
 */
using System.Text.Json;
using PCSubtitle.Core.Models;
using PCSubtitle.Core.Settings;

namespace PCSubtitle.Tests.Core;

public sealed class SettingsValidatorTests
{
    [Fact]
    public void OldFileIsMigratedNormalizedAndSurvivesJsonRoundTrip()
    {
        // A schema-7 file full of invalid, untrimmed and out-of-range values; the assertions below
        // show how each one is repaired.
        const string json = """
            {
              "SchemaVersion": 7,
              "InstallationId": "not-a-guid",
              "UiLanguage": "fr-FR",
              "RecognitionServerHost": " ws://127.0.0.1:9000 ",
              "RecognitionLanguage": "en-US",
              "TranslationTargetLanguage": "zh-CN",
              "SubtitleSourceMode": 5,
              "PresentationWindowMode": "bogus",
              "Appearance": { "FontSize": 30, "Width": 1700, "BackgroundColor": "#10233d", "BackgroundOpacity": 0 },
              "InterpretationScreen": { "ReadingMode": "meetingRecord", "MeetingRecordLayout": null, "ColorTheme": "cyanAmber",
                                        "BackgroundOpacity": 0.92, "Width": 100, "MonitorDeviceName": "  " },
              "Branding": { "IsWatermarkEnabled": true, "CompanyName": "  Acme  ", "WatermarkStrength": "STRONG",
                            "BackgroundImageStrength": "clear", "IsBackgroundImageEnabled": true, "BackgroundImageFileName": "x.png" }
            }
            """;

        var loaded = JsonSerializer.Deserialize<AppSettings>(json)!;
        var settings = SettingsValidator.Normalize(loaded);

        Assert.Equal(AppSettings.CurrentSchemaVersion, settings.SchemaVersion);
        // An id that is not a GUID is cleared rather than kept.
        Assert.Equal("", settings.InstallationId);
        // An unsupported UI language falls back to zh-CN, and region suffixes are cut from the
        // task languages: en-US becomes en and zh-CN becomes zh.
        Assert.Equal("zh-CN", settings.UiLanguage);
        Assert.Equal("ws://127.0.0.1:9000", settings.RecognitionServerHost);
        Assert.Equal("en", settings.RecognitionLanguage);
        Assert.Equal("zh", settings.TranslationTargetLanguage);
        // The file has no TranslationEnabled value, yet it comes out true alongside the supported
        // target.
        Assert.True(settings.TranslationEnabled);
        // Out-of-range numbers and unknown names both end at a default: 5 gives LocalAudio and
        // "bogus" gives SubtitleBar.
        Assert.Equal(SubtitleSourceMode.LocalAudio, settings.SubtitleSourceMode);
        Assert.Equal(PresentationWindowMode.SubtitleBar, settings.PresentationWindowMode);
        // Before schema 8 the presets come from the raw sizes, and the raw sizes from the presets.
        Assert.Equal(SubtitleSizePreset.Medium, settings.Appearance.SizePreset);
        // The old raw size 30 maps to Medium, whose own size is 32; width 1700 maps to Large,
        // whose width is 1,760.
        Assert.Equal(SubtitleWidthPreset.Large, settings.Appearance.WidthPreset);
        Assert.Equal(32, settings.Appearance.FontSize);
        Assert.Equal(1_760, settings.Appearance.Width);
        // Colors are upper-cased, and an opacity of 0 is raised to 0.10.
        Assert.Equal("#10233D", settings.Appearance.BackgroundColor);
        Assert.Equal(0.10, settings.Appearance.BackgroundOpacity);
        Assert.Equal(InterpretationReadingMode.MeetingRecord, settings.InterpretationScreen.ReadingMode);
        // A null layout becomes SideBySide.
        Assert.Equal(MeetingRecordLayout.SideBySide, settings.InterpretationScreen.MeetingRecordLayout);
        Assert.Equal(InterpretationColorTheme.CyanAmber, settings.InterpretationScreen.ColorTheme);
        // In this old schema 0.92 becomes 0.9, unlike the current-schema case in the next test,
        // and a width of 100 is raised to 640.
        Assert.Equal(0.9, settings.InterpretationScreen.BackgroundOpacity);
        Assert.Equal(640, settings.InterpretationScreen.Width);
        // A blank monitor name becomes null, and the company name is trimmed.
        Assert.Null(settings.InterpretationScreen.MonitorDeviceName);
        Assert.Equal("Acme", settings.Branding.CompanyName);
        // Before schema 20 the subtitle-bar watermark follows the general switch, which is true
        // here.
        Assert.True(settings.Branding.IsSubtitleBarWatermarkEnabled);
        // "STRONG" is not kept and becomes Standard.
        Assert.Equal(WatermarkStrength.Standard, settings.Branding.WatermarkStrength);
        Assert.Equal(BackgroundImageStrength.Clear, settings.Branding.BackgroundImageStrength);
        // The background image is switched off and its file name dropped, although the file asked
        // for both.
        Assert.False(settings.Branding.IsBackgroundImageEnabled);
        Assert.Null(settings.Branding.BackgroundImageFileName);

        // Enums are written as camelCase names, and reading the output back must give settings
        // equal to the normalized ones.
        var written = JsonSerializer.Serialize(settings);
        Assert.Contains("\"PresentationWindowMode\":\"subtitleBar\"", written);
        Assert.Contains("\"ReadingMode\":\"meetingRecord\"", written);
        Assert.Contains("\"BackgroundImageStrength\":\"clear\"", written);
        Assert.Equal(settings, JsonSerializer.Deserialize<AppSettings>(written));
    }

    [Fact]
    public void NormalizeFillsMissingPartsAndKeepsCurrentSchemaChoices()
    {
        // Null input yields defaults stamped with schema 20 and a non-null Appearance.
        var empty = SettingsValidator.Normalize(null!);
        Assert.Equal(20, empty.SchemaVersion);
        Assert.NotNull(empty.Appearance);

        var id = Guid.NewGuid();
        // Settings built in code carry the current schema, so the schema-19 and schema-20 rules
        // below apply to them.
        var settings = SettingsValidator.Normalize(new AppSettings
        {
            InstallationId = id.ToString("N"),
            RecognitionServerHost = "http://example.com",
            RemoteTranscriptServerAddress = "example.com:7000",
            RecognitionLanguage = "EN",
            AudioDeviceId = "   ",
            Appearance = null!,
            InterpretationScreen = new InterpretationScreenSettings
            {
                BackgroundOpacity = 0.92,
                Height = double.NaN,
                ReadingMode = (InterpretationReadingMode)9,
                HistoryDensity = (InterpretationHistoryDensity)9
            },
            Branding = new BrandingSettings
            {
                IsWatermarkEnabled = true,
                IsSubtitleBarWatermarkEnabled = false,
                LogoFileName = "LOGO.PNG",
                WatermarkStrength = (WatermarkStrength)9
            }
        });

        // A GUID in N form is rewritten in D form, with hyphens.
        Assert.Equal(id.ToString("D"), settings.InstallationId);
        Assert.Equal("", settings.RecognitionServerHost);
        Assert.Equal("example.com:7000", settings.RemoteTranscriptServerAddress);
        // "EN" is not taken as en and falls back to zh, unlike "en-US" in the first test.
        Assert.Equal("zh", settings.RecognitionLanguage);
        // A blank device id becomes null, and the null Appearance is rebuilt with the Bottom
        // position.
        Assert.Null(settings.AudioDeviceId);
        Assert.Equal(SubtitlePositionPreset.Bottom, settings.Appearance.PositionPreset);
        // From schema 19 on, 0.92 is a user's choice, not the old default.
        Assert.Equal(0.92, settings.InterpretationScreen.BackgroundOpacity);
        // A NaN height becomes null, and the unknown enum values 9 fall back to LiveScroll,
        // Comfortable and Standard.
        Assert.Null(settings.InterpretationScreen.Height);
        Assert.Equal(InterpretationReadingMode.LiveScroll, settings.InterpretationScreen.ReadingMode);
        Assert.Equal(InterpretationHistoryDensity.Comfortable, settings.InterpretationScreen.HistoryDensity);
        // Logo file names are lower-cased.
        Assert.Equal("logo.png", settings.Branding.LogoFileName);
        Assert.True(settings.Branding.IsWatermarkEnabled);
        // From schema 20 on, the subtitle bar keeps its own watermark switch.
        Assert.False(settings.Branding.IsSubtitleBarWatermarkEnabled);
        Assert.Equal(WatermarkStrength.Standard, settings.Branding.WatermarkStrength);
    }

    [Fact]
    public void UnsupportedTranslationTargetTurnsTranslationOff()
    {
        // "fr" is not a supported target, so the target becomes none and translation is turned
        // off, overriding TranslationEnabled = true.
        var settings = SettingsValidator.Normalize(new AppSettings
        {
            TranslationTargetLanguage = "fr",
            TranslationEnabled = true
        });

        Assert.Equal("none", settings.TranslationTargetLanguage);
        Assert.False(settings.TranslationEnabled);
    }

    [Fact]
    public void MergeImmediateUpdateKeepsTaskLanguagesAndWindowGeometry()
    {
        var current = new AppSettings
        {
            RecognitionLanguage = "de",
            TranslationTargetLanguage = "en",
            TranslationEnabled = true,
            Appearance = new SubtitleAppearance { PositionPreset = SubtitlePositionPreset.Bottom, Left = 10, Top = 20 },
            InterpretationScreen = new InterpretationScreenSettings { Left = 1, Top = 2, Width = 1000, Height = 700, MonitorDeviceName = "DISPLAY2", IsFullScreen = true }
        };
        var proposed = new AppSettings
        {
            RecognitionLanguage = "zh",
            TranslationTargetLanguage = "none",
            TranslationEnabled = false,
            UiLanguage = "en-US",
            Appearance = new SubtitleAppearance { PositionPreset = SubtitlePositionPreset.Top, Left = 99, Top = 99 },
            InterpretationScreen = new InterpretationScreenSettings { ColorTheme = InterpretationColorTheme.HighContrast, Width = 2000 }
        };

        // The UI language and color theme come from proposed. The task languages, the translation
        // switch and every other interpretation-screen field, including the proposed Width of
        // 2000, come from current.
        var moved = SettingsValidator.MergeImmediateUpdate(current, proposed);
        Assert.Equal("en-US", moved.UiLanguage);
        Assert.Equal(("de", "en", true), (moved.RecognitionLanguage, moved.TranslationTargetLanguage, moved.TranslationEnabled));
        // A changed position preset clears the saved Left and Top.
        Assert.Equal(SubtitlePositionPreset.Top, moved.Appearance.PositionPreset);
        Assert.Null(moved.Appearance.Left);
        Assert.Null(moved.Appearance.Top);
        Assert.Equal(InterpretationColorTheme.HighContrast, moved.InterpretationScreen.ColorTheme);
        Assert.Equal(current.InterpretationScreen with { ColorTheme = InterpretationColorTheme.HighContrast }, moved.InterpretationScreen);

        // When the preset is unchanged, the stored coordinates 10 and 20 survive.
        var kept = SettingsValidator.MergeImmediateUpdate(current, proposed with { Appearance = proposed.Appearance with { PositionPreset = SubtitlePositionPreset.Bottom } });
        Assert.Equal((10d, 20d), (kept.Appearance.Left!.Value, kept.Appearance.Top!.Value));
    }

    [Fact]
    public void GlobalLanguageUpdaterMigratesAndSwitchesTranslation()
    {
        var current = new AppSettings { TranslationTargetLanguage = "none", TranslationEnabled = false };

        // Region suffixes are cut, and an unknown language falls back to zh.
        Assert.Equal("de", GlobalLanguageSettingsUpdater.WithRecognitionLanguage(current, "de-DE").RecognitionLanguage);
        Assert.Equal("zh", GlobalLanguageSettingsUpdater.WithRecognitionLanguage(current, "xx").RecognitionLanguage);

        // Choosing a target turns translation on, and "none" turns it off.
        var english = GlobalLanguageSettingsUpdater.WithTranslationLanguage(current, "en-US");
        Assert.Equal(("en", true), (english.TranslationTargetLanguage, english.TranslationEnabled));
        var off = GlobalLanguageSettingsUpdater.WithTranslationLanguage(english, "none");
        Assert.Equal(("none", false), (off.TranslationTargetLanguage, off.TranslationEnabled));
    }
}
