using PCSubtitle.Core.Models;

namespace PCSubtitle.Core.Subtitles;

/// <summary>Immutable operational state for one visible subtitle lane.</summary>
public sealed record SubtitlePresentationSnapshot(
    BackendSubtitleKind Kind,
    long PartialReceived,
    long PartialReplaced,
    long PartialDiscardedByFinal,
    long FinalEnqueued,
    long FinalStarted,
    long FinalCompleted,
    long CatchUpTotal,
    int PendingSentences,
    int PendingCharacters,
    long OldestPendingAgeMilliseconds,
    int FinalHoldRemainingTicks);
