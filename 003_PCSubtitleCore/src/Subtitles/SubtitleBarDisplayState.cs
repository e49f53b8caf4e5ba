/*
 * Keeps the state of a subtitle bar that shows one current line group and holds at most one
 * pending group behind it, fed by backend original and translation events. Offer resolves each
 * event to a correlation key, routes it to the current or pending group or opens a new one, and
 * merges its text through ApplyEvent, which tracks a stable prefix per side. Offer returns an
 * update only for visible changes to the current group. The caller then reports the write with
 * RecordApplied, asks TryBeginExit once the readable hold has passed, and calls CompleteExit after
 * the exit animation, which retires the line and promotes the pending one. Retired keys are kept
 * as bounded tombstones so that late events for them are dropped, and many counters and flags
 * build up along the way for Snapshot to report.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using PCSubtitle.Core.Models;

namespace PCSubtitle.Core.Subtitles;

public sealed class SubtitleBarDisplayState
{
    /// <summary>
    /// CalculateReadableHoldMilliseconds clamps every hold into this range, and TryBeginExit will
    /// not remove a paired line that has been visible for less than the minimum.
    /// </summary>
    public const int MinimumReadableHoldMilliseconds = 1800;
    public const int MaximumReadableHoldMilliseconds = 3200;
    /// <summary>
    /// Cap on tombstoned correlation keys: once more than 256 are kept, Retire evicts the oldest in
    /// insertion order.
    /// </summary>
    private const int MaximumTombstones = 256;

    /// <summary>
    /// Entries are added by NewGroup and removed by Retire and ClearTransient, with ordinal key
    /// comparison like every other correlation check here.
    /// </summary>
    private readonly Dictionary<string, GroupState> _groups = new(StringComparer.Ordinal);
    /// <summary>
    /// The set answers tombstone lookups in Offer, and the queue beside it remembers insertion
    /// order so that Retire can evict the oldest key first.
    /// </summary>
    private readonly HashSet<string> _retired = new(StringComparer.Ordinal);
    private readonly Queue<string> _retiredOrder = new();
    /// <summary>
    /// _current is the group on screen and _pending is the single group waiting behind it, which
    /// only CompleteExit promotes.
    /// </summary>
    private GroupState? _current;
    private GroupState? _pending;
    /// <summary>
    /// Final original text and retire time of the last retired group that had been visible with a
    /// final side; ApplyAdjacentOverlap uses it for up to 2000 ms.
    /// </summary>
    private RetiredBoundary? _lastRetiredBoundary;
    /// <summary>
    /// One version sequence shared by all groups, incremented in NewGroup, Offer, CompleteExit and
    /// ApplyAdjacentOverlap.
    /// </summary>
    private long _version;
    /// <summary>
    /// The counters from here on only grow and are read only by Snapshot; Clear does not reset
    /// them.
    /// </summary>
    private long _emptyUpdateIgnored;
    private long _duplicateSnapshotIgnored;
    private long _partialReplacedInPlace;
    private long _visualNodeCreated;
    private long _stalePartialDropped;
    private long _latePartialAfterFinal;
    private long _originalPostFinalTextMutation;
    private long _translationPostFinalTextMutation;
    private long _originalFinalColorOnlyTransition;
    private long _translationFinalColorOnlyTransition;
    private long _entryAnimationTriggered;
    private long _exitAnimationTriggered;
    private long _unexpectedWriterTotal;
    private long _displayOriginalNotEqualTransSrcTotal;
    private long _displayTranslationNotEqualTransDstTotal;
    private long _transPairRejectedWrongGroupTotal;
    private long _retiredGroupUpdateRejected;
    private long _translationReturnAfterExitTotal;
    private long _groupRemovedBeforeMinHoldTotal;
    private long _pendingGroupReplacedTotal;
    /// <summary>
    /// UTC ticks of when the caller's queue became non-empty, with 0 meaning nothing is queued, so
    /// Snapshot reports an age of 0 then.
    /// </summary>
    private long _pendingSinceTimestamp;
    private int _queueDepth;
    /// <summary>
    /// Once these flags are set they stay true, except _becauseRepeated, which Offer overwrites
    /// each time a new group opens on text containing "because".
    /// </summary>
    private bool _rawEducationWas;
    private bool _uiEducationWas;
    private bool _rawMissingPunctuationSpace;
    private bool _pairedMissingPunctuationSpace;
    private bool _becauseSeen;
    private bool _becauseRepeated;
    private bool _becauseRawOverlap;
    private bool _becauseNewCorrelation;
    private bool _becausePositionChangedAfterFinal;

    public SubtitleBarDisplayState(TimeProvider? timeProvider = null) { }

    public SubtitleBarGroupSnapshot? Current => _current?.Snapshot;
    public SubtitleBarGroupSnapshot? Pending => _pending?.Snapshot;

    /// <summary>
    /// Returns an update only when the current, non-exiting group visibly changed. Events for the
    /// pending group, duplicates, empty events and events for retired or exiting keys return null,
    /// though they may still change group state and counters. pairedAt serves as the creation time
    /// for any new or replaced pending group.
    /// </summary>
    public SubtitleBarDisplayUpdate? Offer(BackendSubtitleEvent value, DateTimeOffset pairedAt)
    {
        var text = value.Text ?? string.Empty;
        var source = value.TranslationSourceText ?? string.Empty;
        // Raw flags are recorded before any filtering, so events that are dropped later still
        // count toward them.
        RecordPublicFlags(text, source);
        // A translation with blank text but a non-blank source is kept, because its source alone
        // can still set the original line.
        if (string.IsNullOrWhiteSpace(text) &&
            (value.Kind != BackendSubtitleKind.Translation || string.IsNullOrWhiteSpace(source)))
        {
            _emptyUpdateIgnored++;
            return null;
        }

        var correlation = ResolveCorrelation(value);
        // Keys enter _retired only in Retire, so a line that has finished its exit is caught here,
        // and one still exiting is caught by the next check.
        if (_retired.Contains(correlation))
        {
            _retiredGroupUpdateRejected++;
            if (value.Kind == BackendSubtitleKind.Translation) _translationReturnAfterExitTotal++;
            return null;
        }

        if (_current?.Snapshot.Lifecycle == SubtitleBarGroupLifecycle.Exiting &&
            string.Equals(_current.Snapshot.Correlation, correlation, StringComparison.Ordinal))
        {
            _retiredGroupUpdateRejected++;
            if (value.Kind == BackendSubtitleKind.Translation) _translationReturnAfterExitTotal++;
            return null;
        }

        // Only the current and pending groups can receive events; nothing else in _groups is
        // looked up.
        var target = FindTarget(correlation);
        var created = false;
        if (target is null)
        {
            // A translation never opens a group. When neither group matched its source or key, it
            // is counted as wrong-group and dropped.
            if (value.Kind == BackendSubtitleKind.Translation)
            {
                _transPairRejectedWrongGroupTotal++;
                return null;
            }
            // Diagnostics only: they record that a new group starts on "because" text while
            // another line is showing, and whether the lines already present also contained it.
            if ((ContainsBecause(text) || ContainsBecause(source)) && (_current is not null || _pending is not null))
            {
                _becauseNewCorrelation = true;
                _becauseRepeated = ContainsBecause(_current?.Snapshot.OriginalSnapshot ?? string.Empty) ||
                                   ContainsBecause(_pending?.Snapshot.OriginalSnapshot ?? string.Empty);
            }
            // The new group goes on screen at once when the bar is empty; otherwise it becomes
            // pending, and SetPending retires any different group that was pending before.
            target = NewGroup(correlation, pairedAt);
            if (_current is null)
            {
                _current = target;
                target.Snapshot = target.Snapshot with { VisualNodeCreated = true };
                created = true;
                _visualNodeCreated++;
                _entryAnimationTriggered++;
            }
            else
            {
                SetPending(target, pairedAt);
            }
        }

        // The state before the event is kept so that CreateUpdate can tell a final that only
        // changes colour from one that changes text.
        var before = target.Snapshot;
        var relation = ApplyEvent(target, value);
        // A partial that changed nothing is dropped here, but a final continues even when
        // Identical, so it still bumps the version and yields an update.
        if (relation == SubtitleSnapshotRelation.Identical && !value.IsFinal) return null;

        target.Snapshot = target.Snapshot with { Version = ++_version };
        ValidateAuthoritativePair(target);
        // The pending group is updated silently; it first reaches the UI through the synthetic
        // update from CompleteExit.
        if (!ReferenceEquals(target, _current)) return null;
        if (target.Snapshot.Lifecycle == SubtitleBarGroupLifecycle.Exiting) return null;

        var update = CreateUpdate(value, pairedAt, before, target.Snapshot, created, relation);
        // Counts partial edits to a line already on screen, while the first write of a new line
        // counts as node creation instead.
        if (!created && !value.IsFinal) _partialReplacedInPlace++;
        return update;
    }

    /// <summary>
    /// The caller reports that an update from Offer or CompleteExit was written. An update for any
    /// key other than the current group's is counted as an unexpected writer and changes nothing.
    /// </summary>
    public void RecordApplied(SubtitleBarDisplayUpdate update, DateTimeOffset appliedAt)
    {
        if (_current is null || !string.Equals(_current.Snapshot.Correlation, update.Group.Correlation, StringComparison.Ordinal))
        {
            _unexpectedWriterTotal++;
            return;
        }
        // FirstVisibleAt and PairedVisibleAt are set only on the first applied write. HoldUntil is
        // set once, when the pair first shows, so later edits do not extend it. A line that is
        // exiting stays Exiting, so its CompleteExit still promotes the pending line.
        var snapshot = _current.Snapshot with { FirstVisibleAt = _current.Snapshot.FirstVisibleAt ?? appliedAt };
        // A line counts as paired only when both sides have text. For example, a four-word
        // original gives 640 ms and a ten-element translation gives 700 ms, so both are raised to
        // the 1800 ms minimum hold.
        if (snapshot.OriginalSnapshot.Length > 0 && snapshot.TranslationSnapshot.Length > 0)
        {
            var hold = CalculateReadableHoldMilliseconds(snapshot.OriginalSnapshot, snapshot.TranslationSnapshot);
            snapshot = snapshot with
            {
                Lifecycle = snapshot.Lifecycle == SubtitleBarGroupLifecycle.Exiting
                    ? SubtitleBarGroupLifecycle.Exiting : SubtitleBarGroupLifecycle.ReadableHold,
                PairedVisibleAt = snapshot.PairedVisibleAt ?? appliedAt,
                HoldUntil = snapshot.PairedVisibleAt is null ? appliedAt.AddMilliseconds(hold) : snapshot.HoldUntil
            };
        }
        _current.Snapshot = snapshot;
    }

    /// <summary>
    /// Returns an exit request only when a pending line waits behind a current line that is not
    /// already exiting and whose hold has run out; otherwise it returns null and nothing changes.
    /// </summary>
    public SubtitleBarExitRequest? TryBeginExit(DateTimeOffset now)
    {
        if (_current is null || _pending is null) return null;
        if (_current.Snapshot.Lifecycle == SubtitleBarGroupLifecycle.Exiting) return null;
        // A line that never paired is held for its readable time from when it first showed.
        var holdUntil = _current.Snapshot.HoldUntil ?? _current.Snapshot.FirstVisibleAt?.AddMilliseconds(
            CalculateReadableHoldMilliseconds(_current.Snapshot.OriginalSnapshot, _current.Snapshot.TranslationSnapshot));
        // A line that was never applied has neither HoldUntil nor FirstVisibleAt, so it can never
        // be made to exit.
        if (!holdUntil.HasValue || now < holdUntil.Value) return null;
        // A paired line shown for less than 1800 ms is kept and the attempt is counted.
        if (_current.Snapshot.PairedVisibleAt is { } paired && (now - paired).TotalMilliseconds < MinimumReadableHoldMilliseconds)
        {
            _groupRemovedBeforeMinHoldTotal++;
            return null;
        }
        // Marking the line Frozen stops ResolveCorrelation from attaching further translations to
        // it, and the Exiting state makes Offer reject its key.
        _current.Snapshot = _current.Snapshot with { Lifecycle = SubtitleBarGroupLifecycle.Exiting, Frozen = true };
        _exitAnimationTriggered++;
        // The caller runs the exit animation and then passes this same key to CompleteExit.
        return new SubtitleBarExitRequest(_current.Snapshot.Correlation, Hash(_current.Snapshot.Correlation), _current.Snapshot, now);
    }

    /// <summary>
    /// This must follow TryBeginExit for the same key; a call at any other time counts as an
    /// unexpected writer and returns null.
    /// </summary>
    public SubtitleBarDisplayUpdate? CompleteExit(string correlation, DateTimeOffset completedAt)
    {
        if (_current is null || _current.Snapshot.Lifecycle != SubtitleBarGroupLifecycle.Exiting ||
            !string.Equals(_current.Snapshot.Correlation, correlation, StringComparison.Ordinal))
        {
            _unexpectedWriterTotal++;
            return null;
        }
        // The line is retired before promotion so that its key is tombstoned and its final text
        // becomes the overlap boundary for the line that follows.
        Retire(_current, completedAt);
        _current = _pending;
        _pending = null;
        _pendingSinceTimestamp = 0;
        // With nothing pending, the bar is left empty and no update is issued.
        if (_current is null) return null;
        ApplyAdjacentOverlap(_current, completedAt);
        // The promoted line restarts as Paired or Collecting; its visibility times stay unset
        // until RecordApplied reports its first write.
        _current.Snapshot = _current.Snapshot with
        {
            Lifecycle = _current.Snapshot.TranslationSnapshot.Length > 0
                ? SubtitleBarGroupLifecycle.Paired : SubtitleBarGroupLifecycle.Collecting,
            Version = ++_version,
            VisualNodeCreated = true
        };
        _visualNodeCreated++;
        _entryAnimationTriggered++;
        return CreateSyntheticUpdate(_current.Snapshot, completedAt, "pending_promoted");
    }

    /// <summary>
    /// Tracks the caller's single-slot write queue: replaced means an earlier queued write was
    /// dropped, and the wait time starts only when the queue goes from empty to full.
    /// </summary>
    public void RecordPending(bool replaced, DateTimeOffset now)
    {
        if (replaced) _stalePartialDropped++;
        if (_queueDepth == 0) _pendingSinceTimestamp = now.UtcTicks;
        _queueDepth = 1;
    }

    public void RecordDequeued()
    {
        _queueDepth = 0;
        _pendingSinceTimestamp = 0;
    }

    public void RecordBecausePositionChangedAfterFinal()
    {
        _becausePositionChangedAfterFinal = true;
    }

    public void RecordUnexpectedWriter()
    {
        _unexpectedWriterTotal++;
    }

    /// <summary>
    /// The literal 0 and false values fill metrics that this class does not count; the pending age
    /// is measured from the queue start to now and is never negative.
    /// </summary>
    public SubtitleBarDiagnosticSnapshot Snapshot(DateTimeOffset now) =>
        new(
            _emptyUpdateIgnored,
            _duplicateSnapshotIgnored,
            _partialReplacedInPlace,
            _visualNodeCreated,
            0,
            _stalePartialDropped,
            0,
            0,
            _latePartialAfterFinal,
            _originalPostFinalTextMutation,
            _translationPostFinalTextMutation,
            _originalFinalColorOnlyTransition,
            _translationFinalColorOnlyTransition,
            _entryAnimationTriggered,
            _exitAnimationTriggered,
            _queueDepth,
            _pendingSinceTimestamp == 0 ? 0 : ElapsedMilliseconds(_pendingSinceTimestamp, now),
            _rawEducationWas,
            _uiEducationWas,
            _rawMissingPunctuationSpace,
            _pairedMissingPunctuationSpace,
            false)
        {
            UnexpectedWriterTotal = _unexpectedWriterTotal,
            DisplayOriginalNotEqualTransSrcTotal = _displayOriginalNotEqualTransSrcTotal,
            DisplayTranslationNotEqualTransDstTotal = _displayTranslationNotEqualTransDstTotal,
            TransPairRejectedWrongGroupTotal = _transPairRejectedWrongGroupTotal,
            StaleTranslationReusedTotal = 0,
            RetiredGroupUpdateRejected = _retiredGroupUpdateRejected,
            RetiredGroupResurrectionTotal = 0,
            TranslationReturnAfterExitTotal = _translationReturnAfterExitTotal,
            GroupRemovedBeforeMinHoldTotal = _groupRemovedBeforeMinHoldTotal,
            PendingGroupReplacedTotal = _pendingGroupReplacedTotal,
            PendingOldestAgeMilliseconds = _pendingSinceTimestamp == 0 ? 0 : ElapsedMilliseconds(_pendingSinceTimestamp, now),
            StablePrefixRegressionTotal = 0,
            LargePartialWholeReplaceTotal = 0,
            MiddleRewriteOutsideUnstableTailTotal = 0,
            BecauseSeen = _becauseSeen,
            BecauseRepeated = _becauseRepeated,
            BecauseRawOverlap = _becauseRawOverlap,
            BecauseNewCorrelation = _becauseNewCorrelation,
            BecausePositionChangedAfterFinal = _becausePositionChangedAfterFinal,
            BecauseResurrectedAfterRetire = false
        };

    /// <summary>
    /// Drops all groups, tombstones, the overlap boundary and queue state, but keeps the counters,
    /// flags and the version sequence running.
    /// </summary>
    public void Clear()
    {
        _current = null;
        _pending = null;
        _groups.Clear();
        _retired.Clear();
        _retiredOrder.Clear();
        _lastRetiredBoundary = null;
        _queueDepth = 0;
        _pendingSinceTimestamp = 0;
    }

    /// <summary>
    /// Removes the pending group only when neither of its sides is final. It is not tombstoned, so
    /// a later event with the same key starts a fresh group, and the current line is left as it is.
    /// </summary>
    public void ClearTransient()
    {
        _queueDepth = 0;
        _pendingSinceTimestamp = 0;
        if (_pending is not null && !_pending.Snapshot.OriginalFinal && !_pending.Snapshot.TranslationFinal)
        {
            _groups.Remove(_pending.Snapshot.Correlation);
            _pending = null;
        }
    }

    /// <summary>
    /// The hold is 160 ms per space-separated word of the original or 70 ms per text element of the
    /// translation, whichever is larger. For example, 25 words give 4000 ms, which is clamped to
    /// 3200.
    /// </summary>
    public static int CalculateReadableHoldMilliseconds(string original, string translation)
    {
        var words = original.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
        // Counting text elements makes a surrogate pair or a combining sequence count as one
        // character.
        var chinese = new StringInfo(translation).LengthInTextElements;
        return Math.Clamp(Math.Max(MinimumReadableHoldMilliseconds, Math.Max(words * 160, chinese * 70)), MinimumReadableHoldMilliseconds, MaximumReadableHoldMilliseconds);
    }

    /// <summary>
    /// Text of up to ten words is returned as one stage; longer text is cut into thirds by word
    /// count. For example, 11 words give stages of 4, 8 and 11 words, because ceil(3.67) is 4 and
    /// ceil(7.33) is 8.
    /// </summary>
    public static IReadOnlyList<string> ProgressiveFinalStages(string text)
    {
        var normalized = EnglishDisplaySpacing.Normalize(text);
        var words = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length <= 10) return [normalized];

        var stages = new List<string>(3);
        for (var stage = 1; stage <= 3; stage++)
        {
            var count = (int)Math.Ceiling(words.Length * stage / 3.0);
            stages.Add(string.Join(' ', words.Take(count)));
        }
        return [.. stages.Distinct(StringComparer.Ordinal)];
    }

    /// <summary>
    /// When both groups share a key, the current group takes precedence.
    /// </summary>
    private GroupState? FindTarget(string correlation)
    {
        if (_current is not null && string.Equals(_current.Snapshot.Correlation, correlation, StringComparison.Ordinal)) return _current;
        if (_pending is not null && string.Equals(_pending.Snapshot.Correlation, correlation, StringComparison.Ordinal)) return _pending;
        return null;
    }

    /// <summary>
    /// The new group starts with empty text on both sides and takes the next version number, which
    /// Offer bumps again once the first event is applied.
    /// </summary>
    private GroupState NewGroup(string correlation, DateTimeOffset now)
    {
        var group = new GroupState(new SubtitleBarGroupSnapshot(correlation, string.Empty, string.Empty, false, false,
            string.Empty, false, false, ++_version));
        _groups[correlation] = group;
        return group;
    }

    /// <summary>
    /// Replacing a different pending group retires it, which tombstones its key so that its late
    /// events are rejected, and the pending wait time starts again.
    /// </summary>
    private void SetPending(GroupState group, DateTimeOffset now)
    {
        if (_pending is not null && !ReferenceEquals(_pending, group))
        {
            _pendingGroupReplacedTotal++;
            Retire(_pending, now);
        }
        _pending = group;
        _pendingSinceTimestamp = now.UtcTicks;
    }

    /// <summary>
    /// Merges one event into the group and returns how the new text relates to the last raw text.
    /// Identical also stands for every rejection, and callers treat it as no change.
    /// </summary>
    private SubtitleSnapshotRelation ApplyEvent(GroupState target, BackendSubtitleEvent value)
    {
        var snapshot = target.Snapshot;
        if (snapshot.Lifecycle is SubtitleBarGroupLifecycle.Exiting or SubtitleBarGroupLifecycle.Retired)
        {
            _retiredGroupUpdateRejected++;
            return SubtitleSnapshotRelation.Identical;
        }

        if (value.Kind == BackendSubtitleKind.Original)
        {
            var normalized = EnglishDisplaySpacing.Normalize(value.Text);
            // Once a translation has been applied, its source text is the authoritative original,
            // so later original events are only counted and never shown.
            if (target.LastTranslationRaw.Length > 0)
            {
                if (!string.Equals(snapshot.OriginalSnapshot, normalized, StringComparison.Ordinal)) _stalePartialDropped++;
                return SubtitleSnapshotRelation.Identical;
            }
            // After a final original, further originals change nothing; they are counted as late
            // partials or text mutations, or as duplicates when the text is the same.
            if (snapshot.OriginalFinal)
            {
                if (!value.IsFinal) _latePartialAfterFinal++;
                if (!string.Equals(snapshot.OriginalSnapshot, normalized, StringComparison.Ordinal)) _originalPostFinalTextMutation++;
                else _duplicateSnapshotIgnored++;
                return SubtitleSnapshotRelation.Identical;
            }

            // The first original of a group has no earlier raw text and is always classified as
            // NewSegment.
            var relation = Classify(target.LastOriginalRaw, normalized, target.LastOriginalRaw.Length == 0);
            if (relation == SubtitleSnapshotRelation.Identical && !value.IsFinal)
            {
                _duplicateSnapshotIgnored++;
                return relation;
            }
            var projection = ProjectStable(target.LastOriginalRaw, target.OriginalStablePrefix, normalized, value.IsFinal);
            target.LastOriginalRaw = normalized;
            target.OriginalStablePrefix = projection.StablePrefix;
            // A final whose text equals what is already shown only changes the line from partial
            // to final styling, and it is counted as such.
            if (value.IsFinal && string.Equals(snapshot.OriginalSnapshot, projection.Display, StringComparison.Ordinal)) _originalFinalColorOnlyTransition++;
            // The display hash joins both sides with a unit separator, so "ab"+"c" and "a"+"bc"
            // hash differently. The line is frozen only when both sides are final.
            target.Snapshot = snapshot with
            {
                OriginalSnapshot = projection.Display,
                OriginalFinal = value.IsFinal,
                OriginalStablePrefixLength = value.IsFinal ? projection.Display.Length : projection.StablePrefix.Length,
                DisplayHash = Hash(projection.Display + "\u001f" + snapshot.TranslationSnapshot),
                Frozen = value.IsFinal && snapshot.TranslationFinal
            };
            return relation;
        }

        // The source gets the same normalization as originals, so that it compares equal with the
        // text shown for the original.
        var normalizedSource = EnglishDisplaySpacing.Normalize(value.TranslationSourceText ?? string.Empty);
        var normalizedTranslation = NormalizeWhitespace(value.Text);
        // A translation without source text cannot pair with a line, so it is rejected as
        // wrong-group.
        if (normalizedSource.Length == 0)
        {
            _transPairRejectedWrongGroupTotal++;
            return SubtitleSnapshotRelation.Identical;
        }
        if (snapshot.TranslationFinal)
        {
            if (!value.IsFinal) _latePartialAfterFinal++;
            if (!string.Equals(snapshot.TranslationSnapshot, normalizedTranslation, StringComparison.Ordinal)) _translationPostFinalTextMutation++;
            else _duplicateSnapshotIgnored++;
            return SubtitleSnapshotRelation.Identical;
        }
        // Per-group count of translations whose source differed from the last original text
        // recorded for the group.
        if (target.LastOriginalRaw.Length > 0 && !string.Equals(target.LastOriginalRaw, normalizedSource, StringComparison.Ordinal))
            target.RawTransSourceDifferentFromAsrTotal++;

        var translationRelation = Classify(target.LastTranslationRaw, normalizedTranslation, target.LastTranslationRaw.Length == 0);
        // It is dropped as a duplicate only when both the translation and its source are
        // unchanged, so a new source alone still updates the line.
        if (translationRelation == SubtitleSnapshotRelation.Identical && !value.IsFinal &&
            string.Equals(snapshot.OriginalSnapshot, normalizedSource, StringComparison.Ordinal))
        {
            _duplicateSnapshotIgnored++;
            return translationRelation;
        }
        var translationProjection = ProjectStable(target.LastTranslationRaw, target.TranslationStablePrefix, normalizedTranslation, value.IsFinal);
        // The translation source replaces the original side's raw text and its display, which
        // keeps the shown pair matching what was translated.
        target.LastOriginalRaw = normalizedSource;
        target.LastTranslationRaw = normalizedTranslation;
        // A partial keeps the original's stable prefix only while the new source still starts with
        // it; otherwise the prefix falls to empty.
        target.OriginalStablePrefix = value.IsFinal ? normalizedSource : CommonStablePrefix(target.OriginalStablePrefix, normalizedSource);
        target.TranslationStablePrefix = translationProjection.StablePrefix;
        if (value.IsFinal && string.Equals(snapshot.TranslationSnapshot, translationProjection.Display, StringComparison.Ordinal)) _translationFinalColorOnlyTransition++;
        // Lifecycle only moves forward to Paired and relies on the enum's order, and a final
        // translation also marks the original final and freezes the line.
        target.Snapshot = snapshot with
        {
            OriginalSnapshot = normalizedSource,
            TranslationSnapshot = normalizedTranslation,
            OriginalFinal = value.IsFinal || snapshot.OriginalFinal,
            TranslationFinal = value.IsFinal,
            OriginalStablePrefixLength = value.IsFinal ? normalizedSource.Length : target.OriginalStablePrefix.Length,
            TranslationStablePrefixLength = value.IsFinal ? normalizedTranslation.Length : translationProjection.StablePrefix.Length,
            DisplayHash = Hash(normalizedSource + "\u001f" + normalizedTranslation),
            Lifecycle = snapshot.Lifecycle < SubtitleBarGroupLifecycle.Paired
                ? SubtitleBarGroupLifecycle.Paired : snapshot.Lifecycle,
            Frozen = value.IsFinal
        };
        return translationRelation;
    }

    /// <summary>
    /// After a translation has been applied, both displayed sides should equal the last raw texts;
    /// every mismatch is counted but left as it is.
    /// </summary>
    private void ValidateAuthoritativePair(GroupState group)
    {
        if (group.LastTranslationRaw.Length == 0) return;
        if (!string.Equals(group.Snapshot.OriginalSnapshot, group.LastOriginalRaw, StringComparison.Ordinal))
            _displayOriginalNotEqualTransSrcTotal++;
        if (!string.Equals(group.Snapshot.TranslationSnapshot, group.LastTranslationRaw, StringComparison.Ordinal))
            _displayTranslationNotEqualTransDstTotal++;
    }

    /// <summary>
    /// The two "color only" fields are true when a side is final and its text did not change in
    /// this update. The sticky UI flags are taken from the text that is displayed.
    /// </summary>
    private SubtitleBarDisplayUpdate CreateUpdate(BackendSubtitleEvent value, DateTimeOffset pairedAt,
        SubtitleBarGroupSnapshot before, SubtitleBarGroupSnapshot after, bool created, SubtitleSnapshotRelation relation)
    {
        _uiEducationWas |= ContainsEducationWas(after.OriginalSnapshot);
        _pairedMissingPunctuationSpace |= HasMissingPunctuationSpace(after.OriginalSnapshot);
        return new SubtitleBarDisplayUpdate(
            after,
            null,
            created,
            !created,
            after.OriginalFinal && string.Equals(before.OriginalSnapshot, after.OriginalSnapshot, StringComparison.Ordinal),
            after.TranslationFinal && string.Equals(before.TranslationSnapshot, after.TranslationSnapshot, StringComparison.Ordinal),
            relation,
            value.ProtocolReceivedAt,
            value.ParsedAt,
            pairedAt,
            value.Kind == BackendSubtitleKind.Original ? "asr" : "trans",
            value.IsFinal,
            Hash(after.Correlation),
            Hash(after.OriginalSnapshot),
            after.OriginalSnapshot.Length,
            Hash(after.TranslationSnapshot),
            after.TranslationSnapshot.Length,
            after.OriginalSnapshot.Length == 0,
            after.TranslationSnapshot.Length == 0,
            ContainsEducationWas(value.Text) || ContainsEducationWas(value.TranslationSourceText ?? string.Empty),
            ContainsEducationWas(after.OriginalSnapshot),
            HasMissingPunctuationSpace(value.Text) || HasMissingPunctuationSpace(value.TranslationSourceText ?? string.Empty),
            HasMissingPunctuationSpace(after.OriginalSnapshot),
            false);
    }

    /// <summary>
    /// Updates issued for lifecycle changes and not for events: they are marked as a new node and
    /// NewSegment, every timestamp is the call time, and they count as final only when both sides
    /// are.
    /// </summary>
    private static SubtitleBarDisplayUpdate CreateSyntheticUpdate(SubtitleBarGroupSnapshot snapshot, DateTimeOffset now, string reason) =>
        new(snapshot, null, true, false, false, false, SubtitleSnapshotRelation.NewSegment, now, now, now, "lifecycle",
            snapshot.OriginalFinal && snapshot.TranslationFinal, Hash(snapshot.Correlation), Hash(snapshot.OriginalSnapshot),
            snapshot.OriginalSnapshot.Length, Hash(snapshot.TranslationSnapshot), snapshot.TranslationSnapshot.Length,
            snapshot.OriginalSnapshot.Length == 0, snapshot.TranslationSnapshot.Length == 0, false,
            ContainsEducationWas(snapshot.OriginalSnapshot), false, HasMissingPunctuationSpace(snapshot.OriginalSnapshot), false)
        {
            WriteReason = reason
        };

    /// <summary>
    /// Within 2000 ms of the last qualifying retirement, the promoted original is passed to
    /// SubtitleBoundaryOverlap.Remove together with the retired final original. The result is
    /// applied only when Remove reports a change.
    /// </summary>
    private void ApplyAdjacentOverlap(GroupState group, DateTimeOffset now)
    {
        if (_lastRetiredBoundary is null || (now - _lastRetiredBoundary.RetiredAt).TotalMilliseconds > 2000 ||
            group.Snapshot.OriginalSnapshot.Length == 0) return;
        var normalized = SubtitleBoundaryOverlap.Remove(_lastRetiredBoundary.FinalOriginal, group.Snapshot.OriginalSnapshot, out var changed);
        if (!changed) return;
        _becauseRawOverlap |= ContainsBecause(group.Snapshot.OriginalSnapshot);
        group.LastOriginalRaw = normalized;
        // A stable prefix longer than the trimmed text is replaced by the whole trimmed text, and
        // the prefix length is capped to match.
        group.OriginalStablePrefix = group.OriginalStablePrefix.Length <= normalized.Length ? group.OriginalStablePrefix : normalized;
        group.Snapshot = group.Snapshot with
        {
            OriginalSnapshot = normalized,
            OriginalStablePrefixLength = Math.Min(group.Snapshot.OriginalStablePrefixLength, normalized.Length),
            DisplayHash = Hash(normalized + "\u001f" + group.Snapshot.TranslationSnapshot),
            Version = ++_version
        };
    }

    /// <summary>
    /// Sets the group to Retired and Frozen, tombstones its key once (a repeated key is not queued
    /// again), then evicts the oldest keys beyond the cap.
    /// </summary>
    private void Retire(GroupState group, DateTimeOffset now)
    {
        group.Snapshot = group.Snapshot with { Lifecycle = SubtitleBarGroupLifecycle.Retired, Frozen = true };
        _groups.Remove(group.Snapshot.Correlation);
        if (_retired.Add(group.Snapshot.Correlation)) _retiredOrder.Enqueue(group.Snapshot.Correlation);
        while (_retiredOrder.Count > MaximumTombstones) _retired.Remove(_retiredOrder.Dequeue());
        // Only a line that was shown and has a final side becomes the overlap boundary for the
        // next promoted line.
        if (group.Snapshot.FirstVisibleAt is not null && (group.Snapshot.OriginalFinal || group.Snapshot.TranslationFinal))
            _lastRetiredBoundary = new RetiredBoundary(group.Snapshot.OriginalSnapshot, now);
    }

    /// <summary>
    /// A translation first attaches to an unfrozen group whose shown original equals its normalized
    /// source, trying pending before current, even when it carries a protocol key. Without a
    /// protocol key it falls back to any unfrozen pending or current group. Any other event uses
    /// its protocol key, or a key built from its kind and LocalEventSequence.
    /// </summary>
    private string ResolveCorrelation(BackendSubtitleEvent value)
    {
        if (value.Kind == BackendSubtitleKind.Translation)
        {
            var source = EnglishDisplaySpacing.Normalize(value.TranslationSourceText ?? string.Empty);
            if (_pending is not null && !_pending.Snapshot.Frozen && string.Equals(_pending.Snapshot.OriginalSnapshot, source, StringComparison.Ordinal))
                return _pending.Snapshot.Correlation;
            if (_current is not null && !_current.Snapshot.Frozen && string.Equals(_current.Snapshot.OriginalSnapshot, source, StringComparison.Ordinal))
                return _current.Snapshot.Correlation;
            if (string.IsNullOrWhiteSpace(value.ProtocolCorrelationHash))
            {
                if (_pending is not null && !_pending.Snapshot.Frozen) return _pending.Snapshot.Correlation;
                if (_current is not null && !_current.Snapshot.Frozen) return _current.Snapshot.Correlation;
            }
        }
        return string.IsNullOrWhiteSpace(value.ProtocolCorrelationHash)
            ? $"bar-{value.Kind}-{value.LocalEventSequence}" : value.ProtocolCorrelationHash;
    }

    private void RecordPublicFlags(string text, string source)
    {
        _rawEducationWas |= ContainsEducationWas(text) || ContainsEducationWas(source);
        _rawMissingPunctuationSpace |= HasMissingPunctuationSpace(text) || HasMissingPunctuationSpace(source);
        _becauseSeen |= ContainsBecause(text) || ContainsBecause(source);
    }

    private static StableProjection ProjectStable(string previous, string stablePrefix, string current, bool isFinal)
    {
        if (isFinal) return new StableProjection(current, current);
        if (previous.Length == 0) return new StableProjection(current, string.Empty);
        // When the new text no longer starts with the settled prefix, the previous text and prefix
        // are kept for display.
        if (!current.StartsWith(stablePrefix, StringComparison.Ordinal)) return new StableProjection(previous, stablePrefix);
        var common = CommonPrefixLength(previous, current);
        var stable = RetreatToBoundary(current, common);
        if (stable < stablePrefix.Length) stable = stablePrefix.Length;
        return new StableProjection(current, current[..stable]);
    }

    private static string CommonStablePrefix(string stablePrefix, string current) =>
        current.StartsWith(stablePrefix, StringComparison.Ordinal) ? stablePrefix : string.Empty;

    /// <summary>
    /// Moves the cut back while it falls between two letters or digits, so that the stable prefix
    /// never ends in the middle of a word.
    /// </summary>
    private static int RetreatToBoundary(string value, int length)
    {
        length = Math.Clamp(length, 0, value.Length);
        while (length > 0 && length < value.Length && char.IsLetterOrDigit(value[length - 1]) && char.IsLetterOrDigit(value[length])) length--;
        return length;
    }

    /// <summary>
    /// A rewrite counts as MiddleRewrite when the shared prefix is less than half the shorter text.
    /// For example, "abcdef" to "xbcdef" shares 0 characters, below 3, while "hello world" to
    /// "hello there" shares 6, not below 5, so it is TailRewrite.
    /// </summary>
    private static SubtitleSnapshotRelation Classify(string previous, string current, bool isNewGroup)
    {
        if (isNewGroup || previous.Length == 0) return SubtitleSnapshotRelation.NewSegment;
        if (string.Equals(previous, current, StringComparison.Ordinal)) return SubtitleSnapshotRelation.Identical;
        if (current.StartsWith(previous, StringComparison.Ordinal)) return SubtitleSnapshotRelation.CumulativeExtension;
        return CommonPrefixLength(previous, current) < Math.Min(previous.Length, current.Length) / 2
            ? SubtitleSnapshotRelation.MiddleRewrite : SubtitleSnapshotRelation.TailRewrite;
    }

    private static int CommonPrefixLength(string first, string second)
    {
        var limit = Math.Min(first.Length, second.Length);
        var index = 0;
        while (index < limit && first[index] == second[index]) index++;
        return index;
    }

    private static long ElapsedMilliseconds(long timestamp, DateTimeOffset now) => Math.Max(0, (now.UtcTicks - timestamp) / TimeSpan.TicksPerMillisecond);
    private static bool ContainsEducationWas(string value) => value.Contains("education.was", StringComparison.OrdinalIgnoreCase);
    private static bool ContainsBecause(string value) => value.Contains("because", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// True whenever EnglishDisplaySpacing.Normalize would change the text, for any change it
    /// makes.
    /// </summary>
    private static bool HasMissingPunctuationSpace(string value) => !string.Equals(value, EnglishDisplaySpacing.Normalize(value), StringComparison.Ordinal);

    /// <summary>
    /// CRLF and LF become spaces, runs of spaces collapse to one, and each space-separated piece is
    /// trimmed of other whitespace at its edges.
    /// </summary>
    private static string NormalizeWhitespace(string value) =>
        string.Join(' ', value.Replace("\r\n", " ", StringComparison.Ordinal).Replace('\n', ' ')
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    /// <summary>
    /// Short identifier for diagnostics: the first 12 hex digits, or 48 bits, of the SHA-256 of the
    /// UTF-8 text.
    /// </summary>
    private static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).Substring(0, 12);

    /// <summary>
    /// Mutable working data for each group kept next to its immutable snapshot: the last normalized
    /// raw text and the settled stable prefix for each side.
    /// </summary>
    private sealed class GroupState(SubtitleBarGroupSnapshot snapshot)
    {
        public SubtitleBarGroupSnapshot Snapshot { get; set; } = snapshot;
        public string LastOriginalRaw { get; set; } = string.Empty;
        public string LastTranslationRaw { get; set; } = string.Empty;
        public string OriginalStablePrefix { get; set; } = string.Empty;
        public string TranslationStablePrefix { get; set; } = string.Empty;
        public long RawTransSourceDifferentFromAsrTotal { get; set; }
    }

    /// <summary>
    /// Display is the text to show; StablePrefix is the part of it treated as settled for later
    /// partials.
    /// </summary>
    private sealed record StableProjection(string Display, string StablePrefix);
    private sealed record RetiredBoundary(string FinalOriginal, DateTimeOffset RetiredAt);
}
