/*
 * Computes the left edge of an overlay inside a work area. Negative area widths count as zero, and
 * the overlay width is clamped to the area, so the result always lies between the area's left edge
 * and the last position where the overlay still fits.
 */
using System;

namespace PCSubtitle.Core.Settings;

public static class OverlayPlacement
{
    public static double CenteredLeft(
        double workAreaLeft,
        double workAreaWidth,
        double overlayWidth)
    {
        var area = Math.Max(0, workAreaWidth);
        var width = Math.Clamp(overlayWidth, 0, area);
        return workAreaLeft + Math.Max(0, (area - width) / 2);
    }

    public static double PreserveHorizontalCenter(
        double currentLeft,
        double currentWidth,
        double targetWidth,
        double workAreaLeft,
        double workAreaWidth)
    {
        var area = Math.Max(0, workAreaWidth);
        var width = Math.Clamp(targetWidth, 0, area);
        // Keeps the old centre. For example, left 100, width 400, target 200 gives 200, which
        // keeps the centre at 300 before clamping to the area.
        var preferred = currentLeft + (Math.Max(0, currentWidth) - width) / 2;
        var maximum = workAreaLeft + Math.Max(0, area - width);
        return Math.Clamp(preferred, workAreaLeft, maximum);
    }
}
