namespace PCSubtitle.Core.Subtitles;

/// <summary>
/// Separates a user's upward intent from the animated viewport. Mouse wheel
/// notches compose from the previous request until the shared animation ends,
/// so fast wheel input never leaves a visibly stale intermediate frame.
/// </summary>
public static class InterpretationMeetingRecordScrollMotion
{
    public const double DurationMilliseconds = 220;

    /// <summary>
    /// Offsets grow downward, so an upward wheel notch subtracts from the origin and the result
    /// stops at zero.
    /// </summary>
    public static double UpwardTarget(
        double currentOffset,
        double pendingTarget,
        double wheelDelta,
        bool animationActive)
    {
        if (!double.IsFinite(currentOffset) ||
            !double.IsFinite(pendingTarget) ||
            !double.IsFinite(wheelDelta) ||
            wheelDelta <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(wheelDelta));
        }

        // While animating, each notch builds on the last requested target instead of the
        // mid-animation position.
        var origin = animationActive ? pendingTarget : currentOffset;
        return Math.Max(0, origin - wheelDelta);
    }
}
