namespace PCSubtitle.Core.Subtitles;

public static class InterpretationMeetingRecordLayout
{
    /// <summary>
    /// Minimum available width at which original and translation are shown
    /// side by side.
    /// </summary>
    public const double SideBySideMinimumWidth = 1080;

    /// <summary>
    /// NaN or infinite widths, as from an unmeasured layout, fall back to one column.
    /// </summary>
    public static bool UsesSideBySideColumns(double availableWidth) =>
        double.IsFinite(availableWidth) && availableWidth >= SideBySideMinimumWidth;
}
