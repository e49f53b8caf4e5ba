/*
 * Computes viewport scroll animations: a duration that grows with the distance relative to the
 * viewport height, a cubic ease-out offset at any elapsed time, and the group to anchor at the top
 * with the spacer height needed to reach it.
 */
using System.Linq;

namespace PCSubtitle.Core.Subtitles;

/// <summary>
/// View-only motion policy. It never owns a subtitle or recognition timestamp.
/// </summary>
public static class InterpretationScrollMotion
{
    public const double MinimumDurationMilliseconds = 650;
    public const double MaximumDurationMilliseconds = 1000;

    public static double DurationMilliseconds(double distance, double viewportHeight)
    {
        if (!double.IsFinite(distance) || !double.IsFinite(viewportHeight))
        {
            throw new ArgumentOutOfRangeException(nameof(distance));
        }

        // Example: a 700-unit distance in a 1000-unit viewport gives 650 + 0.7 × 350 = 895 ms. Any
        // distance of one viewport height or more hits the 1000 ms cap. The Max(1, …) guards
        // against a zero or negative height.
        var relativeDistance = Math.Abs(distance) / Math.Max(1, viewportHeight);
        return Math.Clamp(
            MinimumDurationMilliseconds + relativeDistance * 350,
            MinimumDurationMilliseconds,
            MaximumDurationMilliseconds);
    }

    public static double OffsetAt(
        double start,
        double target,
        double elapsedMilliseconds,
        double durationMilliseconds)
    {
        if (!double.IsFinite(start) || !double.IsFinite(target) ||
            !double.IsFinite(elapsedMilliseconds) || !double.IsFinite(durationMilliseconds))
        {
            throw new ArgumentOutOfRangeException(nameof(start));
        }

        if (durationMilliseconds <= 0 || elapsedMilliseconds >= durationMilliseconds)
        {
            return target;
        }

        var normalized = Math.Clamp(elapsedMilliseconds / durationMilliseconds, 0, 1);
        // Cubic ease-out moves fast at first and slows toward the end. At the halfway point the
        // offset has already covered 1 − 0.5³ = 87.5 percent of the distance.
        var eased = 1 - Math.Pow(1 - normalized, 3);
        return start + (target - start) * eased;
    }

    /// <summary>
    /// Chooses the first group whose top lies at or beyond the natural maximum
    /// offset, with the spacer height needed to scroll it to the top of the
    /// viewport.
    /// </summary>
    public static CompleteGroupScrollAnchor? CompleteGroupAnchor(
        double naturalMaximumOffset,
        IEnumerable<double> groupTopOffsets)
    {
        if (!double.IsFinite(naturalMaximumOffset))
        {
            throw new ArgumentOutOfRangeException(nameof(naturalMaximumOffset));
        }

        // The smallest qualifying top wins. A negative maximum is treated as 0, and the 0.5
        // tolerance lets a top just short of the maximum qualify, with its spacer clamped to 0.
        // Example: maximum 1200 and tops [0, 800, 1250] give target 1250 and spacer 50.
        var targetOffset = groupTopOffsets
            .Where(offset => double.IsFinite(offset) &&
                offset >= Math.Max(0, naturalMaximumOffset) - 0.5)
            .Order()
            .DefaultIfEmpty(double.NaN)
            .First();
        if (!double.IsNaN(targetOffset))
        {
            return new CompleteGroupScrollAnchor(
                targetOffset,
                Math.Max(0, targetOffset - naturalMaximumOffset));
        }

        return null;
    }
}

public sealed record CompleteGroupScrollAnchor(
    double TargetOffset,
    double TailSpacerHeight);
