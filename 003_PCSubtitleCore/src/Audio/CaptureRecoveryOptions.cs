/*
 * Holds the settings for restarting capture when no samples arrive, and Default gives a 30 s
 * threshold, a 5 min cooldown, three backoff steps and three restarts.
 */
namespace PCSubtitle.Core.Audio;

public sealed record CaptureRecoveryOptions(
    TimeSpan NoSamplesThreshold,
    TimeSpan NoSamplesRestartCooldown,
    IReadOnlyList<TimeSpan> RestartBackoff,
    int MaximumRestartsPerSession)
{
    public static CaptureRecoveryOptions Default { get; } = new(
        TimeSpan.FromSeconds(30),
        TimeSpan.FromMinutes(5),
        [
            TimeSpan.FromMilliseconds(250),
            TimeSpan.FromSeconds(1),
            TimeSpan.FromSeconds(4)
        ],
        MaximumRestartsPerSession: 3);
}
