/*
 * Callers Enqueue backend events as they arrive and call Advance once per tick. Each call returns
 * at most one event per track, original before translation. Each Track keeps a bounded queue of
 * finals, only the newest partial, and one active event whose readable units are revealed a few
 * per tick. A fully revealed final is sent again with IsFinal set on the following Advance, after
 * which the track holds for a few ticks unless more text waits. Age thresholds speed up or skip
 * reveals, and Snapshot reports counters and backlog.
 */
using PCSubtitle.Core.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PCSubtitle.Core.Subtitles;

/// <summary>
/// Converts host-batched speech recognition deliveries into smooth, bounded raw-event advances.
/// It never changes source or translation meaning, and it keeps the two tracks independent.
/// </summary>
public sealed class SubtitlePresentationPacer
{
    public const int TickMilliseconds = 100;
    public const int InitialTextElements = 4;
    public const int TextElementsPerTick = 2;
    public const int EnglishInitialTextElements = 12;
    public const int EnglishTextElementsPerTick = 6;
    public const int AcceleratedTextElementsPerTick = 12;
    public const int FinalHoldTicks = 9;
    public const int AccelerateAfterMilliseconds = 500;
    public const int CatchUpAfterMilliseconds = 1000;
    /// <summary>
    /// When full, the oldest queued final is dropped to admit the new one.
    /// </summary>
    private const int MaximumQueuedFinals = 32;

    private readonly Track _original;
    private readonly Track _translation;

    public SubtitlePresentationPacer(TimeProvider? timeProvider = null)
    {
        var provider = timeProvider ?? TimeProvider.System;
        _original = new Track(BackendSubtitleKind.Original, provider);
        _translation = new Track(BackendSubtitleKind.Translation, provider);
    }

    public void Enqueue(BackendSubtitleEvent value) => TrackFor(value.Kind).Enqueue(value);

    public IReadOnlyList<BackendSubtitleEvent> Advance()
    {
        var output = new List<BackendSubtitleEvent>(2);
        var original = _original.Advance();
        if (original is not null)
        {
            output.Add(original);
        }
        var translation = _translation.Advance();
        if (translation is not null)
        {
            output.Add(translation);
        }
        return output;
    }

    public SubtitlePresentationSnapshot Snapshot(BackendSubtitleKind kind) => TrackFor(kind).Snapshot();

    public void Clear()
    {
        _original.Clear();
        _translation.Clear();
    }

    /// <summary>
    /// Any kind other than Original is routed to the translation track.
    /// </summary>
    private Track TrackFor(BackendSubtitleKind kind) => kind is not BackendSubtitleKind.Original ? _translation : _original;

    private sealed class Track
    {
        private readonly Queue<PendingEvent> _finals = new();
        private readonly BackendSubtitleKind _kind;
        private readonly TimeProvider _time;
        /// <summary>
        /// Only the newest partial is kept; each new partial overwrites the previous one.
        /// </summary>
        private PendingEvent? _latestPartial;
        private PendingEvent? _active;
        /// <summary>
        /// The readable units of the active text. _shownElements counts how many of them are
        /// revealed, and _displayed is their concatenation.
        /// </summary>
        private string[] _activeElements = [];
        private string _displayed = string.Empty;
        private int _shownElements;
        private int _holdTicks;
        private bool _partialWasPresented;
        private bool _activeCatchUpRecorded;
        /// <summary>
        /// Set once a final is fully revealed; the next Advance only commits it.
        /// </summary>
        private bool _awaitingFinalCommit;
        /// <summary>
        /// The last committed final text, used to drop partials that arrive after their final.
        /// </summary>
        private string? _lastCommittedFinalText;
        private long _partialReceived;
        private long _partialReplaced;
        private long _partialDiscardedByFinal;
        private long _finalEnqueued;
        private long _finalStarted;
        private long _finalCompleted;
        private long _catchUpTotal;

        public Track(BackendSubtitleKind kind, TimeProvider timeProvider)
        {
            _kind = kind;
            _time = timeProvider;
        }

        public void Enqueue(BackendSubtitleEvent value)
        {
            // The arrival time drives every age check: 500 ms accelerates and 1000 ms catches up.
            var pending = new PendingEvent(value, _time.GetUtcNow());
            if (value.IsFinal)
            {
                // A final supersedes a waiting or active partial, and that partial is counted as
                // discarded.
                if (_latestPartial is not null || _active is { Event.IsFinal: false })
                {
                    _partialDiscardedByFinal++;
                }
                _latestPartial = null;
                _partialWasPresented = false;
                if (_finals.Count >= MaximumQueuedFinals)
                {
                    _finals.Dequeue();
                }
                _finals.Enqueue(pending);
                _finalEnqueued++;
                // _displayed is left intact so Begin can continue the final from the prefix the
                // partial already showed.
                if (_active is { Event.IsFinal: false })
                {
                    _active = null;
                }
            }
            else
            {
                _partialReceived++;
                // For example, after "Hello world" is committed, a partial "Hello" is dropped. It
                // is still counted as received.
                if (IsLatePartial(value.Text))
                {
                    return;
                }
                // An unchanged partial is ignored and is not counted as replaced.
                if (string.Equals(_latestPartial?.Event.Text, value.Text, StringComparison.Ordinal))
                {
                    return;
                }
                if (_latestPartial is not null || _active is { Event.IsFinal: false })
                {
                    _partialReplaced++;
                }
                _latestPartial = pending;
                _partialWasPresented = false;
                // Abandoning an active partial lets the new one restart from the shared prefix of
                // what is displayed.
                if (_active is { Event.IsFinal: false })
                {
                    _active = null;
                }
            }
        }

        public BackendSubtitleEvent? Advance()
        {
            // Committing uses the whole tick; nothing else advances on it.
            if (_awaitingFinalCommit)
            {
                return CommitActiveFinal();
            }
            var now = _time.GetUtcNow();
            var oldestAge = OldestAgeMilliseconds(now);
            var demandAvailable = _finals.Count > 0
                || (_latestPartial is not null && !_partialWasPresented);
            // The post-final hold counts down one tick per call. It ends at once when text is
            // waiting or the oldest pending event is at least 500 ms old.
            if (_holdTicks > 0)
            {
                if (demandAvailable || oldestAge >= AccelerateAfterMilliseconds)
                {
                    _holdTicks = 0;
                }
                else
                {
                    _holdTicks--;
                    return null;
                }
            }
            if (oldestAge >= CatchUpAfterMilliseconds)
            {
                CatchUpToLatest();
            }
            if (_active is null)
            {
                // Queued finals always start before a waiting partial.
                if (_finals.Count > 0)
                {
                    Begin(_finals.Dequeue());
                    _finalStarted++;
                }
                else if (_latestPartial is not null && !_partialWasPresented)
                {
                    Begin(_latestPartial);
                    _partialWasPresented = true;
                }
                else
                {
                    return null;
                }
            }
            var active = _active
                ?? throw new InvalidOperationException("No active subtitle presentation.");
            now = _time.GetUtcNow();
            // Age is measured on the active event itself. At 1000 ms or more everything is shown
            // at once, and the catch-up is counted only once per event.
            var age = Math.Max(0, (long)(now - active.EnqueuedAt).TotalMilliseconds);
            var catchUp = age >= CatchUpAfterMilliseconds;
            if (catchUp && !_activeCatchUpRecorded)
            {
                _catchUpTotal++;
                _activeCatchUpRecorded = true;
            }
            var advance = catchUp
                ? int.MaxValue
                : age >= AccelerateAfterMilliseconds
                    ? AcceleratedTextElementsPerTick
                    : NormalBudget(active.Event.Text, initial: _shownElements == 0);
            // For example, "Hello world" splits into units "Hello", " ", "world", which total 11
            // text elements. With the English initial budget of 12, all three are shown on the
            // first tick.
            _shownElements = advance == int.MaxValue
                ? _activeElements.Length
                : AdvanceWholeUnits(_activeElements, _shownElements, advance);
            _displayed = string.Concat(_activeElements.Take(_shownElements));
            var stageComplete = _shownElements >= _activeElements.Length;
            // Reveal steps always go out with IsFinal false. IsFinalPresentationStage marks the
            // step that completes a final's text.
            var output = active.Event with
            {
                Text = _displayed,
                IsFinal = false,
                IsFinalPresentationStage = stageComplete && active.Event.IsFinal,
            };
            // A completed partial frees the slot, while its text stays in _displayed for the next
            // Begin.
            if (stageComplete)
            {
                if (active.Event.IsFinal)
                {
                    _awaitingFinalCommit = true;
                }
                else
                {
                    _active = null;
                }
            }
            return output;
        }

        public SubtitlePresentationSnapshot Snapshot()
        {
            // The backlog includes the active event, the queued finals and any unpresented
            // partial.
            var pending = PendingEvents().ToArray();
            return new SubtitlePresentationSnapshot(
                _kind,
                _partialReceived,
                _partialReplaced,
                _partialDiscardedByFinal,
                _finalEnqueued,
                _finalStarted,
                _finalCompleted,
                _catchUpTotal,
                pending.Length,
                pending.Sum(value => value.Event.Text.Length),
                OldestAgeMilliseconds(_time.GetUtcNow()),
                _holdTicks);
        }

        /// <summary>
        /// The counters are not reset, so Snapshot totals span Clear calls.
        /// </summary>
        public void Clear()
        {
            _finals.Clear();
            _latestPartial = null;
            _active = null;
            _activeElements = [];
            _displayed = string.Empty;
            _shownElements = 0;
            _holdTicks = 0;
            _partialWasPresented = false;
            _activeCatchUpRecorded = false;
            _awaitingFinalCommit = false;
            _lastCommittedFinalText = null;
        }

        /// <summary>
        /// When several finals are queued, or one is queued behind an active event, all but the
        /// newest are dropped and the display restarts empty. For example, with active A and queued
        /// B and C, C begins next. Otherwise an active event gives way to a waiting partial.
        /// </summary>
        private void CatchUpToLatest()
        {
            if (_finals.Count > 1 || (_active is not null && _finals.Count > 0))
            {
                while (_finals.Count > 1)
                {
                    _finals.Dequeue();
                }
                _active = null;
                _displayed = string.Empty;
                _shownElements = 0;
            }
            else if (_active is not null && _latestPartial is not null && !_partialWasPresented)
            {
                _active = null;
                _displayed = string.Empty;
                _shownElements = 0;
            }
        }

        private void Begin(PendingEvent value)
        {
            _active = value;
            _activeCatchUpRecorded = false;
            _activeElements = SubtitleTextSegmentation.ReadableUnits(value.Event.Text);
            // For example, if "你好" is displayed and the final is "你好世界", the reveal starts at unit
            // 2 instead of re-showing the shared text.
            _shownElements = CommonPrefixElements(_displayed, _activeElements);
        }

        private BackendSubtitleEvent CommitActiveFinal()
        {
            // This is reached only after Advance saw the active final complete.
            if (_active is not { Event.IsFinal: true } active)
            {
                throw new InvalidOperationException("No final subtitle is awaiting commit.");
            }
            var output = active.Event with
            {
                Text = _displayed,
                IsFinal = true,
                IsFinalPresentationStage = false,
            };
            _lastCommittedFinalText = active.Event.Text;
            _finalCompleted++;
            // The hold of 9 ticks applies only when nothing is waiting; otherwise the next text
            // starts on the next tick.
            var hasDemand = _finals.Count > 0
                || (_latestPartial is not null && !_partialWasPresented);
            _holdTicks = hasDemand ? 0 : FinalHoldTicks;
            _displayed = string.Empty;
            _active = null;
            _awaitingFinalCommit = false;
            return output;
        }

        private bool IsLatePartial(string text) =>
            !string.IsNullOrEmpty(_lastCommittedFinalText)
            && _lastCommittedFinalText.StartsWith(text, StringComparison.Ordinal);

        private int NormalBudget(string text, bool initial)
        {
            // Only the original track can get the English budgets; translations always use 4 and
            // then 2.
            var english = _kind is BackendSubtitleKind.Original && EnglishRatio(text) >= 0.5;
            return english
                ? initial ? EnglishInitialTextElements : EnglishTextElementsPerTick
                : initial ? InitialTextElements : TextElementsPerTick;
        }

        /// <summary>
        /// The order is active event, then queued finals, then an unpresented partial.
        /// </summary>
        private IEnumerable<PendingEvent> PendingEvents()
        {
            if (_active is not null)
            {
                yield return _active;
            }
            foreach (var value in _finals)
            {
                yield return value;
            }
            if (_latestPartial is not null && !_partialWasPresented)
            {
                yield return _latestPartial;
            }
        }

        /// <summary>
        /// Returns 0 when nothing is pending, and clamps a backwards clock to 0.
        /// </summary>
        private long OldestAgeMilliseconds(DateTimeOffset now)
        {
            var oldest = PendingEvents()
                .Select(static value => value.EnqueuedAt)
                .DefaultIfEmpty(now)
                .Min();
            return Math.Max(0, (long)(now - oldest).TotalMilliseconds);
        }

        /// <summary>
        /// This counts ASCII letters and digits against all non-whitespace characters. For example,
        /// "Hi 你好" gives 2/4 = 0.5, which counts as English.
        /// </summary>
        private static double EnglishRatio(string value)
        {
            var elements = value.Count(character => !char.IsWhiteSpace(character));
            return elements is 0
                ? 0
                : (double)value.Count(character => char.IsAsciiLetterOrDigit(character)) / elements;
        }

        /// <summary>
        /// Compares units, not characters, so a partly matching word does not count as shared.
        /// </summary>
        private static int CommonPrefixElements(string displayed, string[] target)
        {
            if (displayed.Length is 0)
            {
                return 0;
            }
            var current = SubtitleTextSegmentation.ReadableUnits(displayed);
            var count = Math.Min(current.Length, target.Length);
            var index = 0;
            while (index < count
                && string.Equals(current[index], target[index], StringComparison.Ordinal))
            {
                index++;
            }
            return index;
        }

        /// <summary>
        /// Whole units are added until the budget is reached, and a first unit larger than the
        /// budget is still taken. For example, with a budget of 2, "你","好","世" from 0 stops at 2,
        /// while a single "Hello" is taken whole. The result always moves at least one unit
        /// forward.
        /// </summary>
        private static int AdvanceWholeUnits(string[] units, int start, int glyphBudget)
        {
            var index = start;
            var elements = 0;
            while (index < units.Length)
            {
                var unitElements = new StringInfo(units[index]).LengthInTextElements;
                if (elements > 0 && elements + unitElements > glyphBudget)
                {
                    break;
                }
                elements += unitElements;
                index++;
                if (elements >= glyphBudget)
                {
                    break;
                }
            }
            return Math.Max(start + 1, index);
        }

        private sealed record PendingEvent(BackendSubtitleEvent Event, DateTimeOffset EnqueuedAt);
    }
}
