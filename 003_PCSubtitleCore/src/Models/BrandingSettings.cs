/*
 * Holds the program's branding and transparency preferences as an immutable record. It also
 * supplies JSON converters that store three enum settings as fixed camelCase strings rather than
 * numbers. Each converter's Read maps a known string to its member and falls back to the type's
 * default member for any other string or any non-string token, so unknown strings in saved
 * settings still load. Write emits the matching string, so each named member reads back unchanged.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PCSubtitle.Core.Models;

/// <summary>
/// 整个程序统一品牌设置及透明度偏好设置。
/// 包含：企业 Logo 水印、公司名称水印、字幕栏水印开关、背景图片体系及强度档位。
/// </summary>
public sealed record BrandingSettings
{
    /// <summary>
    /// 控制是否全局加载并显示企业 Logo 水印图和公司文本水印。
    /// </summary>
    public bool IsWatermarkEnabled { get; init; }

    /// <summary>
    /// 指定字幕窗口专属的水印开关。
    /// </summary>
    public bool IsSubtitleBarWatermarkEnabled { get; init; }

    /// <summary>
    /// 企业或组织名称文本水印。
    /// </summary>
    public string CompanyName { get; init; } = "";

    /// <summary>
    /// 企业 Logo 水印图的相对文件名，如 logo.png。
    /// </summary>
    public string? LogoFileName { get; init; }

    /// <summary>
    /// 水印强度档位：标准 / 明显 / 最低。
    /// </summary>
    public WatermarkStrength WatermarkStrength { get; init; } = WatermarkStrength.Standard;

    /// <summary>
    /// 控制是否启用用户自定义导入的背景图片。
    /// </summary>
    public bool IsBackgroundImageEnabled { get; init; }

    /// <summary>
    /// 用户自定义背景图片相对文件名，如 background.jpg。
    /// </summary>
    public string? BackgroundImageFileName { get; init; }

    /// <summary>
    /// 背景图片强度预设档位：标准 / 更明显 / 最低干扰。
    /// </summary>
    public BackgroundImageStrength BackgroundImageStrength { get; init; } = BackgroundImageStrength.Standard;
}

public sealed class WatermarkStrengthJsonConverter : JsonConverter<WatermarkStrength>
{
    public override WatermarkStrength Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Matching is exact and case-sensitive: "Strong" and "strongest" both read as Standard. A
        // number token such as 2 also reads as Standard instead of being cast to the enum.
        return reader.TokenType == JsonTokenType.String
            ? reader.GetString() switch
            {
                "subtle" => WatermarkStrength.Subtle,
                "strong" => WatermarkStrength.Strong,
                _ => WatermarkStrength.Standard
            }
            : WatermarkStrength.Standard;
    }

    public override void Write(Utf8JsonWriter writer, WatermarkStrength value, JsonSerializerOptions options)
    {
        // Standard, and any value other than Subtle and Strong, is written as "standard", which
        // Read maps back to Standard.
        writer.WriteStringValue(value switch
        {
            WatermarkStrength.Subtle => "subtle",
            WatermarkStrength.Strong => "strong",
            _ => "standard"
        });
    }
}

public sealed class BackgroundImageStrengthJsonConverter : JsonConverter<BackgroundImageStrength>
{
    public override BackgroundImageStrength Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // The non-default members here are Subtle and Clear, unlike the watermark converter. The
        // string "strong" is not recognized and reads as Standard.
        return reader.TokenType == JsonTokenType.String
            ? reader.GetString() switch
            {
                "subtle" => BackgroundImageStrength.Subtle,
                "clear" => BackgroundImageStrength.Clear,
                _ => BackgroundImageStrength.Standard
            }
            : BackgroundImageStrength.Standard;
    }

    public override void Write(Utf8JsonWriter writer, BackgroundImageStrength value, JsonSerializerOptions options)
    {
        // Clear is written as "clear", so a saved Clear survives a write-then-read cycle
        // unchanged.
        writer.WriteStringValue(value switch
        {
            BackgroundImageStrength.Subtle => "subtle",
            BackgroundImageStrength.Clear => "clear",
            _ => "standard"
        });
    }
}

public sealed class InterpretationColorThemeJsonConverter : JsonConverter<InterpretationColorTheme>
{
    public override InterpretationColorTheme Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Both camelCase names must match exactly. "cyan-amber" or "CyanAmber" falls back to
        // BlueGold, the same default the interpretation screen settings record starts with.
        return reader.TokenType == JsonTokenType.String
            ? reader.GetString() switch
            {
                "cyanAmber" => InterpretationColorTheme.CyanAmber,
                "highContrast" => InterpretationColorTheme.HighContrast,
                _ => InterpretationColorTheme.BlueGold
            }
            : InterpretationColorTheme.BlueGold;
    }

    public override void Write(Utf8JsonWriter writer, InterpretationColorTheme value, JsonSerializerOptions options)
    {
        // BlueGold and any unnamed value are written as "blueGold".
        writer.WriteStringValue(value switch
        {
            InterpretationColorTheme.CyanAmber => "cyanAmber",
            InterpretationColorTheme.HighContrast => "highContrast",
            _ => "blueGold"
        });
    }
}
