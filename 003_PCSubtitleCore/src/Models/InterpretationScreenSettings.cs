/*
 * Defines the interpretation subtitle screen's display, layout and window-placement settings as an
 * immutable record, plus JSON converters for its reading mode and meeting-record layout. By
 * default the screen shows original and translation in live scroll, with the side-by-side layout,
 * medium size, comfortable density and the BlueGold theme, and it is kept on top and unlocked.
 * Position, size and monitor name stay null until something sets them. The converters store these
 * enums as camelCase strings and read any unrecognized string or non-string token as the default
 * member, LiveScroll or SideBySide.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PCSubtitle.Core.Models;

/// <summary>
/// 口译字幕屏的展示与字号设置。
/// </summary>
public sealed record InterpretationScreenSettings
{

    /// <summary>
    /// 指定显示模式。
    /// </summary>
    public SubtitleDisplayMode SubtitleDisplayMode { get; init; } = SubtitleDisplayMode.OriginalAndTranslation;


    /// <summary>
    /// 指定阅读模式。
    /// </summary>
    public InterpretationReadingMode ReadingMode { get; init; } = InterpretationReadingMode.LiveScroll;


    /// <summary>
    /// 指定会议记录屏布局。
    /// </summary>
    public MeetingRecordLayout MeetingRecordLayout { get; init; } = MeetingRecordLayout.SideBySide;


    /// <summary>
    /// 指定背景颜色。
    /// </summary>
    public string BackgroundColor { get; init; } = "#10233D";


    /// <summary>
    /// 指定背景透明度。
    /// </summary>
    public double BackgroundOpacity { get; init; } = 0.9;


    /// <summary>
    /// 指定字号预设。
    /// </summary>
    public SubtitleSizePreset SizePreset { get; init; } = SubtitleSizePreset.Medium;


    /// <summary>
    /// 指定历史密度。
    /// </summary>
    public InterpretationHistoryDensity HistoryDensity { get; init; } = InterpretationHistoryDensity.Comfortable;


    /// <summary>
    /// 指定配色主题。
    /// </summary>
    public InterpretationColorTheme ColorTheme { get; init; } = InterpretationColorTheme.BlueGold;


    /// <summary>
    /// 指定是否优先前置显示。
    /// </summary>
    public bool IsTopmost { get; init; } = true;


    /// <summary>
    /// 指定指示值是否已锁定。
    /// </summary>
    public bool IsLocked { get; init; }


    /// <summary>
    /// 指定左侧位置。
    /// </summary>
    public double? Left { get; init; }


    /// <summary>
    /// 指定顶部位置。
    /// </summary>
    public double? Top { get; init; }


    /// <summary>
    /// 指定宽度。
    /// </summary>
    public double? Width { get; init; }


    /// <summary>
    /// 指定高度。
    /// </summary>
    public double? Height { get; init; }


    /// <summary>
    /// 指定显示器设备名称。
    /// </summary>
    public string? MonitorDeviceName { get; init; }


    /// <summary>
    /// 指定是否全屏显示。
    /// </summary>
    public bool IsFullScreen { get; init; }
}

public sealed class InterpretationReadingModeJsonConverter : JsonConverter<InterpretationReadingMode>
{
    public override InterpretationReadingMode Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Only the exact string "meetingRecord" selects MeetingRecord. "liveScroll",
        // "MeetingRecord" with a capital M, an empty string or a number all yield LiveScroll.
        return reader.TokenType == JsonTokenType.String && reader.GetString() == "meetingRecord"
            ? InterpretationReadingMode.MeetingRecord
            : InterpretationReadingMode.LiveScroll;
    }

    public override void Write(Utf8JsonWriter writer, InterpretationReadingMode value, JsonSerializerOptions options)
    {
        // Every value other than MeetingRecord is written as "liveScroll", which Read turns back
        // into LiveScroll.
        writer.WriteStringValue(value == InterpretationReadingMode.MeetingRecord ? "meetingRecord" : "liveScroll");
    }
}

public sealed class MeetingRecordLayoutJsonConverter : JsonConverter<MeetingRecordLayout>
{
    public override MeetingRecordLayout Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Matching is case-sensitive: "translationOnly" reads as TranslationOnly, while
        // "TranslationOnly" or "translation_only" reads as SideBySide.
        return reader.TokenType == JsonTokenType.String
            ? reader.GetString() switch
            {
                "originalOnly" => MeetingRecordLayout.OriginalOnly,
                "translationOnly" => MeetingRecordLayout.TranslationOnly,
                _ => MeetingRecordLayout.SideBySide
            }
            : MeetingRecordLayout.SideBySide;
    }

    public override void Write(Utf8JsonWriter writer, MeetingRecordLayout value, JsonSerializerOptions options)
    {
        // SideBySide, and any value outside the two named cases, is written as "sideBySide". Read
        // does not list that string but still maps it to SideBySide through its fallback.
        writer.WriteStringValue(value switch
        {
            MeetingRecordLayout.OriginalOnly => "originalOnly",
            MeetingRecordLayout.TranslationOnly => "translationOnly",
            _ => "sideBySide"
        });
    }
}
