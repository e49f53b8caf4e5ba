/*
 * Turns a stream of original-speech and translation events into the pages shown by a subtitle bar,
 * holding one current page at a time. Offer matches each translation to its original by
 * correlation, by source text or by the active correlation, then appends the pair to the current
 * page while the caller's fit callbacks allow it and queues it as pending otherwise. Unpaired
 * originals are shown only as a tail after the page's paired text. The caller reports each
 * rendered update through RecordApplied, which sets a hold deadline. TryBeginExit then freezes the
 * page once pairs are pending and the hold has passed, and CompleteExit retires that page's
 * correlations and fills a new page from the queue.
 */
using System.Security.Cryptography;
using System.Text;
using PCSubtitle.Core.Models;
namespace PCSubtitle.Core.Subtitles;
public sealed class SubtitleBarVisualPageState
{
    /// <summary>
    /// Cap on queued pairs: EnqueuePending drops the oldest one when a 17th arrives and counts it
    /// as a replaced pending group.
    /// </summary>
    private const int MaximumPendingPairedSegments = 16;
    /// <summary>
    /// Hold time after a page first shows a translation. RecordApplied adds it to PairedVisibleAt,
    /// so a pair shown at 10.000 s holds the page until 10.320 s.
    /// </summary>
    private const int MaximumInitialStabilityMilliseconds = 320;
    /// <summary>
    /// Per-correlation state for every original or translation seen. Paired entries survive
    /// ClearTransient and retirement, and only Clear empties it.
    /// </summary>
    private readonly Dictionary<string, SegmentState> _segments = new(StringComparer.Ordinal);
    /// <summary>
    /// Correlations of segments whose page finished its exit. Any later original or translation
    /// that resolves to one of these is rejected.
    /// </summary>
    private readonly HashSet<string> _retiredCorrelations = new(StringComparer.Ordinal);
    /// <summary>
    /// Pairs that did not fit the current page, in arrival order. CompleteExit fills the next page
    /// from the front.
    /// </summary>
    private readonly Queue<PairedSegment> _pendingPairedSegments = new();
    /// <summary>
    /// The page now shown. It is null before the first event, and again after a CompleteExit with
    /// an empty queue until the next offer.
    /// </summary>
    private VisualPage? _currentPage;
    /// <summary>
    /// Correlation of the original still being revised. OfferTranslation falls back to it when a
    /// translation matches no segment by key or by source text.
    /// </summary>
    private string? _activeCorrelation;
    /// <summary>
    /// Diagnostic counters that only grow, because Clear does not reset them. _version and
    /// _pageNumber feed snapshot versions and page ids and also only grow.
    /// </summary>
    private long _version, _pageNumber, _emptyUpdateIgnored, _duplicateSnapshotIgnored, _partialReplacedInPlace, _visualNodeCreated, _stalePartialDropped;
    private long _transPairRejectedWrongGroupTotal, _retiredGroupUpdateRejected, _translationReturnAfterExitTotal, _pendingGroupReplacedTotal, _exitAnimationTriggered, _entryAnimationTriggered;
    /// <summary>
    /// _pendingSinceTicks holds the UTC ticks when the queue last went from empty to non-empty, and
    /// 0 means nothing is pending. The bools are sticky flags, set once any text shows the spacing
    /// problems checked below.
    /// </summary>
    private long _pendingSinceTicks; private int _coalescingQueueDepth; private bool _rawEducationWas, _uiEducationWas, _rawMissingPunctuationSpace, _uiMissingPunctuationSpace;
    /// <summary>
    /// High-water marks of DiagnosticSequence for accepted, displayed and queued events, plus the
    /// hold window last reported by RecordApplied.
    /// </summary>
    private long _latestAcceptedSequence, _latestCurrentPageSequence, _latestPendingSequence, _holdStartedAtTicks, _holdDeadlineTicks;
    private long _pageBlockedByTranslationRowsTotal, _pageBlockedByOriginalOverflowTotal, _pairingRejectedWhileNewerDataExistsTotal, _retiredUpdateRejectedWhileNewerDataExistsTotal;
    /// <summary>
    /// Last reason an offer or exit did not change the screen, read by FreshnessSnapshot. It is set
    /// back to "None" after a successful write.
    /// </summary>
    private string _blockedReason = "None";
    public SubtitleBarGroupSnapshot? Current => _currentPage?.Snapshot;
    public int PendingPairedSegmentCount => _pendingPairedSegments.Count;
    /// <summary>
    /// Entry point for every backend event. It returns the update to render, or null when nothing
    /// visible changes. Only canAppendToCurrentPage is null-checked here.
    /// </summary>
    public SubtitleBarDisplayUpdate? Offer(BackendSubtitleEvent value, DateTimeOffset now, Func<string,string,string,string,bool> canAppendToCurrentPage, Func<string,bool> isTranslationPageFull, Func<string,string,string,bool>? wouldOriginalOverflow = null)
    {
        ArgumentNullException.ThrowIfNull(canAppendToCurrentPage);
        var text = value.Text ?? string.Empty;
        var source = value.TranslationSourceText ?? string.Empty;
        // Flags are recorded before the empty check, so even ignored events can set the raw
        // spacing flags.
        RecordSafeFlags(text, source);
        // An event counts as empty when its text is blank. The exception is a translation with
        // blank text but a non-blank source, which still goes on to pairing.
        if (string.IsNullOrWhiteSpace(text) && (value.Kind != BackendSubtitleKind.Translation || string.IsNullOrWhiteSpace(source))) { _emptyUpdateIgnored++; return null; }
        // Every kind other than Original is handled as a translation.
        return value.Kind == BackendSubtitleKind.Original ? OfferOriginal(value, now, canAppendToCurrentPage, isTranslationPageFull, wouldOriginalOverflow) : OfferTranslation(value, now, canAppendToCurrentPage, isTranslationPageFull, wouldOriginalOverflow);
    }
    /// <summary>
    /// Call this after the caller renders an update. It stamps first-visible, paired-visible and
    /// hold times onto the current page, and ignores updates that belong to any other page.
    /// </summary>
    public void RecordApplied(SubtitleBarDisplayUpdate update, DateTimeOffset appliedAt)
    {
        if (_currentPage is null || !string.Equals(_currentPage.Snapshot.Correlation, update.Group.Correlation, StringComparison.Ordinal)) return;
        // Each time is set only once, because an existing value wins, so repeated applies never
        // push the hold forward.
        var firstVisibleAt = _currentPage.Snapshot.FirstVisibleAt ?? appliedAt;
        // Paired visibility starts only with an applied append or page replacement that carries
        // translation text. Other mutations leave it unset, so no hold is set either.
        var pairedVisibleAt = _currentPage.Snapshot.PairedVisibleAt ?? ((update.Group.TranslationSnapshot.Length > 0 && (update.PageMutation is SubtitleBarPageMutation.AppendPairedSegment or SubtitleBarPageMutation.ReplacePage)) ? appliedAt : (DateTimeOffset?)null);
        var holdUntil = _currentPage.Snapshot.HoldUntil ?? pairedVisibleAt?.AddMilliseconds(MaximumInitialStabilityMilliseconds);
        // A page that is exiting stays Exiting, so its CompleteExit still promotes the queue.
        _currentPage.Snapshot = _currentPage.Snapshot with { FirstVisibleAt = firstVisibleAt, PairedVisibleAt = pairedVisibleAt, HoldUntil = holdUntil, Lifecycle = _currentPage.Snapshot.Lifecycle == SubtitleBarGroupLifecycle.Exiting ? SubtitleBarGroupLifecycle.Exiting : _currentPage.PairedSegments.Count > 0 ? SubtitleBarGroupLifecycle.Paired : SubtitleBarGroupLifecycle.Collecting };
        if (_currentPage.Snapshot.HoldUntil is { } deadline)
        {
            // The hold start is kept until RecordDequeued zeroes it, while the deadline follows
            // the page's HoldUntil.
            if (_holdStartedAtTicks == 0) _holdStartedAtTicks = appliedAt.UtcTicks;
            _holdDeadlineTicks = deadline.UtcTicks;
        }
    }
    /// <summary>
    /// Asks to animate the current page out. It returns a request only when a page exists, pairs
    /// wait in the queue, the page is not already exiting and any hold deadline has passed.
    /// </summary>
    public SubtitleBarExitRequest? TryBeginExit(DateTimeOffset now)
    {
        // With nothing pending there is no reason to leave, so the page stays and no block is
        // reported.
        if (_currentPage is null || _pendingPairedSegments.Count == 0) { _blockedReason = "None"; return null; }
        if (_currentPage.Snapshot.Lifecycle == SubtitleBarGroupLifecycle.Exiting) return null;
        // A page with no HoldUntil, meaning no paired text has been applied yet, may exit right
        // away.
        if (_currentPage.Snapshot.HoldUntil is { } deadline && now < deadline) { _blockedReason = "HoldDeadlineReset"; return null; }
        _blockedReason = "None";
        // While the page is Exiting, new originals wait and new pairs are queued. Revisions of
        // pairs already on the page still apply.
        _currentPage.Snapshot = _currentPage.Snapshot with { Lifecycle = SubtitleBarGroupLifecycle.Exiting, Frozen = true };
        _exitAnimationTriggered++;
        return new SubtitleBarExitRequest(_currentPage.Snapshot.Correlation, Hash(_currentPage.Snapshot.Correlation), _currentPage.Snapshot, now);
    }
    /// <summary>
    /// Finishes an exit that TryBeginExit started for the same page id: the page's correlations are
    /// retired and the next page is built from the queue. canAppendToEmptyPage receives the new
    /// page's text so far and the next pending pair.
    /// </summary>
    public SubtitleBarDisplayUpdate? CompleteExit(string pageCorrelation, DateTimeOffset completedAt, Func<string,string,string,string,bool> canAppendToEmptyPage, Func<string,bool> isTranslationPageFull)
    {
        if (_currentPage is null || _currentPage.Snapshot.Lifecycle != SubtitleBarGroupLifecycle.Exiting || !string.Equals(_currentPage.Snapshot.Correlation, pageCorrelation, StringComparison.Ordinal)) return null;
        // Retiring stops late revisions or translations for these segments from coming back on a
        // later page.
        foreach (var segment in _currentPage.PairedSegments) _retiredCorrelations.Add(segment.Correlation);
        _currentPage = null;
        _activeCorrelation = null;
        // With an empty queue the bar stays empty until the next offer creates a page.
        if (_pendingPairedSegments.Count == 0) return null;
        // The first pending pair always goes on the new page, even if it fills the page by itself,
        // so promotion always makes progress.
        var first = _pendingPairedSegments.Dequeue();
        var page = CreatePage();
        Append(page, first);
        page.TranslationFull = isTranslationPageFull(page.TranslationText);
        // Pairs keep their queue order, and filling stops at the first pair that does not fit. For
        // a queue A, B, C where B is too long, the page gets only A.
        while (_pendingPairedSegments.TryPeek(out var next) && !page.TranslationFull && canAppendToEmptyPage(page.OriginalText, page.TranslationText, next.Original, next.Translation))
        {
            Append(page, _pendingPairedSegments.Dequeue());
            page.TranslationFull = isTranslationPageFull(page.TranslationText);
        }
        page.TranslationFull = isTranslationPageFull(page.TranslationText);
        // The pending age restarts only when the queue drains. Leftover pairs keep the time of the
        // earlier first enqueue.
        if (_pendingPairedSegments.Count == 0) _pendingSinceTicks = 0;
        // The new page is marked as visually created and Paired at once. It is reported as a
        // ReplacePage whose source is the first promoted pair's event.
        page.Snapshot = Snapshot(page, true, SubtitleBarGroupLifecycle.Paired);
        _currentPage = page;
        _visualNodeCreated++;
        _entryAnimationTriggered++;
        return CreateUpdate(page.Snapshot, first.SourceEvent, completedAt, SubtitleBarPageMutation.ReplacePage, page.OriginalText, page.TranslationText, true, "pending_page_promoted");
    }
    /// <summary>
    /// Diagnostic counters, with literal zeros and false for values not tracked here. Pending age
    /// is the ticks since the queue became non-empty divided by 10,000, so 2,500,000 ticks reads as
    /// 250 ms.
    /// </summary>
    public SubtitleBarDiagnosticSnapshot Snapshot(DateTimeOffset now) => new(_emptyUpdateIgnored,_duplicateSnapshotIgnored,_partialReplacedInPlace,_visualNodeCreated,0,_stalePartialDropped,0,0,0,0,0,0,0,_entryAnimationTriggered,_exitAnimationTriggered,_coalescingQueueDepth,0,_rawEducationWas,_uiEducationWas,_rawMissingPunctuationSpace,_uiMissingPunctuationSpace,false)
    {
        DisplayOriginalNotEqualTransSrcTotal=0,DisplayTranslationNotEqualTransDstTotal=0,TransPairRejectedWrongGroupTotal=_transPairRejectedWrongGroupTotal,RetiredGroupUpdateRejected=_retiredGroupUpdateRejected,RetiredGroupResurrectionTotal=0,TranslationReturnAfterExitTotal=_translationReturnAfterExitTotal,PendingGroupReplacedTotal=_pendingGroupReplacedTotal,
        PendingOldestAgeMilliseconds=_pendingSinceTicks==0?0:Math.Max(0,(now.UtcTicks-_pendingSinceTicks)/TimeSpan.TicksPerMillisecond),StablePrefixRegressionTotal=0,LargePartialWholeReplaceTotal=0,MiddleRewriteOutsideUnstableTailTotal=0
    };
    /// <summary>
    /// Freshness view: sequence marks, queue size and age, a 12-character hash of the current page
    /// id or "none", the last block reason and the hold window.
    /// </summary>
    public SubtitleBarFreshnessSnapshot FreshnessSnapshot(DateTimeOffset now) => new(_latestAcceptedSequence, _latestCurrentPageSequence, _latestPendingSequence, _pendingPairedSegments.Count, _pendingSinceTicks == 0 ? 0 : Math.Max(0,(now.UtcTicks-_pendingSinceTicks)/TimeSpan.TicksPerMillisecond), _currentPage is null ? "none" : Hash(_currentPage.Snapshot.Correlation), _blockedReason, _holdStartedAtTicks, _holdDeadlineTicks, 0, _pageBlockedByTranslationRowsTotal, _pageBlockedByOriginalOverflowTotal, _pairingRejectedWhileNewerDataExistsTotal, _retiredUpdateRejectedWhileNewerDataExistsTotal);

    /// <summary>
    /// Bookkeeping for the caller's coalescing slot. Depth is 1 while an update waits, and a
    /// replaced waiting update counts as a dropped stale partial.
    /// </summary>
    public void RecordPending(bool replaced, DateTimeOffset now) { if (replaced) _stalePartialDropped++; _coalescingQueueDepth = 1; }
    /// <summary>
    /// Called when that slot is emptied. It also clears the hold window and the block reason.
    /// </summary>
    public void RecordDequeued() { _coalescingQueueDepth=0; _holdStartedAtTicks=0;_holdDeadlineTicks=0;_blockedReason="None"; }
    /// <summary>
    /// Resets pairing and page state but keeps counters, sequence marks, version and page number,
    /// so ids and versions keep rising.
    /// </summary>
    public void Clear() { _segments.Clear(); _retiredCorrelations.Clear(); _pendingPairedSegments.Clear(); _currentPage=null;_activeCorrelation=null;_pendingSinceTicks=0;_coalescingQueueDepth=0; }
    /// <summary>
    /// Forgets unpaired originals and the active correlation. Paired segments stay, so their
    /// revisions can still find their page or queue slot.
    /// </summary>
    public void ClearTransient() { _activeCorrelation = null; foreach (var key in _segments.Where(pair=>!pair.Value.Paired).Select(pair=>pair.Key).ToArray()) _segments.Remove(key); }

    /// <summary>
    /// Handles recognised speech text. A revision of an already paired original updates that pair
    /// in place. An unpaired original is shown as a tail after the page's paired text without being
    /// stored in the page.
    /// </summary>
    private SubtitleBarDisplayUpdate? OfferOriginal(BackendSubtitleEvent value, DateTimeOffset now, Func<string,string,string,string,bool> canAppendToCurrentPage, Func<string,bool> isTranslationPageFull, Func<string,string,string,bool>? wouldOriginalOverflow)
    {
        var correlation = Correlation(value);
        // A sequence above the newest displayed one means data newer than the screen was turned
        // away, which is counted separately.
        if (_retiredCorrelations.Contains(correlation)) { _retiredGroupUpdateRejected++; if(value.DiagnosticSequence>_latestCurrentPageSequence)_retiredUpdateRejectedWhileNewerDataExistsTotal++; _blockedReason="RetiredOrTombstoneRejected"; return null; }
        var text = EnglishDisplaySpacing.Normalize(value.Text);
        if (!_segments.TryGetValue(correlation, out var segment)) _segments[correlation] = segment = new SegmentState(correlation);
        // Once a segment is paired, only a non-final original may still change the pair. After the
        // original is final, later originals are dropped.
        if (segment.Paired)
        {
            if (segment.PairedSegment is not null && !segment.OriginalFinal)
            {
                // A repeated non-final text changes nothing. A repeated final text still goes
                // through so that OriginalFinal is recorded.
                if (string.Equals(segment.Original, text, StringComparison.Ordinal) && !value.IsFinal) { _duplicateSnapshotIgnored++; return null; }
                segment.Original = text; segment.OriginalFinal |= value.IsFinal; segment.SourceEvent = value;
                segment.PairedSegment.Original = text; segment.PairedSegment.SourceEvent = value;
                // A final original ends the active correlation if it was this one, and a partial
                // makes it the active one for fallback pairing.
                if (value.IsFinal) { if(string.Equals(_activeCorrelation,correlation,StringComparison.Ordinal)) _activeCorrelation=null; }
                else _activeCorrelation = correlation;
                return ApplyPairedRevision(segment.PairedSegment, value, now, canAppendToCurrentPage, isTranslationPageFull, wouldOriginalOverflow, value.IsFinal ? "paired_original_finalized_in_place" : "paired_original_revised_in_place");
            }
            _stalePartialDropped++; _blockedReason="FinalOrPairedTailFrozen"; return null;
        }
        // Same duplicate rule as above, applied to unpaired originals.
        if (string.Equals(segment.Original, text, StringComparison.Ordinal) && !value.IsFinal) { _duplicateSnapshotIgnored++; return null; }
        segment.Original = text; segment.OriginalFinal |= value.IsFinal; segment.SourceEvent = value;
        _activeCorrelation = correlation;
        // The segment state is updated before the page checks, so an original held back here can
        // still be paired later by its source text.
        _currentPage ??= CreatePage();
        if (_currentPage.Snapshot.Lifecycle==SubtitleBarGroupLifecycle.Exiting) { _blockedReason="PendingDuringExit"; return null; }
        // A page whose translation area is full takes no more tail text, so the original waits for
        // the page change.
        if (_currentPage.TranslationFull) { _blockedReason="WaitingForPairedPageTransition"; return null; }
        // The tail is joined onto the paired text only for this snapshot.
        // _currentPage.OriginalText is left alone, so the next partial replaces the tail rather
        // than adding to it.
        var original = Join(_currentPage.OriginalText,text);
        // The stable prefix is the whole text for a final original and the page's paired text
        // otherwise. For example, paired "Hello there." (12 chars) plus the partial "How are"
        // gives 12.
        var snapshot = Snapshot(_currentPage, _currentPage.PairedSegments.Count == 0 && _currentPage.Snapshot.FirstVisibleAt is null) with {OriginalSnapshot=original,TranslationSnapshot=_currentPage.TranslationText,OriginalFinal=value.IsFinal,OriginalStablePrefixLength=value.IsFinal?original.Length:_currentPage.OriginalText.Length,DisplayHash=Hash(original+"\u001F"+_currentPage.TranslationText),Version=++_version};
        _currentPage.Snapshot=snapshot; _latestAcceptedSequence=Math.Max(_latestAcceptedSequence,value.DiagnosticSequence);_latestCurrentPageSequence=Math.Max(_latestCurrentPageSequence,value.DiagnosticSequence);_blockedReason="None";
        // A tail write counts as creating a visual node only while the page is not yet visible and
        // no node has been counted on this instance. Every other tail write is an in-place
        // replace.
        var created=snapshot.FirstVisibleAt is null && _visualNodeCreated==0;
        if(created){_visualNodeCreated++;_entryAnimationTriggered++;}else _partialReplacedInPlace++;
        // The update carries the tail as the original segment and an empty translation segment.
        return CreateUpdate(snapshot,value,now,SubtitleBarPageMutation.UpdateActiveTail,text,string.Empty,created,"active_tail_update");
    }

    /// <summary>
    /// Pairs a translation with its original segment and places the pair on the current page or in
    /// the pending queue.
    /// </summary>
    private SubtitleBarDisplayUpdate? OfferTranslation(BackendSubtitleEvent value, DateTimeOffset now, Func<string,string,string,string,bool> canAppendToCurrentPage, Func<string,bool> isTranslationPageFull, Func<string,string,string,bool>? wouldOriginalOverflow)
    {
        // The source gets the same display spacing as originals so it can match them. The
        // translation only has line breaks and runs of spaces collapsed.
        var source=EnglishDisplaySpacing.Normalize(value.TranslationSourceText??string.Empty);var translation=Normalize(value.Text);var correlation=Correlation(value);
        // Without a key match, the first non-retired segment whose original exactly equals the
        // source is used.
        if(!_segments.TryGetValue(correlation,out var segment))segment=_segments.Values.FirstOrDefault(candidate=>!_retiredCorrelations.Contains(candidate.Correlation)&&string.Equals(candidate.Original,source,StringComparison.Ordinal));
        // The last fallback is the original still being revised.
        if(segment is null&&_activeCorrelation is not null)_segments.TryGetValue(_activeCorrelation,out segment);
        if(segment is null){_transPairRejectedWrongGroupTotal++;if(value.DiagnosticSequence>_latestCurrentPageSequence)_pairingRejectedWhileNewerDataExistsTotal++;_blockedReason="PairRejected";return null;}
        // A segment already retired with an exited page is not brought back.
        if(_retiredCorrelations.Contains(segment.Correlation)){_translationReturnAfterExitTotal++;return null;}
        if(segment.PairedSegment is not null)return UpdatePairedTranslation(segment,value,source,translation,now,canAppendToCurrentPage,isTranslationPageFull,wouldOriginalOverflow);
        // Pairing replaces the stored original with the translation's source text, so the page
        // shows exactly the text that was translated.
        segment.Paired=true;segment.Original=source;segment.Translation=translation;segment.SourceEvent=value;if(segment.OriginalFinal&&string.Equals(_activeCorrelation,segment.Correlation,StringComparison.Ordinal))_activeCorrelation=null;
        // The pair is final only if the translation event is final. The original's finality does
        // not carry over.
        var paired=new PairedSegment(segment.Correlation,source,translation,value,value.IsFinal);segment.PairedSegment=paired;
        _currentPage??=CreatePage();
        // The first pair on an empty page always fits, and later pairs ask the caller's layout
        // check.
        var appends=_currentPage.PairedSegments.Count==0||canAppendToCurrentPage(_currentPage.OriginalText,_currentPage.TranslationText,source,translation);
        // A pair that cannot go on the page now is queued. The overflow callback is asked only
        // when the fit check failed, to tell an original overflow apart from a lack of translation
        // rows. _latestCurrentPageSequence does not move for queued pairs.
        if(_currentPage.Snapshot.Lifecycle==SubtitleBarGroupLifecycle.Exiting||_currentPage.TranslationFull||!appends){if(_currentPage.TranslationFull){_pageBlockedByTranslationRowsTotal++;_blockedReason="WaitingForTranslationRows";}else if(!appends&&wouldOriginalOverflow?.Invoke(_currentPage.OriginalText,source,translation)==true){_pageBlockedByOriginalOverflowTotal++;_blockedReason="OriginalWouldOverflow";}else _blockedReason="WaitingForTranslationRows";EnqueuePending(paired,now);_latestAcceptedSequence=Math.Max(_latestAcceptedSequence,value.DiagnosticSequence);return null;}
        // visualCreate is false only until the first write makes the page's visual node. The UI
        // spacing flags are taken from the page text after the append.
        var visualCreate=_currentPage.Snapshot.VisualNodeCreated;Append(_currentPage,paired);_currentPage.TranslationFull=isTranslationPageFull(_currentPage.TranslationText);_currentPage.Snapshot=Snapshot(_currentPage,!visualCreate,SubtitleBarGroupLifecycle.Paired);_latestAcceptedSequence=Math.Max(_latestAcceptedSequence,value.DiagnosticSequence);_latestCurrentPageSequence=Math.Max(_latestCurrentPageSequence,value.DiagnosticSequence);_blockedReason="None";_uiEducationWas|=ContainsEducationWas(_currentPage.OriginalText);_uiMissingPunctuationSpace|=HasMissingPunctuationSpace(_currentPage.OriginalText);
        return CreateUpdate(_currentPage.Snapshot,value,now,SubtitleBarPageMutation.AppendPairedSegment,source,translation,!visualCreate,"paired_segment_appended");
    }

    /// <summary>
    /// Revises the pair of an already paired segment from a new translation event. A final pair no
    /// longer changes, a non-final repeat is ignored, and finality is sticky.
    /// </summary>
    private SubtitleBarDisplayUpdate? UpdatePairedTranslation(SegmentState segment, BackendSubtitleEvent value, string source, string translation, DateTimeOffset now, Func<string,string,string,string,bool> canAppendToCurrentPage, Func<string,bool> isTranslationPageFull, Func<string,string,string,bool>? wouldOriginalOverflow)
    {
        var paired=segment.PairedSegment!;
        if(paired.IsFinal){_stalePartialDropped++;_blockedReason="FinalTailFrozen";return null;}
        if(string.Equals(paired.Original,source,StringComparison.Ordinal)&&string.Equals(paired.Translation,translation,StringComparison.Ordinal)&&!value.IsFinal){_duplicateSnapshotIgnored++;return null;}
        // Both the pair and the segment state get the new text, because later lookups by source
        // read the segment's Original.
        paired.Original=source;paired.Translation=translation;paired.SourceEvent=value;paired.IsFinal|=value.IsFinal;segment.Original=source;segment.Translation=translation;segment.SourceEvent=value;
        return ApplyPairedRevision(paired,value,now,canAppendToCurrentPage,isTranslationPageFull,wouldOriginalOverflow,value.IsFinal?"paired_tail_finalized_in_place":"paired_tail_revised_in_place");
    }

    /// <summary>
    /// Applies a text change to a pair wherever it sits: it is laid out again on the current page,
    /// left in the queue, or counted stale when it is in neither.
    /// </summary>
    private SubtitleBarDisplayUpdate? ApplyPairedRevision(PairedSegment paired, BackendSubtitleEvent value, DateTimeOffset now, Func<string,string,string,string,bool> canAppendToCurrentPage, Func<string,bool> isTranslationPageFull, Func<string,string,string,bool>? wouldOriginalOverflow, string reason)
    {
        _latestAcceptedSequence=Math.Max(_latestAcceptedSequence,value.DiagnosticSequence);
        // PairedSegment defines no equality override, so Contains here matches the same object.
        if(_currentPage is not null&&_currentPage.PairedSegments.Contains(paired))
        {
            var prefixOriginal=string.Empty;var prefixTranslation=string.Empty;
            // The prefix is every other pair on the page in order, including any after the revised
            // one, so the fit check asks whether the new text still fits beside all of them.
            foreach(var existing in _currentPage.PairedSegments.Where(existing=>!ReferenceEquals(existing,paired))){prefixOriginal=Join(prefixOriginal,existing.Original);prefixTranslation=Join(prefixTranslation,existing.Translation);}
            // A lone pair always fits, since no emptier page could take it.
            var fits=_currentPage.PairedSegments.Count==1||canAppendToCurrentPage(prefixOriginal,prefixTranslation,paired.Original,paired.Translation);
            // A pair that grew past what fits is taken off the page and queued behind older
            // pending pairs. The page text is rebuilt, and no update is returned for it.
            if(!fits){_currentPage.PairedSegments.Remove(paired);Rebuild(_currentPage);_currentPage.TranslationFull=isTranslationPageFull(_currentPage.TranslationText);if(wouldOriginalOverflow?.Invoke(prefixOriginal,paired.Original,paired.Translation)==true){_pageBlockedByOriginalOverflowTotal++;_blockedReason="OriginalWouldOverflow";}else{_pageBlockedByTranslationRowsTotal++;_blockedReason="WaitingForTranslationRows";}EnqueuePending(paired,now);return null;}
            // A revision during the exit animation keeps the page Exiting.
            Rebuild(_currentPage);_currentPage.TranslationFull=isTranslationPageFull(_currentPage.TranslationText);_currentPage.Snapshot=Snapshot(_currentPage,false,_currentPage.Snapshot.Lifecycle==SubtitleBarGroupLifecycle.Exiting?SubtitleBarGroupLifecycle.Exiting:SubtitleBarGroupLifecycle.Paired);_latestCurrentPageSequence=Math.Max(_latestCurrentPageSequence,value.DiagnosticSequence);_partialReplacedInPlace++;_blockedReason="None";
            return CreateUpdate(_currentPage.Snapshot,value,now,SubtitleBarPageMutation.RevisePairedTail,paired.Original,paired.Translation,false,reason);
        }
        // A queued pair was already changed in place through the shared object, so only the
        // pending sequence mark moves.
        if(_pendingPairedSegments.Contains(paired)){_latestPendingSequence=Math.Max(_latestPendingSequence,value.DiagnosticSequence);_blockedReason="PendingPairedTailRevised";return null;}
        // A pair on neither the page nor the queue, such as one dropped at the queue cap, is
        // counted as stale.
        _stalePartialDropped++;_blockedReason="RetiredOrDetachedTailRejected";return null;
    }

    /// <summary>
    /// Each page gets a fresh id from the running page number and an empty snapshot, whose hash is
    /// taken over the empty original and translation around the separator.
    /// </summary>
    private VisualPage CreatePage() { var id=$"visual-page-{++_pageNumber}";return new VisualPage(new SubtitleBarGroupSnapshot(id,string.Empty,string.Empty,false,false,Hash("\u001F"),false,false,++_version)); }
    /// <summary>
    /// The stable prefix is the leading run of final pairs: for [A final, B final, C partial] it
    /// covers A and B. The page is terminal only when it has at least one pair and every pair is
    /// final. VisualNodeCreated stays set once set, and every snapshot takes a new version.
    /// </summary>
    private SubtitleBarGroupSnapshot Snapshot(VisualPage page, bool created, SubtitleBarGroupLifecycle lifecycle=SubtitleBarGroupLifecycle.Collecting) { var final=page.PairedSegments.TakeWhile(segment=>segment.IsFinal).ToArray(); var original=final.Aggregate(string.Empty,(current,segment)=>Join(current,segment.Original)); var translation=final.Aggregate(string.Empty,(current,segment)=>Join(current,segment.Translation)); var terminal=page.PairedSegments.Count>0&&final.Length==page.PairedSegments.Count; return page.Snapshot with{OriginalSnapshot=page.OriginalText,TranslationSnapshot=page.TranslationText,OriginalFinal=terminal,TranslationFinal=terminal,OriginalStablePrefixLength=original.Length,TranslationStablePrefixLength=translation.Length,DisplayHash=Hash(page.OriginalText+"\u001F"+page.TranslationText),VisualNodeCreated=created||page.Snapshot.VisualNodeCreated,Lifecycle=lifecycle,Version=++_version}; }
    /// <summary>
    /// Appending keeps OriginalText and TranslationText equal to the join of PairedSegments in
    /// order. Rebuild restores that after a removal or a revision.
    /// </summary>
    private static void Append(VisualPage page,PairedSegment segment){page.PairedSegments.Add(segment);page.OriginalText=Join(page.OriginalText,segment.Original);page.TranslationText=Join(page.TranslationText,segment.Translation);}
    private static void Rebuild(VisualPage page){page.OriginalText=string.Empty;page.TranslationText=string.Empty;foreach(var segment in page.PairedSegments){page.OriginalText=Join(page.OriginalText,segment.Original);page.TranslationText=Join(page.TranslationText,segment.Translation);}}
    /// <summary>
    /// At the cap the oldest pair is dropped before the new one goes in. The age timer starts only
    /// when the queue was empty.
    /// </summary>
    private void EnqueuePending(PairedSegment segment,DateTimeOffset now){if(_pendingPairedSegments.Count>=MaximumPendingPairedSegments){_pendingPairedSegments.Dequeue();_pendingGroupReplacedTotal++;}if(_pendingPairedSegments.Count==0)_pendingSinceTicks=now.UtcTicks;_pendingPairedSegments.Enqueue(segment);_latestPendingSequence=Math.Max(_latestPendingSequence,segment.SourceEvent.DiagnosticSequence);}
    /// <summary>
    /// Builds the render update. The source kind becomes "asr" for originals and "trans" otherwise,
    /// and the texts are reported with short hashes and lengths.
    /// </summary>
    private static SubtitleBarDisplayUpdate CreateUpdate(SubtitleBarGroupSnapshot snapshot, BackendSubtitleEvent source, DateTimeOffset pairedAt, SubtitleBarPageMutation mutation, string originalSegment, string translationSegment, bool created, string reason)=>new(snapshot,null,created,!created,false,false,SubtitleSnapshotRelation.CumulativeExtension,source.ProtocolReceivedAt,source.ParsedAt,pairedAt,source.Kind==BackendSubtitleKind.Original?"asr":"trans",source.IsFinal,Hash(snapshot.Correlation),Hash(snapshot.OriginalSnapshot),snapshot.OriginalSnapshot.Length,Hash(snapshot.TranslationSnapshot),snapshot.TranslationSnapshot.Length,snapshot.OriginalSnapshot.Length==0,snapshot.TranslationSnapshot.Length==0,ContainsEducationWas(source.Text)||ContainsEducationWas(source.TranslationSourceText??string.Empty),ContainsEducationWas(snapshot.OriginalSnapshot),HasMissingPunctuationSpace(source.Text)||HasMissingPunctuationSpace(source.TranslationSourceText??string.Empty),HasMissingPunctuationSpace(snapshot.OriginalSnapshot),false){WriteReason=reason,PageMutation=mutation,OriginalSegmentText=originalSegment,TranslationSegmentText=translationSegment,DiagnosticSequence=source.DiagnosticSequence};
    /// <summary>
    /// Events without a protocol hash get a local id built from their own event sequence.
    /// </summary>
    private static string Correlation(BackendSubtitleEvent value)=>string.IsNullOrWhiteSpace(value.ProtocolCorrelationHash)?$"bar-{value.LocalEventSequence}":value.ProtocolCorrelationHash!;
    /// <summary>
    /// Joins two display texts, adding a single space only where SubtitleTextBoundary asks for one.
    /// An empty side returns the other unchanged.
    /// </summary>
    private static string Join(string current,string next)=>current.Length==0?next:next.Length==0?current:!SubtitleTextBoundary.NeedsSeparator(current,next)?current+next:current+" "+next;
    private void RecordSafeFlags(string text,string source){_rawEducationWas|=ContainsEducationWas(text)||ContainsEducationWas(source);_rawMissingPunctuationSpace|=HasMissingPunctuationSpace(text)||HasMissingPunctuationSpace(source);}
    /// <summary>
    /// Folds line breaks into spaces and collapses runs of spaces, so two lines with double spaces
    /// between words come out as one line with single spaces.
    /// </summary>
    private static string Normalize(string value)=>string.Join(' ',value.Replace("\r\n"," ",StringComparison.Ordinal).Replace('\n',' ').Split(' ',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries));
    /// <summary>
    /// Looks for one literal missing-space pattern, ignoring case.
    /// </summary>
    private static bool ContainsEducationWas(string value)=>value.Contains("education.was", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A text has a spacing problem when the display-spacing normaliser would change it.
    /// </summary>
    private static bool HasMissingPunctuationSpace(string value)=>!string.Equals(value,EnglishDisplaySpacing.Normalize(value),StringComparison.Ordinal);
    /// <summary>
    /// Takes the first 12 hex characters of the SHA-256 of the UTF-8 bytes, used as a short id in
    /// diagnostics.
    /// </summary>
    private static string Hash(string value)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)))[..12];
    /// <summary>
    /// Record kept for each correlation. PairedSegment is the same object the page or queue holds,
    /// so edits through it show up there.
    /// </summary>
    private sealed class SegmentState(string correlation){public string Correlation{get;}=correlation;public string Original{get;set;}=string.Empty;public string Translation{get;set;}=string.Empty;public bool OriginalFinal{get;set;}public bool Paired{get;set;}public PairedSegment? PairedSegment{get;set;}public BackendSubtitleEvent SourceEvent{get;set;}=null!;}
    /// <summary>
    /// The page texts hold only paired segments, and the unpaired tail lives only in the snapshot.
    /// </summary>
    private sealed class VisualPage(SubtitleBarGroupSnapshot snapshot){public SubtitleBarGroupSnapshot Snapshot{get;set;}=snapshot;public List<PairedSegment> PairedSegments{get;}=new();public string OriginalText{get;set;}=string.Empty;public string TranslationText{get;set;}=string.Empty;public bool TranslationFull{get;set;}}
    /// <summary>
    /// Mutable pair shared between the segment state, the page and the queue. IsFinal only ever
    /// goes from false to true in this class.
    /// </summary>
    private sealed class PairedSegment(string correlation,string original,string translation,BackendSubtitleEvent sourceEvent,bool isFinal){public string Correlation{get;}=correlation;public string Original{get;set;}=original;public string Translation{get;set;}=translation;public BackendSubtitleEvent SourceEvent{get;set;}=sourceEvent;public bool IsFinal{get;set;}=isFinal;}
}
