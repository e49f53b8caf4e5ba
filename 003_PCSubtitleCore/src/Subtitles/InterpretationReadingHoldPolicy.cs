/*
 * Works out how long a completed caption stays on screen, scaled by its longer side's length. A
 * caption is released only after both sides are confirmed and that hold time has passed.
 */
namespace PCSubtitle.Core.Subtitles;

/// <summary>
/// Decides how long a completed caption stays on screen before it is released.
/// </summary>
public static class InterpretationReadingHoldPolicy
{
    /// <summary>
    /// Longer short captions, capped so normal sentences remain responsive.
    /// </summary>
    public static double CompletedHoldMilliseconds(
        int originalLength,
        int translationLength)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(originalLength);
        ArgumentOutOfRangeException.ThrowIfNegative(translationLength);

        var dominantLength = Math.Max(originalLength, translationLength);
        // The hold ranges from 1200 to 1800 ms. Example: a longest side of 50 characters gives 900
        // + 500 = 1400 ms. Lengths up to 30 give 1200 ms, and lengths of 90 or more give 1800 ms.
        return 900 + Math.Clamp(dominantLength * 10, 300, 900);
    }

    public static bool NeedsCompletedHold(
        int originalLength,
        int translationLength,
        double readyElapsedMilliseconds)
    {
        if (!double.IsFinite(readyElapsedMilliseconds) ||
            readyElapsedMilliseconds < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(readyElapsedMilliseconds));
        }

        return readyElapsedMilliseconds <
            CompletedHoldMilliseconds(originalLength, translationLength);
    }

    public static bool ShouldRelease(
        bool originalConfirmed,
        bool translationConfirmed,
        int originalLength,
        int translationLength,
        double readyElapsedMilliseconds)
    {
        // Negative lengths or a negative or non-finite elapsed time throw here instead of
        // returning false.
        return originalConfirmed &&
            translationConfirmed &&
            !NeedsCompletedHold(originalLength, translationLength, readyElapsedMilliseconds);
    }
}
