/*
 * Derives the meeting-record font sizes from the shared interpretation display metrics, with the
 * translation text set at 90 percent of the original size.
 */
using PCSubtitle.Core.Models;

namespace PCSubtitle.Core.Subtitles;

public static class InterpretationMeetingRecordMetrics
{
    public static double FontSize(SubtitleSizePreset preset) =>
        InterpretationDisplayMetrics.FontSize(preset);

    public static double TranslationFontSize(SubtitleSizePreset preset) =>
        FontSize(preset) * 0.9;
}
