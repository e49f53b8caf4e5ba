namespace PCSubtitle.Core.Subtitles;

/// <summary>
/// Paragraph identity is the first entry's sequence id; the confirmed lengths index into Original
/// and Translation and never exceed their length.
/// </summary>
public sealed record InterpretationMeetingRecordParagraph(
    long SequenceId,
    DateTimeOffset StartTimestamp,
    DateTimeOffset EndTimestamp,
    IReadOnlyList<long> EntrySequenceIds,
    string Original,
    int OriginalConfirmedLength,
    bool OriginalIsFinal,
    string Translation,
    int TranslationConfirmedLength,
    bool TranslationIsFinal)
{
    // A paragraph stays partial while either side is still in progress.
    public bool IsPartial => !OriginalIsFinal || !TranslationIsFinal;
}
