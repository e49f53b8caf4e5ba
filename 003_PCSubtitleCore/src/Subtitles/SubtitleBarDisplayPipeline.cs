/*
 * Two records carry data only: a display update holding a subtitle bar group snapshot with
 * timestamps, hashes, lengths and flags, plus init-only writer, reason, segment text and sequence
 * fields, and an exit request for a group.
 */
namespace PCSubtitle.Core.Subtitles;

public sealed record SubtitleBarDisplayUpdate(
    SubtitleBarGroupSnapshot Group,
    SubtitleBarGroupSnapshot? OutgoingGroup,
    bool CreatedVisualNode,
    bool UpdatedInPlace,
    bool OriginalColorOnlyTransition,
    bool TranslationColorOnlyTransition,
    SubtitleSnapshotRelation Relation,
    DateTimeOffset RawReceivedAt,
    DateTimeOffset ParsedAt,
    DateTimeOffset PairedAt,
    string EventType,
    bool IsFinal,
    string CorrelationHash,
    string OriginalHash,
    int OriginalLength,
    string TranslationHash,
    int TranslationLength,
    bool OriginalEmpty,
    bool TranslationEmpty,
    bool RawEducationWas,
    bool UiEducationWas,
    bool RawMissingPunctuationSpace,
    bool UiMissingPunctuationSpace,
    bool BoundaryAtMissingSpace)
{
    /// <summary>
    /// These defaults apply when an initializer leaves them unset; a `with` expression keeps the
    /// source instance's values instead.
    /// </summary>
    public string WriterName { get; init; } = "subtitle_bar_authoritative_presenter";
    public string WriteReason { get; init; } = "snapshot_update";
    /// <summary>
    /// With no initializer, this starts at its type's default value.
    /// </summary>
    public SubtitleBarPageMutation PageMutation { get; init; }
    /// <summary>
    /// Segment texts start empty rather than null.
    /// </summary>
    public string OriginalSegmentText { get; init; } = string.Empty;
    public string TranslationSegmentText { get; init; } = string.Empty;
    public long DiagnosticSequence { get; init; }
}

/// <summary>
/// Record equality compares all four values, so requests for one group at different times are
/// unequal.
/// </summary>
public sealed record SubtitleBarExitRequest(
    string Correlation,
    string CorrelationHash,
    SubtitleBarGroupSnapshot Group,
    DateTimeOffset RequestedAt);
