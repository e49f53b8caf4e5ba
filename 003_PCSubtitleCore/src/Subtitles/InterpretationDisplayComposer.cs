/*
 * Groups transcript entries into display groups for interpretation subtitles. Push feeds each
 * backend event into InterpretationTranscriptBuffer and drops group references to entries the
 * buffer no longer holds. It then appends any newly added entry to the current group, but first
 * moves that group into a capped history when the caller's fitsCurrent callback rejects the
 * combined text. Groups store only entry ids, so every Snapshot recomposes their text from the
 * buffer and picks up later updates to those entries and the chosen original source.
 */
using PCSubtitle.Core.Models;

namespace PCSubtitle.Core.Subtitles;

public sealed class InterpretationDisplayComposer
{
    public const int MaximumHistoryGroups = 200;
    private readonly InterpretationTranscriptBuffer _transcript = new();
    private readonly List<GroupState> _history = [];
    /// <summary>
    /// Ids already placed in a group, so an entry cannot be appended twice; PruneMissingEntries
    /// trims it to what the buffer still holds.
    /// </summary>
    private readonly HashSet<long> _knownEntries = [];
    private GroupState? _current;
    /// <summary>
    /// Starts at 0, so the first group gets 1; 0 stays free for Build's fallback to the first
    /// entry's id.
    /// </summary>
    private long _nextGroupSequence;
    private bool _useAuthoritativeOriginal = true;

    public IReadOnlyList<InterpretationTranscriptEntry> TranscriptEntries => _transcript.Entries;

    public InterpretationDisplayChange Push(BackendSubtitleEvent value, Func<string, string, bool> fitsCurrent, bool useAuthoritativeOriginal = true)
    {
        ArgumentNullException.ThrowIfNull(fitsCurrent);
        _useAuthoritativeOriginal = useAuthoritativeOriginal;
        var before = _transcript.Entries.Select(entry => entry.SequenceId).ToHashSet();
        _transcript.Push(value);
        // The buffer may have dropped its oldest entry, so groups are pruned before Build.
        PruneMissingEntries();
        // Only an id absent before the push counts as new. When the push only updates an existing
        // entry, entry is null and the call just returns a fresh snapshot with the updated text.
        var entry = _transcript.Entries.FirstOrDefault(candidate => !before.Contains(candidate.SequenceId));
        var historyChanged = false;
        if (entry is not null && _knownEntries.Add(entry.SequenceId))
        {
            var ids = (_current?.EntryIds ?? []).Append(entry.SequenceId).ToArray();
            // Sequence 0 is used because this candidate exists only to measure the combined text
            // against fitsCurrent.
            var candidate = Build(ids, 0);
            if (_current is not null && !fitsCurrent(candidate.Original.Text, candidate.Translation.Text))
            {
                _history.Add(_current);
                _current = null;
                historyChanged = true;
                // The oldest groups are dropped first, so at most MaximumHistoryGroups remain.
                while (_history.Count > MaximumHistoryGroups)
                {
                    _history.RemoveAt(0);
                }
            }

            // A new group takes the next sequence number; when the candidate fitted, the entry
            // joins the existing group instead.
            _current ??= new(++_nextGroupSequence, []);
            _current.EntryIds.Add(entry.SequenceId);
        }

        return Snapshot(historyChanged);
    }

    public InterpretationDisplayChange Snapshot(bool historyChanged = false) => new(
        _history.Select(group => Build(group.EntryIds, group.SequenceId)).ToArray(),
        _current is null ? null : Build(_current.EntryIds, _current.SequenceId),
        historyChanged);

    public InterpretationDisplayChange UseAuthoritativeOriginal(bool value)
    {
        _useAuthoritativeOriginal = value;
        return Snapshot();
    }

    public InterpretationDisplayChange ClearTransient()
    {
        _transcript.ClearTransient();
        PruneMissingEntries();
        return Snapshot();
    }

    public InterpretationDisplayChange Clear()
    {
        _transcript.Clear();
        _history.Clear();
        _current = null;
        _knownEntries.Clear();
        _nextGroupSequence = 0;
        return Snapshot(historyChanged: true);
    }

    private InterpretationDisplayGroup Build(IEnumerable<long> ids, long groupSequence)
    {
        // First throws for an id the buffer lacks, which is why Push and ClearTransient prune
        // before building.
        var entries = ids.Select(id => _transcript.Entries.First(entry => entry.SequenceId == id)).ToArray();
        return new InterpretationDisplayGroup(
            groupSequence == 0 ? entries[0].SequenceId : groupSequence,
            entries.Min(entry => entry.Timestamp),
            Compose(entries, BackendSubtitleKind.Original, _useAuthoritativeOriginal),
            Compose(entries, BackendSubtitleKind.Translation));
    }

    private static InterpretationDisplayText Compose(
        IEnumerable<InterpretationTranscriptEntry> entries,
        BackendSubtitleKind kind,
        bool useAuthoritativeOriginal = true)
    {
        var text = new System.Text.StringBuilder();
        // After the loop, final is the text length up to the end of the last entry whose chosen
        // text is final. For example, "Hello" final followed by "world" not final gives "Hello
        // world" (when a separator is needed) with final 5.
        var final = 0;
        foreach (var entry in entries)
        {
            var value = kind == BackendSubtitleKind.Original
                ? (useAuthoritativeOriginal ? entry.Original : entry.LiveOriginal)
                : entry.Translation;
            // Empty values are skipped, so they add no separator and do not move final.
            if (string.IsNullOrEmpty(value))
            {
                continue;
            }

            if (SubtitleTextBoundary.NeedsSeparator(text.ToString(), value))
            {
                text.Append(' ');
            }

            text.Append(value);
            if (kind == BackendSubtitleKind.Original ? (useAuthoritativeOriginal ? entry.OriginalIsFinal : entry.LiveOriginalIsFinal) : entry.TranslationIsFinal)
            {
                final = text.Length;
            }
        }

        return new(text.ToString(), final);
    }

    private void PruneMissingEntries()
    {
        var available = _transcript.Entries.Select(entry => entry.SequenceId).ToHashSet();
        _current?.EntryIds.RemoveAll(id => !available.Contains(id));
        if (_current?.EntryIds.Count == 0)
        {
            _current = null;
        }

        foreach (var group in _history)
        {
            group.EntryIds.RemoveAll(id => !available.Contains(id));
        }

        // Groups emptied by pruning are removed so that Build never receives an empty id list.
        _history.RemoveAll(group => group.EntryIds.Count == 0);
        _knownEntries.IntersectWith(available);
    }

    private sealed record GroupState(long SequenceId, List<long> EntryIds);
}
