/*
 * Shows live subtitle text as fixed two-row pages: one page for the original text, one for the
 * translation, or both stacked. Callers push text through ApplyGroup, ApplyMinimal or
 * SetAcceptanceRows. Each call writes into a SubtitleTrack, which keeps committed messages plus
 * one pending partial and caches a word-wrapped row layout. TrimVisibleHistory evicts the oldest
 * committed messages until the visible page fits in two rows. QueueRender throttles redraws.
 * OnRender draws the last two rows of each visible track, coloring the confirmed prefix
 * differently from pending text. Public mutators call VerifyAccess, so they must run on the
 * element's dispatcher thread. Interlocked counters record final-transition and exit-animation
 * diagnostics for tests.
 */
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using PCSubtitle.Core.Models;
using PCSubtitle.Core.Subtitles;

namespace PCSubtitle.App.Controls;

/// <summary>
/// A FrameworkElement that draws text itself in OnRender instead of hosting child controls. Its
/// height budget is two rows per visible track, as computed by RequiredBodyHeight.
/// </summary>
internal sealed class FixedSubtitleView : FrameworkElement
{
    /// <summary>
    /// Vertical space in DIPs between the original's two rows and the translation's top in
    /// bilingual mode. Drawing, RequiredBodyHeight and CaptureGeometry all add it, so all three
    /// place the translation at the same height.
    /// </summary>
    private const double BilingualGap = 6;

    /// <summary>
    /// The two tracks each own their committed messages, their partial text and a cached row
    /// layout. Display mode decides which of them are drawn.
    /// </summary>
    private readonly SubtitleTrack _original = new();
    private readonly SubtitleTrack _translation = new();
    /// <summary>
    /// Configure replaces this default. Only the family varies; style, weight and stretch are fixed
    /// in both places.
    /// </summary>
    private Typeface _typeface = new(new FontFamily("Microsoft YaHei UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
    private double _originalFontSize = 32;
    private double _translationFontSize = 26;
    /// <summary>
    /// Starts at the enum's default value. SetDisplayMode returns early when asked for the current
    /// value, so the first switch to that same value clears nothing.
    /// </summary>
    private SubtitleDisplayMode _displayMode;
    /// <summary>
    /// The same instance becomes the RenderTransform, so animating its Y in the entry and exit
    /// animations moves both tracks together.
    /// </summary>
    private readonly TranslateTransform _groupTransform = new();
    /// <summary>
    /// Throttle state for QueueRender: the tick count of the last immediate invalidation, and
    /// whether a deferred invalidation is already posted.
    /// </summary>
    private long _lastRenderTicks;
    private bool _renderQueued;
    private long? _lastOriginalFinalSequence;
    private long? _lastTranslationFinalSequence;
    /// <summary>
    /// Incremented by RecordFinalTransition and read through Interlocked.Read in
    /// FinalTransitionDiagnostics.
    /// </summary>
    private long _originalPostFinalTextMutationTotal;
    private long _originalPostFinalGeometryChangeTotal;
    private long _translationPostFinalTextMutationTotal;
    private long _translationPostFinalGeometryChangeTotal;
    private long _originalFinalColorOnlyTransitionTotal;
    private long _translationFinalColorOnlyTransitionTotal;
    /// <summary>
    /// True from the start of an exit animation until it completes or ClearAll cancels it. While
    /// set, ApplyGroup drops updates and a second BeginExitAnimation returns at once.
    /// </summary>
    private bool _exitAnimationActive;
    /// <summary>
    /// Limits the render-frame counter to one increment per exit animation.
    /// </summary>
    private bool _exitFrameObserved;
    private long _exitAnimationStarted;
    private long _exitAnimationRenderFrameObserved;
    private long _exitAnimationCompleted;
    private long _exitAnimationCancelled;
    private long _exitAnimationTransformResetEarly;
    /// <summary>
    /// Holds the highest diagnostic sequence seen so far. OnRender reports it while it is positive,
    /// and this class never lowers it.
    /// </summary>
    private long _pendingDiagnosticSequence;
    /// <summary>
    /// Set when an ApplyMinimal carries a reset. Cleared after the next render that raises
    /// DiagnosticRendered.
    /// </summary>
    private bool _pendingModeResetDiagnostic;

    public FixedSubtitleView()
    {
        // Keeps drawn text inside the element's own layout bounds.
        ClipToBounds = true;
        RenderTransform = _groupTransform;
    }

    /// <summary>
    /// Applies font and mode settings. typefaceChanged is computed before the fields are
    /// overwritten. Only the family and the two sizes are compared, because style, weight and
    /// stretch are fixed.
    /// </summary>
    public void Configure(
        System.Windows.Media.FontFamily fontFamily,
        double originalFontSize,
        double translationFontSize,
        SubtitleDisplayMode displayMode)
    {
        var typefaceChanged =
            !_typeface.FontFamily.Equals(fontFamily) ||
            _originalFontSize != originalFontSize ||
            _translationFontSize != translationFontSize;
        _typeface = new Typeface(
            fontFamily,
            FontStyles.Normal,
            FontWeights.SemiBold,
            FontStretches.Normal);
        _originalFontSize = originalFontSize;
        _translationFontSize = translationFontSize;
        SetDisplayMode(displayMode);
        // SubtitleTrack.Layout keys its cache on width, font size and pixels-per-DIP only, so a
        // family change alone would not rebuild rows. Invalidating forces the next Layout to
        // rewrap with the new typeface.
        if (typefaceChanged)
        {
            _original.InvalidateLayout();
            _translation.InvalidateLayout();
        }

        InvalidateMeasure();
        InvalidateVisual();
    }

    /// <summary>
    /// Maps the flag onto two of the modes; TranslationOnly is never chosen through this method.
    /// </summary>
    public void SetBilingual(bool value) => SetDisplayMode(value
        ? SubtitleDisplayMode.OriginalAndTranslation
        : SubtitleDisplayMode.OriginalOnly);

    /// <summary>
    /// Applies a whole-group update: it either replaces both tracks from snapshots or updates the
    /// original's active tail. The diagnostic sequence is raised before the exit check, so a
    /// dropped update still moves the reported sequence forward.
    /// </summary>
    public void ApplyGroup(SubtitleBarDisplayUpdate update)
    {
        VerifyAccess();
        _pendingDiagnosticSequence = Math.Max(_pendingDiagnosticSequence, update.DiagnosticSequence);
        if (_exitAnimationActive)
        {
            // 退出中的组已不可交互；晚到显示帧不能推翻视觉终态，也不得删除另一组的文本。
            Interlocked.Increment(ref _exitAnimationTransformResetEarly);
            return;
        }

        // Unlike the other methods, this path uses ActualWidth only, clamped to at least 1, with
        // no fallback to Width or 960.
        var dpi = Math.Max(1, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        var width = Math.Max(1, ActualWidth);
        // Geometry is captured before the mutation, so a flagged color-only transition can be
        // compared against the state after it.
        var originalBefore = CaptureGeometry(BackendSubtitleKind.Original, GetVisibleRows(_original, width, _originalFontSize, dpi), _originalFontSize, dpi);
        var translationBefore = CaptureGeometry(BackendSubtitleKind.Translation, GetVisibleRows(_translation, width, _translationFontSize, dpi), _translationFontSize, dpi);
        switch (update.PageMutation)
        {
            // Only the original's pending tail is replaced; the translation track is left as it
            // is.
            case SubtitleBarPageMutation.UpdateActiveTail:
                // A non-final Push replaces the whole partial rather than appending to it.
                _original.Push(update.OriginalSegmentText, false);
                break;
            case SubtitleBarPageMutation.RevisePairedTail:
                // SetSnapshot clears the track first, so these branches rebuild both tracks from
                // the group's snapshot and stable-prefix lengths.
                _original.SetSnapshot(update.Group.OriginalSnapshot, update.Group.OriginalFinal, update.Group.OriginalStablePrefixLength);
                _translation.SetSnapshot(update.Group.TranslationSnapshot, update.Group.TranslationFinal, update.Group.TranslationStablePrefixLength);
                break;
            case SubtitleBarPageMutation.ReplacePage:
                _original.SetSnapshot(update.Group.OriginalSnapshot, update.Group.OriginalFinal, update.Group.OriginalStablePrefixLength);
                _translation.SetSnapshot(update.Group.TranslationSnapshot, update.Group.TranslationFinal, update.Group.TranslationStablePrefixLength);
                break;
            default:
                _original.SetSnapshot(update.Group.OriginalSnapshot, update.Group.OriginalFinal, update.Group.OriginalStablePrefixLength);
                _translation.SetSnapshot(update.Group.TranslationSnapshot, update.Group.TranslationFinal, update.Group.TranslationStablePrefixLength);
                break;
        }
        // After-geometry is measured only when the update flags a color-only transition.
        // RecordFinalTransition then counts whether text or geometry actually moved.
        if (update.OriginalColorOnlyTransition)
            RecordFinalTransition(BackendSubtitleKind.Original, originalBefore, CaptureGeometry(BackendSubtitleKind.Original, GetVisibleRows(_original, width, _originalFontSize, dpi), _originalFontSize, dpi));
        if (update.TranslationColorOnlyTransition)
            RecordFinalTransition(BackendSubtitleKind.Translation, translationBefore, CaptureGeometry(BackendSubtitleKind.Translation, GetVisibleRows(_translation, width, _translationFontSize, dpi), _translationFontSize, dpi));
        // The entry slide and fade runs only for a newly created visual node, not for revisions of
        // an existing one.
        if (update.CreatedVisualNode)
            BeginEntryAnimation();
        QueueRender();
    }

    /// <summary>
    /// Applies a single writer's incremental update. A reset clears both tracks before the write
    /// and marks the next render diagnostic as a mode reset.
    /// </summary>
    public void ApplyMinimal(SubtitleBarPresentationUpdate update)
    {
        VerifyAccess();
        _pendingDiagnosticSequence = Math.Max(_pendingDiagnosticSequence, update.Sequence);
        _pendingModeResetDiagnostic |= update.Reset;
        if (update.Reset)
        {
            _original.Clear();
            _translation.Clear();
        }

        // Runs after the optional reset; switching mode also clears the track that the new mode
        // hides.
        SetDisplayMode(update.Mode);
        switch (update.Writer)
        {
            case SubtitleBarWriter.AsrOriginal:
                // Finals are staged in two steps. The text is first pushed as a partial, and
                // CaptureGeometry's Layout call marks that partial as applied. The final Push then
                // finds _partial and _appliedPartial equal to the text and only promotes rows in
                // place. Example: pending "Hello wor" becomes partial "Hello world", is laid out,
                // then the final "Hello world" keeps the same rows and changes only their
                // confirmed length.
                if (update.IsFinal)
                {
                    _original.Push(update.Original, false);
                    TrimVisibleHistory(update.Mode);
                    // Width falls back in order: ActualWidth if above 1, then the Width property,
                    // then 960 when Width is unset (NaN) or too small.
                    var width = Math.Max(1, ActualWidth > 1 ? ActualWidth : Width);
                    if (double.IsNaN(width) || width <= 1) width = 960;
                    var dpi = Math.Max(1, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                    var before = CaptureGeometry(BackendSubtitleKind.Original, GetVisibleRows(_original, width, _originalFontSize, dpi), _originalFontSize, dpi);
                    _original.Push(update.Original, true);
                    TrimVisibleHistory(update.Mode);
                    RecordFinalTransition(BackendSubtitleKind.Original, before, CaptureGeometry(BackendSubtitleKind.Original, GetVisibleRows(_original, width, _originalFontSize, dpi), _originalFontSize, dpi));
                }
                else
                {
                    _original.Push(update.Original, false);
                }
                break;
            case SubtitleBarWriter.TransTranslation:
                // The translation writer pushes directly without the staging step and records no
                // transition. A final still takes Push's in-place path if the same text was the
                // last laid-out partial.
                _translation.Push(update.Translation, update.IsFinal);
                break;
            case SubtitleBarWriter.TransBilingual:
                // Same staging as the original-only case, done for both tracks before either final
                // is pushed, so one trim pass sees both new partials.
                if (update.IsFinal)
                {
                    _original.Push(update.Original, false);
                    _translation.Push(update.Translation, false);
                    TrimVisibleHistory(update.Mode);
                    var width = Math.Max(1, ActualWidth > 1 ? ActualWidth : Width);
                    if (double.IsNaN(width) || width <= 1) width = 960;
                    var dpi = Math.Max(1, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                    var originalBefore = CaptureGeometry(BackendSubtitleKind.Original, GetVisibleRows(_original, width, _originalFontSize, dpi), _originalFontSize, dpi);
                    var translationBefore = CaptureGeometry(BackendSubtitleKind.Translation, GetVisibleRows(_translation, width, _translationFontSize, dpi), _translationFontSize, dpi);
                    _original.Push(update.Original, true);
                    _translation.Push(update.Translation, true);
                    TrimVisibleHistory(update.Mode);
                    RecordFinalTransition(BackendSubtitleKind.Original, originalBefore, CaptureGeometry(BackendSubtitleKind.Original, GetVisibleRows(_original, width, _originalFontSize, dpi), _originalFontSize, dpi));
                    RecordFinalTransition(BackendSubtitleKind.Translation, translationBefore, CaptureGeometry(BackendSubtitleKind.Translation, GetVisibleRows(_translation, width, _translationFontSize, dpi), _translationFontSize, dpi));
                }
                else
                {
                    _original.Push(update.Original, false);
                    _translation.Push(update.Translation, false);
                }
                break;
        }

        // A final trim after every writer, including partial-only writes. Partials themselves are
        // never evicted; only committed messages are.
        TrimVisibleHistory(update.Mode);
        QueueRender();
    }

    /// <summary>
    /// Asks whether the next paired segment still fits on the current page. The joined text is
    /// measured on throwaway tracks, so the displayed tracks are not changed. The result is true
    /// only if the original and the translation each wrap to at most two lines. Empty joined text
    /// counts as zero lines.
    /// </summary>
    public bool CanAppendPairedSegment(
        string currentOriginal,
        string currentTranslation,
        string nextOriginal,
        string nextTranslation)
    {
        VerifyAccess();
        var width = Math.Max(1, ActualWidth > 1 ? ActualWidth : Width);
        if (double.IsNaN(width) || width <= 1)
            width = 960;
        var dpi = Math.Max(1, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        var originalPage = JoinPageText(currentOriginal, nextOriginal);
        var translationPage = JoinPageText(currentTranslation, nextTranslation);
        return MeasureVisualLineCount(originalPage, width, _originalFontSize, dpi) <= 2 &&
               MeasureVisualLineCount(translationPage, width, _translationFontSize, dpi) <= 2;
    }

    /// <summary>
    /// A translation that already wraps to exactly two lines counts as full, since the check is
    /// &gt;= 2, not &gt; 2.
    /// </summary>
    public bool IsTranslationPageFull(string translation)
    {
        VerifyAccess();
        var width = Math.Max(1, ActualWidth > 1 ? ActualWidth : Width);
        if (double.IsNaN(width) || width <= 1)
            width = 960;
        var dpi = Math.Max(1, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        return MeasureVisualLineCount(translation, width, _translationFontSize, dpi) >= 2;
    }

    /// <summary>
    /// Returns true when the joined original text would need a third line at the current width and
    /// font size.
    /// </summary>
    public bool WouldOriginalOverflow(string currentOriginal, string nextOriginal, string nextTranslation)
    {
        VerifyAccess();
        var width = Math.Max(1, ActualWidth > 1 ? ActualWidth : Width);
        if (double.IsNaN(width) || width <= 1)
            width = 960;
        var dpi = Math.Max(1, VisualTreeHelper.GetDpi(this).PixelsPerDip);

        var originalPage = JoinPageText(currentOriginal, nextOriginal);
        return MeasureVisualLineCount(originalPage, width, _originalFontSize, dpi) > 2;
    }

    internal int VisualLineCountForTest(BackendSubtitleKind kind, string text, double width, double pixelsPerDip)
    {
        return MeasureVisualLineCount(text, width, kind == BackendSubtitleKind.Original ? _originalFontSize : _translationFontSize, pixelsPerDip);
    }

    /// <summary>
    /// Counts eviction steps in TrimVisibleHistory. In bilingual mode one step removes a message
    /// from both tracks but counts once.
    /// </summary>
    internal int AtomicRowAdvanceCountForTest { get; private set; }

    internal int ActivePartialVisualNodeCountForTest => _original.HasPartial ? 1 : 0;

    internal int OriginalCommittedSegmentCountForDiagnostics =>
        _original.FinalMessageCount;

    /// <summary>
    /// Only OriginalOnly mode restricts this; other modes always return true. LayoutWithPartial
    /// lays out a copy of the committed messages plus the candidate partial, so the real track and
    /// its cache are untouched. The result is true when that layout has at most two rows.
    /// </summary>
    internal bool CanDisplayOriginalPartialWithoutEviction(string text)
    {
        VerifyAccess();
        if (_displayMode != SubtitleDisplayMode.OriginalOnly)
            return true;
        var width = Math.Max(1, ActualWidth > 1 ? ActualWidth : Width);
        if (double.IsNaN(width) || width <= 1)
            width = 960;
        var dpi = Math.Max(1, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        return _original.LayoutWithPartial(text, width, _originalFontSize, dpi, MeasureText).Count <= 2;
    }

    /// <summary>
    /// Builds a fresh snapshot on each read. Each counter is read atomically, but the six reads are
    /// not taken together as one atomic set.
    /// </summary>
    internal SubtitleFinalTransitionDiagnosticSnapshot FinalTransitionDiagnostics =>
        new(
            Interlocked.Read(ref _originalPostFinalTextMutationTotal),
            Interlocked.Read(ref _originalPostFinalGeometryChangeTotal),
            Interlocked.Read(ref _translationPostFinalTextMutationTotal),
            Interlocked.Read(ref _translationPostFinalGeometryChangeTotal),
            Interlocked.Read(ref _originalFinalColorOnlyTransitionTotal),
            Interlocked.Read(ref _translationFinalColorOnlyTransitionTotal));

    /// <summary>
    /// Slides and fades the group out, then invokes completed. A call made while an exit is already
    /// running is counted as cancelled and returns without invoking this call's callback. When
    /// client-area animations are off and not forced, completed runs synchronously and no animation
    /// starts.
    /// </summary>
    public void BeginExitAnimation(Action completed, bool forceAnimations = false)
    {
        VerifyAccess();
        ArgumentNullException.ThrowIfNull(completed);
        if (_exitAnimationActive)
        {
            Interlocked.Increment(ref _exitAnimationCancelled);
            return;
        }

        if (!forceAnimations &&
            !SystemParameters.ClientAreaAnimation)
        {
            completed();
            return;
        }

        _exitAnimationActive = true;
        _exitFrameObserved = false;
        Interlocked.Increment(ref _exitAnimationStarted);
        // Hooks per-frame rendering so OnExitAnimationRendering can confirm that at least one
        // frame was drawn with a visible offset.
        CompositionTarget.Rendering += OnExitAnimationRendering;
        var easing = new QuadraticEase { EasingMode = EasingMode.EaseOut };
        var dpi = Math.Max(1, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        // The offset is negative (upward) and at least 48 DIPs. Examples: a body height of 140
        // gives -70, and a body height of 60 gives -48.
        var exitDistance = -Math.Max(48, RequiredBodyHeight(dpi) / 2);
        var move = new DoubleAnimation(0, exitDistance, TimeSpan.FromMilliseconds(170))
        {
            EasingFunction = easing
        };
        // The fade ends at 0.12 rather than 0; the element returns to full opacity once the
        // animation finishes.
        var fade = new DoubleAnimation(1, 0.12, TimeSpan.FromMilliseconds(170))
        {
            EasingFunction = easing
        };
        // HoldEnd keeps the final offset and opacity on screen until the Completed handler removes
        // the animations.
        move.FillBehavior = FillBehavior.HoldEnd;
        fade.FillBehavior = FillBehavior.HoldEnd;
        move.Completed += (_, _) =>
        {
            // If ClearAll cancelled the exit first, the flag is already false, so the reset and
            // the callback are skipped.
            if (!_exitAnimationActive)
                return;
            CompositionTarget.Rendering -= OnExitAnimationRendering;
            _exitAnimationActive = false;
            Interlocked.Increment(ref _exitAnimationCompleted);
            // Passing null removes each animation so the local values set next take effect. The
            // resting offset 0 and opacity 1 are restored before completed is posted.
            _groupTransform.BeginAnimation(TranslateTransform.YProperty, null);
            BeginAnimation(OpacityProperty, null);
            _groupTransform.Y = 0;
            Opacity = 1;
            // The callback is posted at Render priority rather than called inline, so it runs
            // after this handler returns.
            Dispatcher.BeginInvoke(completed, DispatcherPriority.Render);
        };

        // SnapshotAndReplace stops any running entry animation on the same properties and starts
        // the exit in its place.
        _groupTransform.BeginAnimation(TranslateTransform.YProperty, move, HandoffBehavior.SnapshotAndReplace);
        BeginAnimation(OpacityProperty, fade, HandoffBehavior.SnapshotAndReplace);
    }

    /// <summary>
    /// Slides from 4 DIPs below into place while fading in over 120 ms. It respects the system
    /// animation setting and has no force option.
    /// </summary>
    private void BeginEntryAnimation()
    {
        if (!SystemParameters.ClientAreaAnimation)
            return;

        var easing = new QuadraticEase { EasingMode = EasingMode.EaseOut };
        _groupTransform.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(4, 0, TimeSpan.FromMilliseconds(120))
        {
            EasingFunction = easing,
            FillBehavior = FillBehavior.HoldEnd
        }, HandoffBehavior.SnapshotAndReplace);
        BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(120))
        {
            EasingFunction = easing,
            FillBehavior = FillBehavior.HoldEnd
        }, HandoffBehavior.SnapshotAndReplace);
    }

    /// <summary>
    /// Counts the first frame in which the group has moved at least 0.5 DIP, at most once per exit
    /// animation.
    /// </summary>
    private void OnExitAnimationRendering(object? sender, EventArgs args)
    {
        if (!_exitAnimationActive || _exitFrameObserved || Math.Abs(_groupTransform.Y) < 0.5)
            return;
        _exitFrameObserved = true;
        Interlocked.Increment(ref _exitAnimationRenderFrameObserved);
    }

    /// <summary>
    /// Drops only pending partial text and its rows; committed rows stay. It leaves any running
    /// exit animation alone and invalidates directly, without QueueRender's throttle.
    /// </summary>
    public void ClearTransientState()
    {
        _original.ClearPartial();
        _translation.ClearPartial();
        InvalidateVisual();
    }

    /// <summary>
    /// An exit in progress is cancelled without invoking its completion callback. The transform and
    /// opacity are restored to rest, then both tracks are emptied.
    /// </summary>
    public void ClearAll()
    {
        if (_exitAnimationActive)
        {
            CompositionTarget.Rendering -= OnExitAnimationRendering;
            _exitAnimationActive = false;
            Interlocked.Increment(ref _exitAnimationCancelled);
            _groupTransform.BeginAnimation(TranslateTransform.YProperty, null);
            BeginAnimation(OpacityProperty, null);
            _groupTransform.Y = 0;
            Opacity = 1;
        }

        _original.Clear();
        _translation.Clear();
        _lastOriginalFinalSequence = null;
        _lastTranslationFinalSequence = null;
        InvalidateVisual();
    }

    internal SubtitleBarAnimationDiagnosticSnapshot AnimationDiagnostics => new(
        Interlocked.Read(ref _exitAnimationStarted),
        Interlocked.Read(ref _exitAnimationRenderFrameObserved),
        Interlocked.Read(ref _exitAnimationCompleted),
        Interlocked.Read(ref _exitAnimationCancelled),
        Interlocked.Read(ref _exitAnimationTransformResetEarly));

    /// <summary>
    /// Replaces both tracks with up to two rows: previous is committed, and current is committed or
    /// pending depending on the partial flag. Null translation strings become empty strings.
    /// </summary>
    internal void SetAcceptanceRows(string originalPrevious, string originalCurrent, string translationPrevious, string translationCurrent, bool partial)
    {
        _original.SetRows(originalPrevious, originalCurrent, partial);
        _translation.SetRows(translationPrevious ?? "", translationCurrent ?? "", partial);
        InvalidateVisual();
    }

    /// <summary>
    /// Uses a fixed width of 960 and a pixels-per-DIP of 1, independent of the element's real size.
    /// </summary>
    internal IReadOnlyList<SubtitleRow> OriginalRowsForTest => GetVisibleRows(_original, 960, _originalFontSize, 1);
    internal IReadOnlyList<SubtitleRow> TranslationRowsForTest => GetVisibleRows(_translation, 960, _translationFontSize, 1);

    internal IReadOnlyList<SubtitleRow> MeasureRowsForTest(BackendSubtitleKind kind, double width, double pixelsPerDip) =>
        kind == BackendSubtitleKind.Original
            ? GetVisibleRows(_original, width, _originalFontSize, pixelsPerDip)
            : GetVisibleRows(_translation, width, _translationFontSize, pixelsPerDip);

    /// <summary>
    /// 返回当前生命周期中的全部物理行，不执行双行丢弃；
    /// 只供测试对编辑器原始 PRESENT 语义与实体字幕条节点布局做同值对拍。
    /// </summary>
    internal IReadOnlyList<SubtitleRow> AllRowsForTest(
        BackendSubtitleKind kind,
        double width,
        double pixelsPerDip)
    {
        // Returns the cached full layout, which TrimHistory caps at 48 rows, rather than the last
        // two visible rows.
        var track = kind == BackendSubtitleKind.Original ? _original : _translation;
        var fontSize = kind == BackendSubtitleKind.Original
            ? _originalFontSize
            : _translationFontSize;
        return track.Layout(width, fontSize, pixelsPerDip, MeasureText);
    }

    internal IReadOnlyList<SubtitleGeometryRowSnapshot> GeometryForTest(BackendSubtitleKind kind, double width, double pixelsPerDip)
    {
        var track = kind == BackendSubtitleKind.Original ? _original : _translation;
        var fontSize = kind == BackendSubtitleKind.Original ? _originalFontSize : _translationFontSize;
        var rows = GetVisibleRows(track, width, fontSize, pixelsPerDip);
        return CaptureGeometry(kind, rows, fontSize, pixelsPerDip);
    }

    /// <summary>
    /// Per visible row, the line's offset within the concatenated visible text. textStart
    /// accumulates row lengths, and ToArray evaluates the lambda in index order. Example: rows "ab"
    /// and "cde" get starts 0 and 2.
    /// </summary>
    internal IReadOnlyList<SubtitleBarGeometryLineSnapshot> DetailedGeometryForTest(
        BackendSubtitleKind kind,
        double width,
        double pixelsPerDip)
    {
        var rows = kind == BackendSubtitleKind.Original
            ? GetVisibleRows(_original, width, _originalFontSize, pixelsPerDip)
            : GetVisibleRows(_translation, width, _translationFontSize, pixelsPerDip);
        var geometry = GeometryForTest(kind, width, pixelsPerDip);
        var textStart = 0;
        return geometry.Select((value, index) =>
        {
            var detailed = new SubtitleBarGeometryLineSnapshot(
                value.Text,
                value.X,
                value.Y,
                value.Width,
                value.Height,
                value.Width,
                value.Height,
                value.Baseline,
                index,
                textStart,
                rows[index].Text.Length);
            textStart += rows[index].Text.Length;
            return detailed;
        }).ToArray();
    }

    internal int LayoutRebuildCountForTest(BackendSubtitleKind kind) =>
        (kind == BackendSubtitleKind.Original ? _original : _translation).LayoutRebuildCount;

    internal int RetainedFinalMessageCountForTest(BackendSubtitleKind kind) =>
        (kind == BackendSubtitleKind.Original ? _original : _translation).FinalMessageCount;

    /// <summary>
    /// Two line heights per visible track, plus the gap when both are shown. Example: line heights
    /// of 40 and 33 in bilingual mode give 40*2 + 6 + 33*2 = 152.
    /// </summary>
    public double RequiredBodyHeight(double pixelsPerDip)
    {
        var originalHeight = MeasureLineHeight(_originalFontSize, pixelsPerDip);
        if (_displayMode == SubtitleDisplayMode.OriginalAndTranslation)
        {
            var translationHeight = MeasureLineHeight(_translationFontSize, pixelsPerDip);
            return originalHeight * 2 + BilingualGap + translationHeight * 2;
        }

        return _displayMode != SubtitleDisplayMode.TranslationOnly
            ? originalHeight * 2
            : MeasureLineHeight(_translationFontSize, pixelsPerDip) * 2;
    }

    /// <summary>
    /// The timestamp is taken before drawing so the reported elapsed time covers DrawCurrentRows. A
    /// zero-sized element draws nothing and raises no diagnostic.
    /// </summary>
    protected override void OnRender(DrawingContext drawingContext)
    {
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        base.OnRender(drawingContext);
        if (ActualWidth <= 0 || ActualHeight <= 0)
            return;

        var dpi = Math.Max(1, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        var originalLineHeight = MeasureLineHeight(_originalFontSize, dpi);
        var finalBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(18, 140, 251));
        var pendingColor = System.Windows.Media.Color.FromRgb(255, 255, 255);
        DrawCurrentRows(drawingContext, originalLineHeight, dpi, finalBrush, pendingColor);

        // Once any update carried a positive sequence, every later render raises the event with
        // the highest sequence seen. Elapsed time is reported in microseconds (milliseconds times
        // 1000), never below 0.
        if (_pendingDiagnosticSequence > 0)
        {
            var elapsed = System.Diagnostics.Stopwatch.GetElapsedTime(started);
            DiagnosticRendered?.Invoke(this, new SubtitleBarRenderDiagnostic(
                _pendingDiagnosticSequence,
                DateTimeOffset.UtcNow,
                Math.Max(0, (long)(elapsed.TotalMilliseconds * 1000)),
                _pendingModeResetDiagnostic));
            _pendingModeResetDiagnostic = false;
        }
    }

    internal event EventHandler<SubtitleBarRenderDiagnostic>? DiagnosticRendered;

    /// <summary>
    /// The original is drawn at top 0 unless the mode is TranslationOnly. The translation starts at
    /// 0 in TranslationOnly mode, and otherwise below the original's two rows plus the gap.
    /// </summary>
    private void DrawCurrentRows(
        DrawingContext drawingContext,
        double originalLineHeight,
        double pixelsPerDip,
        Brush finalBrush,
        System.Windows.Media.Color pendingColor)
    {
        if (_displayMode != SubtitleDisplayMode.TranslationOnly)
            DrawTrack(drawingContext, _original, 0, originalLineHeight, _originalFontSize, pixelsPerDip, finalBrush, pendingColor);

        if (_displayMode != SubtitleDisplayMode.OriginalOnly)
        {
            var translationLineHeight = MeasureLineHeight(_translationFontSize, pixelsPerDip);
            var translationTop = _displayMode == SubtitleDisplayMode.TranslationOnly
                ? 0
                : originalLineHeight * 2 + BilingualGap;
            DrawTrack(drawingContext, _translation, translationTop, translationLineHeight, _translationFontSize, pixelsPerDip, finalBrush, pendingColor);
        }
    }

    /// <summary>
    /// Clears the track the new mode hides, but only on an actual change of mode, so returning to a
    /// mode does not restore the text cleared earlier.
    /// </summary>
    private void SetDisplayMode(SubtitleDisplayMode displayMode)
    {
        if (_displayMode == displayMode)
            return;
        _displayMode = displayMode;
        if (displayMode == SubtitleDisplayMode.OriginalOnly)
            _translation.Clear();
        if (displayMode == SubtitleDisplayMode.TranslationOnly)
            _original.Clear();
        InvalidateMeasure();
        InvalidateVisual();
    }

    private bool IsKindVisible(BackendSubtitleKind kind) => _displayMode switch
    {
        SubtitleDisplayMode.OriginalOnly => kind == BackendSubtitleKind.Original,
        SubtitleDisplayMode.TranslationOnly => kind == BackendSubtitleKind.Translation,
        SubtitleDisplayMode.OriginalAndTranslation => true,
        _ => true
    };

    /// <summary>
    /// GetVisibleRows always returns exactly two rows, so indexing 0 and 1 is within range. The
    /// clip limits drawing to this track's two-row band, so the tracks cannot overlap.
    /// </summary>
    private void DrawTrack(
        DrawingContext context,
        SubtitleTrack track,
        double top,
        double lineHeight,
        double fontSize,
        double pixelsPerDip,
        Brush finalBrush,
        System.Windows.Media.Color partialColor)
    {
        var rows = GetVisibleRows(track, ActualWidth, fontSize, pixelsPerDip);
        var trackHeight = lineHeight * 2;
        context.PushClip(new RectangleGeometry(new Rect(0, top, ActualWidth, trackHeight)));
        for (var index = 0; index < 2; index++)
            DrawRow(context, rows[index], top + index * lineHeight, fontSize, pixelsPerDip, finalBrush, partialColor, 1);
        context.Pop();
    }

    /// <summary>
    /// Draws one row at the given top. Empty rows and rows with non-positive opacity are skipped.
    /// </summary>
    private void DrawRow(
        DrawingContext context,
        SubtitleRow row,
        double top,
        double fontSize,
        double pixelsPerDip,
        Brush finalBrush,
        System.Windows.Media.Color partialColor,
        double opacity)
    {
        if (string.IsNullOrEmpty(row.Text))
            return;
        if (opacity <= 0)
            return;

        // 普通文本和 final 文本使用同一个逐格式化文本定位。
        var formatted = CreateFormattedText(row.Text, fontSize, pixelsPerDip, new SolidColorBrush(partialColor));
        if (row.ConfirmedLength > 0)
            formatted.SetForegroundBrush(finalBrush, 0, Math.Min(row.ConfirmedLength, row.Text.Length));

        context.PushOpacity(opacity);
        context.DrawText(formatted, new Point(0, top));
        context.Pop();
    }

    /// <summary>
    /// Layout returns the track's live internal list, so it is copied before rows are removed. The
    /// oldest rows are dropped until two remain, and the result is padded with empty rows to
    /// exactly two. Example: 5 laid-out rows give rows 3 and 4, and 1 row gives that row plus an
    /// empty one.
    /// </summary>
    private SubtitleRow[] GetVisibleRows(SubtitleTrack track, double width, double fontSize, double pixelsPerDip)
    {
        var rows = new List<SubtitleRow>(track.Layout(Math.Max(1, width), fontSize, pixelsPerDip, MeasureText));
        while (rows.Count > 2)
            rows.RemoveAt(0);
        return rows.Count switch
        {
            0 => [new("", 0), new("", 0)],
            1 => [rows[0], new("", 0)],
            _ => [rows[0], rows[1]]
        };
    }

    /// <summary>
    /// Evicts the oldest committed messages until the visible page needs at most two rows, or
    /// nothing more can be evicted. Each RemoveOldestCommitted invalidates the track's layout, so
    /// every loop test rebuilds the full layout.
    /// </summary>
    private void TrimVisibleHistory(SubtitleDisplayMode mode)
    {
        var width = Math.Max(1, ActualWidth > 1 ? ActualWidth : Width);
        if (double.IsNaN(width) || width <= 1)
            width = 960;
        var dpi = Math.Max(1, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        if (mode == SubtitleDisplayMode.OriginalAndTranslation)
        {
            // 双语页以整组为单位继续，不允许只推进原文而让译文沿用旧页。
            while ((_original.Layout(width, _originalFontSize, dpi, MeasureText).Count > 2 ||
                    _translation.Layout(width, _translationFontSize, dpi, MeasureText).Count > 2) &&
                   _original.CanEvictCommitted && _translation.CanEvictCommitted)
            {
                _original.RemoveOldestCommitted();
                _translation.RemoveOldestCommitted();
                AtomicRowAdvanceCountForTest++;
            }
            return;
        }

        // In single-track modes only the shown track is trimmed; TranslationOnly selects the
        // translation track.
        var track = mode == SubtitleDisplayMode.OriginalOnly ? _original : _translation;
        var fontSize = mode == SubtitleDisplayMode.OriginalOnly ? _originalFontSize : _translationFontSize;
        while (track.Layout(width, fontSize, dpi, MeasureText).Count > 2 && track.CanEvictCommitted)
        {
            track.RemoveOldestCommitted();
            AtomicRowAdvanceCountForTest++;
        }
    }

    /// <summary>
    /// The width used for wrapping. Trailing whitespace is included so a unit ending in a space is
    /// measured at its full width. Font size and pixels-per-DIP are clamped to at least 1.
    /// </summary>
    private double MeasureText(string text, double fontSize, double pixelsPerDip)
    {
        var formatted = CreateFormattedText(text, Math.Max(1, fontSize), Math.Max(1, pixelsPerDip), Brushes.White);
        return formatted.WidthIncludingTrailingWhitespace;
    }

    /// <summary>
    /// Counts wrapped lines with the same wrapping code the display uses. The whole text goes onto
    /// a throwaway track as one committed message. Empty or null text returns 0 without any layout.
    /// </summary>
    private int MeasureVisualLineCount(string text, double width, double fontSize, double pixelsPerDip)
    {
        if (string.IsNullOrEmpty(text))
            return 0;

        var track = new SubtitleTrack();
        track.SetSnapshot(text, true, text.Length);
        return track.Layout(Math.Max(1, width), fontSize, pixelsPerDip, MeasureText).Count;
    }

    /// <summary>
    /// When one side is empty, the other side is returned unchanged. Otherwise SubtitleTextBoundary
    /// decides whether a single space joins them.
    /// </summary>
    private static string JoinPageText(string current, string next)
    {
        if (current.Length == 0)
            return next;
        if (next.Length == 0)
            return current;
        return SubtitleTextBoundary.NeedsSeparator(current, next)
            ? $"{current} {next}"
            : $"{current}{next}";
    }

    private FormattedText CreateFormattedText(string text, double fontSize, double pixelsPerDip, Brush brush) => new(
        text,
        CultureInfo.CurrentUICulture,
        FlowDirection.LeftToRight,
        _typeface,
        fontSize,
        brush,
        pixelsPerDip);

    /// <summary>
    /// Line height comes from a fixed sample string, so every row in a track gets the same height
    /// whatever its own characters are.
    /// </summary>
    private double MeasureLineHeight(double fontSize, double pixelsPerDip)
    {
        return CreateFormattedText("Ag中", fontSize, pixelsPerDip, Brushes.White).Height;
    }

    /// <summary>
    /// ConfirmedLength counts the leading characters of Text that come from committed messages. The
    /// rest of the row is pending partial text.
    /// </summary>
    internal sealed record SubtitleRow(string Text = "", int ConfirmedLength = 0)
    {
        public bool IsPartial => ConfirmedLength < Text.Length;
    }

    /// <summary>
    /// Holds committed messages and one pending partial, and lays them out into rows incrementally.
    /// _appliedFinalCount and _appliedPartial record how much of that state _rows already reflects.
    /// The layout cache key is width, font size and pixels-per-DIP.
    /// </summary>
    private sealed class SubtitleTrack
    {
        /// <summary>
        /// MaximumRows caps the cached rows; MaximumFinalMessages caps the committed messages kept
        /// for relayout.
        /// </summary>
        private const int MaximumRows = 48;
        private const int MaximumFinalMessages = 96;
        private readonly List<string> _finalMessages = [];
        private readonly List<SubtitleRow> _rows = [];
        private string? _partial;
        private int _appliedFinalCount;
        private string? _appliedPartial;
        private double _layoutWidth = -1;
        private double _layoutFontSize = -1;
        private double _layoutPixelsPerDip = -1;

        /// <summary>
        /// Incremented when an incremental layout adds rows; Clear resets it to 0.
        /// </summary>
        public int AdvanceVersion { get; private set; }

        /// <summary>
        /// Text is normalized first, and empty results are ignored, so an empty final leaves the
        /// partial in place. A non-final push replaces the partial outright. A final push that
        /// takes the normal path drops the partial and appends a new message.
        /// </summary>
        public void Push(string text, bool isFinal)
        {
            var normalized = Normalize(text);
            if (normalized.Length == 0)
                return;
            if (isFinal)
            {
                if (string.Equals(_partial, normalized, StringComparison.Ordinal) &&
                    string.Equals(_appliedPartial, normalized, StringComparison.Ordinal))
                {
                    // 最终确认的写入资源已经与视觉行相同；只改提交状态，避免每句话重排并改变当前页滚动。
                    _finalMessages.Add(normalized);
                    _partial = null;
                    _appliedPartial = null;
                    _appliedFinalCount = _finalMessages.Count;
                    PromotePendingRowsInPlace();
                    return;
                }

                // The cap check runs before the Add, so the list holds at most 95 messages
                // beforehand and at most 96 afterwards.
                TrimFinalMessagesBeforeNextSentence();
                _partial = null;
                _finalMessages.Add(normalized);
            }
            else
            {
                TrimFinalMessagesBeforeNextSentence();
                _partial = normalized;
            }
        }

        /// <summary>
        /// Three paths. A cache-key change rebuilds everything. Unchanged state returns the cached
        /// rows. Otherwise pending text is stripped, newly added finals are appended, and the
        /// current partial is re-appended. The returned list is the live internal one.
        /// </summary>
        public List<SubtitleRow> Layout(double width, double fontSize, double pixelsPerDip, Func<string, double, double, double> measure)
        {
            if (_layoutWidth != width || _layoutFontSize != fontSize || _layoutPixelsPerDip != pixelsPerDip)
            {
                Rebuild(width, fontSize, pixelsPerDip, measure);
                return _rows;
            }
            if (_appliedFinalCount == _finalMessages.Count && string.Equals(_appliedPartial, _partial, StringComparison.Ordinal))
                return _rows;

            var previousRowCount = _rows.Count;
            // Rows are cut back to their confirmed prefixes, so the partial is rewrapped from the
            // end of the committed text.
            RemovePendingRows();
            for (var index = _appliedFinalCount; index < _finalMessages.Count; index++)
                Append(_finalMessages[index], true, width, fontSize, pixelsPerDip, measure);
            _appliedFinalCount = _finalMessages.Count;
            if (!string.IsNullOrEmpty(_partial))
                Append(_partial, false, width, fontSize, pixelsPerDip, measure);
            // AdvanceVersion counts only layouts that grew the row count, not ones that merely
            // rewrote pending text.
            if (_rows.Count > previousRowCount)
                AdvanceVersion++;
            _appliedPartial = _partial;
            TrimHistory();
            return _rows;
        }

        /// <summary>
        /// Builds a scratch track from the committed messages plus the candidate partial. The real
        /// track's state and layout cache are unchanged.
        /// </summary>
        public List<SubtitleRow> LayoutWithPartial(string text, double width, double fontSize, double pixelsPerDip, Func<string, double, double, double> measure)
        {
            var copy = new SubtitleTrack();
            foreach (var message in _finalMessages)
                copy.Push(message, true);
            copy.Push(text, false);
            return copy.Layout(width, fontSize, pixelsPerDip, measure);
        }

        /// <summary>
        /// -1 never equals a real width, size or DPI value, so the next Layout call takes the
        /// rebuild path.
        /// </summary>
        public void InvalidateLayout()
        {
            _layoutWidth = -1;
            _layoutFontSize = -1;
            _layoutPixelsPerDip = -1;
        }

        public bool HasPartial => _partial is not null;

        /// <summary>
        /// Removes pending rows right away instead of waiting for the next Layout call.
        /// </summary>
        public void ClearPartial()
        {
            _partial = null;
            _appliedPartial = null;
            RemovePendingRows();
        }

        public void Clear()
        {
            _finalMessages.Clear();
            _rows.Clear();
            _partial = null;
            _appliedPartial = null;
            _appliedFinalCount = 0;
            AdvanceVersion = 0;
            InvalidateLayout();
        }

        public int FinalMessageCount => _finalMessages.Count;

        public int LayoutRebuildCount { get; private set; }

        /// <summary>
        /// Without a partial, the last committed message is kept so the page is never emptied. With
        /// a partial, even the last one may go. Example: one final plus a partial gives true, and
        /// one final alone gives false.
        /// </summary>
        public bool CanEvictCommitted => _finalMessages.Count > 1 || (_finalMessages.Count > 0 && _partial is not null);

        /// <summary>
        /// Rows do not record which message they came from, so removing a message invalidates the
        /// layout and forces a full rebuild.
        /// </summary>
        public void RemoveOldestCommitted()
        {
            if (_finalMessages.Count == 0)
                return;
            _finalMessages.RemoveAt(0);
            InvalidateLayout();
        }

        /// <summary>
        /// Rebuilds the track from two rows. previous is committed when it is not whitespace.
        /// current becomes the partial when partial is set, even if empty, in which case HasPartial
        /// is true but Layout draws nothing for it.
        /// </summary>
        public void SetRows(string previous, string current, bool partial)
        {
            Clear();
            if (!string.IsNullOrWhiteSpace(previous))
                _finalMessages.Add(Normalize(previous));
            if (partial)
                _partial = Normalize(current);
            else if (!string.IsNullOrWhiteSpace(current))
                _finalMessages.Add(Normalize(current));
        }

        /// <summary>
        /// The stable prefix length is clamped and applied to the normalized text, not the raw
        /// text. A final snapshot becomes one committed message. Otherwise the text is split:
        /// "Hello world" with prefix 6 commits "Hello " and leaves "world" pending.
        /// </summary>
        public void SetSnapshot(string text, bool isFinal, int stablePrefixLength)
        {
            Clear();
            var normalized = Normalize(text);
            if (normalized.Length == 0)
                return;
            stablePrefixLength = Math.Clamp(stablePrefixLength, 0, normalized.Length);
            if (isFinal)
            {
                _finalMessages.Add(normalized);
                return;
            }
            if (stablePrefixLength > 0)
                _finalMessages.Add(normalized[..stablePrefixLength]);
            if (stablePrefixLength < normalized.Length)
                _partial = normalized[stablePrefixLength..];
        }

        /// <summary>
        /// Resets the applied markers, records the new cache key, counts the rebuild, then appends
        /// all committed messages followed by the partial.
        /// </summary>
        private void Rebuild(double width, double fontSize, double pixelsPerDip, Func<string, double, double, double> measure)
        {
            _rows.Clear();
            _appliedFinalCount = 0;
            _appliedPartial = null;
            _layoutWidth = width;
            _layoutFontSize = fontSize;
            _layoutPixelsPerDip = pixelsPerDip;
            LayoutRebuildCount++;
            foreach (var message in _finalMessages)
                Append(message, true, width, fontSize, pixelsPerDip, measure);
            _appliedFinalCount = _finalMessages.Count;
            if (!string.IsNullOrEmpty(_partial))
            {
                Append(_partial, false, width, fontSize, pixelsPerDip, measure);
                _appliedPartial = _partial;
            }
            TrimHistory();
        }

        /// <summary>
        /// Splits the text into readable units and fills the last row. A unit that would push a
        /// non-empty row past width starts a new row. Whitespace-only units never force a wrap and
        /// are dropped at the start of an empty row. An English word wider than the full width is
        /// broken up by AppendOversizedUnit.
        /// </summary>
        private void Append(string text, bool isFinal, double width, double fontSize, double pixelsPerDip, Func<string, double, double, double> measure)
        {
            EnsureRow();
            // The separator decision compares against the current last row, which may be an empty
            // row left over from earlier.
            var raw = SubtitleTextBoundary.NeedsSeparator(_rows[^1].Text, text)
                ? $" {text}"
                : text;
            foreach (var unit in SubtitleTextSegmentation.ReadableUnits(raw))
            {
                var last = _rows[^1];
                if (last.Text.Length > 0 &&
                    !string.IsNullOrWhiteSpace(unit) &&
                    measure(last.Text + unit, fontSize, pixelsPerDip) > width)
                {
                    _rows.Add(new(string.Empty, 0));
                    last = _rows[^1];
                }
                if (last.Text.Length > 0 || !string.IsNullOrWhiteSpace(unit))
                {
                    if (SubtitleTextSegmentation.IsEnglishWord(unit) &&
                        measure(unit, fontSize, pixelsPerDip) > width)
                    {
                        AppendOversizedUnit(unit, isFinal, width, fontSize, pixelsPerDip, measure);
                        continue;
                    }

                    AppendUnit(unit, isFinal);
                }
            }
        }

        /// <summary>
        /// Places a too-wide unit one text element at a time, wrapping whenever the next element
        /// would overflow a non-empty row. A single element wider than width still gets a row of
        /// its own.
        /// </summary>
        private void AppendOversizedUnit(
            string unit,
            bool isFinal,
            double width,
            double fontSize,
            double pixelsPerDip,
            Func<string, double, double, double> measure)
        {
            foreach (var element in SubtitleTextSegmentation.TextElements(unit))
            {
                var last = _rows[^1];
                if (last.Text.Length > 0 && measure(last.Text + element, fontSize, pixelsPerDip) > width)
                    _rows.Add(new(string.Empty, 0));
                AppendUnit(element, isFinal);
            }
        }

        /// <summary>
        /// Extends the last row. Only final text adds to the confirmed length. Finals are always
        /// appended before the partial, so the confirmed part stays a prefix. Example: "Hi" (2
        /// confirmed) plus pending " there" becomes "Hi there" with 2 confirmed.
        /// </summary>
        private void AppendUnit(string unit, bool isFinal)
        {
            var last = _rows[^1];
            var confirmed = isFinal ? last.ConfirmedLength + unit.Length : last.ConfirmedLength;
            _rows[^1] = new(last.Text + unit, confirmed);
        }

        /// <summary>
        /// Walks backward through the rows. Fully confirmed rows, including empty ones, are kept.
        /// Rows with no confirmed text are removed. Mixed rows are cut back to their confirmed
        /// prefix.
        /// </summary>
        private void RemovePendingRows()
        {
            for (var index = _rows.Count - 1; index >= 0; index--)
            {
                var row = _rows[index];
                if (row.ConfirmedLength == row.Text.Length)
                    continue;
                if (row.ConfirmedLength == 0)
                    _rows.RemoveAt(index);
                else
                    _rows[index] = new(row.Text[..row.ConfirmedLength], row.ConfirmedLength);
            }
            _appliedPartial = null;
        }

        /// <summary>
        /// Marks every row's text as confirmed without changing the text, so row count and
        /// positions stay the same and only the coloring changes.
        /// </summary>
        private void PromotePendingRowsInPlace()
        {
            for (var index = 0; index < _rows.Count; index++)
            {
                var row = _rows[index];
                if (row.ConfirmedLength < row.Text.Length)
                    _rows[index] = row with { ConfirmedLength = row.Text.Length };
            }
        }

        /// <summary>
        /// Runs only at the cap. The oldest messages are removed until fewer than 96 remain, and
        /// _appliedFinalCount is shifted down by the same amount so incremental layout resumes at
        /// the right index. Example: 96 messages with 96 applied become 95 and 95.
        /// </summary>
        private void TrimFinalMessagesBeforeNextSentence()
        {
            if (_finalMessages.Count < MaximumFinalMessages)
                return;

            // 暂存上限只能在下一段完整句子开始时截去最老消息，
            // 绝不能从正在续写的当前 final 内部截字。
            var removed = 0;
            while (_finalMessages.Count >= MaximumFinalMessages)
            {
                _finalMessages.RemoveAt(0);
                removed++;
            }
            _appliedFinalCount = Math.Max(0, _appliedFinalCount - removed);
        }

        private void EnsureRow()
        {
            if (_rows.Count == 0)
                _rows.Add(new(string.Empty, 0));
        }

        /// <summary>
        /// Keeps at most 48 cached rows by removing the oldest ones.
        /// </summary>
        private void TrimHistory()
        {
            while (_rows.Count > MaximumRows)
                _rows.RemoveAt(0);
        }

        /// <summary>
        /// CRLF and LF become spaces, runs of spaces collapse to one, and leading and trailing
        /// spaces are removed. Example: "a \r\n  b\n" becomes "a b".
        /// </summary>
        private static string Normalize(string value) => string.Join(' ',
            value.Replace("\r\n", " ", StringComparison.Ordinal)
            .Replace('\n', ' ')
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    /// <summary>
    /// Builds one snapshot per row: X is always 0, and Y is the track top plus index times the line
    /// height. The translation track is offset below the original's rows only in bilingual mode.
    /// Example: line height 40 at index 1 in the top track gives Y 40.
    /// </summary>
    private SubtitleGeometryRowSnapshot[] CaptureGeometry(
        BackendSubtitleKind kind,
        IReadOnlyList<SubtitleRow> rows,
        double fontSize,
        double pixelsPerDip)
    {
        fontSize = Math.Max(1, fontSize);
        pixelsPerDip = Math.Max(1, pixelsPerDip);
        var lineHeight = MeasureLineHeight(fontSize, pixelsPerDip);
        var trackTop = kind == BackendSubtitleKind.Translation && _displayMode == SubtitleDisplayMode.OriginalAndTranslation ?
            MeasureLineHeight(_originalFontSize, pixelsPerDip) * 2 + BilingualGap : 0;
        return rows.Select((row, index) =>
        {
            // 黑盒语义：空行在实际布局中仍一定占用一行预留高度。
            // 测试探针的几何快照必须呈现同一状态，不能把末行折叠成无高度。
            var formatted = CreateFormattedText(string.IsNullOrEmpty(row.Text) ? " " : row.Text, fontSize, pixelsPerDip, Brushes.White);
            // Empty rows keep a baseline measured from a space but report width 0.
            var width = string.IsNullOrEmpty(row.Text) ? 0 : formatted.WidthIncludingTrailingWhitespace;
            var y = trackTop + (index * lineHeight);
            return new SubtitleGeometryRowSnapshot(row.Text, 0, y, width, lineHeight, formatted.Baseline);
        }).ToArray();
    }

    /// <summary>
    /// Compares texts ordinally and geometry with exact double equality. A length mismatch counts
    /// as both a text change and a geometry change. Both counters can rise together, and the
    /// color-only counter rises only when neither changed.
    /// </summary>
    private void RecordFinalTransition(BackendSubtitleKind kind, SubtitleGeometryRowSnapshot[] before, SubtitleGeometryRowSnapshot[] after)
    {
        var textChanged = before.Length != after.Length || !before.Select(value => value.Text).SequenceEqual(
            after.Select(value => value.Text), StringComparer.Ordinal);
        var geometryChanged = before.Length != after.Length || !before.Zip(after).All(pair =>
            pair.First.X == pair.Second.X &&
            pair.First.Y == pair.Second.Y &&
            pair.First.Width == pair.Second.Width &&
            pair.First.Height == pair.Second.Height &&
            pair.First.Baseline == pair.Second.Baseline);

        if (kind == BackendSubtitleKind.Original)
        {
            if (textChanged)
                Interlocked.Increment(ref _originalPostFinalTextMutationTotal);
            if (geometryChanged)
                Interlocked.Increment(ref _originalPostFinalGeometryChangeTotal);
            if (!textChanged && !geometryChanged)
                Interlocked.Increment(ref _originalFinalColorOnlyTransitionTotal);
        }
        else
        {
            if (textChanged)
                Interlocked.Increment(ref _translationPostFinalTextMutationTotal);
            if (geometryChanged)
                Interlocked.Increment(ref _translationPostFinalGeometryChangeTotal);
            if (!textChanged && !geometryChanged)
                Interlocked.Increment(ref _translationFinalColorOnlyTransitionTotal);
        }
    }

    /// <summary>
    /// If at least 50 ms have passed since the last immediate invalidation, the element is
    /// invalidated now. Otherwise one deferred invalidation is posted at Render priority, and
    /// further calls return until it runs. Example: calls at 0, 20 and 30 ms invalidate once
    /// immediately and post a single deferred invalidation.
    /// </summary>
    private void QueueRender()
    {
        var now = DateTime.UtcNow.Ticks;
        if (now - _lastRenderTicks >= TimeSpan.FromMilliseconds(50).Ticks)
        {
            _lastRenderTicks = now;
            InvalidateVisual();
            return;
        }

        if (_renderQueued)
            return;
        _renderQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
        {
            // The deferred pass clears the flag and restarts the 50 ms window from the moment it
            // runs.
            _renderQueued = false;
            _lastRenderTicks = DateTime.UtcNow.Ticks;
            InvalidateVisual();
        });
    }
}
