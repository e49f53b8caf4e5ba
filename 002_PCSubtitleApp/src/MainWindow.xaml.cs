/*
 * Shows the subtitle overlay window and keeps it in step with the backend. Subtitle events arrive
 * on the UI thread, and a presenter decides whether each one changes the bar. Accepted updates are
 * applied at once or parked in single-update UI slots that are drained at render priority. In
 * original-only mode, a final that has just been shown is kept on screen for a minimum time: a
 * render callback and a one-shot timer decide when a waiting partial may replace it. ApplySettings
 * sizes and places the window from presets and the work area. The other handlers keep the status
 * text, the start/pause icon, the hover controls and the quick-choice menus in step with backend,
 * audio and meeting state, and every persisted change goes through the App object.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Globalization;
using PCSubtitle.App.Controls;
using PCSubtitle.App.Services;
using PCSubtitle.Core.Licensing;
using PCSubtitle.Core.Models;
using PCSubtitle.Core.Settings;
using PCSubtitle.Core.Subtitles;

namespace PCSubtitle.App;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Last applied settings, replaced as a whole by ApplySettings and by dragging. The menus read
    /// it to mark the current choice, and the status refresh reads it for the subtitle source mode.
    /// </summary>
    private AppSettings _settings = new();
    /// <summary>
    /// Fixed height added to the measured subtitle body to get the window height; for example, a
    /// body of 80.3 gives ceil(56 + 80.3) = 137.
    /// </summary>
    private const double NonBodyHeight = 56;
    /// <summary>
    /// Lower bound for the overlay width and also the floor of the upper bound, so on a work area
    /// narrower than 672 the window is still 640 wide.
    /// </summary>
    private const double MinimumOverlayWidth = 640;
    /// <summary>
    /// Hides the controls panel 900 ms after the pointer leaves; each leave restarts it and each
    /// enter stops it.
    /// </summary>
    private readonly DispatcherTimer _controlsCollapseTimer;
    /// <summary>
    /// Debounces placement saves: every move restarts it, so one save happens only after 400 ms
    /// without movement.
    /// </summary>
    private readonly DispatcherTimer _placementSaveTimer;
    /// <summary>
    /// Ends the minimum visible time of an original-only final; its interval is reset to the time
    /// remaining whenever expiry is scheduled.
    /// </summary>
    private readonly DispatcherTimer _originalFinalProtectionTimer;
    /// <summary>
    /// Decides which backend events change the bar and keeps the diagnostic counters; it starts in
    /// original-only mode until ApplySettings sets the effective mode.
    /// </summary>
    private readonly SubtitleBarPresenterState _subtitleBarPresenter = new(
        SubtitleDisplayMode.OriginalOnly);
    /// <summary>
    /// Pending original partial updates waiting for the render-priority drain; Peek and Take each
    /// return a single update or null.
    /// </summary>
    private readonly OriginalPartialUiSlot _originalPartialUiSlot = new();
    /// <summary>
    /// Pending bilingual partial pair waiting for its render-priority drain.
    /// </summary>
    private readonly BilingualPairUiSlot _bilingualPairUiSlot = new();
    /// <summary>
    /// Follows the latest original-only final: whether its render is still awaited, how long it has
    /// been visible, and whether a partial must wait.
    /// </summary>
    private readonly OriginalFinalVisibilityProtection _originalFinalProtection = new();
    /// <summary>
    /// Last backend session state; it drives the status display and, in remote mode, whether
    /// start/pause shows as running.
    /// </summary>
    private BackendSessionState _backendState;
    /// <summary>
    /// Most recent text per subtitle kind, cleared when that side is hidden or when all subtitles
    /// are cleared.
    /// </summary>
    private string? _latestOriginalText;
    private string? _latestTranslationText;
    /// <summary>
    /// Localization key that overrides the status tooltip when set; each UpdateBackendState call
    /// resets it to null.
    /// </summary>
    private string? _backendMessageKey;
    /// <summary>
    /// True while ApplySettings moves the window, so that OnLocationChanged does not schedule a
    /// save for those moves.
    /// </summary>
    private bool _applyingSettings;
    /// <summary>
    /// False until the first ApplySettings call, which places the window from the saved Top or the
    /// preset; later calls keep the current position.
    /// </summary>
    private bool _placementInitialized;
    /// <summary>
    /// Null when no remote meeting is selected; it also picks the meeting button tooltip key.
    /// </summary>
    private string? _selectedMeetingTitle;
    /// <summary>
    /// A selected meeting in preview never counts as running and shows its own status.
    /// </summary>
    private bool _meetingUiPreview;
    /// <summary>
    /// Ensures that at most one original partial drain is queued on the dispatcher at a time.
    /// </summary>
    private bool _originalPartialDrainScheduled;
    private bool _bilingualPairDrainScheduled;
    /// <summary>
    /// Incremented by ClearPendingBilingualPair; a drain captured with an older value does nothing.
    /// </summary>
    private long _bilingualPairDispatchEpoch;
    /// <summary>
    /// Sequence of the latest original-only final, used only in protection logs, where 0 stands in
    /// when it is null.
    /// </summary>
    private long? _originalFinalSequence;
    /// <summary>
    /// Stopwatch timestamp of the latest deferral of a partial; it gives the delay logged when the
    /// partial is finally applied.
    /// </summary>
    private long? _protectedPendingStartedTimestamp;
    /// <summary>
    /// Counts partials that went into a non-empty slot while protection would defer; it is reset at
    /// each final.
    /// </summary>
    private long _protectionPendingOverwriteCount;
    /// <summary>
    /// Menu currently opened from the controls; while it is open the controls panel is not
    /// collapsed.
    /// </summary>
    private ContextMenu? _activeChoiceMenu;

    public MainWindow()
    {
        // Must run first so that SubtitleView and the other named elements exist before the
        // handlers below are attached.
        InitializeComponent();
        _controlsCollapseTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(900)
        };
        // HideControls stops the timer unless a choice menu is open, in which case the timer keeps
        // ticking every 900 ms until the menu closes.
        _controlsCollapseTimer.Tick += (_, _) => HideControls();
        _placementSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _placementSaveTimer.Tick += async (_, _) =>
        {
            // Stopped before the await, so one quiet period produces exactly one save of the
            // current Left and Top.
            _placementSaveTimer.Stop();
            await ((App)Application.Current).SaveOverlayPlacementAsync(Left, Top);
        };
        // Ticks are dispatched at render priority, the same priority used by the partial drains.
        _originalFinalProtectionTimer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = OriginalFinalVisibilityProtection.MinimumVisibleDuration
        };
        _originalFinalProtectionTimer.Tick += OnOriginalFinalProtectionExpired;
        // For every rendered frame, the presenter records when that sequence became visible,
        // final-protection is updated, and the App receives a snapshot with measured line counts.
        SubtitleView.DiagnosticRendered += (_, diagnostic) =>
        {
            _subtitleBarPresenter.RecordVisible(
                diagnostic.DiagnosticSequence,
                diagnostic.VisibleAt);
            OnSubtitleViewRendered(diagnostic);
            // In bilingual mode a render where exactly one of the two rows has text is recorded as
            // one-sided, and so as a skew between the pair's two rows.
            var visualCounts = CurrentVisualLineCounts();
            if (_subtitleBarPresenter.Mode == SubtitleDisplayMode.OriginalAndTranslation)
            {
                var oneSided = (visualCounts.OriginalLines == 0)
                    != (visualCounts.TranslationLines == 0);
                _subtitleBarPresenter.RecordBilingualRender(oneSided, oneSided);
            }
            ((App)Application.Current).RecordSubtitleBarRendered(
                diagnostic,
                _subtitleBarPresenter.Snapshot(),
                visualCounts);
        };
    }

    public void ApplySettings(AppSettings settings)
    {
        // Stays set until the end so that the Left and Top writes below are not treated as user
        // moves.
        _applyingSettings = true;
        // Old appearance, width and position are read before Width is written, because the
        // keep-position branch below needs the old width to keep the centre.
        var previousAppearance = _settings.Appearance;
        var previousWidth = Width;
        var previousLeft = Left;
        var previousTop = Top;
        var appearance = settings.Appearance;
        // The mode actually shown is derived from the whole settings by SubtitleDisplayPolicy and
        // is not read directly from the chosen display mode.
        var effectiveDisplayMode = SubtitleDisplayPolicy.EffectiveMode(settings);
        // The latest text for the side no longer shown is cleared so stale text is not kept for a
        // hidden row.
        if (effectiveDisplayMode == SubtitleDisplayMode.TranslationOnly)
        {
            _latestOriginalText = null;
        }
        if (effectiveDisplayMode == SubtitleDisplayMode.OriginalOnly)
        {
            _latestTranslationText = null;
        }

        var originalFontSize
            = SettingsValidator.OriginalFontSize(appearance.SizePreset);
        var translationFontSize
            = SettingsValidator.TranslationFontSize(appearance.SizePreset);
        var workArea = SystemParameters.WorkArea;
        // Width is clamped into [640, work width − 32]; for example, a preset of 1600 on a
        // 1366-wide work area gives 1334.
        var maximumOverlayWidth = Math.Max(
            MinimumOverlayWidth,
            workArea.Width - 32);
        var overlayWidth = Math.Clamp(
            SettingsValidator.OverlayWidth(appearance.WidthPreset),
            MinimumOverlayWidth,
            maximumOverlayWidth);
        Width = overlayWidth;
        // Branding gets the available width before its settings, and the divider is shown only
        // when some branding ended up visible.
        SubtitleBarBranding.UpdateAvailableWidth(overlayWidth);
        SubtitleBarBranding.ApplySettings(settings.Branding);
        BrandStatusDivider.Visibility = SubtitleBarBranding.HasVisibleBranding
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Configure runs before RequiredBodyHeight is read below, so the height is taken after the
        // fonts and mode change.
        SubtitleView.Configure(
            SubtitleFontFamily(),
            originalFontSize,
            translationFontSize,
            effectiveDisplayMode);
        var modeChanged = _subtitleBarPresenter.Mode != effectiveDisplayMode;
        // On a mode change both pending queues are dropped, so nothing queued for the old mode is
        // drained into the new layout.
        if (modeChanged)
        {
            ClearPendingOriginalPartial();
            ClearPendingBilingualPair();
        }
        // SetMode may return a presentation to show at once for the new mode; null means there is
        // nothing to apply.
        var modePresentation = _subtitleBarPresenter.SetMode(
            effectiveDisplayMode,
            DateTimeOffset.UtcNow);
        if (modePresentation is not null)
        {
            SubtitleView.ApplyMinimal(modePresentation);
        }
        // The window's DPI scale is passed to the body measurement, and the total is rounded up to
        // whole units.
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        Height = Math.Ceiling(
            NonBodyHeight + SubtitleView.RequiredBodyHeight(dpi));

        var color = (Color)ColorConverter.ConvertFromString(appearance.BackgroundColor);
        // Opacity in 0..1 becomes the alpha byte; for example, 0.6 gives round(153) = 153.
        color.A = (byte)Math.Round(255 * appearance.BackgroundOpacity);
        OverlayBorder.Background = new SolidColorBrush(color);

        // A preset change counts only after the first placement, because the first placement
        // applies the preset anyway.
        var positionChanged = _placementInitialized
            && previousAppearance.PositionPreset != appearance.PositionPreset;
        if (!_placementInitialized)
        {
            // First placement: always centred horizontally, so a saved Left is not used; Top comes
            // from the saved value if present, otherwise from the preset.
            Left = OverlayPlacement.CenteredLeft(
                workArea.Left,
                workArea.Width,
                Width);
            // The upper clamp bound is raised to workArea.Top when the window is taller than the
            // work area, because Math.Clamp throws when max is below min.
            Top = appearance.Top.HasValue
                ? Math.Clamp(
                    appearance.Top.Value,
                    workArea.Top,
                    Math.Max(workArea.Top, workArea.Bottom - Height))
                : PositionTop(appearance.PositionPreset, workArea, Height);
        }
        else if (positionChanged)
        {
            // A new position preset re-centres the window and re-applies the preset, discarding
            // any dragged position.
            Left = OverlayPlacement.CenteredLeft(
                workArea.Left,
                workArea.Width,
                Width);
            Top = PositionTop(appearance.PositionPreset, workArea, Height);
        }
        else
        {
            // Otherwise the user's position is kept. A width change of more than half a unit keeps
            // the horizontal centre through OverlayPlacement; a smaller change only clamps Left
            // into the work area.
            Left = Math.Abs(previousWidth - overlayWidth) > 0.5
                ? OverlayPlacement.PreserveHorizontalCenter(
                    previousLeft,
                    previousWidth,
                    overlayWidth,
                    workArea.Left,
                    workArea.Width)
                : Math.Clamp(previousLeft, workArea.Left, Math.Max(workArea.Left, workArea.Right - Width));
            Top = Math.Clamp(previousTop, workArea.Top, Math.Max(workArea.Top, workArea.Bottom - Height));
        }

        // Stored before the refresh calls below, because they read _settings for the source mode
        // and the lock state.
        _settings = settings;
        _placementInitialized = true;
        LockIcon.Data = (Geometry)FindResource(settings.OverlayLocked ? "IconLock" : "IconUnlock");
        LockButton.ToolTip = LocalizationService.Get(settings.OverlayLocked ? "UnlockOverlay" : "LockOverlay");
        SelectMeetingButton.Visibility = settings.SubtitleSourceMode == SubtitleSourceMode.RemoteSubtitles
            ? Visibility.Visible
            : Visibility.Collapsed;
        OverlayRecognitionLanguageButton.IsEnabled = true;
        OverlayTranslationLanguageButton.IsEnabled = true;
        RefreshStartPauseVisual();
        RefreshBackendState();
        _applyingSettings = false;
        return;

        // Top for a preset: 32 below the work-area top, centred vertically, or otherwise 54 above
        // the bottom. For example, a work area from 0 to 1040 with height 137 gives 849 for the
        // last case.
        static double PositionTop(
            SubtitlePositionPreset preset,
            Rect workArea,
            double height)
        {
            return preset switch
            {
                SubtitlePositionPreset.Top => workArea.Top + 32,
                SubtitlePositionPreset.Center => workArea.Top + Math.Max(0, (workArea.Height - height) / 2),
                _ => workArea.Bottom - height - 54
            };
        }
    }

    public void UpdateSubtitle(BackendSubtitleEvent subtitleEvent)
    {
        // Takes the same path as QueueRawSubtitleSnapshot.
        QueueRawSubtitleSnapshot(subtitleEvent);
    }

    /// <summary>
    /// Accepts a raw subtitle snapshot and coalesces it on the UI thread.
    /// </summary>
    public void QueueRawSubtitleSnapshot(BackendSubtitleEvent subtitleEvent)
    {
        // Throws when called off the window's dispatcher thread, so every slot, flag and timer
        // below is touched only on the UI thread.
        VerifyAccess();
        QueueSubtitleBarUpdate(subtitleEvent);
    }

    private void QueueSubtitleBarUpdate(
        BackendSubtitleEvent subtitleEvent)
    {
        // Any kind other than Original is stored as translation text.
        if (subtitleEvent.Kind == BackendSubtitleKind.Original)
        {
            _latestOriginalText = subtitleEvent.Text;
        }
        else
        {
            _latestTranslationText = subtitleEvent.Text;
        }

        var now = DateTimeOffset.UtcNow;
        // Offer returns null when the event does not change the bar; the decision is logged either
        // way with a fresh snapshot and line counts.
        var update = _subtitleBarPresenter.Offer(subtitleEvent);
        ((App)Application.Current).LogSubtitleBarDecision(
            subtitleEvent,
            now,
            update is not null,
            _subtitleBarPresenter.Snapshot(),
            CurrentVisualLineCounts());
        if (update is null)
        {
            return;
        }

        // Original-only updates from the recognizer go through final-protection, bilingual pairs
        // go through their slot, and anything else is applied at once.
        if (update.Mode == SubtitleDisplayMode.OriginalOnly
            && update.Writer == SubtitleBarWriter.AsrOriginal)
        {
            QueueOriginalOnlyUpdate(update);
            return;
        }

        if (update.Mode == SubtitleDisplayMode.OriginalAndTranslation
            && update.Writer == SubtitleBarWriter.TransBilingual)
        {
            QueueBilingualPairUpdate(update);
            return;
        }

        ApplySubtitleBarUpdate(update);
    }

    private void QueueBilingualPairUpdate(
        SubtitleBarPresentationUpdate update)
    {
        // A final replaces any pending partial pair: the slot is emptied (counted as coalesced if
        // it held one) and the final is applied synchronously.
        if (update.IsFinal)
        {
            if (_bilingualPairUiSlot.Clear() is not null)
            {
                _subtitleBarPresenter.RecordBilingualPairCoalesced();
            }
            _subtitleBarPresenter.RecordBilingualPendingPairDepth(0);
            _subtitleBarPresenter.RecordBilingualPairApplied();
            ApplySubtitleBarUpdate(update);
            return;
        }

        // Offer returning true counts as a coalescing; the slot's pending count is then reported
        // as the pair depth.
        if (_bilingualPairUiSlot.Offer(update))
        {
            _subtitleBarPresenter.RecordBilingualPairCoalesced();
        }
        _subtitleBarPresenter.RecordBilingualPendingPairDepth(
            _bilingualPairUiSlot.PendingCount);
        // Only one drain is queued per burst; later pairs only go into the slot, and that single
        // drain takes whatever the slot holds when it runs.
        if (_bilingualPairDrainScheduled)
        {
            return;
        }
        _bilingualPairDrainScheduled = true;
        // The epoch is captured now, so a clear before the drain runs turns the drain into a
        // no-op.
        var epoch = _bilingualPairDispatchEpoch;
        Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
            DrainBilingualPairUiSlot(epoch));
    }

    private void DrainBilingualPairUiSlot(long epoch)
    {
        // A drain queued before a clear returns without touching the flag, which the clear has
        // already reset.
        if (epoch != _bilingualPairDispatchEpoch)
        {
            return;
        }
        _bilingualPairDrainScheduled = false;
        var update = _bilingualPairUiSlot.Take();
        // Depth is reported as 0 even when Take returns null.
        _subtitleBarPresenter.RecordBilingualPendingPairDepth(0);
        if (update is null)
        {
            return;
        }
        _subtitleBarPresenter.RecordBilingualPairApplied();
        ApplySubtitleBarUpdate(update);
    }

    private void QueueOriginalOnlyUpdate(SubtitleBarPresentationUpdate update)
    {
        // Final path: the final is never deferred; it replaces any pending partial and restarts
        // the protection for its own sequence.
        if (update.IsFinal)
        {
            // Logs that a final arrived while a partial was still held back by the previous
            // final's protection.
            if (_originalPartialUiSlot.PendingCount > 0
                && _originalFinalProtection.ShouldDeferPartial(true))
            {
                ((App)Application.Current).LogOriginalFinalProtection(
                    "ProtectionInterruptedByFinal",
                    _originalFinalSequence ?? 0,
                    _originalFinalProtection.VisibleDuration().TotalMilliseconds,
                    _originalPartialUiSlot.PendingCount,
                    _protectionPendingOverwriteCount,
                    0);
            }
            // Any pending partial is dropped and counted as coalesced, and the running expiry
            // timer is cancelled.
            if (_originalPartialUiSlot.Clear() is not null)
            {
                _subtitleBarPresenter.RecordOriginalPartialCoalesced();
            }
            _subtitleBarPresenter.RecordPendingUiUpdateCount(0);
            CancelOriginalFinalProtectionTimer();
            _protectedPendingStartedTimestamp = null;
            _originalFinalSequence = update.Sequence;
            _protectionPendingOverwriteCount = 0;
            // Expiry cannot be scheduled while the protection is awaiting a render, so the
            // minimum-visible countdown starts only through the render callback.
            _originalFinalProtection.BeginFinal(update.Sequence);
            ((App)Application.Current).LogOriginalFinalProtection(
                "FinalAwaitingRender",
                update.Sequence,
                0,
                0,
                _protectionPendingOverwriteCount,
                0);
            ApplySubtitleBarUpdate(update);
            return;
        }

        // Partial path: the update goes into the slot, and the overwrite counter grows only when
        // Offer reports true while protection, asked as if eviction were needed, would defer.
        if (_originalPartialUiSlot.Offer(update))
        {
            _subtitleBarPresenter.RecordOriginalPartialCoalesced();
            if (_originalFinalProtection.ShouldDeferPartial(true))
            {
                _protectionPendingOverwriteCount++;
            }
        }
        _subtitleBarPresenter.RecordPendingUiUpdateCount(
            _originalPartialUiSlot.PendingCount);
        if (_originalPartialDrainScheduled)
        {
            return;
        }
        // One drain per burst, queued at render priority.
        _originalPartialDrainScheduled = true;
        Dispatcher.BeginInvoke(
            DispatcherPriority.Render,
            DrainOriginalPartialUiSlot);
    }

    private void DrainOriginalPartialUiSlot()
    {
        // Cleared first so that a partial arriving after this point can queue a new drain.
        _originalPartialDrainScheduled = false;
        // Peek rather than Take: a deferred partial must stay in the slot for the timer or the
        // render callback to apply later.
        var update = _originalPartialUiSlot.Peek();
        if (update is null)
        {
            return;
        }

        // Whether showing this partial would push out committed original text is passed to the
        // protection, which decides on deferral.
        var requiresEviction
            = !SubtitleView.CanDisplayOriginalPartialWithoutEviction(
                update.Original);
        if (_originalFinalProtection.ShouldDeferPartial(requiresEviction))
        {
            // Deferral: the start time is restamped, the depth is reported as 1, expiry is
            // scheduled and a frame is captured, while the partial stays in the slot.
            _protectedPendingStartedTimestamp = Stopwatch.GetTimestamp();
            _subtitleBarPresenter.RecordPendingUiUpdateCount(1);
            ScheduleOriginalFinalProtectionExpiration();
            ((App)Application.Current).LogOriginalFinalProtection(
                "PartialPending",
                _originalFinalSequence ?? 0,
                _originalFinalProtection.VisibleDuration().TotalMilliseconds,
                1,
                _protectionPendingOverwriteCount,
                0);
            ((App)Application.Current).CaptureOriginalProtectionFrame(
                "02-partial-pending",
                _originalFinalSequence ?? 0);
            return;
        }
        // No deferral: the partial leaves the slot and is applied now.
        _originalPartialUiSlot.Take();
        _subtitleBarPresenter.RecordPendingUiUpdateCount(0);
        _subtitleBarPresenter.RecordOriginalPartialApplied();
        ApplySubtitleBarUpdate(update);
    }

    private void OnSubtitleViewRendered(SubtitleBarRenderDiagnostic diagnostic)
    {
        // Continues only when the protection accepts this render's sequence.
        if (!_originalFinalProtection.RecordRendered(
                diagnostic.DiagnosticSequence))
        {
            return;
        }
        // Falls back to the diagnostic's own sequence when no final sequence is stored.
        var sequence = _originalFinalSequence ?? diagnostic.DiagnosticSequence;
        ((App)Application.Current).LogOriginalFinalProtection(
            "FinalRendered",
            sequence,
            0,
            _originalPartialUiSlot.PendingCount,
            _protectionPendingOverwriteCount,
            0);
        // Capture is queued at ContextIdle, below render priority, so it runs after the pending
        // layout and render work.
        Dispatcher.BeginInvoke(
            DispatcherPriority.ContextIdle,
            () => ((App)Application.Current)
                .CaptureOriginalProtectionFrame("01-final-rendered", sequence));
        // A partial already waiting can now get its countdown, since the final has rendered.
        if (_originalPartialUiSlot.PendingCount > 0)
        {
            ScheduleOriginalFinalProtectionExpiration();
        }
    }

    private void ScheduleOriginalFinalProtectionExpiration()
    {
        // No countdown before the final has rendered; OnSubtitleViewRendered calls back here after
        // it renders.
        if (_originalFinalProtection.IsAwaitingRender)
        {
            return;
        }
        var remaining = _originalFinalProtection.Remaining();
        // The minimum time has already passed, so the drain runs at once and asks the protection
        // again instead of forcing the apply.
        if (remaining <= TimeSpan.Zero)
        {
            DrainOriginalPartialUiSlot();
            return;
        }
        // Restarted with exactly the time left; for example, if 300 ms remain, the tick comes once
        // after 300 ms.
        _originalFinalProtectionTimer.Stop();
        _originalFinalProtectionTimer.Interval = remaining;
        _originalFinalProtectionTimer.Start();
    }

    private void OnOriginalFinalProtectionExpired(object? sender, EventArgs e)
    {
        // Stopped first so the tick acts once for each scheduling.
        _originalFinalProtectionTimer.Stop();
        // Once protection time is over, the pending partial is taken and applied without the
        // eviction check.
        var pending = _originalPartialUiSlot.Take();
        _subtitleBarPresenter.RecordPendingUiUpdateCount(0);
        if (pending is null)
        {
            return;
        }
        var visibilityMs
            = _originalFinalProtection.VisibleDuration().TotalMilliseconds;
        // Delay is the time since the partial was last deferred, or 0 when no deferral time is
        // stored.
        var delayMs = _protectedPendingStartedTimestamp is { } started
            ? Stopwatch.GetElapsedTime(started).TotalMilliseconds
            : 0;
        ((App)Application.Current).CaptureOriginalProtectionFrame(
            "03-protection-expired",
            _originalFinalSequence ?? 0);
        _subtitleBarPresenter.RecordOriginalPartialApplied();
        ApplySubtitleBarUpdate(pending);
        ((App)Application.Current).LogOriginalFinalProtection(
            "PendingPartialApplied",
            _originalFinalSequence ?? 0,
            visibilityMs,
            0,
            _protectionPendingOverwriteCount,
            delayMs);
        _protectedPendingStartedTimestamp = null;
        // Queued at ContextIdle so the capture follows the render of the applied partial.
        Dispatcher.BeginInvoke(
            DispatcherPriority.ContextIdle,
            () => ((App)Application.Current)
                .CaptureOriginalProtectionFrame(
                    "04-latest-partial-visible",
                    _originalFinalSequence ?? 0));
    }

    private void CancelOriginalFinalProtectionTimer()
    {
        _originalFinalProtectionTimer.Stop();
    }

    private void ApplySubtitleBarUpdate(
        SubtitleBarPresentationUpdate update)
    {
        var uiStartedAt = DateTimeOffset.UtcNow;
        // Comparing the committed segment count before and after the apply shows when a non-final
        // original partial pushed committed text out; that case is logged as an eviction.
        var committedBeforeApply
            = SubtitleView.OriginalCommittedSegmentCountForDiagnostics;
        SubtitleView.ApplyMinimal(update);
        var uiFinishedAt = DateTimeOffset.UtcNow;
        if (!update.IsFinal
            && update.Mode == SubtitleDisplayMode.OriginalOnly
            && update.Writer == SubtitleBarWriter.AsrOriginal
            && SubtitleView.OriginalCommittedSegmentCountForDiagnostics
                < committedBeforeApply)
        {
            ((App)Application.Current).LogOriginalFinalProtection(
                "FinalEvictedByPartialCapacity",
                _originalFinalSequence ?? 0,
                _originalFinalProtection.VisibleDuration().TotalMilliseconds,
                _originalPartialUiSlot.PendingCount,
                _protectionPendingOverwriteCount,
                0);
        }
        ((App)Application.Current).LogSubtitleBarStage(
            update,
            uiStartedAt,
            uiFinishedAt,
            _subtitleBarPresenter.Snapshot());
    }

    private void ClearPendingOriginalPartial()
    {
        // Resets the whole original-only pipeline; a drain already queued finds the slot empty and
        // only clears its flag.
        CancelOriginalFinalProtectionTimer();
        _originalPartialUiSlot.Clear();
        _originalFinalProtection.Clear();
        _originalFinalSequence = null;
        _protectedPendingStartedTimestamp = null;
        _subtitleBarPresenter.RecordPendingUiUpdateCount(0);
    }

    private void ClearPendingBilingualPair()
    {
        // The epoch bump disowns any queued drain, and the flag is reset here because that drain
        // returns before it would reset it.
        _bilingualPairDispatchEpoch++;
        _bilingualPairDrainScheduled = false;
        _bilingualPairUiSlot.Clear();
        _subtitleBarPresenter.RecordBilingualPendingPairDepth(0);
    }

    /// <summary>
    /// Read-only diagnostic views for the App; the two presenter properties return the same kind of
    /// snapshot.
    /// </summary>
    internal SubtitleFinalTransitionDiagnosticSnapshot
        SubtitleFinalTransitionDiagnostics
            => SubtitleView.FinalTransitionDiagnostics;

    internal SubtitleBarPresenterSnapshot SubtitleBarDiagnostics
        => _subtitleBarPresenter.Snapshot();

    internal SubtitleBarAnimationDiagnosticSnapshot SubtitleBarAnimationDiagnostics
        => SubtitleView.AnimationDiagnostics;

    internal SubtitleBarPresenterSnapshot SubtitleBarFreshnessDiagnostics
        => _subtitleBarPresenter.Snapshot();

    private (int OriginalLines, int TranslationLines) CurrentVisualLineCounts()
    {
        // Width and DPI are floored at 1, so measuring before layout (ActualWidth 0) still uses a
        // positive width.
        var width = Math.Max(1, SubtitleView.ActualWidth);
        var dpi = Math.Max(
            1,
            VisualTreeHelper.GetDpi(SubtitleView).PixelsPerDip);
        // Each count is the number of measured rows with non-blank text for that kind.
        var original = SubtitleView
            .MeasureRowsForTest(BackendSubtitleKind.Original, width, dpi)
            .Count(row => !string.IsNullOrWhiteSpace(row.Text));
        var translation = SubtitleView
            .MeasureRowsForTest(BackendSubtitleKind.Translation, width, dpi)
            .Count(row => !string.IsNullOrWhiteSpace(row.Text));
        return (original, translation);
    }

    public void UpdateBackendState(BackendSessionState state)
    {
        _backendState = state;
        // Cleared so the new state's default tooltip shows. Session end wipes everything including
        // the latest texts, while disconnect and reconnect drop only pending and transient
        // content.
        _backendMessageKey = null;
        if (state == BackendSessionState.SessionEnded)
        {
            ClearAllSubtitleState();
        }
        else if (state is BackendSessionState.Disconnected or BackendSessionState.Reconnecting)
        {
            ClearTransientSubtitles();
        }
        RefreshStartPauseVisual();
        RefreshBackendState();
    }

    public void UpdateBackendFailure(string messageKey)
    {
        // Unlike UpdateBackendState, the given key is kept and overrides the failure tooltip.
        _backendState = BackendSessionState.Failed;
        _backendMessageKey = messageKey;
        ClearTransientSubtitles();
        RefreshStartPauseVisual();
        RefreshBackendState();
    }

    public void UpdateRecognitionNotice(string messageKey)
    {
        // Only the tooltip key changes; state and subtitles are untouched.
        _backendMessageKey = messageKey;
        RefreshBackendState();
    }

    public void ClearTransientSubtitles()
    {
        // Pending queues are cleared first so that no queued drain applies into the cleared view.
        ClearPendingOriginalPartial();
        ClearPendingBilingualPair();
        _subtitleBarPresenter.ClearTransient();
        SubtitleView.ClearTransientState();
    }

    public void ClearAllSubtitles()
    {
        ClearAllSubtitleState();
    }

    private void ClearAllSubtitleState()
    {
        ClearPendingOriginalPartial();
        ClearPendingBilingualPair();
        _latestOriginalText = null;
        _latestTranslationText = null;
        _subtitleBarPresenter.Clear();
        SubtitleView.ClearAll();
    }

    internal void ShowControlsForAcceptance()
    {
        ControlsPanel.Visibility = Visibility.Visible;
    }

    internal void ShowBilingualContentForAcceptance()
    {
        SubtitleView.SetBilingual(true);
    }

    /// <summary>
    /// Fixed layout for acceptance checks: width from the preset without clamping, preset fonts,
    /// fixed sample rows, and height from the same formula as ApplySettings. Placement and
    /// presenter state are not touched.
    /// </summary>
    internal void ConfigureFixedAcceptance(
        SubtitleSizePreset sizePreset,
        SubtitleWidthPreset widthPreset,
        bool bilingual,
        bool partial)
    {
        Width = SettingsValidator.OverlayWidth(widthPreset);
        SubtitleView.Configure(
            SubtitleFontFamily(),
            SettingsValidator.OriginalFontSize(sizePreset),
            SettingsValidator.TranslationFontSize(sizePreset),
            bilingual ? SubtitleDisplayMode.OriginalAndTranslation : SubtitleDisplayMode.OriginalOnly);
        SubtitleView.SetAcceptanceRows(
            "公司内部单语实时字幕稳定性验收测试。",
            "这是第二句话，必须先使用第一行剩余空间，放不下的文字再自然换到第二行。",
            bilingual ? "Previous translated line" : null,
            bilingual
                ? "This longer translated sentence wraps automatically and keeps the newest two complete visual lines without ellipsis."
                : null,
            partial);
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        Height = Math.Ceiling(NonBodyHeight + SubtitleView.RequiredBodyHeight(dpi));
    }

    public void UpdateAudioCaptureState(AudioCaptureState state)
    {
        // The capture state is passed directly so the icon does not depend on the App's flag; a
        // denied permission is shown as disconnected and clears transient subtitles.
        RefreshStartPauseVisual(state == AudioCaptureState.Capturing);
        if (state == AudioCaptureState.PermissionDenied)
        {
            _backendState = BackendSessionState.Disconnected;
            ClearTransientSubtitles();
            RefreshBackendState();
        }
    }

    public void UpdateAudioCaptureStatus(AudioCaptureStatus status)
    {
        UpdateAudioCaptureState(status.State);
        // While silence substitution is in use and permission is not denied, the status's own key
        // becomes the tooltip.
        if (status.UsingSilenceSubstitution && status.State != AudioCaptureState.PermissionDenied)
        {
            _backendMessageKey = status.MessageKey;
            RefreshBackendState();
            return;
        }

        // Otherwise only the two audio status keys are removed, so an unrelated notice or failure
        // key stays.
        if (string.Equals(_backendMessageKey, "AudioStatusSendingSilence", StringComparison.Ordinal) ||
            string.Equals(_backendMessageKey, "AudioStatusRestarting", StringComparison.Ordinal))
        {
            _backendMessageKey = null;
            RefreshBackendState();
        }
    }

    public void RefreshLocalization()
    {
        // Re-reads every localized string after a language change.
        LockButton.ToolTip = LocalizationService.Get(_settings.OverlayLocked
            ? "UnlockOverlay"
            : "LockOverlay");
        RefreshStartPauseVisual();
        SelectMeetingButton.ToolTip = LocalizationService.Get(
            _selectedMeetingTitle is null ? "SelectMeeting" : "ChangeMeeting");
        RefreshBackendState();
    }

    public void SelectRemoteMeeting(string title, bool uiPreview)
    {
        _selectedMeetingTitle = title;
        // uiPreview marks a selection that shows as a preview and never counts as running.
        _meetingUiPreview = uiPreview;
        SelectMeetingButton.ToolTip = LocalizationService.Get("ChangeMeeting");
        RefreshStartPauseVisual();
        RefreshBackendState();
    }

    public void ClearRemoteMeeting()
    {
        _selectedMeetingTitle = null;
        _meetingUiPreview = false;
        SelectMeetingButton.ToolTip = LocalizationService.Get("SelectMeeting");
        RefreshStartPauseVisual();
        RefreshBackendState();
    }

    private void RefreshStartPauseVisual(bool? localAudioRunning = null)
    {
        // Remote mode: running only for a non-preview selected meeting while connecting,
        // connected, recognizing, keep-alive or reconnecting. Local mode: the argument if given,
        // otherwise the App's capture flag.
        var running = _settings.SubtitleSourceMode == SubtitleSourceMode.RemoteSubtitles
            ? !_meetingUiPreview
                && _selectedMeetingTitle is not null
                && _backendState is
                    BackendSessionState.Connected or
                    BackendSessionState.Recognizing or
                    BackendSessionState.KeepAlive or
                    BackendSessionState.Connecting or
                    BackendSessionState.Reconnecting
            : localAudioRunning
                ?? ((App)Application.Current).IsAudioCapturing;
        StartPauseIcon.Data = (Geometry)FindResource(running ? "IconPause" : "IconPlay");
        StartPauseButton.ToolTip = LocalizationService.Get(running ? "PauseRecognition" : "StartRecognition");
    }

    private void RefreshBackendState()
    {
        // Status brush colour used for every connected-style state in both modes.
        var active = ((SolidColorBrush)FindResource("ConnectedStatusBrush")).Color;
        if (_settings.SubtitleSourceMode == SubtitleSourceMode.RemoteSubtitles)
        {
            string titleKey;
            string detailKey;
            Color dotColor;
            // Remote mode: meeting selection decides first, then backend state; any unlisted state
            // shows as disconnected.
            if (_selectedMeetingTitle is null)
            {
                titleKey = "NoMeetingSelected";
                detailKey = "NoMeetingSelected";
                dotColor = Color.FromRgb(148, 163, 184);
            }
            else if (_meetingUiPreview)
            {
                titleKey = detailKey = "MeetingUiPreview";
                dotColor = Color.FromRgb(34, 197, 135);
            }
            else
            {
                (titleKey, detailKey, dotColor) = _backendState switch
                {
                    BackendSessionState.Connected or BackendSessionState.Recognizing
                        => ("MeetingConnected", "MeetingConnected", active),
                    BackendSessionState.Connecting
                        => ("RemoteTranscriptConnecting", "RemoteTranscriptConnecting", Color.FromRgb(245, 190, 60)),
                    BackendSessionState.Reconnecting
                        => ("RemoteTranscriptReconnecting", "RemoteTranscriptReconnecting", Color.FromRgb(245, 190, 60)),
                    BackendSessionState.Failed
                        => ("RemoteTranscriptConnectionFailed", "RemoteTranscriptConnectionFailed", Color.FromRgb(239, 86, 105)),
                    _ => ("RemoteTranscriptDisconnected", "RemoteTranscriptDisconnected", Color.FromRgb(148, 163, 184))
                };
            }
            StateText.Text = LocalizationService.Get(titleKey);
            // A set message key wins over the state's detail key for the tooltip, and the dot
            // shares the same tooltip.
            StateText.ToolTip = LocalizationService.Get(_backendMessageKey ?? detailKey);
            StateDot.ToolTip = StateText.ToolTip;
            MeetingTitleText.Text = _selectedMeetingTitle ?? string.Empty;
            MeetingTitleSeparator.Visibility = _selectedMeetingTitle is null
                ? Visibility.Collapsed
                : Visibility.Visible;
            MeetingTitleText.Visibility = _selectedMeetingTitle is null
                ? Visibility.Collapsed
                : Visibility.Visible;
            StateDot.Fill = new SolidColorBrush(dotColor);
            return;
        }
        MeetingTitleSeparator.Visibility = Visibility.Collapsed;
        MeetingTitleText.Visibility = Visibility.Collapsed;
        // Local mode: the not-configured key overrides whatever the state is.
        if (string.Equals(_backendMessageKey, "RecognitionServerNotConfigured", StringComparison.Ordinal))
        {
            StateText.Text = LocalizationService.Get("OverlayStatusNotConfigured");
            StateText.ToolTip = LocalizationService.Get("RecognitionServerNotConfigured");
            StateDot.ToolTip = StateText.ToolTip;
            StateDot.Fill = new SolidColorBrush(Color.FromRgb(245, 190, 60));
            return;
        }
        // Any state not listed, such as a paused or ended session, shows as paused with a grey
        // dot.
        var (stateTitleKey, stateDetailKey, stateDotColor) = _backendState switch
        {
            BackendSessionState.Connected or BackendSessionState.Recognizing
                or BackendSessionState.ActiveCapturing or BackendSessionState.Finalizing
                => ("OverlayStatusConnected", "RecognitionConnected", active),
            BackendSessionState.Connecting or BackendSessionState.Reconnecting
                => ("OverlayStatusConnecting", "RecognitionConnecting", Color.FromRgb(245, 190, 60)),
            BackendSessionState.Failed
                => ("OverlayStatusFailed", "RecognitionError", Color.FromRgb(239, 86, 105)),
            BackendSessionState.RecognitionServerNotConfigured
                => ("OverlayStatusNotConfigured", "RecognitionServerNotConfigured", Color.FromRgb(245, 190, 60)),
            BackendSessionState.UnsupportedLanguage
                => ("OverlayStatusFailed", "UnsupportedOfficialSpeechLanguage", Color.FromRgb(239, 86, 105)),
            _ => ("OverlayStatusPaused", "RecognitionPaused", Color.FromRgb(148, 163, 184))
        };
        var toolTipKey = _backendMessageKey ?? stateDetailKey;
        StateText.Text = LocalizationService.Get(stateTitleKey);
        StateText.ToolTip = LocalizationService.Get(toolTipKey);
        StateDot.ToolTip = LocalizationService.Get(toolTipKey);
        StateDot.Fill = new SolidColorBrush(stateDotColor);
    }

    private void OnOverlayMouseEnter(object sender, MouseEventArgs e)
    {
        _controlsCollapseTimer.Stop();
        ControlsPanel.Visibility = Visibility.Visible;
    }

    private void OnOverlayMouseLeave(object sender, MouseEventArgs e)
    {
        // An open choice menu keeps the controls visible; otherwise the collapse countdown
        // restarts from zero.
        if (_activeChoiceMenu?.IsOpen == true)
        {
            return;
        }
        _controlsCollapseTimer.Stop();
        _controlsCollapseTimer.Start();
    }

    private void OnControlsMouseEnter(object sender, MouseEventArgs e)
    {
        _controlsCollapseTimer.Stop();
    }

    private void OnControlsMouseLeave(object sender, MouseEventArgs e)
    {
        // Leaving the controls behaves exactly like leaving the overlay.
        OnOverlayMouseLeave(sender, e);
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }
        // Escape first closes an open choice menu, and only a second Escape hides the controls.
        if (_activeChoiceMenu?.IsOpen == true)
        {
            CloseActiveChoiceMenu();
            e.Handled = true;
            return;
        }
        HideControls();
        e.Handled = true;
    }

    private void OnOverlayBlankClick(object sender, MouseButtonEventArgs e)
    {
        // Collapses at once, without the delay and without checking for an open menu.
        if (ControlsPanel.Visibility == Visibility.Visible)
        {
            ControlsPanel.Visibility = Visibility.Collapsed;
        }
    }

    private void HideControls()
    {
        // Does nothing while a menu is open, so the controls stay visible until the menu closes.
        if (_activeChoiceMenu?.IsOpen == true)
        {
            return;
        }
        _controlsCollapseTimer.Stop();
        ControlsPanel.Visibility = Visibility.Collapsed;
    }

    private void OnDragRequested(object sender, MouseButtonEventArgs e)
    {
        if (_settings.OverlayLocked || e.ButtonState != MouseButtonState.Pressed)
        {
            return;
        }
        // DragMove returns when the button is released, so Left and Top read afterwards are the
        // final position; they are kept in memory at once and saved after the debounce.
        DragMove();
        _settings = _settings with
        {
            Appearance = _settings.Appearance with { Left = Left, Top = Top }
        };
        ((App)Application.Current).UpdateOverlayPlacementInMemory(Left, Top);
        _placementSaveTimer.Stop();
        _placementSaveTimer.Start();
    }

    private void OnLocationChanged(object? sender, EventArgs e)
    {
        // Moves made by ApplySettings or before loading are ignored; any other move, including one
        // during DragMove, restarts the debounce.
        if (_applyingSettings || !IsLoaded)
        {
            return;
        }
        _placementSaveTimer.Stop();
        _placementSaveTimer.Start();
    }

    private static FontFamily SubtitleFontFamily()
    {
        return SubtitleTypography.FontFamily();
    }

    private async void OnStartPauseClick(object sender, RoutedEventArgs e)
    {
        await ((App)Application.Current).ToggleRecognitionAsync();
    }

    private async void OnSelectMeetingClick(object sender, RoutedEventArgs e)
    {
        await ((App)Application.Current).OpenMeetingSelectionAsync();
    }

    private void OnOverlayFontSizeClick(object sender, RoutedEventArgs e)
    {
        // Five size presets with the stored one checked; each choice saves through
        // SaveOverlayChoiceAsync.
        ShowChoiceMenu((Button)sender, new object[]
        {
            Choice(
                "PresetExtraSmall",
                _settings.Appearance.SizePreset == SubtitleSizePreset.ExtraSmall,
                true,
                () => SaveOverlayChoiceAsync(size: SubtitleSizePreset.ExtraSmall)),
            Choice(
                "PresetSmaller",
                _settings.Appearance.SizePreset == SubtitleSizePreset.Smaller,
                true,
                () => SaveOverlayChoiceAsync(size: SubtitleSizePreset.Smaller)),
            Choice(
                "PresetSmall",
                _settings.Appearance.SizePreset == SubtitleSizePreset.Small,
                true,
                () => SaveOverlayChoiceAsync(size: SubtitleSizePreset.Small)),
            Choice(
                "PresetMedium",
                _settings.Appearance.SizePreset == SubtitleSizePreset.Medium,
                true,
                () => SaveOverlayChoiceAsync(size: SubtitleSizePreset.Medium)),
            Choice(
                "PresetLarge",
                _settings.Appearance.SizePreset == SubtitleSizePreset.Large,
                true,
                () => SaveOverlayChoiceAsync(size: SubtitleSizePreset.Large))
        });
    }

    private void OnOverlayBackgroundOpacityClick(
        object sender,
        RoutedEventArgs e)
    {
        // Fixed opacity steps from 10 to 100 percent.
        ShowChoiceMenu((Button)sender, new object[]
        {
            OverlayOpacityChoice(0.10),
            OverlayOpacityChoice(0.40),
            OverlayOpacityChoice(0.60),
            OverlayOpacityChoice(0.80),
            OverlayOpacityChoice(0.90),
            OverlayOpacityChoice(1.00)
        });
    }

    private MenuItem OverlayOpacityChoice(double opacity)
    {
        // Header formatted as a whole percentage in the current culture; checked when the stored
        // opacity is within 0.005 of the step, so a stored 0.6001 still marks the 0.60 item.
        var item = new MenuItem
        {
            Header = opacity.ToString("P0", CultureInfo.CurrentCulture),
            IsCheckable = true,
            IsChecked = Math.Abs(
                _settings.Appearance.BackgroundOpacity - opacity) < 0.005
        };
        item.Click += async (_, _) =>
        {
            await SaveOverlayChoiceAsync(opacity: opacity);
        };
        return item;
    }

    private void OnOverlaySubtitleDisplayModeClick(object sender, RoutedEventArgs e)
    {
        // Checks the stored display mode, which can differ from the effective mode ApplySettings
        // shows.
        ShowChoiceMenu((Button)sender, new object[]
        {
            Choice(
                "SubtitleDisplayOriginalOnly",
                _settings.SubtitleDisplayMode == SubtitleDisplayMode.OriginalOnly,
                true,
                () => SaveOverlayChoiceAsync(
                    displayMode: SubtitleDisplayMode.OriginalOnly)),
            Choice(
                "SubtitleDisplayBilingual",
                _settings.SubtitleDisplayMode == SubtitleDisplayMode.OriginalAndTranslation,
                true,
                () => SaveOverlayChoiceAsync(
                    displayMode: SubtitleDisplayMode.OriginalAndTranslation)),
            Choice(
                "SubtitleDisplayTranslationOnly",
                _settings.SubtitleDisplayMode == SubtitleDisplayMode.TranslationOnly,
                true,
                () => SaveOverlayChoiceAsync(
                    displayMode: SubtitleDisplayMode.TranslationOnly))
        });
    }

    private void OnOverlayRecognitionLanguageClick(object sender, RoutedEventArgs e)
    {
        ShowChoiceMenu((Button)sender, LanguageChoices(recognition: true));
    }

    private void OnOverlayTranslationLanguageClick(object sender, RoutedEventArgs e)
    {
        ShowChoiceMenu((Button)sender, LanguageChoices(recognition: false));
    }

    private MenuItem[] LanguageChoices(bool recognition)
    {
        // Recognition offers zh, en and de; translation adds none, which also takes the
        // TranslationNone label.
        return (recognition ? new[] { "zh", "en", "de" } : new[] { "none", "zh", "en", "de" })
            .Select(value =>
            {
                var labelKey = value switch
                {
                    "zh" => "LanguageChinese",
                    "en" => "LanguageEnglish",
                    "de" => "LanguageGerman",
                    _ => "TranslationNone"
                };
                var selected = string.Equals(
                    recognition ? _settings.RecognitionLanguage : _settings.TranslationTargetLanguage,
                    value,
                    StringComparison.Ordinal);
                // Recognition items are enabled per language by the license. Translation items
                // depend on the license and the current recognition language rather than on the
                // target, and none is always enabled.
                var enabled = recognition
                    ? LicenseAccessPolicy.CanUseRecognition(_settings.License, value)
                    : value == "none" || LicenseAccessPolicy.CanUseTranslation(
                        _settings.License,
                        _settings.RecognitionLanguage);
                return Choice(labelKey, selected, enabled, () => SaveLanguageChoiceAsync(recognition, value));
            })
            .ToArray();
    }

    private async Task SaveOverlayChoiceAsync(
        SubtitleSizePreset? size = null,
        double? opacity = null,
        SubtitleDisplayMode? displayMode = null)
    {
        // Starts from the current settings and applies only the given changes; the window itself
        // is not touched here, only the App's save receives the result.
        var settings = _settings;
        if (size is { } selectedSize)
        {
            settings = SubtitleBarQuickSettings.WithSize(settings, selectedSize);
        }
        if (opacity is { } selectedOpacity)
        {
            settings = SubtitleBarQuickSettings.WithBackgroundOpacity(
                settings,
                selectedOpacity);
        }
        if (displayMode is { } selectedDisplayMode)
        {
            settings = SubtitleBarQuickSettings.WithDisplayMode(
                settings,
                selectedDisplayMode);
        }
        await ((App)Application.Current).SaveSettingsAsync(settings);
    }

    private static async Task SaveLanguageChoiceAsync(bool recognition, string value)
    {
        var app = (App)Application.Current;
        // Recognition and translation updates go to separate App methods.
        if (recognition)
        {
            await app.UpdateRecognitionLanguageAsync(value);
            return;
        }
        await app.UpdateTranslationLanguageAsync(value);
    }

    private static MenuItem Choice(string headerKey, bool selected, bool enabled, Func<Task> action)
    {
        // Disabled items still show whether they are the current choice.
        var item = new MenuItem
        {
            Header = LocalizationService.Get(headerKey),
            IsCheckable = true,
            IsChecked = selected,
            IsEnabled = enabled
        };
        item.Click += async (_, _) => await action();
        return item;
    }

    private void ShowChoiceMenu(Button button, IEnumerable<object> choices)
    {
        // Keeps the controls open while the menu is shown below its button.
        _controlsCollapseTimer.Stop();
        ControlsPanel.Visibility = Visibility.Visible;
        var menu = new ContextMenu
        {
            PlacementTarget = button,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
        };
        foreach (var choice in choices)
        {
            menu.Items.Add(choice);
        }
        menu.Closed += (_, _) =>
        {
            // A menu that has already been replaced or closed through CloseActiveChoiceMenu is no
            // longer active, so it must not restart the countdown.
            if (_activeChoiceMenu != menu)
            {
                return;
            }
            _activeChoiceMenu = null;
            _controlsCollapseTimer.Stop();
            _controlsCollapseTimer.Start();
        };
        // The new menu becomes active before the previous one closes, so the previous menu's
        // Closed handler sees it is stale and skips.
        var previous = _activeChoiceMenu;
        _activeChoiceMenu = menu;
        if (previous?.IsOpen == true)
        {
            previous.IsOpen = false;
        }
        menu.IsOpen = true;
    }

    private void CloseActiveChoiceMenu()
    {
        var menu = _activeChoiceMenu;
        // Cleared before closing so the menu's Closed handler skips; the countdown restarts here
        // instead.
        _activeChoiceMenu = null;
        if (menu?.IsOpen == true)
        {
            menu.IsOpen = false;
        }
        _controlsCollapseTimer.Stop();
        _controlsCollapseTimer.Start();
    }

    private void OnSettingsClick(object sender, RoutedEventArgs e)
    {
        ((App)Application.Current).OpenSettings();
    }

    private async void OnLockClick(object sender, RoutedEventArgs e)
    {
        await ((App)Application.Current).SetOverlayLockedAsync(!_settings.OverlayLocked);
    }

    private void OnMinimizeClick(object sender, RoutedEventArgs e)
    {
        ((App)Application.Current).MinimizeOverlayToTray();
    }

    internal bool IsMeetingSelectionVisibleForTest =>
        SelectMeetingButton.Visibility == Visibility.Visible;
    internal string? SelectedMeetingTitle => _selectedMeetingTitle;
    internal TextTrimming MeetingTitleTrimmingForTest =>
        MeetingTitleText.TextTrimming;
    /// <summary>
    /// Subtitle view bounds in window coordinates.
    /// </summary>
    internal Rect SubtitleContentGeometryForTest => new(
        SubtitleView.TranslatePoint(new Point(0, 0), this),
        SubtitleView.RenderSize);

    protected override void OnClosing(CancelEventArgs e)
    {
        // During App exit, menus and timers are stopped and the close proceeds.
        if (Application.Current is App { IsExiting: true })
        {
            CloseActiveChoiceMenu();
            _controlsCollapseTimer.Stop();
            _placementSaveTimer.Stop();
            base.OnClosing(e);
            return;
        }

        // Any other close is cancelled and the window is only hidden, so its state and timers
        // remain for when it is shown again.
        e.Cancel = true;
        Hide();
    }
}
