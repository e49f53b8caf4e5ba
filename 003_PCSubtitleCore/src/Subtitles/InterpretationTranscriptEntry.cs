/*
 * Merges a stream of original and translation subtitle events into an ordered transcript of at
 * most 200 entries, where each entry pairs one original text with its translation. Push asks
 * ResolveEntry which entry an event belongs to. A matching correlation hash wins first, then the
 * in-progress entry for that event's kind, then, for translations, an entry still lacking a
 * translation; otherwise Add appends a new one. Non-final events mark their entry as active for
 * their kind and final ones clear that mark, so later hashless events keep landing on the same
 * line. Trim drops the oldest entries and shifts the two active indices to match.
 */
using PCSubtitle.Core.Models;

namespace PCSubtitle.Core.Subtitles;

/// <summary>
/// One transcript line; Original may be overwritten by the translation's source text while
/// LiveOriginal keeps the text from original events only.
/// </summary>
public sealed record InterpretationTranscriptEntry(
    long SequenceId,
    DateTimeOffset Timestamp,
    string CorrelationHash,
    string Original,
    bool OriginalIsFinal,
    string Translation,
    bool TranslationIsFinal)
{
    public string LiveOriginal { get; init; } = Original;
    public bool LiveOriginalIsFinal { get; init; } = OriginalIsFinal;
    public int OriginalDisplayStableLength { get; init; }
    public int TranslationDisplayStableLength { get; init; }
    /// <summary>
    /// An entry with an empty translation counts as complete once its original is final.
    /// </summary>
    public bool IsComplete => OriginalIsFinal && (string.IsNullOrEmpty(Translation) || TranslationIsFinal);
}

public sealed class InterpretationTranscriptBuffer
{
    public const int MaximumEntries = 200;
    private readonly List<InterpretationTranscriptEntry> _entries = [];
    private long _nextSequenceId;
    /// <summary>
    /// Index of the entry receiving non-final original updates, or null when none is in progress.
    /// </summary>
    private int? _activeOriginalIndex;
    private int? _activeTranslationIndex;

    public IReadOnlyList<InterpretationTranscriptEntry> Entries => _entries;

    /// <summary>
    /// The Original branch copies the text into both Original and LiveOriginal; translations go
    /// through UpdateTranslation, which leaves LiveOriginal alone.
    /// </summary>
    public void Push(BackendSubtitleEvent value)
    {
        var index = ResolveEntry(value);
        var current = _entries[index];
        _entries[index] = value.Kind == BackendSubtitleKind.Original
            ? current with
            {
                Original = value.Text,
                LiveOriginal = value.Text,
                OriginalIsFinal = value.IsFinal,
                LiveOriginalIsFinal = value.IsFinal,
                Timestamp = Earliest(current.Timestamp, value.Timestamp)
            }
            : UpdateTranslation(current, value);

        if (value.IsFinal)
        {
            if (value.Kind == BackendSubtitleKind.Original)
            {
                _activeOriginalIndex = null;
            }
            else
            {
                _activeTranslationIndex = null;
            }
        }
        else if (value.Kind == BackendSubtitleKind.Original)
        {
            _activeOriginalIndex = index;
        }
        else
        {
            _activeTranslationIndex = index;
        }

        // Trimming happens after the active indices are set so Shift can correct them.
        Trim();
    }

    private static InterpretationTranscriptEntry UpdateTranslation(
        InterpretationTranscriptEntry current,
        BackendSubtitleEvent value)
    {
        // Source text is only trusted at the final or final-presentation stage; a blank value
        // keeps the existing original and its final flag.
        var sourceText = value.IsFinal || value.IsFinalPresentationStage ? value.TranslationSourceText : null;
        return current with
        {
            Original = string.IsNullOrWhiteSpace(sourceText) ? current.Original : sourceText,
            OriginalIsFinal = string.IsNullOrWhiteSpace(sourceText) ? current.OriginalIsFinal : true,
            Translation = value.Text,
            TranslationIsFinal = value.IsFinal,
            Timestamp = Earliest(current.Timestamp, value.Timestamp)
        };
    }

    public void Clear()
    {
        _entries.Clear();
        // Resetting the counter makes sequence ids start again at 1.
        _nextSequenceId = 0;
        _activeOriginalIndex = null;
        _activeTranslationIndex = null;
    }

    /// <summary>
    /// Walks backwards so RemoveAt does not shift entries that are still to be visited.
    /// </summary>
    public void ClearTransient()
    {
        for (var index = _entries.Count - 1; index >= 0; index--)
        {
            var entry = _entries[index];
            if (!entry.OriginalIsFinal)
            {
                entry = entry with { Original = "" };
            }

            if (!entry.LiveOriginalIsFinal)
            {
                entry = entry with { LiveOriginal = "" };
            }

            if (!entry.TranslationIsFinal)
            {
                entry = entry with { Translation = "" };
            }

            // Removal checks Original and Translation only, so an entry with just LiveOriginal
            // text left is dropped too.
            if (string.IsNullOrEmpty(entry.Original) && string.IsNullOrEmpty(entry.Translation))
            {
                _entries.RemoveAt(index);
            }
            else
            {
                _entries[index] = entry;
            }
        }

        // The active indices are cleared because removals may have moved entries under them.
        _activeOriginalIndex = null;
        _activeTranslationIndex = null;
    }

    private int ResolveEntry(BackendSubtitleEvent value)
    {
        if (!string.IsNullOrEmpty(value.ProtocolCorrelationHash))
        {
            // FindLastIndex makes the newest entry with that hash the target when several share
            // it.
            var existing = _entries.FindLastIndex(entry =>
                string.Equals(entry.CorrelationHash, value.ProtocolCorrelationHash, StringComparison.Ordinal));

            if (existing >= 0)
            {
                return existing;
            }

            return Add(value);
        }

        var activeIndex = value.Kind == BackendSubtitleKind.Original
            ? _activeOriginalIndex
            : _activeTranslationIndex;

        if (activeIndex is { } index && index >= 0 && index < _entries.Count)
        {
            return index;
        }

        // Example: a hashless translation arrives with no active translation while the original at
        // index 3 is in progress with an empty translation, so index 3 is returned; failing that,
        // the earliest entry with a final original and no translation is used.
        if (value.Kind == BackendSubtitleKind.Translation)
        {
            if (_activeOriginalIndex is { } originalIndex
                && originalIndex >= 0
                && originalIndex < _entries.Count
                && string.IsNullOrEmpty(_entries[originalIndex].Translation))
            {
                return originalIndex;
            }

            var translationIndex = _entries.FindIndex(entry =>
                entry.OriginalIsFinal && string.IsNullOrEmpty(entry.Translation));

            if (translationIndex >= 0)
            {
                return translationIndex;
            }
        }

        return Add(value);
    }

    private int Add(BackendSubtitleEvent value)
    {
        _entries.Add(new InterpretationTranscriptEntry(
            ++_nextSequenceId,
            value.Timestamp,
            value.ProtocolCorrelationHash,
            "",
            false,
            "",
            false));
        // Sequence ids are pre-incremented, so the first entry gets 1.
        return _entries.Count - 1;
    }

    private void Trim()
    {
        while (_entries.Count > MaximumEntries)
        {
            _entries.RemoveAt(0);
            _activeOriginalIndex = Shift(_activeOriginalIndex);
            _activeTranslationIndex = Shift(_activeTranslationIndex);
        }
    }

    /// <summary>
    /// Example after dropping entry 0: an active index of 0 becomes null because its entry is gone,
    /// and 5 becomes 4.
    /// </summary>
    private static int? Shift(int? index)
    {
        if (index == 0)
        {
            return null;
        }

        if (index is { } value)
        {
            return value - 1;
        }

        return null;
    }

    /// <summary>
    /// Keeps the entry's time at its first event, whichever kind arrived first.
    /// </summary>
    private static DateTimeOffset Earliest(DateTimeOffset first, DateTimeOffset second)
    {
        return first <= second ? first : second;
    }
}
