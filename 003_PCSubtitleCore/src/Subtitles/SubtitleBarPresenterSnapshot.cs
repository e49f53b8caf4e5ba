/*
 * Bundles a display mode with a flat set of long and int counters into one immutable value, so the
 * whole set can be passed or compared as a unit.
 */
using PCSubtitle.Core.Models;

namespace PCSubtitle.Core.Subtitles;

/// <summary>
/// As a positional record, its constructor and Deconstruct take these values in declared order, so
/// adding or reordering a parameter breaks every positional call site; equality compares every
/// member, so snapshots differing in any one counter are unequal.
/// </summary>
public sealed record SubtitleBarPresenterSnapshot(
    SubtitleDisplayMode Mode,
    long LatestReceivedSequence,
    long LatestAcceptedSequence,
    long LatestVisibleSequence,
    long LatestAsrReceivedSequence,
    long LatestTransReceivedSequence,
    long LatestTranslationVisibleSequence,
    long RawRollbackTokens,
    long UiRollbackTokens,
    long UiExtraLossTokens,
    long DuplicateFinalsIgnored,
    long WrongWriterEventsIgnored,
    long OldWriterCallsAfterSwitch,
    long ModeSwitches,
    int WriterCount,
    long LastVisibleAtTicks,
    long OriginalPartialReceived,
    long OriginalPartialApplied,
    long OriginalPartialCoalesced,
    long OriginalPartialDuplicateIgnored,
    long OriginalPartialEmptyIgnored,
    long OriginalPartialRevision,
    int ActivePartialVisualNodeCount,
    int PendingUiUpdateCount,
    long BilingualTransPairReceived,
    long BilingualCompletePartialPairReceived,
    long BilingualPairApplied,
    long BilingualPairCoalesced,
    long BilingualPairDuplicateIgnored,
    long BilingualIncompletePairIgnored,
    long BilingualPairRevision,
    int BilingualActivePairCount,
    int BilingualPendingPairDepth,
    long BilingualCrossEventPairing,
    long BilingualAsrVisibleWrites,
    long BilingualOneSidedRender,
    long BilingualPairRenderSkew);
