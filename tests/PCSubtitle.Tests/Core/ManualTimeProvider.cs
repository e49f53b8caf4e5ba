namespace PCSubtitle.Tests.Core;

/// <summary>
/// A clock the test moves by hand; timestamps count in ticks, so elapsed time follows Advance.
/// </summary>
internal sealed class ManualTimeProvider(DateTimeOffset start) : TimeProvider
{
    private DateTimeOffset _now = start;

    public override DateTimeOffset GetUtcNow() => _now;

    public override long GetTimestamp() => _now.UtcTicks;

    public override long TimestampFrequency => TimeSpan.TicksPerSecond;

    public void Advance(TimeSpan value) => _now += value;
}
