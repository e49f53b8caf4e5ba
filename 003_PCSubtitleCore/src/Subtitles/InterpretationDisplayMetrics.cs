/*
 * Turns display settings and measured heights into layout numbers for the interpretation subtitle
 * view. It gives font sizes and history gaps per size preset and a clamped content width. It also
 * gives two indexes into a list of history group heights, found by scanning back from the end,
 * that mark where visible history starts. Infinite, NaN or negative inputs raise
 * ArgumentOutOfRangeException.
 */
using PCSubtitle.Core.Models;

namespace PCSubtitle.Core.Subtitles;

public static class InterpretationDisplayMetrics
{
    /// <summary>
    /// Any preset other than the four listed gets 40.
    /// </summary>
    public static double FontSize(SubtitleSizePreset size) => size switch
    {
        SubtitleSizePreset.ExtraSmall => 20,
        SubtitleSizePreset.Smaller => 25,
        SubtitleSizePreset.Small => 30,
        SubtitleSizePreset.Large => 50,
        _ => 40,
    };

    public static double ContentMaximumWidth(double windowWidth)
    {
        if (!double.IsFinite(windowWidth))
        {
            throw new ArgumentOutOfRangeException(nameof(windowWidth));
        }

        // Takes 68% of the window, held within 1640 to 2400: a 3000 window gives 2040, a 2000
        // window gives 1640 rather than 1360, and a 4000 window gives 2400.
        return Math.Clamp(windowWidth * 0.68, 1640, 2400);
    }

    public static double HistoryGroupGap(
        SubtitleSizePreset size,
        InterpretationHistoryDensity density)
    {
        var baseGap = size switch
        {
            SubtitleSizePreset.ExtraSmall => 6,
            SubtitleSizePreset.Smaller => 7,
            SubtitleSizePreset.Small => 8,
            SubtitleSizePreset.Large => 12,
            _ => 10,
        };

        return density switch
        {
            InterpretationHistoryDensity.Spacious => baseGap + 6,
            InterpretationHistoryDensity.Compact => Math.Max(6, baseGap - 3),
            _ => baseGap,
        };
    }

    public static int FirstCompleteHistoryIndex(
        IReadOnlyList<double> groupHeights,
        double viewportHeight)
    {
        ArgumentNullException.ThrowIfNull(groupHeights);

        if (!double.IsFinite(viewportHeight) || viewportHeight < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(viewportHeight));
        }

        // Sums heights from the last group backward and stops before the first group that would
        // overflow, with 0.5 of slack for rounding. For heights [40, 30, 50] and viewport 85, the
        // sums are 50, then 80, then 120 > 85.5, which breaks and returns 1. Returns Count when
        // the list is empty or the last group alone is too tall.
        double suffixHeight = 0;
        var firstVisibleIndex = groupHeights.Count;
        for (var index = groupHeights.Count - 1; index >= 0; index--)
        {
            var groupHeight = groupHeights[index];
            if (!double.IsFinite(groupHeight) || groupHeight < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(groupHeights));
            }

            if (suffixHeight + groupHeight > viewportHeight + 0.5)
            {
                break;
            }

            suffixHeight += groupHeight;
            firstVisibleIndex = index;
        }

        return firstVisibleIndex;
    }

    public static int FirstFilledHistoryIndex(
        IReadOnlyList<double> groupHeights,
        double viewportHeight)
    {
        ArgumentNullException.ThrowIfNull(groupHeights);

        if (!double.IsFinite(viewportHeight) || viewportHeight < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(viewportHeight));
        }

        // Unlike FirstCompleteHistoryIndex, the group that reaches the viewport height is included
        // even if it is only partly visible. For heights [40, 30, 50] and viewport 85, the sums
        // are 50 and 80 < 84.5, then 120 stops the scan at index 0. Returns 0 when all groups
        // together fall short.
        double suffixHeight = 0;
        var firstVisibleIndex = groupHeights.Count;
        for (var index = groupHeights.Count - 1; index >= 0; index--)
        {
            var groupHeight = groupHeights[index];
            if (!double.IsFinite(groupHeight) || groupHeight < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(groupHeights));
            }

            firstVisibleIndex = index;
            suffixHeight += groupHeight;
            if (suffixHeight >= viewportHeight - 0.5)
            {
                break;
            }
        }

        return firstVisibleIndex;
    }
}

public sealed record InterpretationLine(string Text, int Start, int Length);
