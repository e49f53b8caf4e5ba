/*
 * Turns a stream of backend subtitle events into presentation updates for one subtitle bar,
 * according to a display mode. Offer records each event as the latest of its kind, drops kinds the
 * current mode does not show, and hands the rest to Accept. Accept routes to a per-mode path that
 * normalizes text, splits it into tokens, measures how much of the previous partial was rolled
 * back, and keeps per-writer partial state plus a set of committed final keys so repeated finals
 * are dropped. SetMode resets that transient state and may replay the latest event of the new
 * mode's kind. The Record methods feed view-side observations back in, and Snapshot copies the
 * counters into a diagnostics record.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using PCSubtitle.Core.Models;

namespace PCSubtitle.Core.Subtitles;

/// <summary>
/// Keeps subtitle lifecycle and rendering policy independent from the views.
/// </summary>
public sealed class SubtitleBarPresenterState
{
    /// <summary>
    /// Keys of finals already emitted, built from writer, segment and a hash of the final text
    /// joined by colons; a second final with the same key is dropped. Emptied on mode switch and by
    /// Clear, but not by ClearTransient.
    /// </summary>
    private readonly HashSet<string> _committedFinals = new(StringComparer.Ordinal);
    /// <summary>
    /// Last accepted partial per writer: its segment, the tokens as received, and the tokens
    /// actually sent for display. Removed when that writer's segment finalizes.
    /// </summary>
    private readonly Dictionary<SubtitleBarWriter, PartialState> _partials = new();
    private SubtitleDisplayMode _mode;
    /// <summary>
    /// Newest event of each kind, kept even when the current mode ignores it, so SetMode can replay
    /// it; an event of any kind other than Original lands in _latestTrans.
    /// </summary>
    private BackendSubtitleEvent? _latestAsr;
    private BackendSubtitleEvent? _latestTrans;
    /// <summary>
    /// Sequence high-water marks: received covers every offered event, accepted only those that
    /// produced an update, and visible what the view reports through RecordVisible.
    /// </summary>
    private long _latestReceivedSequence;
    private long _latestAcceptedSequence;
    private long _latestVisibleSequence;
    private long _latestAsrReceivedSequence;
    private long _latestTransReceivedSequence;
    private long _latestTranslationVisibleSequence;
    /// <summary>
    /// Running totals of tokens lost from the previous partial: raw compares received tokens, UI
    /// compares displayed tokens, and extra loss is how far UI rollback exceeded raw rollback on a
    /// single update.
    /// </summary>
    private long _rawRollbackTokens;
    private long _uiRollbackTokens;
    private long _uiExtraLossTokens;
    private long _duplicateFinalsIgnored;
    private long _wrongWriterEventsIgnored;
    private long _modeSwitches;
    /// <summary>
    /// UTC ticks of the latest RecordVisible call; overwritten each time, not maximized.
    /// </summary>
    private long _lastVisibleAtTicks;
    private long _originalPartialReceived;
    private long _originalPartialApplied;
    private long _originalPartialCoalesced;
    private long _originalPartialDuplicateIgnored;
    private long _originalPartialEmptyIgnored;
    /// <summary>
    /// Counts original-only partials that replaced an earlier partial of the same segment.
    /// </summary>
    private long _originalPartialRevision;
    /// <summary>
    /// Set to 1 while an original-only partial is held and to 0 after a final or a reset.
    /// </summary>
    private int _activePartialVisualNodeCount;
    private int _pendingUiUpdateCount;
    /// <summary>
    /// Current non-final pair in bilingual mode; null when none is open or after its final.
    /// </summary>
    private BilingualPairState? _bilingualActivePair;
    private long _bilingualTransPairReceived;
    private long _bilingualCompletePartialPairReceived;
    private long _bilingualPairApplied;
    private long _bilingualPairCoalesced;
    private long _bilingualPairDuplicateIgnored;
    private long _bilingualIncompletePairIgnored;
    private long _bilingualPairRevision;
    private int _bilingualPendingPairDepth;
    private long _bilingualOneSidedRender;
    private long _bilingualPairRenderSkew;

    public SubtitleBarPresenterState(SubtitleDisplayMode mode = SubtitleDisplayMode.OriginalOnly)
    {
        _mode = mode;
    }

    public SubtitleDisplayMode Mode => _mode;

    /// <summary>
    /// Switching to the current mode returns null and changes nothing. Otherwise all transient
    /// state, committed finals included, is dropped before the new mode's latest event is
    /// considered, so a replayed event is judged afresh even if it was emitted as a final during an
    /// earlier stint in this mode.
    /// </summary>
    public SubtitleBarPresentationUpdate? SetMode(SubtitleDisplayMode mode, DateTimeOffset now)
    {
        if (_mode == mode) return null;
        _mode = mode;
        _modeSwitches++;
        _committedFinals.Clear();
        _partials.Clear();
        _activePartialVisualNodeCount = 0;
        _pendingUiUpdateCount = 0;
        _bilingualActivePair = null;
        _bilingualPendingPairDepth = 0;
        // OriginalOnly replays the latest Original event; the other two modes replay the latest
        // non-Original event.
        var latest = mode == SubtitleDisplayMode.OriginalOnly ? _latestAsr : _latestTrans;
        // Example: an event received 1.5 s before now is too old, so instead of a replay the
        // caller gets a reset update with segment "mode-switch", empty texts, not final, the
        // latest received sequence and zero tokens.
        if (latest is null || now - latest.StateReceivedAt > TimeSpan.FromSeconds(1))
        {
            return new(
                mode,
                WriterFor(mode),
                "mode-switch",
                "",
                "",
                false,
                true,
                _latestReceivedSequence,
                now,
                0,
                [],
                0,
                0,
                0,
                0
            );
        }
        // A recent event goes through the normal path with reset set; it can still yield null, for
        // instance for empty text or a duplicate final.
        return Accept(latest, reset: true);
    }

    /// <summary>
    /// Bookkeeping happens before the mode filter, so events the current mode ignores still advance
    /// the received sequences and become replay candidates for a later SetMode.
    /// </summary>
    public SubtitleBarPresentationUpdate? Offer(BackendSubtitleEvent value)
    {
        _latestReceivedSequence = Math.Max(_latestReceivedSequence, value.DiagnosticSequence);
        if (value.Kind == BackendSubtitleKind.Original)
        {
            _latestAsr = value;
            _latestAsrReceivedSequence = Math.Max(_latestAsrReceivedSequence, value.DiagnosticSequence);
        }
        else
        {
            _latestTrans = value;
            _latestTransReceivedSequence = Math.Max(_latestTransReceivedSequence, value.DiagnosticSequence);
        }
        // Events of a kind the current mode does not show are counted and dropped.
        if (!IsAuthoritative(value))
        {
            _wrongWriterEventsIgnored++;
            return null;
        }
        return Accept(value, reset: false);
    }

    /// <summary>
    /// Translation visibility is tracked only while the mode is TranslationOnly; the overall
    /// visible sequence only ever rises.
    /// </summary>
    public void RecordVisible(long sequence, DateTimeOffset visibleAt)
    {
        _latestVisibleSequence = Math.Max(_latestVisibleSequence, sequence);
        if (_mode == SubtitleDisplayMode.TranslationOnly)
        {
            _latestTranslationVisibleSequence = Math.Max(_latestTranslationVisibleSequence, sequence);
        }
        _lastVisibleAtTicks = visibleAt.UtcTicks;
    }

    public void RecordOriginalPartialApplied()
    {
        _originalPartialApplied++;
    }

    public void RecordOriginalPartialCoalesced()
    {
        _originalPartialCoalesced++;
    }

    /// <summary>
    /// Clamped to 0..1, so a count of 3 is stored as 1 and a negative count as 0.
    /// </summary>
    public void RecordPendingUiUpdateCount(int count)
    {
        _pendingUiUpdateCount = Math.Clamp(count, 0, 1);
    }

    public void RecordBilingualPairApplied()
    {
        _bilingualPairApplied++;
    }

    public void RecordBilingualPairCoalesced()
    {
        _bilingualPairCoalesced++;
    }

    public void RecordBilingualPendingPairDepth(int count)
    {
        // Same 0..1 clamp as the pending UI update count.
        _bilingualPendingPairDepth = Math.Clamp(count, 0, 1);
    }

    public void RecordBilingualRender(bool oneSided, bool skew)
    {
        if (oneSided) _bilingualOneSidedRender++;
        if (skew) _bilingualPairRenderSkew++;
    }

    /// <summary>
    /// Drops in-progress partials and the open bilingual pair but keeps committed finals and the
    /// latest events, so repeated finals are still rejected afterwards.
    /// </summary>
    public void ClearTransient()
    {
        _partials.Clear();
        _activePartialVisualNodeCount = 0;
        _pendingUiUpdateCount = 0;
        _bilingualActivePair = null;
        _bilingualPendingPairDepth = 0;
    }

    /// <summary>
    /// Also forgets committed finals and the replay candidates; mode, sequences and counters are
    /// left as they are.
    /// </summary>
    public void Clear()
    {
        _committedFinals.Clear();
        _partials.Clear();
        _latestAsr = null;
        _latestTrans = null;
        _activePartialVisualNodeCount = 0;
        _pendingUiUpdateCount = 0;
        _bilingualActivePair = null;
        _bilingualPendingPairDepth = 0;
    }

    /// <summary>
    /// Copies state into the snapshot in positional order; the open bilingual pair is reported as 0
    /// or 1.
    /// </summary>
    public SubtitleBarPresenterSnapshot Snapshot()
    {
        return new(
            _mode,
            _latestReceivedSequence,
            _latestAcceptedSequence,
            _latestVisibleSequence,
            _latestAsrReceivedSequence,
            _latestTransReceivedSequence,
            _latestTranslationVisibleSequence,
            _rawRollbackTokens,
            _uiRollbackTokens,
            _uiExtraLossTokens,
            _duplicateFinalsIgnored,
            _wrongWriterEventsIgnored,
            0,
            _modeSwitches,
            1,
            _lastVisibleAtTicks,
            _originalPartialReceived,
            _originalPartialApplied,
            _originalPartialCoalesced,
            _originalPartialDuplicateIgnored,
            _originalPartialEmptyIgnored,
            _originalPartialRevision,
            _activePartialVisualNodeCount,
            _pendingUiUpdateCount,
            _bilingualTransPairReceived,
            _bilingualCompletePartialPairReceived,
            _bilingualPairApplied,
            _bilingualPairCoalesced,
            _bilingualPairDuplicateIgnored,
            _bilingualIncompletePairIgnored,
            _bilingualPairRevision,
            _bilingualActivePair is null ? 0 : 1,
            _bilingualPendingPairDepth,
            0,
            0,
            _bilingualOneSidedRender,
            _bilingualPairRenderSkew
        );
    }

    /// <summary>
    /// TranslationOnly, and any mode other than the two dispatched first, continues below the
    /// dispatch.
    /// </summary>
    private SubtitleBarPresentationUpdate? Accept(BackendSubtitleEvent value, bool reset)
    {
        var writer = WriterFor(_mode);

        if (_mode == SubtitleDisplayMode.OriginalOnly)
        {
            return AcceptOriginalOnly(value, writer, reset);
        }

        if (_mode == SubtitleDisplayMode.OriginalAndTranslation)
        {
            return AcceptBilingual(value, writer, reset);
        }

        // On this path raw ends up empty and the visible text is the normalized translation, so an
        // empty translation yields no update.
        var raw = _mode == SubtitleDisplayMode.OriginalOnly
            ? NormalizeWhitespace(value.Text)
            : _mode == SubtitleDisplayMode.OriginalAndTranslation
                ? NormalizeWhitespace(value.TranslationSourceText ?? "")
                : "";
        var display = _mode == SubtitleDisplayMode.OriginalOnly
            ? ""
            : NormalizeWhitespace(value.Text);
        var visibleSource = _mode == SubtitleDisplayMode.OriginalOnly ? raw : display;
        if (visibleSource.Length == 0 || (_mode == SubtitleDisplayMode.OriginalAndTranslation && raw.Length == 0))
        {
            return null;
        }

        var segment = SegmentKey(value, writer);
        var tokens = Tokenize(visibleSource);
        var tokenHashes = tokens.Select(HashToken).ToArray();
        // The previous partial is compared whatever its segment, so a new segment's first partial
        // still measures rollback against the old segment's tokens.
        _partials.TryGetValue(writer, out var old);
        var oldRaw = old?.RawTokens ?? [];
        var oldUi = old?.UiTokens ?? [];
        var rawCommon = LongestCommonPrefix(oldRaw, tokens);
        var rawRollback = Math.Max(0, oldRaw.Count - rawCommon);

        IReadOnlyList<string> ui;
        var rawDisplayUpdate = raw;
        var translationDisplayUpdate = display;
        // Within one segment the shown text is capped at the previous partial's token count, using
        // the newest tokens for those positions. Example: previous [a b c], new [a x c d]:
        // rawCommon is 1, the cap is min(3,4)=3, so the view gets "a x c" and "d" waits for the
        // next partial. With no previous tokens the cap is 0 and all new tokens are used.
        if (!value.IsFinal && old is not null && string.Equals(old.SegmentKey, segment, StringComparison.Ordinal))
        {
            var stableCommon = Math.Max(rawCommon, Math.Min(oldRaw.Count, tokens.Count));
            ui = tokens.Take(stableCommon).ToArray();
            if (ui.Count == 0) ui = tokens;
            // Rejoined the way the text was split: with spaces for spaced text, concatenated for
            // text split into characters.
            var stableText = JoinTokens(ui, visibleSource);
            if (_mode == SubtitleDisplayMode.OriginalOnly)
            {
                rawDisplayUpdate = stableText;
            }
            else
            {
                if (_mode == SubtitleDisplayMode.TranslationOnly) translationDisplayUpdate = stableText;
                else translationDisplayUpdate = stableText;
            }
        }
        else
        {
            // Finals and the first partial of a new segment show every token.
            ui = tokens;
        }

        // Example: if raw rollback is 1 but the UI lost 2 of its shown tokens, extra loss is 1; it
        // never goes negative.
        var uiCommon = LongestCommonPrefix(oldUi, ui);
        var uiRollback = Math.Max(0, oldUi.Count - uiCommon);
        var uiExtraLoss = Math.Max(0, uiRollback - rawRollback);
        // Totals are added before the duplicate-final check, so a final that is then dropped still
        // contributes to them.
        _rawRollbackTokens += rawRollback;
        _uiRollbackTokens += uiRollback;
        _uiExtraLossTokens += uiExtraLoss;

        // The key hashes the full visible text, not the capped UI text.
        var finalKey = $"{writer}:{segment}:{HashToken(visibleSource)}";
        if (value.IsFinal)
        {
            if (!_committedFinals.Add(finalKey))
            {
                _duplicateFinalsIgnored++;
                return null;
            }
            // A final closes the segment, so this writer's next partial starts with no previous
            // tokens and shows everything.
            _partials.Remove(writer);
        }
        else
        {
            // Raw keeps every received token for the next rollback and cap comparison; UI keeps
            // what was shown.
            _partials[writer] = new PartialState(segment, tokens, ui);
        }
        _latestAcceptedSequence = Math.Max(_latestAcceptedSequence, value.DiagnosticSequence);
        return new(
            _mode,
            writer,
            segment,
            rawDisplayUpdate,
            translationDisplayUpdate,
            value.IsFinal,
            reset,
            value.DiagnosticSequence,
            value.StateReceivedAt,
            tokens.Count,
            tokenHashes,
            rawCommon,
            rawRollback,
            uiRollback,
            uiExtraLoss
        );
    }

    /// <summary>
    /// Bilingual pairing: a pair is accepted only when the backend supplies
    /// both original and translation text. A translation event without source
    /// text is ignored.
    /// </summary>
    private SubtitleBarPresentationUpdate? AcceptBilingual(
        BackendSubtitleEvent value,
        SubtitleBarWriter writer,
        bool reset
    )
    {
        // Counted on every call, finals included, before any check.
        _bilingualTransPairReceived++;
        // The original comes from TranslationSourceText and the translation from Text; both must
        // be non-empty after normalization.
        var source = NormalizeWhitespace(value.TranslationSourceText ?? "");
        var translation = NormalizeWhitespace(value.Text);
        if (source.Length == 0 || translation.Length == 0)
        {
            _bilingualIncompletePairIgnored++;
            return null;
        }

        var segment = SegmentKey(value, writer);
        var tokens = Tokenize(source);
        var translationTokens = Tokenize(translation);
        // The open pair counts as the same segment only when its key matches exactly.
        var sameSegment = _bilingualActivePair is not null
            && string.Equals(_bilingualActivePair.SegmentKey, segment, StringComparison.Ordinal);

        // Identical partial for the active segment adds no new user-visible
        // state: coalesce it instead of generating duplicate module updates.
        if (!value.IsFinal
            && sameSegment
            && string.Equals(_bilingualActivePair!.Original, source, StringComparison.Ordinal)
            && string.Equals(_bilingualActivePair.Translation, translation, StringComparison.Ordinal))
        {
            _bilingualPairDuplicateIgnored++;
            return null;
        }

        // Rollback is measured on translation tokens only and added equally to the raw and UI
        // totals; a new segment compares against nothing, so its rollback is 0.
        var oldTranslationTokens = sameSegment ? Tokenize(_bilingualActivePair!.Translation) : [];
        var common = LongestCommonPrefix(oldTranslationTokens, translationTokens);
        var rollback = Math.Max(0, oldTranslationTokens.Count - common);
        _rawRollbackTokens += rollback;
        _uiRollbackTokens += rollback;

        // Revision starts at 1 for a new segment and rises by one per changed partial or final
        // within it; the global counter tallies those same-segment steps.
        var pairRevision = sameSegment ? _bilingualActivePair!.Revision + 1 : 1;
        if (sameSegment) _bilingualPairRevision++;
        // The unit separator keeps the pair boundary in the hashed input, so "ab"+"c" and "a"+"bc"
        // give different keys.
        var finalKey = $"{writer}:{segment}:{HashToken(source + "\u001f" + translation)}";
        if (value.IsFinal)
        {
            if (!_committedFinals.Add(finalKey))
            {
                _duplicateFinalsIgnored++;
                return null;
            }
            // After a final no pair is open, so the next partial of the same segment restarts at
            // revision 1.
            _bilingualActivePair = null;
        }
        else
        {
            _bilingualCompletePartialPairReceived++;
            _bilingualActivePair = new BilingualPairState(segment, source, translation, pairRevision);
        }

        _latestAcceptedSequence = Math.Max(_latestAcceptedSequence, value.DiagnosticSequence);
        // Token count is the translation's, while the hash list holds the source tokens followed
        // by the translation tokens; extra loss is always 0 here.
        return new(
            _mode,
            writer,
            segment,
            source,
            translation,
            value.IsFinal,
            reset,
            value.DiagnosticSequence,
            value.StateReceivedAt,
            translationTokens.Count,
            tokens.Concat(translationTokens).Select(HashToken).ToArray(),
            common,
            rollback,
            rollback,
            0
        )
        { PairRevision = pairRevision };
    }

    private SubtitleBarPresentationUpdate? AcceptOriginalOnly(
        BackendSubtitleEvent value,
        SubtitleBarWriter writer,
        bool reset
    )
    {
        // Count the raw partial intake so presenter coalescing can be
        // compared against it.
        if (!value.IsFinal)
        {
            _originalPartialReceived++;
        }
        // Empty text after normalization yields no update; only empty partials are counted.
        var source = NormalizeWhitespace(value.Text);
        if (source.Length == 0)
        {
            if (!value.IsFinal)
            {
                _originalPartialEmptyIgnored++;
            }
            return null;
        }
        var segment = SegmentKey(value, writer);
        var tokens = Tokenize(source);
        _partials.TryGetValue(writer, out var old);
        var sameSegment = old is not null && string.Equals(old.SegmentKey, segment, StringComparison.Ordinal);
        // Compared against the tokens last shown for this writer; a partial for a different
        // segment always goes through.
        if (!value.IsFinal
            && sameSegment
            && old!.UiTokens.SequenceEqual(tokens, StringComparer.Ordinal))
        {
            // Identical partial for the active segment adds no new user-visible
            // state: coalesce it instead of generating duplicate module updates.
            _originalPartialDuplicateIgnored++;
            return null;
        }
        // Unlike the TranslationOnly path, a previous partial from another segment is ignored, so
        // the first partial of a new segment reports no rollback.
        var oldRaw = sameSegment ? old!.RawTokens : [];
        var oldUi = sameSegment ? old!.UiTokens : [];
        var common = LongestCommonPrefix(oldRaw, tokens);
        var rawRollback = Math.Max(0, oldRaw.Count - common);
        // Raw and UI tokens are stored identically on this path, so the two rollback values agree.
        var uiCommon = LongestCommonPrefix(oldUi, tokens);
        var uiRollback = Math.Max(0, oldUi.Count - uiCommon);
        _rawRollbackTokens += rawRollback;
        _uiRollbackTokens += uiRollback;
        var finalKey = $"{writer}:{segment}:{HashToken(source)}";
        if (value.IsFinal)
        {
            if (!_committedFinals.Add(finalKey))
            {
                _duplicateFinalsIgnored++;
                return null;
            }
            _partials.Remove(writer);
            _activePartialVisualNodeCount = 0;
        }
        else
        {
            if (sameSegment)
            {
                _originalPartialRevision++;
            }
            // No capping here: the full new tokens serve as both raw and shown tokens.
            _partials[writer] = new(segment, tokens, tokens);
            _activePartialVisualNodeCount = 1;
        }
        _latestAcceptedSequence = Math.Max(_latestAcceptedSequence, value.DiagnosticSequence);
        return new(
            _mode,
            writer,
            segment,
            source,
            "",
            value.IsFinal,
            reset,
            value.DiagnosticSequence,
            value.StateReceivedAt,
            tokens.Count,
            tokens.Select(HashToken).ToArray(),
            common,
            rawRollback,
            uiRollback,
            0
        );
    }

    /// <summary>
    /// Bilingual mode, like TranslationOnly, is driven by Translation events; the bilingual path
    /// reads the original text from those same events.
    /// </summary>
    private bool IsAuthoritative(BackendSubtitleEvent value)
    {
        return _mode switch
        {
            SubtitleDisplayMode.OriginalOnly => value.Kind == BackendSubtitleKind.Original,
            SubtitleDisplayMode.TranslationOnly => value.Kind == BackendSubtitleKind.Translation,
            _ => value.Kind == BackendSubtitleKind.Translation,
        };
    }

    /// <summary>
    /// One writer per mode; partial state and final keys are scoped by it.
    /// </summary>
    private static SubtitleBarWriter WriterFor(SubtitleDisplayMode mode)
    {
        return mode switch
        {
            SubtitleDisplayMode.OriginalOnly => SubtitleBarWriter.AsrOriginal,
            SubtitleDisplayMode.TranslationOnly => SubtitleBarWriter.TransTranslation,
            _ => SubtitleBarWriter.TransBilingual,
        };
    }

    /// <summary>
    /// Events without a correlation hash all share one segment per writer, for example
    /// "AsrOriginal:active", so their partials are compared with each other.
    /// </summary>
    private static string SegmentKey(BackendSubtitleEvent value, SubtitleBarWriter writer)
    {
        return string.IsNullOrWhiteSpace(value.ProtocolCorrelationHash)
            ? $"{writer}:active"
            : value.ProtocolCorrelationHash!;
    }

    /// <summary>
    /// Collapses every whitespace run, line breaks included, to one space and trims the ends; for
    /// example "  a\r\n\tb " becomes "a b", and all-whitespace input becomes empty.
    /// </summary>
    public static string NormalizeWhitespace(string value)
    {
        return string.Join(' ', value.Replace("\r\n", " ", StringComparison.Ordinal)
            .Replace('\n', ' ')
            .Replace('\r', ' ')
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    /// <summary>
    /// Spaced text splits into words; text without whitespace splits into text elements, so a base
    /// character and its combining marks stay one token. Empty input gives an empty list.
    /// </summary>
    internal static IReadOnlyList<string> Tokenize(string value)
    {
        if (value.Any(char.IsWhiteSpace))
        {
            return value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }
        var result = new List<string>();
        var enumerator = StringInfo.GetTextElementEnumerator(value);
        while (enumerator.MoveNext())
        {
            result.Add(enumerator.GetTextElement());
        }
        return result;
    }

    private static string JoinTokens(IReadOnlyList<string> tokens, string source)
    {
        return source.Any(char.IsWhiteSpace) ? string.Join(' ', tokens) : string.Concat(tokens);
    }

    /// <summary>
    /// Counts leading tokens that match ordinally; [a b c] against [a b x y] gives 2.
    /// </summary>
    private static int LongestCommonPrefix(IReadOnlyList<string> left, IReadOnlyList<string> right)
    {
        var count = Math.Min(left.Count, right.Count);
        var index = 0;
        while (index < count && string.Equals(left[index], right[index], StringComparison.Ordinal))
        {
            index++;
        }
        return index;
    }

    /// <summary>
    /// SHA-256 of the UTF-8 bytes cut to the first 6 bytes, giving 12 uppercase hex characters.
    /// </summary>
    private static string HashToken(string value)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))[..6]);
    }

    /// <summary>
    /// RawTokens are the tokens last received, UiTokens the tokens last sent for display.
    /// </summary>
    private sealed record PartialState(string SegmentKey, IReadOnlyList<string> RawTokens, IReadOnlyList<string> UiTokens);

    private sealed record BilingualPairState(string SegmentKey, string Original, string Translation, long Revision);
}
