/*
 * Immutable record bundling sequence numbers, pending depth and age, hold timing and running
 * counters, with field-by-field value equality.
 */
namespace PCSubtitle.Core.Subtitles;

/// <summary>
/// Positional construction binds arguments by order, and many parameters share type long, so
/// swapped arguments still compile.
/// </summary>
public sealed record SubtitleBarFreshnessSnapshot(
    long LatestAcceptedSequence,
    long LatestCurrentPageSequence,
    long LatestPendingSequence,
    int PendingDepth,
    long PendingOldestAgeMs,
    string CurrentPageId,
    string BlockedReason,
    long HoldStartedAtTicks,
    long HoldDeadlineTicks,
    long HoldDeadlineResetTotal,
    long PageBlockedByTranslationRowsTotal,
    long PageBlockedByOriginalOverflowTotal,
    long PairingRejectedWhileNewerDataExistsTotal,
    long RetiredUpdateRejectedWhileNewerDataExistsTotal);
