/*
 * Reports, for the original and translation text of each transcript entry, a prefix length that
 * has held steady across partial updates. Project first forgets tracks whose sequence id is
 * missing from the given list, then observes each track once. The state in _tracks persists
 * between calls until Clear.
 */
using System.Globalization;

namespace PCSubtitle.Core.Subtitles;

public sealed class InterpretationMeetingRecordPartialStabilizer
{
    private readonly Dictionary<TrackKey, TrackState> _tracks = new();

    public IReadOnlyList<InterpretationTranscriptEntry> Project(
        IReadOnlyList<InterpretationTranscriptEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        var available = entries.Select(entry => entry.SequenceId).ToHashSet();
        foreach (var key in _tracks.Keys.Where(key => !available.Contains(key.SequenceId)).ToArray())
            _tracks.Remove(key);
        return entries.Select(entry => entry with
        {
            OriginalDisplayStableLength = Observe(new TrackKey(entry.SequenceId, false), entry.Original, entry.OriginalIsFinal),
            TranslationDisplayStableLength = Observe(new TrackKey(entry.SequenceId, true), entry.Translation, entry.TranslationIsFinal),
        }).ToArray();
    }

    public void Clear() => _tracks.Clear();

    private int Observe(TrackKey key, string text, bool isFinal)
    {
        if (string.IsNullOrEmpty(text))
        {
            _tracks.Remove(key);
            return 0;
        }
        if (isFinal)
        {
            _tracks.Remove(key);
            return text.Length;
        }
        // A track's first partial update reports nothing as stable.
        if (!_tracks.TryGetValue(key, out var state))
        {
            _tracks[key] = new TrackState(text, 0, 0);
            return 0;
        }
        // Identical text leaves the state untouched.
        if (string.Equals(state.LastText, text, StringComparison.Ordinal))
            return Math.Min(state.StableLength, text.Length);
        var candidate = GraphemePrefixLength(state.LastText, text);
        // Stable length shrinks at once when the text is revised below it, and otherwise grows
        // only to a prefix seen in two successive updates: after "今天", "今天我", "今天你" the common
        // prefix is 2 then 2, so stable becomes 2.
        var stable = candidate < state.StableLength
            ? candidate
            : Math.Max(state.StableLength, Math.Min(state.CandidateLength, candidate));
        _tracks[key] = new TrackState(text, candidate, stable);
        return stable;
    }

    private static int GraphemePrefixLength(string previous, string current)
    {
        var limit = Math.Min(previous.Length, current.Length);
        var prefix = 0;
        while (prefix < limit && previous[prefix] == current[prefix]) prefix++;
        // No shared prefix, or a current text that is wholly shared, needs no adjustment.
        if (prefix == 0 || prefix == current.Length) return prefix;
        // These are the start indices of text elements, so the cut never falls inside a surrogate
        // pair or combining sequence.
        var boundaries = StringInfo.ParseCombiningCharacters(current);
        var result = 0;
        foreach (var boundary in boundaries)
        {
            if (boundary > prefix) break;
            result = boundary;
        }
        if (result > 0 &&
            result < current.Length &&
            char.IsLetterOrDigit(current[result - 1]) &&
            char.IsLetterOrDigit(current[result]) &&
            !IsCjk(current[result - 1]) &&
            !IsCjk(current[result]))
        {
            while (result > 0 && char.IsLetterOrDigit(current[result - 1])) result--;
        }
        return result;
    }

    private static bool IsCjk(char value) => value is >= '\u3400' and <= '\u9FFF';

    private readonly record struct TrackKey(long SequenceId, bool IsTranslation);
    /// <summary>
    /// CandidateLength is the prefix LastText shared with the text before it; StableLength is the
    /// length last reported.
    /// </summary>
    private sealed record TrackState(string LastText, int CandidateLength, int StableLength);
}
