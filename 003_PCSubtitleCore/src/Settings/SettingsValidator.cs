/*
 * Turns loaded or edited settings into a consistent AppSettings record, building every change as a
 * with-copy. Normalize replaces missing sections, migrates values from older schema versions and
 * limits strings to fixed allow lists. It also swaps undeclared enum values for defaults and
 * clamps numbers, using public helpers that map presets to pixel sizes. MergeImmediateUpdate lays
 * a form's proposed settings over the current ones while keeping fields owned by other controls.
 * SettingsFactory fills a missing installation ID and builds a preference reset.
 */
using System.Globalization;
using System.Collections.Generic;
using PCSubtitle.Core.Models;

namespace PCSubtitle.Core.Settings;

public static class SettingsFactory
{
    /// <summary>
    /// A present ID returns the same instance; a blank one, including the empty string Normalize
    /// gives a non-GUID value, gets a new GUID in hyphenated D form.
    /// </summary>
    public static AppSettings EnsureInstallationId(AppSettings settings)
    {
        if (!string.IsNullOrWhiteSpace(settings.InstallationId))
        {
            return settings;
        }

        return settings with { InstallationId = Guid.NewGuid().ToString("D") };
    }

    /// <summary>
    /// Every other field takes AppSettings' own initial values; only installation ID, UI language
    /// and license carry over.
    /// </summary>
    public static AppSettings ResetUserPreferences(AppSettings current) => new()
    {
        InstallationId = current.InstallationId,
        UiLanguage = current.UiLanguage,
        License = current.License
    };
}

public static class SettingsValidator
{
    /// <summary>
    /// The form's values win except for the fields set below, which keep their current values.
    /// </summary>
    public static AppSettings MergeImmediateUpdate(AppSettings current, AppSettings proposed)
    {
        // A changed position preset clears the stored custom Left/Top so old coordinates are not
        // carried into the new preset; otherwise current coordinates are kept whatever the form
        // sent.
        var positionPresetChanged = current.Appearance.PositionPreset != proposed.Appearance.PositionPreset;

        // Interpretation screen position, size, monitor and full-screen state always come from
        // current, so only its display options come from the form.
        return proposed with
        {
            // These values belong to active display/task controls rather than this
            // form.
            RecognitionLanguage = current.RecognitionLanguage,
            TranslationTargetLanguage = current.TranslationTargetLanguage,
            TranslationEnabled = current.TranslationEnabled,
            Appearance = proposed.Appearance with
            {
                Left = positionPresetChanged ? null : current.Appearance.Left,
                Top = positionPresetChanged ? null : current.Appearance.Top
            },
            InterpretationScreen = proposed.InterpretationScreen with
            {
                Left = current.InterpretationScreen.Left,
                Top = current.InterpretationScreen.Top,
                Width = current.InterpretationScreen.Width,
                Height = current.InterpretationScreen.Height,
                MonitorDeviceName = current.InterpretationScreen.MonitorDeviceName,
                IsFullScreen = current.InterpretationScreen.IsFullScreen
            }
        };
    }

    public static AppSettings Normalize(AppSettings settings)
    {
        // A null argument yields a fully defaulted record, and each null section is replaced by a
        // default instance before its fields are checked.
        settings ??= new AppSettings();
        var appearance = settings.Appearance ?? new SubtitleAppearance();
        var interpretation = settings.InterpretationScreen ?? new InterpretationScreenSettings();
        var branding = settings.Branding ?? new BrandingSettings();
        var license = settings.License ?? new MockLicenseSettings();
        // Before schema 8 only a raw FontSize existed, so it is mapped to the nearest preset;
        // FontSize is later rewritten from the preset, e.g. a stored 30 becomes Medium and then
        // 32.
        var size = settings.SchemaVersion < 8
            ? ClosestSizePreset(appearance.FontSize)
            : Enum.IsDefined(appearance.SizePreset)
                ? appearance.SizePreset
                : SubtitleSizePreset.Medium;
        // Same migration for width: a pre-8 Width of 1300 lies in [1260, 1600), becomes Medium and
        // is rewritten to 1440.
        var width = settings.SchemaVersion < 8
            ? ClosestWidthPreset(appearance.Width)
            : Enum.IsDefined(appearance.WidthPreset)
                ? appearance.WidthPreset
                : SubtitleWidthPreset.Medium;
        var position = Enum.IsDefined(appearance.PositionPreset)
            ? appearance.PositionPreset
            : SubtitlePositionPreset.Bottom;
        // Before schema 19 an opacity of 0.92 (within 1e-6) becomes 0.9; any other value, and all
        // values from newer files, is only clamped to 0..1.
        var interpretationOpacity = settings.SchemaVersion < 19 &&
            Math.Abs(interpretation.BackgroundOpacity - 0.92) < 0.000001
                ? 0.9
                : Math.Clamp(interpretation.BackgroundOpacity, 0, 1);

        // The result carries the current schema version, so the version-gated migrations act only
        // on incoming data. TranslationEnabled survives only if the migrated target is allowed and
        // not none: de-DE becomes de and keeps it on, while fr falls back to none and turns it
        // off. FontFamily is always forced. Interpretation width and height are clamped to
        // 640..7680 and 360..4320. Both watermark flags need a non-empty company name or the logo;
        // before schema 20 the subtitle-bar flag copies the general one.
        return settings with
        {
            SchemaVersion = AppSettings.CurrentSchemaVersion,
            InstallationId = NormalizeInstallationId(settings.InstallationId),
            UiLanguage = NormalizeValue(settings.UiLanguage, UiLanguages, "zh-CN"),
            RecognitionServerHost = NormalizeRecognitionServerHost(settings.RecognitionServerHost),
            RemoteTranscriptServerAddress = NormalizeRemoteTranscriptServerAddress(
                settings.RemoteTranscriptServerAddress),
            RecognitionEngine = NormalizeValue(settings.RecognitionEngine, RecognitionEngines, "server-managed"),
            RecognitionLanguage = NormalizeValue(
                MigrateLanguage(settings.RecognitionLanguage, allowNone: false),
                RecognitionLanguages,
                "zh"),
            TranslationTargetLanguage = NormalizeValue(
                MigrateLanguage(settings.TranslationTargetLanguage, allowNone: true),
                TranslationLanguages,
                "none"),
            TranslationEnabled = settings.TranslationEnabled && !string.Equals(
                NormalizeValue(
                    MigrateLanguage(settings.TranslationTargetLanguage, allowNone: true),
                    TranslationLanguages,
                    "none"),
                "none",
                StringComparison.Ordinal),
            SubtitleSourceMode = Enum.IsDefined(settings.SubtitleSourceMode)
                ? settings.SubtitleSourceMode
                : SubtitleSourceMode.LocalAudio,
            SubtitleDisplayMode = Enum.IsDefined(settings.SubtitleDisplayMode)
                ? settings.SubtitleDisplayMode
                : SubtitleDisplayMode.OriginalAndTranslation,
            PresentationWindowMode = Enum.IsDefined(settings.PresentationWindowMode)
                ? settings.PresentationWindowMode
                : PresentationWindowMode.SubtitleBar,
            AudioDeviceId = NormalizeAudioDevice(settings.AudioDeviceId),
            License = license,
            Appearance = appearance with
            {
                BackgroundColor = NormalizeColor(appearance.BackgroundColor),
                BackgroundOpacity = Math.Clamp(appearance.BackgroundOpacity, 0.10, 1),
                FontFamily = "Source Han Sans SC",
                SizePreset = size,
                WidthPreset = width,
                PositionPreset = position,
                FontSize = OriginalFontSize(size),
                Width = OverlayWidth(width)
            },
            InterpretationScreen = interpretation with
            {
                SubtitleDisplayMode = Enum.IsDefined(interpretation.SubtitleDisplayMode)
                    ? interpretation.SubtitleDisplayMode
                    : SubtitleDisplayMode.OriginalAndTranslation,
                ReadingMode = Enum.IsDefined(interpretation.ReadingMode)
                    ? interpretation.ReadingMode
                    : InterpretationReadingMode.LiveScroll,
                MeetingRecordLayout = Enum.IsDefined(interpretation.MeetingRecordLayout)
                    ? interpretation.MeetingRecordLayout
                    : MeetingRecordLayout.SideBySide,
                BackgroundColor = NormalizeColor(interpretation.BackgroundColor, "#10233D"),
                BackgroundOpacity = interpretationOpacity,
                SizePreset = Enum.IsDefined(interpretation.SizePreset)
                    ? interpretation.SizePreset
                    : SubtitleSizePreset.Medium,
                HistoryDensity = Enum.IsDefined(interpretation.HistoryDensity)
                    ? interpretation.HistoryDensity
                    : InterpretationHistoryDensity.Comfortable,
                ColorTheme = Enum.IsDefined(interpretation.ColorTheme)
                    ? interpretation.ColorTheme
                    : InterpretationColorTheme.BlueGold,
                Left = NormalizeFinite(interpretation.Left),
                Top = NormalizeFinite(interpretation.Top),
                Width = NormalizeDimension(interpretation.Width, 640, 7_680),
                Height = NormalizeDimension(interpretation.Height, 360, 4_320),
                MonitorDeviceName = string.IsNullOrWhiteSpace(interpretation.MonitorDeviceName)
                    ? null
                    : interpretation.MonitorDeviceName.Trim()
            },
            Branding = branding with
            {
                IsWatermarkEnabled = branding.IsWatermarkEnabled &&
                    (!string.IsNullOrEmpty(NormalizeCompanyName(branding.CompanyName)) ||
                     NormalizeLogoFileName(branding.LogoFileName) is not null),
                IsSubtitleBarWatermarkEnabled = (settings.SchemaVersion < 20
                        ? branding.IsWatermarkEnabled
                        : branding.IsSubtitleBarWatermarkEnabled) &&
                    (!string.IsNullOrEmpty(NormalizeCompanyName(branding.CompanyName)) ||
                     NormalizeLogoFileName(branding.LogoFileName) is not null),
                CompanyName = NormalizeCompanyName(branding.CompanyName),
                LogoFileName = NormalizeLogoFileName(branding.LogoFileName),
                WatermarkStrength = Enum.IsDefined(branding.WatermarkStrength)
                    ? branding.WatermarkStrength
                    : WatermarkStrength.Standard,
                IsBackgroundImageEnabled = branding.IsBackgroundImageEnabled &&
                    NormalizeBackgroundImageFileName(branding.BackgroundImageFileName) is not null,
                BackgroundImageFileName = NormalizeBackgroundImageFileName(branding.BackgroundImageFileName),
                BackgroundImageStrength = Enum.IsDefined(branding.BackgroundImageStrength)
                    ? branding.BackgroundImageStrength
                    : BackgroundImageStrength.Standard
            }
        };
    }

    /// <summary>
    /// These sets use the default case-sensitive comparer, so en-us or ZH fall back.
    /// </summary>
    private static readonly HashSet<string> UiLanguages = new() { "zh-CN", "en-US" };
    private static readonly HashSet<string> RecognitionLanguages = new() { "zh", "en", "de" };
    private static readonly HashSet<string> TranslationLanguages = new() { "none", "zh", "en", "de" };
    private static readonly HashSet<string> RecognitionEngines = new() { "server-managed" };

    /// <summary>
    /// Null or unlisted values fall back, e.g. fr as recognition language becomes zh.
    /// </summary>
    private static string NormalizeValue(string value, HashSet<string> allowed, string fallback)
        => value is not null && allowed.Contains(value) ? value : fallback;

    /// <summary>
    /// Maps regional codes to the short forms the allow lists hold; other values pass through for
    /// NormalizeValue to accept or replace, so none as a recognition language ends up as zh.
    /// </summary>
    private static string MigrateLanguage(string value, bool allowNone) => value switch
    {
        "zh-CN" or "cn" => "zh",
        "en-US" => "en",
        "de-DE" => "de",
        "none" when allowNone => "none",
        _ => value
    };

    /// <summary>
    /// Any form Guid.TryParse accepts, e.g. with braces, is rewritten in lowercase hyphenated D
    /// form; null or unparsable input becomes empty.
    /// </summary>
    private static string NormalizeInstallationId(string value)
        => Guid.TryParse(value, out var id) ? id.ToString("D") : "";

    private static string? NormalizeAudioDevice(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Trims, then keeps at most the first 60 characters; null becomes the empty string.
    /// </summary>
    private static string NormalizeCompanyName(string? value)
    {
        var trimmed = value?.Trim() ?? "";
        return trimmed.Length <= 60 ? trimmed : trimmed[..60];
    }

    /// <summary>
    /// Only logo.png in any casing survives, returned in lowercase; any other name becomes null.
    /// </summary>
    private static string? NormalizeLogoFileName(string? value)
        => string.Equals(value, "logo.png", StringComparison.OrdinalIgnoreCase)
            ? "logo.png"
            : null;

    private static string? NormalizeBackgroundImageFileName(string? value)
        => string.Equals(value, "background.jpg", StringComparison.OrdinalIgnoreCase)
            ? "background.jpg"
            : null;

    /// <summary>
    /// Any validation error yields an empty host instead of keeping the rejected value.
    /// </summary>
    private static string NormalizeRecognitionServerHost(string? value)
        => RecognitionEndpoint.ValidateHost(value, out var normalized) == RecognitionHostValidationError.None
            ? normalized
            : "";

    private static string NormalizeRemoteTranscriptServerAddress(string? value)
        => TranscriptEndpoint.TryValidateServerAddress(value, out var normalized) ? normalized : "";

    /// <summary>
    /// Medium and any undeclared value give 32.
    /// </summary>
    public static double OriginalFontSize(SubtitleSizePreset preset) => preset switch
    {
        SubtitleSizePreset.ExtraSmall => 16,
        SubtitleSizePreset.Smaller => 20,
        SubtitleSizePreset.Small => 24,
        SubtitleSizePreset.Large => 40,
        _ => 32
    };

    /// <summary>
    /// Translation text uses the original size for every preset.
    /// </summary>
    public static double TranslationFontSize(SubtitleSizePreset preset) => OriginalFontSize(preset);

    public static double OverlayWidth(SubtitleWidthPreset preset) => preset switch
    {
        SubtitleWidthPreset.Small => 1_080,
        SubtitleWidthPreset.Large => 1_760,
        _ => 1_440
    };

    /// <summary>
    /// The thresholds are midpoints: 28 between 24 and 32, 36 between 32 and 40; migration never
    /// yields ExtraSmall or Smaller, so 16 becomes Small.
    /// </summary>
    private static SubtitleSizePreset ClosestSizePreset(double value)
        => value < 28 ? SubtitleSizePreset.Small
            : value < 36 ? SubtitleSizePreset.Medium
                : SubtitleSizePreset.Large;

    /// <summary>
    /// 1260 and 1600 are the midpoints of 1080/1440 and 1440/1760.
    /// </summary>
    private static SubtitleWidthPreset ClosestWidthPreset(double value)
        => value < 1260 ? SubtitleWidthPreset.Small
            : value < 1600 ? SubtitleWidthPreset.Medium
                : SubtitleWidthPreset.Large;

    /// <summary>
    /// NaN and infinities count as missing.
    /// </summary>
    private static double? NormalizeFinite(double? value)
        => value is { } finite && double.IsFinite(finite) ? finite : null;

    /// <summary>
    /// Null stays null; a finite 500 with range 640..7680 becomes 640.
    /// </summary>
    private static double? NormalizeDimension(double? value, double minimum, double maximum)
        => NormalizeFinite(value) is { } finite
            ? Math.Clamp(finite, minimum, maximum)
            : null;

    /// <summary>
    /// Accepts only # plus six hex digits, uppercased: #a0b1c2 becomes #A0B1C2, while #FFF or
    /// #12345G give the fallback.
    /// </summary>
    private static string NormalizeColor(string? value, string fallback = "#101114")
    {
        if (value is null || value.Length != 7 || value[0] != '#')
        {
            return fallback;
        }

        return int.TryParse(value.AsSpan(1), System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out _)
            ? value.ToUpperInvariant()
            : fallback;
    }
}
