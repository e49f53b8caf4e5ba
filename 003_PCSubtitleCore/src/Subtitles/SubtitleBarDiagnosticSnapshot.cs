/*
 * Holds one immutable set of subtitle bar diagnostic values: 64-bit totals, an int queue depth, an
 * age in milliseconds and boolean flags. Some values come through the positional constructor, the
 * rest through init-only properties. Because it is a record, two snapshots with the same values
 * compare equal.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace PCSubtitle.Core.Subtitles;

/// <summary>
/// The 22 positional parameters must be passed in this order. Each becomes an init-only property,
/// so a `with` expression can change it.
/// </summary>
public sealed record SubtitleBarDiagnosticSnapshot(
    long EmptyUpdateIgnored,
    long DuplicateSnapshotIgnored,
    long PartialReplacedInPlace,
    long VisualNodeCreated,
    long VisualNodeRecreated,
    long StalePartialDropped,
    long CorrelationMismatch,
    long PreviousTranslationWithNextOriginal,
    long LatePartialAfterFinal,
    long OriginalPostFinalTextMutation,
    long TranslationPostFinalTextMutation,
    long OriginalFinalColorOnlyTransition,
    long TranslationFinalColorOnlyTransition,
    long EntryAnimationTriggered,
    long ExitAnimationTriggered,
    int QueueDepth,
    long OldestQueueAgeMilliseconds,
    bool RawEducationWas,
    bool UiEducationWas,
    bool RawMissingPunctuationSpace,
    bool PairedMissingPunctuationSpace,
    bool BoundaryAtMissingSpace)
{
    /// <summary>
    /// Unless an initializer or `with` sets it, this stays 1, while every other extra property
    /// defaults to 0 or false.
    /// </summary>
    public int SubtitleBarWriterCount { get; init; } = 1;
    /// <summary>
    /// These init-only properties are not in the constructor and can be left out, which leaves them
    /// at 0. They still count toward record equality.
    /// </summary>
    public long UnexpectedWriterTotal { get; init; }
    public long DisplayOriginalNotEqualTransSrcTotal { get; init; }
    public long DisplayTranslationNotEqualTransDstTotal { get; init; }
    public long TransPairRejectedWrongGroupTotal { get; init; }
    public long StaleTranslationReusedTotal { get; init; }
    public long RetiredGroupUpdateRejected { get; init; }
    public long RetiredGroupResurrectionTotal { get; init; }
    public long TranslationReturnAfterExitTotal { get; init; }
    public long GroupRemovedBeforeMinHoldTotal { get; init; }
    public long PendingGroupReplacedTotal { get; init; }
    public long PendingOldestAgeMilliseconds { get; init; }
    public long StablePrefixRegressionTotal { get; init; }
    public long LargePartialWholeReplaceTotal { get; init; }
    public long MiddleRewriteOutsideUnstableTailTotal { get; init; }
    /// <summary>
    /// Each flag defaults to false when not set.
    /// </summary>
    public bool BecauseSeen { get; init; }
    public bool BecauseRepeated { get; init; }
    public bool BecauseRawOverlap { get; init; }
    public bool BecauseNewCorrelation { get; init; }
    public bool BecausePositionChangedAfterFinal { get; init; }
    public bool BecauseResurrectedAfterRetire { get; init; }
}
