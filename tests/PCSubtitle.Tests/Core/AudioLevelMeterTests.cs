/*
 * Checks the mapping from peak amplitude to decibels and display percent, and the smoother that
 * animates the level strip. The smoother rises quickly toward a higher target, falls more slowly,
 * and settles at exactly zero.
 */
using PCSubtitle.Core.Audio;

namespace PCSubtitle.Tests.Core;

public sealed class AudioLevelMeterTests
{
    [Fact]
    public void PeaksMapThroughDecibelsAndTheStripRisesFastAndFallsSlowly()
    {
        var smoother = new AudioLevelDisplaySmoother();

        // The values fit moving 72% of the way to a target of 100 on each call: 0 + 100 × 0.72 =
        // 72, then 72 + 28 × 0.72 = 92.16.
        Assert.Equal(72, smoother.Update(1), 6);
        Assert.Equal(92.16, smoother.Update(1), 6);
        // When the level falls, the step covers 28% of the gap instead.
        Assert.Equal(92.16 + (AudioLevelMeter.ToDisplayPercent(0.1) - 92.16) * 0.28, smoother.Update(0.1), 6);
        var steps = 0;
        while (smoother.Update(0) > 0) steps++;
        Assert.InRange(steps, 5, 30);
        Assert.Equal(0, smoother.Value);
        smoother.Update(1);
        smoother.Reset();
        Assert.Equal(0, smoother.Value);
    }

    [Fact]
    public void DecibelScaleIsClampedAndInvertible()
    {
        // 20·log10(0.1) = -20 dB.
        Assert.Equal(-20, AudioLevelMeter.ToDecibels(0.1), 9);
        Assert.Equal(AudioLevelMeter.FloorDecibels, AudioLevelMeter.ToDecibels(0));
        Assert.Equal(AudioLevelMeter.FloorDecibels, AudioLevelMeter.ToDecibels(double.NaN));
        // 0.0001 is -80 dB, which lies below the floor and is clamped to it, as zero and NaN are.
        Assert.Equal(AudioLevelMeter.FloorDecibels, AudioLevelMeter.ToDecibels(0.0001));
        Assert.Equal(0, AudioLevelMeter.ToDecibels(4));
        Assert.Equal(200d / 3, AudioLevelMeter.ToDisplayPercent(0.1), 9);
        Assert.Equal(100, AudioLevelMeter.ToDisplayPercent(double.PositiveInfinity));
        // DisplayPercentToDecibels inverts ToDisplayPercent, and values above 100% clamp to 0 dB.
        Assert.Equal(-20, AudioLevelMeter.DisplayPercentToDecibels(AudioLevelMeter.ToDisplayPercent(0.1)), 9);
        Assert.Equal(0, AudioLevelMeter.DisplayPercentToDecibels(150));
        Assert.Throws<ArgumentOutOfRangeException>(() => new AudioLevelDisplaySmoother(attack: 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => new AudioLevelDisplaySmoother(decay: 1.5));
    }
}
