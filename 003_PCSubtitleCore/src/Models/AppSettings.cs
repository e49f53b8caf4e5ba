/*
 * Holds the application's settings as immutable records whose property initializers supply the
 * defaults for anything not set, plus JSON converters that write two enums as fixed camelCase
 * strings. Reading is lenient: an unrecognized string or a non-string token maps to a default
 * member instead of failing, so JSON with unknown values still loads. Because every property is
 * init-only, changes are made with `with` copies.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PCSubtitle.Core.Models;

public sealed record AppSettings
{
    /// <summary>
    /// New instances carry this value in SchemaVersion, and so does JSON that lacks the property.
    /// An object read from JSON keeps whatever version the JSON holds, so it can differ from this
    /// constant.
    /// </summary>
    public const int CurrentSchemaVersion = 20;

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    public string InstallationId { get; init; } = "";

    public string UiLanguage { get; init; } = "zh-CN";

    public string RecognitionServerHost { get; init; } = "";

    public string RemoteTranscriptServerAddress { get; init; } = "";

    public string RecognitionEngine { get; init; } = "server-managed";

    public string RecognitionLanguage { get; init; } = "zh";

    public string TranslationTargetLanguage { get; init; } = "none";

    /// <summary>
    /// SubtitleSourceMode, AudioSource and PresentationWindowMode have no initializer, so they
    /// start as their enum's zero value.
    /// </summary>
    public SubtitleSourceMode SubtitleSourceMode { get; init; }

    public AudioSourceKind AudioSource { get; init; }

    public bool FollowDefaultAudioDevice { get; init; } = true;

    public string AudioDeviceId { get; init; } = "";

    public bool TranslationEnabled { get; init; } = true;

    public SubtitleDisplayMode SubtitleDisplayMode { get; init; } = SubtitleDisplayMode.OriginalAndTranslation;

    public PresentationWindowMode PresentationWindowMode { get; init; }

    /// <summary>
    /// Nested settings start as fresh instances with their own defaults rather than null.
    /// </summary>
    public InterpretationScreenSettings InterpretationScreen { get; init; } = new();

    public BrandingSettings Branding { get; init; } = new();

    public bool AutoStartRecognition { get; init; } = true;

    public bool StartWithWindows { get; init; }

    public bool OverlayLocked { get; init; }

    public SubtitleAppearance Appearance { get; init; } = new();

    public MockLicenseSettings License { get; init; } = new();
}

public sealed class SubtitleSourceModeJsonConverter : JsonConverter<SubtitleSourceMode>
{
    public override SubtitleSourceMode Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Only string tokens are interpreted, and numbers, null or other tokens yield LocalAudio.
        // Matching is exact and case-sensitive, so "RemoteSubtitles" also reads as LocalAudio.
        if (reader.TokenType == JsonTokenType.String)
        {
            return reader.GetString() switch
            {
                "remoteSubtitles" => SubtitleSourceMode.RemoteSubtitles,
                _ => SubtitleSourceMode.LocalAudio
            };
        }

        return SubtitleSourceMode.LocalAudio;
    }

    public override void Write(Utf8JsonWriter writer, SubtitleSourceMode value, JsonSerializerOptions options)
    {
        // Any value other than RemoteSubtitles, including an undefined numeric cast, is written as
        // "localAudio", so reading the output back always gives one of the two modes.
        writer.WriteStringValue(value == SubtitleSourceMode.RemoteSubtitles ? "remoteSubtitles" : "localAudio");
    }
}

public sealed class PresentationWindowModeJsonConverter : JsonConverter<PresentationWindowMode>
{
    public override PresentationWindowMode Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.String)
        {
            // Only the exact strings "interpretationScreen" and
            // "subtitleBarAndInterpretationScreen" select those modes. Any other string,
            // "subtitleBar" included, becomes SubtitleBar.
            return reader.GetString() switch
            {
                "interpretationScreen" => PresentationWindowMode.InterpretationScreen,
                "subtitleBarAndInterpretationScreen" => PresentationWindowMode.SubtitleBarAndInterpretationScreen,
                _ => PresentationWindowMode.SubtitleBar
            };
        }

        return PresentationWindowMode.SubtitleBar;
    }

    public override void Write(Utf8JsonWriter writer, PresentationWindowMode value, JsonSerializerOptions options)
    {
        // An undefined enum value falls into the last arm and is written as "subtitleBar".
        writer.WriteStringValue(value switch
        {
            PresentationWindowMode.InterpretationScreen => "interpretationScreen",
            PresentationWindowMode.SubtitleBarAndInterpretationScreen => "subtitleBarAndInterpretationScreen",
            _ => "subtitleBar"
        });
    }
}

public sealed record SubtitleAppearance
{
    public string BackgroundColor { get; init; } = "#101114";

    public double BackgroundOpacity { get; init; } = 0.82;

    public string FontFamily { get; init; } = "Source Han Sans SC";

    public SubtitleSizePreset SizePreset { get; init; } = SubtitleSizePreset.Medium;

    public SubtitleWidthPreset WidthPreset { get; init; } = SubtitleWidthPreset.Medium;

    public SubtitlePositionPreset PositionPreset { get; init; } = SubtitlePositionPreset.Bottom;

    /// <summary>
    /// The numeric size and width sit beside the presets. Nothing here ties them together, so
    /// changing a preset leaves these numbers as they were.
    /// </summary>
    public double FontSize { get; init; } = 32;

    public double Width { get; init; } = 1440;

    /// <summary>
    /// Left and Top default to null, unlike the other numeric fields, which have concrete defaults.
    /// </summary>
    public double? Left { get; init; }

    public double? Top { get; init; }
}
