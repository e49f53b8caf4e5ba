namespace PCSubtitle.Core.Audio;

/// <summary>
/// Fast-attack, slower-decay envelope for the UI level strip.
/// </summary>
public sealed class AudioLevelDisplaySmoother
{
    private readonly double _attack;
    private readonly double _decay;

    public AudioLevelDisplaySmoother(double attack = 0.72, double decay = 0.28)
    {
        _attack = ValidateFactor(attack, nameof(attack));
        _decay = ValidateFactor(decay, nameof(decay));
    }

    /// <summary>Current strip value, 0-100.</summary>
    public double Value { get; private set; }

    /// <summary>Apply one peak sample (post-gain, linear) and return the new strip value.</summary>
    public double Update(double peak)
    {
        // Linear peaks map through decibels, so the strip moves in equal steps per dB rather than
        // per amplitude.
        double target = AudioLevelMeter.ToDisplayPercent(peak);
        // Equal targets count as rising, so the attack factor applies when the level is unchanged.
        double factor = target >= Value ? _attack : _decay;
        // Each call closes a fixed fraction of the gap: from 0 toward 100, attack 0.72 gives 72,
        // then 92.16.
        Value += (target - Value) * factor;

        // Snap to the floor once the envelope is effectively silent, so the strip's resting state doesn't crawl
        // asymptotically.
        if (target == 0d && Value < 0.5)
        {
            Value = 0d;
        }

        return Value;
    }

    public void Reset() => Value = 0d;

    private static double ValidateFactor(double value, string name)
    {
        // A factor of 1 jumps straight to the target; zero or negative would freeze or invert the
        // envelope.
        if (value <= 0d || value > 1d)
        {
            throw new ArgumentOutOfRangeException(name, "Smoothing factor must be greater than 0 and at most 1.");
        }

        return value;
    }
}
