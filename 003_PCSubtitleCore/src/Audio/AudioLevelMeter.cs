namespace PCSubtitle.Core.Audio;

/// <summary>
/// Pure linear-peak → UI-level conversion.
/// </summary>
public static class AudioLevelMeter
{
    /// <summary>Floor of the 0-100% display scale, in decibels relative to full scale. Values at or below this read as silence.</summary>
    public const double FloorDecibels = -60d;

    /// <summary>
    /// Converts a linear peak (0-1, post-gain) into decibels relative to full scale, clamped between
    /// <see cref="FloorDecibels"/> and 0 dBFS so an interruption or digital sentinel cannot produce
    /// an unbounded value.
    /// </summary>
    public static double ToDecibels(double peak)
    {
        // NaN fails every comparison, so it is tested explicitly; without it NaN would pass
        // through Log10 and Clamp unchanged.
        if (peak <= 0d || double.IsNaN(peak))
        {
            return FloorDecibels;
        }

        // Capping at 1 before Log10 keeps overs at 0 dBFS; a peak of 0.1 gives -20 dB.
        return Math.Clamp(20d * Math.Log10(Math.Min(1d, peak)), FloorDecibels, 0d);
    }

    /// <summary>
    /// Maps a decibel value onto the 0-100% display scale: <see cref="FloorDecibels"/>=0%, 0 dBFS=100%.
    /// A pure linear map of the clamped decibels.
    /// </summary>
    public static double ToDisplayPercent(double peak)
    {
        double db = ToDecibels(peak);
        // With a -60 dB floor, -20 dB maps to (-20 + 60) / 60 * 100 = 66.7%.
        return Math.Clamp((db - FloorDecibels) / -FloorDecibels * 100d, 0d, 100d);
    }

    /// <summary>
    /// Inverse of <see cref="ToDisplayPercent"/>: the decibel value a 0-100% display percentage represents.
    /// </summary>
    public static double DisplayPercentToDecibels(double percent)
        => FloorDecibels + (Math.Clamp(percent, 0d, 100d) / 100d) * -FloorDecibels;
}
