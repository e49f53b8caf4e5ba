/*
 * Turns paced subtitle events into the large interpretation screen's live view and meeting record,
 * and keeps its window controls, status and geometry in step with settings and backend state. Each
 * event goes to the composer, which returns a change; Present shows that change at once, or parks
 * it behind the hold timer while a just-completed current group is still being read. The live view
 * draws the current group's rows through the two tracks and fills the history with as many whole
 * groups as fit above it. The meeting record is rebuilt from the composer's transcript through the
 * stabilizer and paragraph composer, and existing paragraph views are reused by index. The history
 * slide and the record scroll are both driven from CompositionTarget.Rendering, which is hooked
 * only while one of them runs, and window geometry is saved through the App after a 400 ms pause
 * and never while in full screen.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PCSubtitle.App.Controls;
using PCSubtitle.App.Services;
using PCSubtitle.Core.Models;
using PCSubtitle.Core.Subtitles;

namespace PCSubtitle.App;

/// <summary>
/// The large interpretation screen. It shows either the live view (closed history groups above the
/// current group) or the meeting record, both built from the paced subtitle events.
/// </summary>
public partial class InterpretationScreenWindow : Window
{
    /// <summary>
    /// A new entry joins the current group only while each shown side still fits in this many lines.
    /// </summary>
    private const int CurrentGroupMaximumLines = 2;
    /// <summary>
    /// Only the newest this many history groups are built and measured, so older groups never reach
    /// the screen even when there is room for them.
    /// </summary>
    private const int HistoryGroupsMeasured = 40;
    /// <summary>
    /// History text uses 72% of the current group's font size; for example, a 40 px current font
    /// gives 28.8 px history text.
    /// </summary>
    private const double HistoryFontScale = 0.72;
    /// <summary>
    /// Preset window sizes, which ApplySizeMode clips to the work area.
    /// </summary>
    private static readonly Size StandardSize = new(1280, 720);
    private static readonly Size LargeSize = new(1600, 900);

    /// <summary>
    /// Holds the transcript and the current and history groups; Push, Clear and ClearTransient each
    /// return the change that Present is to show.
    /// </summary>
    private readonly InterpretationDisplayComposer _composer = new();
    /// <summary>
    /// Projects transcript entries before they are grouped into paragraphs; only ClearAllSubtitles
    /// resets it.
    /// </summary>
    private readonly InterpretationMeetingRecordPartialStabilizer _stabilizer = new();
    /// <summary>
    /// Decides whether the meeting record follows the newest paragraph, and supplies the
    /// pending-entry count shown on the return button.
    /// </summary>
    private readonly InterpretationMeetingRecordFollowState _follow = new();
    /// <summary>
    /// Tracks the chosen size mode and full-screen state, and whether geometry may be persisted.
    /// </summary>
    private readonly InterpretationWindowSizeState _sizeState = new();
    /// <summary>
    /// One track per side keeps the current group's text and its final length; ApplySettings
    /// invalidates their layouts.
    /// </summary>
    private readonly StableInterpretationTrack _originalTrack = new();
    private readonly StableInterpretationTrack _translationTrack = new();
    /// <summary>
    /// The directory of this service's LogoPath is also where background images are looked up.
    /// </summary>
    private readonly BrandLogoService _logoService = new(null);
    /// <summary>
    /// Debounce for geometry saves; ScheduleGeometrySave restarts it on each move or resize.
    /// </summary>
    private readonly DispatcherTimer _geometrySaveTimer = new() { Interval = TimeSpan.FromMilliseconds(400) };
    /// <summary>
    /// Its interval is set in Present for each hold, from the remaining reading time.
    /// </summary>
    private readonly DispatcherTimer _holdTimer = new();
    private readonly DispatcherTimer _controlsCollapseTimer = new() { Interval = TimeSpan.FromMilliseconds(1200) };
    private readonly Typeface _typeface = SubtitleTypography.Typeface();
    /// <summary>
    /// Kept parallel by index to MeetingRecordPanel.Children, so views are always added and removed
    /// in both lists together.
    /// </summary>
    private readonly List<MeetingRecordParagraphView> _paragraphViews = [];
    private AppSettings _settings = new();
    /// <summary>
    /// The change on screen right now; it starts with no history and no current group.
    /// </summary>
    private InterpretationDisplayChange _shown = new([], null, false);
    /// <summary>
    /// A change waiting for the reading hold, together with its event time in _pendingAt.
    /// </summary>
    private InterpretationDisplayChange? _pendingChange;
    /// <summary>
    /// The history list last drawn; setting it to null forces RenderLive to rebuild the history
    /// panel.
    /// </summary>
    private IReadOnlyList<InterpretationDisplayGroup>? _renderedHistory;
    /// <summary>
    /// The sequence id of the current group once every shown side is final, and its event time,
    /// which starts the reading hold.
    /// </summary>
    private long? _readyGroupSequence;
    private DateTimeOffset _readyAt;
    private DateTimeOffset _pendingAt;
    private BackendSessionState _backendState;
    private string? _backendMessageKey;
    private string? _selectedMeetingTitle;
    private bool _meetingUiPreview;
    private bool _settingsApplied;
    /// <summary>
    /// Set while this code changes size, position or state itself, so the size and location
    /// handlers do not treat the change as a user move.
    /// </summary>
    private bool _applyingGeometry;
    /// <summary>
    /// The layout the existing paragraph views were built for; a change discards them all.
    /// </summary>
    private bool _paragraphsSideBySide;
    private bool _renderingHooked;
    /// <summary>
    /// State of the history slide; the start times are Stopwatch timestamps.
    /// </summary>
    private bool _historyMotionActive;
    private double _historyMotionFrom;
    private double _historyMotionDuration;
    private long _historyMotionStarted;
    /// <summary>
    /// State of the eased record scroll; _recordMotionTarget also lets further wheel notches build
    /// on the pending target.
    /// </summary>
    private bool _recordMotionActive;
    private double _recordMotionFrom;
    private double _recordMotionTarget;
    private long _recordMotionStarted;

    public InterpretationScreenWindow()
    {
        InitializeComponent();
        // Runs once after geometry has stopped changing for 400 ms.
        _geometrySaveTimer.Tick += async (_, _) =>
        {
            _geometrySaveTimer.Stop();
            // A switch to full screen while the save waited leaves the saved geometry as it was.
            if (!_sizeState.CanPersistGeometry) return;
            await ((App)Application.Current).SaveInterpretationScreenGeometryAsync(
                Left, Top, Width, Height, MonitorDeviceName(), false);
        };
        // Presents the held change with its original event time; Present checks the hold again and
        // re-arms the timer if the policy still holds it.
        _holdTimer.Tick += (_, _) =>
        {
            _holdTimer.Stop();
            if (_pendingChange is { } pending) Present(pending, _pendingAt);
        };
        // Hides the controls once the mouse has been away for 1.2 s.
        _controlsCollapseTimer.Tick += (_, _) =>
        {
            _controlsCollapseTimer.Stop();
            ControlsPanel.Visibility = Visibility.Collapsed;
        };
    }

    public void ApplySettings(AppSettings settings)
    {
        _settings = settings;
        var screen = settings.InterpretationScreen;
        Topmost = screen.IsTopmost;
        // A locked screen cannot be resized; OnDragRequested also refuses to move it.
        ResizeMode = screen.IsLocked ? ResizeMode.NoResize : ResizeMode.CanResizeWithGrip;
        // High contrast always draws on black; the other themes use the configured colour.
        var color = screen.ColorTheme == InterpretationColorTheme.HighContrast
            ? Colors.Black
            : (Color)ColorConverter.ConvertFromString(screen.BackgroundColor);
        // Opacity in 0..1 becomes the alpha byte; for example 0.5 gives 127.5, which rounds to
        // 128.
        color.A = (byte)Math.Round(255 * screen.BackgroundOpacity);
        BackgroundLayer.Background = new SolidColorBrush(color);
        // The meeting selector only appears for remote subtitles.
        SelectMeetingButton.Visibility = settings.SubtitleSourceMode == SubtitleSourceMode.RemoteSubtitles
            ? Visibility.Visible
            : Visibility.Collapsed;
        ApplyBranding(settings.Branding);
        var meetingRecord = screen.ReadingMode == InterpretationReadingMode.MeetingRecord;
        LiveView.Visibility = meetingRecord ? Visibility.Collapsed : Visibility.Visible;
        MeetingRecordView.Visibility = meetingRecord ? Visibility.Visible : Visibility.Collapsed;

        // The first call restores saved geometry; later calls only enter or leave full screen when
        // the setting differs from the current state.
        if (!_settingsApplied)
        {
            RestoreGeometry(screen);
        }
        else if (screen.IsFullScreen && !_sizeState.IsFullScreen)
        {
            EnterFullScreen();
        }
        else if (!screen.IsFullScreen && _sizeState.IsFullScreen)
        {
            ExitFullScreen();
        }
        _settingsApplied = true;

        // Size, mode and theme all change the drawn rows, so both views are laid out again.
        _originalTrack.InvalidateLayout();
        _translationTrack.InvalidateLayout();
        // A null rendered history and empty paragraph lists make both views rebuild everything
        // with the new sizes and brushes.
        _renderedHistory = null;
        _paragraphViews.Clear();
        MeetingRecordPanel.Children.Clear();
        // Each render returns early while its view is hidden, so only the visible one is drawn.
        RenderLive(historyGrew: false);
        RenderMeetingRecord(addedEntry: false);
        RefreshControls();
        RefreshBackendState();
    }

    /// <summary>
    /// Takes one paced event: the composer places it in the current group or closes that group
    /// into history, and the meeting record is rebuilt from the same transcript.
    /// </summary>
    public void UpdateSubtitle(BackendSubtitleEvent subtitleEvent)
    {
        // Throws when called off the window's dispatcher thread.
        VerifyAccess();
        var entries = _composer.TranscriptEntries;
        // The last sequence id before the push shows whether this event added a transcript entry;
        // for example, 7 before and 8 after means added, while a revision of entry 7 leaves it at
        // 7. An empty transcript counts as 0.
        var lastSequence = entries.Count > 0 ? entries[^1].SequenceId : 0;
        // FitsCurrentGroup is handed to the composer so that it can measure whether the new text
        // still fits in the current group; the event's own timestamp drives the reading hold.
        Present(_composer.Push(subtitleEvent, FitsCurrentGroup), subtitleEvent.Timestamp);
        entries = _composer.TranscriptEntries;
        RenderMeetingRecord(entries.Count > 0 && entries[^1].SequenceId != lastSequence);
    }

    public void UpdateBackendState(BackendSessionState state)
    {
        _backendState = state;
        // Any earlier failure message is dropped so the tooltip falls back to the state's own
        // text.
        _backendMessageKey = null;
        // As on the subtitle bar, a session end clears everything and a disconnect or reconnect
        // clears only the text that was not final.
        if (state == BackendSessionState.SessionEnded)
        {
            ClearAllSubtitles();
        }
        else if (state is BackendSessionState.Disconnected or BackendSessionState.Reconnecting)
        {
            ClearTransientSubtitles();
        }
        RefreshControls();
        RefreshBackendState();
    }

    public void UpdateBackendFailure(string messageKey)
    {
        // The message key is kept so RefreshBackendState shows it as the tooltip.
        _backendState = BackendSessionState.Failed;
        _backendMessageKey = messageKey;
        ClearTransientSubtitles();
        RefreshControls();
        RefreshBackendState();
    }

    public void RefreshLocalization()
    {
        RefreshControls();
        RefreshBackendState();
        RefreshReturnToLatest();
    }

    public void ClearAllSubtitles()
    {
        // A held change is dropped before clearing, so it cannot reappear once the screen is
        // empty.
        _holdTimer.Stop();
        _pendingChange = null;
        _readyGroupSequence = null;
        _stabilizer.Clear();
        _follow.Clear();
        Present(_composer.Clear(), DateTimeOffset.Now);
        RenderMeetingRecord(addedEntry: false);
    }

    public void SelectRemoteMeeting(string title, bool uiPreview)
    {
        // A preview meeting counts as connected in the status, but never as running.
        _selectedMeetingTitle = title;
        _meetingUiPreview = uiPreview;
        RefreshControls();
        RefreshBackendState();
    }

    public void ClearRemoteMeeting()
    {
        _selectedMeetingTitle = null;
        _meetingUiPreview = false;
        RefreshControls();
        RefreshBackendState();
    }

    internal void ShowControlsForAcceptance()
    {
        // The collapse timer is not started here, so the controls stay until the mouse enters and
        // leaves again.
        ControlsPanel.Visibility = Visibility.Visible;
    }

    private void ClearTransientSubtitles()
    {
        // Unlike ClearAllSubtitles, this keeps the stabilizer and follow state.
        _holdTimer.Stop();
        _pendingChange = null;
        _readyGroupSequence = null;
        Present(_composer.ClearTransient(), DateTimeOffset.Now);
        RenderMeetingRecord(addedEntry: false);
    }

    /// <summary>
    /// Shows a composer change. When it would replace a current group that has just become
    /// complete, the change waits until that group's reading hold has passed; a newer change
    /// replaces the waiting one. Times are those of the subtitle events, so a caption that became
    /// complete long ago is not held.
    /// </summary>
    private void Present(InterpretationDisplayChange change, DateTimeOffset at)
    {
        // A hold applies only when a group is on screen, the change would show a different group
        // or none, and the shown group is the one marked ready.
        var shownCurrent = _shown.Current;
        if (shownCurrent is not null &&
            change.Current?.SequenceId != shownCurrent.SequenceId &&
            _readyGroupSequence == shownCurrent.SequenceId)
        {
            // Only the sides on screen count towards the reading time.
            var (originalLength, translationLength) = VisibleLengths(shownCurrent);
            // Elapsed is the wall clock minus the event time at which the group became ready,
            // clamped at 0 when that time lies ahead of the clock.
            var elapsed = Math.Max(0, (DateTimeOffset.Now - _readyAt).TotalMilliseconds);
            if (!InterpretationReadingHoldPolicy.ShouldRelease(true, true,
                    originalLength, translationLength, elapsed))
            {
                // A newer change replaces the one already waiting, and only the latest is shown
                // when the hold ends.
                _pendingChange = change;
                _pendingAt = at;
                // A running timer is left alone, so later changes do not push the release back.
                // For example, with a completed hold of 3000 ms and 1200 ms already elapsed, it
                // fires after 1800 ms; Math.Max keeps the interval at least 1 ms.
                if (!_holdTimer.IsEnabled)
                {
                    _holdTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(1,
                        InterpretationReadingHoldPolicy.CompletedHoldMilliseconds(
                            originalLength, translationLength) - elapsed));
                    _holdTimer.Start();
                }
                return;
            }
        }

        // This change replaces anything waiting, so the timer and the pending change are dropped.
        _holdTimer.Stop();
        _pendingChange = null;
        // History grew when the newest history sequence id differs from the one shown; for
        // example, 4 shown and 5 now, or no history shown before (compared as 0) and some now.
        var historyGrew = change.History.Count > 0 &&
            change.History[^1].SequenceId != (_shown.History.Count > 0 ? _shown.History[^1].SequenceId : 0);
        _shown = change;
        TrackReadyGroup(change.Current, at);
        RenderLive(historyGrew);
    }

    /// <summary>
    /// Remembers when the current group first had every shown side final, which is when its
    /// reading hold starts.
    /// </summary>
    private void TrackReadyGroup(InterpretationDisplayGroup? current, DateTimeOffset at)
    {
        if (current is null)
        {
            _readyGroupSequence = null;
            return;
        }
        // A side that is not shown counts as ready.
        var (showOriginal, showTranslation) = ShownSides();
        var ready = (!showOriginal || IsComplete(current.Original)) &&
            (!showTranslation || IsComplete(current.Translation));
        if (!ready)
        {
            _readyGroupSequence = null;
        }
        else if (_readyGroupSequence != current.SequenceId)
        {
            _readyGroupSequence = current.SequenceId;
            _readyAt = at;
        }

        // Empty text is never complete, so a shown side without text keeps the group from being
        // ready.
        static bool IsComplete(InterpretationDisplayText text) =>
            text.Text.Length > 0 && text.FinalLength >= text.Text.Length;
    }

    private (int Original, int Translation) VisibleLengths(InterpretationDisplayGroup group)
    {
        var (showOriginal, showTranslation) = ShownSides();
        return (showOriginal ? group.Original.Text.Length : 0,
            showTranslation ? group.Translation.Text.Length : 0);
    }

    private (bool Original, bool Translation) ShownSides()
    {
        // TranslationOnly hides the original, OriginalOnly hides the translation, and every other
        // effective mode shows both.
        var mode = SubtitleDisplayPolicy.EffectiveInterpretationMode(_settings);
        return (mode != SubtitleDisplayMode.TranslationOnly, mode != SubtitleDisplayMode.OriginalOnly);
    }

    private bool FitsCurrentGroup(string original, string translation)
    {
        // Each shown side must fit within CurrentGroupMaximumLines at the current width and font;
        // hidden sides and empty text always fit.
        var (showOriginal, showTranslation) = ShownSides();
        var width = ContentWidth();
        var fontSize = InterpretationDisplayMetrics.FontSize(_settings.InterpretationScreen.SizePreset);
        var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        return (!showOriginal || Fits(original)) && (!showTranslation || Fits(translation));

        bool Fits(string text) => text.Length == 0 ||
            InterpretationLineLayout.Layout(text, width,
                value => Measure(value, fontSize, pixelsPerDip)).Count <= CurrentGroupMaximumLines;
    }

    /// <summary>
    /// The text column is the metrics' maximum width, but never wider than the space the window
    /// leaves for it.
    /// </summary>
    private double ContentWidth()
    {
        // Before the first layout the actual widths are 0, so the declared Width is used, and the
        // view's space is taken as the window minus 96; for example, 1280 gives 1184. The result
        // is never below 1.
        var windowWidth = ActualWidth > 0 ? ActualWidth : Width;
        var available = LiveView.ActualWidth > 0 ? LiveView.ActualWidth : windowWidth - 96;
        return Math.Max(1, Math.Min(available,
            InterpretationDisplayMetrics.ContentMaximumWidth(windowWidth)));
    }

    /// <summary>
    /// The width includes trailing whitespace, so spaces at the end of a line take up room when
    /// lines are broken.
    /// </summary>
    private double Measure(string text, double fontSize, double pixelsPerDip) =>
        new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            _typeface, fontSize, Brushes.White, pixelsPerDip).WidthIncludingTrailingWhitespace;

    private void RenderLive(bool historyGrew)
    {
        // A hidden live view is not drawn; ApplySettings and the size handlers draw it again
        // later.
        if (LiveView.Visibility != Visibility.Visible) return;
        var (showOriginal, showTranslation) = ShownSides();
        var width = ContentWidth();
        var screen = _settings.InterpretationScreen;
        var fontSize = InterpretationDisplayMetrics.FontSize(screen.SizePreset);
        var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var (originalBrush, translationBrush) = ThemeBrushes(screen.ColorTheme);
        var current = _shown.Current;

        // A hidden side gets null text, and with no current group the final length is 0.
        _originalTrack.SetContent(showOriginal ? current?.Original.Text : null,
            current?.Original.FinalLength ?? 0);
        _translationTrack.SetContent(showTranslation ? current?.Translation.Text : null,
            current?.Translation.FinalLength ?? 0);
        RenderRows(CurrentOriginalRows, _originalTrack.Layout(width, fontSize, pixelsPerDip, Measure),
            fontSize, originalBrush);
        RenderRows(CurrentTranslationRows, _translationTrack.Layout(width, fontSize, pixelsPerDip, Measure),
            fontSize, translationBrush);
        CurrentPanel.Width = width;

        var history = _shown.History;
        // History equal element by element to the last drawn list is not rebuilt; the current rows
        // above are still redrawn on every call.
        if (_renderedHistory is not null && history.SequenceEqual(_renderedHistory)) return;
        _renderedHistory = history;
        HistoryPanel.Children.Clear();
        HistoryPanel.Width = width;
        var gap = InterpretationDisplayMetrics.HistoryGroupGap(screen.SizePreset, screen.HistoryDensity);
        // Only the newest groups are built; for example, with 55 groups the first 15 are skipped.
        var candidates = history.Skip(Math.Max(0, history.Count - HistoryGroupsMeasured))
            .Select(group => HistoryGroupView(group, showOriginal, showTranslation,
                fontSize * HistoryFontScale, gap, originalBrush, translationBrush, width))
            .ToArray();
        // Heights come from the Measure call in HistoryGroupView, so they are known before the
        // views join the panel, and they include each group's bottom gap.
        var heights = candidates.Select(view => view.DesiredSize.Height).ToArray();
        // Only groups that fit whole above the current group are shown; the oldest ones drop out.
        var first = InterpretationDisplayMetrics.FirstCompleteHistoryIndex(heights,
            Math.Max(0, HistoryViewport.ActualHeight));
        for (var index = first; index < candidates.Length; index++)
        {
            HistoryPanel.Children.Add(candidates[index]);
        }
        // The slide runs only when a group was just closed into history and the window is visible;
        // it moves by the newest group's height.
        if (historyGrew && heights.Length > 0 && IsVisible)
        {
            StartHistoryMotion(heights[^1]);
        }
    }

    private static FrameworkElement HistoryGroupView(InterpretationDisplayGroup group,
        bool showOriginal, bool showTranslation, double fontSize, double gap,
        Brush originalBrush, Brush translationBrush, double width)
    {
        // History is dimmed to 0.7 opacity, and the gap between groups is each group's bottom
        // margin.
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, gap), Opacity = 0.7 };
        if (showOriginal && group.Original.Text.Length > 0)
            panel.Children.Add(HistoryText(group.Original.Text, fontSize, originalBrush));
        if (showTranslation && group.Translation.Text.Length > 0)
            panel.Children.Add(HistoryText(group.Translation.Text, fontSize, translationBrush));
        // Measuring at the column width with unbounded height makes DesiredSize.Height the group's
        // full wrapped height.
        panel.Measure(new Size(width, double.PositiveInfinity));
        return panel;

        static TextBlock HistoryText(string text, double size, Brush brush) => new()
        {
            Text = text,
            FontFamily = SubtitleTypography.FontFamily(),
            FontSize = size,
            Foreground = brush,
            TextWrapping = TextWrapping.Wrap
        };
    }

    /// <summary>
    /// Each row shows its confirmed text in full colour and the part that may still change dimmed.
    /// </summary>
    private static void RenderRows(StackPanel host, IReadOnlyList<StableInterpretationTrack.Row> rows,
        double fontSize, Brush brush)
    {
        host.Children.Clear();
        // The given brushes may be frozen, so the dimmed colour is set on a clone.
        var pending = brush.Clone();
        pending.Opacity = 0.6;
        foreach (var row in rows)
        {
            var text = new TextBlock
            {
                FontFamily = SubtitleTypography.FontFamily(),
                FontSize = fontSize,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.NoWrap
            };
            // ConfirmedLength must lie within the row's text; for example, "Hello world" with 5
            // draws "Hello" in full colour and " world" dimmed.
            text.Inlines.Add(new Run(row.Text[..row.ConfirmedLength]) { Foreground = brush });
            text.Inlines.Add(new Run(row.Text[row.ConfirmedLength..]) { Foreground = pending });
            host.Children.Add(text);
        }
    }

    /// <summary>
    /// Frozen, so these shared static brushes cannot be changed by any window.
    /// </summary>
    private static readonly Brush Cyan = Frozen(Color.FromRgb(165, 243, 252));
    private static readonly Brush Amber = Frozen(Color.FromRgb(251, 191, 36));
    private static readonly Brush Gold = Frozen(Color.FromRgb(245, 196, 81));

    /// <summary>
    /// The default theme pairs white with gold.
    /// </summary>
    private static (Brush Original, Brush Translation) ThemeBrushes(InterpretationColorTheme theme) => theme switch
    {
        InterpretationColorTheme.CyanAmber => (Cyan, Amber),
        InterpretationColorTheme.HighContrast => (Brushes.White, Brushes.Yellow),
        _ => (Brushes.White, Gold)
    };

    private static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Draws the meeting record: paragraphs with their time range, in the columns the layout
    /// setting and the window width allow, following the newest paragraph unless the reader has
    /// scrolled away.
    /// </summary>
    private void RenderMeetingRecord(bool addedEntry)
    {
        // While hidden, not even the follow state is updated, so entries added then are never
        // counted as pending.
        if (MeetingRecordView.Visibility != Visibility.Visible) return;
        // Passes every update to the follow state, noting whether it added an entry.
        _follow.ObserveUpdate(addedEntry);
        var paragraphs = InterpretationMeetingRecordParagraphComposer.Compose(
            _stabilizer.Project(_composer.TranscriptEntries));
        var screen = _settings.InterpretationScreen;
        // With translation off only the original exists, whatever the layout asks for.
        var translationOff = SubtitleDisplayPolicy.EffectiveInterpretationMode(_settings with
        {
            InterpretationScreen = screen with { SubtitleDisplayMode = SubtitleDisplayMode.TranslationOnly }
        }) == SubtitleDisplayMode.OriginalOnly;
        // For example, a TranslationOnly layout with translation off still shows the original.
        var showOriginal = translationOff || screen.MeetingRecordLayout != MeetingRecordLayout.TranslationOnly;
        var showTranslation = !translationOff && screen.MeetingRecordLayout != MeetingRecordLayout.OriginalOnly;
        // Before the first layout, the window width minus 96 is used instead.
        var available = MeetingRecordView.ActualWidth > 0 ? MeetingRecordView.ActualWidth : Width - 96;
        var sideBySide = showOriginal && showTranslation &&
            InterpretationMeetingRecordLayout.UsesSideBySideColumns(available);
        // A paragraph view's grid is fixed when it is built, so a change of layout discards every
        // view.
        if (sideBySide != _paragraphsSideBySide)
        {
            _paragraphsSideBySide = sideBySide;
            _paragraphViews.Clear();
            MeetingRecordPanel.Children.Clear();
        }
        var (originalBrush, translationBrush) = ThemeBrushes(screen.ColorTheme);
        var originalSize = InterpretationMeetingRecordMetrics.FontSize(screen.SizePreset);
        var translationSize = InterpretationMeetingRecordMetrics.TranslationFontSize(screen.SizePreset);

        // Views are reused by index, and a new view is appended once the paragraphs outnumber the
        // views.
        for (var index = 0; index < paragraphs.Count; index++)
        {
            if (index == _paragraphViews.Count)
            {
                var view = new MeetingRecordParagraphView(sideBySide);
                _paragraphViews.Add(view);
                MeetingRecordPanel.Children.Add(view.Root);
            }
            var paragraph = paragraphs[index];
            _paragraphViews[index].Update(
                InterpretationMeetingRecordParagraphComposer.FormatTimeRange(
                    paragraph.StartTimestamp.ToLocalTime(), paragraph.EndTimestamp.ToLocalTime()),
                showOriginal ? paragraph.Original : "", paragraph.OriginalConfirmedLength,
                showTranslation ? paragraph.Translation : "", paragraph.TranslationConfirmedLength,
                originalSize, translationSize, originalBrush, translationBrush);
        }
        // Surplus views are removed from the end, for example after the transcript has been
        // cleared.
        while (_paragraphViews.Count > paragraphs.Count)
        {
            _paragraphViews.RemoveAt(_paragraphViews.Count - 1);
            MeetingRecordPanel.Children.RemoveAt(MeetingRecordPanel.Children.Count - 1);
        }

        if (_follow.IsFollowingLatest)
        {
            // Following cancels any eased scroll; UpdateLayout comes first so ScrollableHeight
            // includes the paragraphs just added.
            _recordMotionActive = false;
            MeetingRecordScroller.UpdateLayout();
            MeetingRecordScroller.ScrollToEnd();
        }
        RefreshReturnToLatest();
    }

    private void OnMeetingRecordMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Marked handled so the scroller's own wheel step does not run alongside the eased motion.
        e.Handled = true;
        if (e.Delta > 0)
        {
            // Scrolling up leaves the newest text; further notches build on the pending target.
            _follow.PauseFollowing();
            StartRecordMotion(InterpretationMeetingRecordScrollMotion.UpwardTarget(
                MeetingRecordScroller.VerticalOffset, _recordMotionTarget, e.Delta, _recordMotionActive));
        }
        else
        {
            // Delta is negative when scrolling down, so origin minus Delta moves down; for
            // example, offset 300 and Delta -120 give 420, capped at ScrollableHeight. An ongoing
            // motion makes its target the origin, so notches add up.
            var origin = _recordMotionActive ? _recordMotionTarget : MeetingRecordScroller.VerticalOffset;
            var target = Math.Min(MeetingRecordScroller.ScrollableHeight, origin - e.Delta);
            StartRecordMotion(target);
            // Reaching the bottom again returns to following the newest paragraph.
            if (target >= MeetingRecordScroller.ScrollableHeight - 0.5) _follow.ReturnToLatest();
        }
        RefreshReturnToLatest();
    }

    private void OnReturnToLatestClick(object sender, RoutedEventArgs e)
    {
        _follow.ReturnToLatest();
        StartRecordMotion(MeetingRecordScroller.ScrollableHeight);
        RefreshReturnToLatest();
    }

    private void RefreshReturnToLatest()
    {
        // The button shows only while the view is not following, with the count of new entries
        // when there are any.
        ReturnToLatestButton.Visibility = _follow.IsFollowingLatest ? Visibility.Collapsed : Visibility.Visible;
        ReturnToLatestButton.Content = _follow.PendingEntryCount > 0
            ? string.Format(CultureInfo.CurrentCulture,
                (string)FindResource("InterpretationRecordNewEntriesFormat"), _follow.PendingEntryCount)
            : (string)FindResource("InterpretationRecordReturnToLatest");
    }

    private void StartHistoryMotion(double distance)
    {
        // The history starts lower by the height of the group that just closed and eases up.
        _historyMotionFrom = HistoryShift.Y + distance;
        _historyMotionDuration = InterpretationScrollMotion.DurationMilliseconds(distance,
            HistoryViewport.ActualHeight);
        _historyMotionStarted = Stopwatch.GetTimestamp();
        _historyMotionActive = true;
        HistoryShift.Y = _historyMotionFrom;
        HookRendering();
    }

    private void StartRecordMotion(double target)
    {
        // The scroll always starts from the offset shown now, even in the middle of an earlier
        // motion.
        _recordMotionFrom = MeetingRecordScroller.VerticalOffset;
        _recordMotionTarget = target;
        _recordMotionStarted = Stopwatch.GetTimestamp();
        _recordMotionActive = true;
        HookRendering();
    }

    private void HookRendering()
    {
        // The handler is attached only once; OnRendering detaches it when both motions have ended.
        if (_renderingHooked) return;
        _renderingHooked = true;
        CompositionTarget.Rendering += OnRendering;
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        if (_historyMotionActive)
        {
            // Each frame computes the offset from the real elapsed time, so frame rate does not
            // change the duration; a motion ends on the first frame at or past its duration.
            var elapsed = Stopwatch.GetElapsedTime(_historyMotionStarted).TotalMilliseconds;
            HistoryShift.Y = InterpretationScrollMotion.OffsetAt(_historyMotionFrom, 0, elapsed,
                _historyMotionDuration);
            _historyMotionActive = elapsed < _historyMotionDuration;
        }
        if (_recordMotionActive)
        {
            var elapsed = Stopwatch.GetElapsedTime(_recordMotionStarted).TotalMilliseconds;
            MeetingRecordScroller.ScrollToVerticalOffset(InterpretationScrollMotion.OffsetAt(
                _recordMotionFrom, _recordMotionTarget, elapsed,
                InterpretationMeetingRecordScrollMotion.DurationMilliseconds));
            _recordMotionActive = elapsed < InterpretationMeetingRecordScrollMotion.DurationMilliseconds;
        }
        // Once both motions are idle the handler is detached, so it stops running on every frame.
        if (_historyMotionActive || _recordMotionActive) return;
        CompositionTarget.Rendering -= OnRendering;
        _renderingHooked = false;
    }

    private void ApplyBranding(BrandingSettings branding)
    {
        // A name of only whitespace counts as empty.
        var companyName = branding.CompanyName.Trim();
        // The logo is loaded only when the watermark is on.
        var logo = branding.IsWatermarkEnabled ? _logoService.Load(branding.LogoFileName) : null;
        WatermarkLogo.Source = logo;
        WatermarkLogo.Visibility = logo is null ? Visibility.Collapsed : Visibility.Visible;
        WatermarkText.Text = companyName;
        WatermarkText.Visibility = companyName.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        // The panel shows only when the watermark is on and there is a logo or a name to show.
        WatermarkPanel.Visibility = branding.IsWatermarkEnabled && (logo is not null || companyName.Length > 0)
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Subtle is the faintest, Strong the strongest, anything else the middle.
        WatermarkPanel.Opacity = branding.WatermarkStrength switch
        {
            WatermarkStrength.Subtle => 0.3,
            WatermarkStrength.Strong => 0.8,
            _ => 0.5
        };
        // Background images are read from the logo directory; if it has no directory part, the
        // name is combined with an empty path.
        BackgroundImage.Source = branding.IsBackgroundImageEnabled && branding.BackgroundImageFileName is { } name
            ? LoadBackground(Path.Combine(Path.GetDirectoryName(_logoService.LogoPath) ?? "", name))
            : null;
        BackgroundImage.Opacity = branding.BackgroundImageStrength switch
        {
            BackgroundImageStrength.Subtle => 0.12,
            BackgroundImageStrength.Clear => 0.4,
            _ => 0.24
        };
    }

    /// <summary>
    /// The file is read at once and not cached, so a newly imported image under the same name
    /// shows; a missing or unreadable file shows no background.
    /// </summary>
    private static ImageSource? LoadBackground(string path)
    {
        // A file that disappears after this check is still handled by the catch below.
        if (!File.Exists(path)) return null;
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            // OnLoad decodes the whole file during EndInit, so the file is not held open
            // afterwards, and freezing lets the image be shared.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            image.UriSource = new Uri(path);
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception exception) when (exception is IOException or NotSupportedException
            or UnauthorizedAccessException or FileFormatException)
        {
            return null;
        }
    }

    private void RestoreGeometry(InterpretationScreenSettings screen)
    {
        // Saved geometry is used only when both width and height are present; a missing Left or
        // Top centres the window in the work area. For example, a 1920-wide work area at 0 and
        // width 1280 give Left 320.
        if (screen.Width is { } width && screen.Height is { } height)
        {
            var area = SystemParameters.WorkArea;
            _applyingGeometry = true;
            Width = width;
            Height = height;
            Left = screen.Left ?? area.Left + (area.Width - width) / 2;
            Top = screen.Top ?? area.Top + (area.Height - height) / 2;
            _applyingGeometry = false;
            _sizeState.Select(InterpretationWindowSizeMode.Custom);
        }
        else
        {
            // With no saved size the window starts at the Standard preset.
            ApplySizeMode(InterpretationWindowSizeMode.Standard);
        }
        // Full screen is applied on top of the restored bounds.
        if (screen.IsFullScreen) EnterFullScreen();
    }

    private void ApplySizeMode(InterpretationWindowSizeMode mode)
    {
        var area = SystemParameters.WorkArea;
        // Custom and FullScreen keep the current size and are only clipped and centred again.
        var size = mode switch
        {
            InterpretationWindowSizeMode.Standard => StandardSize,
            InterpretationWindowSizeMode.Large => LargeSize,
            InterpretationWindowSizeMode.WorkArea => area.Size,
            _ => new Size(Width, Height)
        };
        _applyingGeometry = true;
        // The window leaves any maximized state before its size and position are set.
        WindowState = WindowState.Normal;
        // Clipping keeps the window within the work area; for example, Large 1600x900 on a
        // 1366x728 area becomes 1366x728, placed at the area's origin.
        Width = Math.Min(size.Width, area.Width);
        Height = Math.Min(size.Height, area.Height);
        Left = area.Left + (area.Width - Width) / 2;
        Top = area.Top + (area.Height - Height) / 2;
        _applyingGeometry = false;
        _sizeState.Select(mode);
    }

    private void EnterFullScreen()
    {
        _applyingGeometry = true;
        _sizeState.Select(InterpretationWindowSizeMode.FullScreen);
        WindowState = WindowState.Maximized;
        _applyingGeometry = false;
        RefreshControls();
    }

    private void ExitFullScreen()
    {
        // The size state reports which mode to return to after full screen.
        var mode = _sizeState.ExitFullScreen();
        _applyingGeometry = true;
        WindowState = WindowState.Normal;
        _applyingGeometry = false;
        // A custom size comes back with the window's restore bounds; the presets are applied again.
        if (mode != InterpretationWindowSizeMode.Custom) ApplySizeMode(mode);
        RefreshControls();
    }

    private async void OnSizeModeClick(object sender, RoutedEventArgs e)
    {
        var app = (App)Application.Current;
        // The button's Tag holds the mode's name; a Tag that is not a mode name makes Enum.Parse
        // throw.
        var mode = Enum.Parse<InterpretationWindowSizeMode>((string)((Button)sender).Tag);
        if (mode == InterpretationWindowSizeMode.FullScreen)
        {
            // Full screen is switched through the App rather than here.
            await app.SetInterpretationFullScreenAsync(!_sizeState.IsFullScreen);
            return;
        }
        // A preset chosen in full screen leaves full screen first, then is applied and saved.
        if (_sizeState.IsFullScreen) await app.SetInterpretationFullScreenAsync(false);
        ApplySizeMode(mode);
        ScheduleGeometrySave();
    }

    private async void OnLockClick(object sender, RoutedEventArgs e)
    {
        await ((App)Application.Current).SetInterpretationScreenLockedAsync(
            !_settings.InterpretationScreen.IsLocked);
    }

    private async void OnStartPauseClick(object sender, RoutedEventArgs e)
    {
        await ((App)Application.Current).ToggleRecognitionAsync();
    }

    private async void OnSelectMeetingClick(object sender, RoutedEventArgs e)
    {
        await ((App)Application.Current).OpenMeetingSelectionAsync(this);
    }

    private void OnSettingsClick(object sender, RoutedEventArgs e)
    {
        ((App)Application.Current).OpenSettings();
    }

    private void OnMinimizeClick(object sender, RoutedEventArgs e)
    {
        ((App)Application.Current).MinimizeInterpretationScreenToTray();
    }

    private async void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape only leaves full screen and does nothing otherwise.
        if (e.Key != Key.Escape || !_sizeState.IsFullScreen) return;
        e.Handled = true;
        await ((App)Application.Current).SetInterpretationFullScreenAsync(false);
    }

    private void OnDragRequested(object sender, MouseButtonEventArgs e)
    {
        // A locked or full-screen window stays where it is.
        if (_settings.InterpretationScreen.IsLocked || _sizeState.IsFullScreen ||
            e.ButtonState != MouseButtonState.Pressed)
        {
            return;
        }
        // DragMove returns once the mouse button is released, and the new position then counts as
        // a custom size.
        DragMove();
        _sizeState.Select(InterpretationWindowSizeMode.Custom);
        ScheduleGeometrySave();
    }

    private void OnGeometryChanged(object? sender, EventArgs e)
    {
        // Changes made by this code, before loading, or while maximized or minimized are not
        // saved.
        if (_applyingGeometry || !IsLoaded || WindowState != WindowState.Normal) return;
        ScheduleGeometrySave();
    }

    private void OnWindowSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // A resize by the user turns a preset size into a custom one.
        if (!_applyingGeometry && IsLoaded && WindowState == WindowState.Normal &&
            _sizeState.Current != InterpretationWindowSizeMode.Custom)
        {
            _sizeState.Select(InterpretationWindowSizeMode.Custom);
        }
        OnGeometryChanged(sender, e);
        _renderedHistory = null;
        // Redrawing waits until Loaded priority, so layout has applied the new actual widths
        // first.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            RenderLive(historyGrew: false);
            RenderMeetingRecord(addedEntry: false);
        });
    }

    /// <summary>
    /// The history area shrinks or grows with the current group's rows, which changes how many
    /// whole history groups fit above it.
    /// </summary>
    private void OnHistoryViewportSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Only a change in height affects how many whole history groups fit.
        if (!e.HeightChanged) return;
        _renderedHistory = null;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => RenderLive(historyGrew: false));
    }

    /// <summary>
    /// Geometry is saved after 400 ms without further moves, and never for the full-screen bounds.
    /// </summary>
    private void ScheduleGeometrySave()
    {
        if (!_sizeState.CanPersistGeometry) return;
        // Stop then Start restarts the 400 ms countdown on every change.
        _geometrySaveTimer.Stop();
        _geometrySaveTimer.Start();
    }

    private string? MonitorDeviceName()
    {
        // The handle is zero until the window exists, and then no monitor name is given.
        var handle = new WindowInteropHelper(this).Handle;
        return handle == IntPtr.Zero ? null : System.Windows.Forms.Screen.FromHandle(handle).DeviceName;
    }

    private void OnWindowMouseEnter(object sender, MouseEventArgs e)
    {
        _controlsCollapseTimer.Stop();
        ControlsPanel.Visibility = Visibility.Visible;
    }

    private void OnWindowMouseLeave(object sender, MouseEventArgs e)
    {
        // Restarting the timer keeps the controls up for a full 1.2 s after the last exit.
        _controlsCollapseTimer.Stop();
        _controlsCollapseTimer.Start();
    }

    private void RefreshControls()
    {
        // For remote subtitles, running means a real selected meeting in a live state, and
        // Connecting and Reconnecting count as live; otherwise it is whether the App is capturing
        // audio.
        var running = _settings.SubtitleSourceMode == SubtitleSourceMode.RemoteSubtitles
            ? !_meetingUiPreview && _selectedMeetingTitle is not null && IsLive(_backendState)
            : ((App)Application.Current).IsAudioCapturing;
        StartPauseButton.Content = running ? "❚❚" : "▶";
        // Resource references let tooltips and labels follow a language change without another
        // call here.
        StartPauseButton.SetResourceReference(ToolTipProperty, running ? "PauseRecognition" : "StartRecognition");
        SelectMeetingButton.SetResourceReference(ToolTipProperty,
            _selectedMeetingTitle is null ? "SelectMeeting" : "ChangeMeeting");
        LockButton.Content = _settings.InterpretationScreen.IsLocked ? "🔒" : "🔓";
        LockButton.SetResourceReference(ToolTipProperty,
            _settings.InterpretationScreen.IsLocked ? "InterpretationUnlock" : "InterpretationLock");
        FullScreenButton.SetResourceReference(ContentProperty,
            _sizeState.IsFullScreen ? "InterpretationExitFullScreen" : "InterpretationFullScreen");
    }

    private static bool IsLive(BackendSessionState state) => state is
        BackendSessionState.Connected or BackendSessionState.Recognizing or
        BackendSessionState.ActiveCapturing or BackendSessionState.Finalizing or
        BackendSessionState.KeepAlive or BackendSessionState.Connecting or
        BackendSessionState.Reconnecting;

    /// <summary>
    /// The same status words as the subtitle bar: the meeting state for a remote transcript, the
    /// recognition state otherwise, with a failure's message as the tooltip.
    /// </summary>
    private void RefreshBackendState()
    {
        var connected = Color.FromRgb(34, 197, 135);
        var waiting = Color.FromRgb(245, 190, 60);
        var failed = Color.FromRgb(239, 86, 105);
        var idle = Color.FromRgb(148, 163, 184);
        string titleKey;
        string detailKey;
        Color dot;
        // For remote subtitles the tooltip uses the same key as the title.
        if (_settings.SubtitleSourceMode == SubtitleSourceMode.RemoteSubtitles)
        {
            (titleKey, dot) = _selectedMeetingTitle is null ? ("NoMeetingSelected", idle)
                : _meetingUiPreview ? ("MeetingUiPreview", connected)
                : _backendState switch
                {
                    BackendSessionState.Connected or BackendSessionState.Recognizing or
                        BackendSessionState.ActiveCapturing or BackendSessionState.Finalizing or
                        BackendSessionState.KeepAlive => ("MeetingConnected", connected),
                    BackendSessionState.Connecting => ("RemoteTranscriptConnecting", waiting),
                    BackendSessionState.Reconnecting => ("RemoteTranscriptReconnecting", waiting),
                    BackendSessionState.Failed => ("RemoteTranscriptConnectionFailed", failed),
                    _ => ("RemoteTranscriptDisconnected", idle)
                };
            detailKey = titleKey;
        }
        else if (string.Equals(_backendMessageKey, "RecognitionServerNotConfigured", StringComparison.Ordinal))
        {
            (titleKey, detailKey, dot) = ("OverlayStatusNotConfigured", "RecognitionServerNotConfigured", waiting);
        }
        else
        {
            (titleKey, detailKey, dot) = _backendState switch
            {
                BackendSessionState.Connected or BackendSessionState.Recognizing or
                    BackendSessionState.ActiveCapturing or BackendSessionState.Finalizing or
                    BackendSessionState.KeepAlive => ("OverlayStatusConnected", "RecognitionConnected", connected),
                BackendSessionState.Connecting or BackendSessionState.Reconnecting
                    => ("OverlayStatusConnecting", "RecognitionConnecting", waiting),
                BackendSessionState.Failed => ("OverlayStatusFailed", "RecognitionError", failed),
                BackendSessionState.RecognitionServerNotConfigured
                    => ("OverlayStatusNotConfigured", "RecognitionServerNotConfigured", waiting),
                BackendSessionState.UnsupportedLanguage
                    => ("OverlayStatusFailed", "UnsupportedOfficialSpeechLanguage", failed),
                _ => ("OverlayStatusPaused", "RecognitionPaused", idle)
            };
        }
        StateText.SetResourceReference(TextBlock.TextProperty, titleKey);
        // A failure's message key, when one is set, replaces the detail as the tooltip.
        StateText.SetResourceReference(ToolTipProperty, _backendMessageKey ?? detailKey);
        StateDot.Fill = new SolidColorBrush(dot);
        MeetingTitleText.Text = _selectedMeetingTitle ?? string.Empty;
        MeetingTitleText.Visibility = _settings.SubtitleSourceMode == SubtitleSourceMode.RemoteSubtitles &&
            _selectedMeetingTitle is not null ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Closing only hides the screen unless the app is exiting, as for the subtitle bar.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        // Only while the App is exiting does the window really close, after its timers and any
        // rendering hook are stopped.
        if (Application.Current is App { IsExiting: true })
        {
            _geometrySaveTimer.Stop();
            _holdTimer.Stop();
            _controlsCollapseTimer.Stop();
            if (_renderingHooked) CompositionTarget.Rendering -= OnRendering;
            base.OnClosing(e);
            return;
        }
        // Otherwise closing is cancelled and the window is only hidden, so its state survives for
        // the next time it is shown.
        e.Cancel = true;
        Hide();
    }

    /// <summary>
    /// One paragraph of the meeting record: its time range above the original and translation,
    /// side by side or one under the other.
    /// </summary>
    private sealed class MeetingRecordParagraphView
    {
        private readonly TextBlock _time = new() { FontSize = 14, Foreground = Brushes.Gray, Margin = new Thickness(0, 0, 0, 6) };
        private readonly TextBlock _original = new() { TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock _translation = new() { TextWrapping = TextWrapping.Wrap };

        /// <summary>
        /// Side by side uses two equal columns with the translation on the right; otherwise the
        /// translation sits in a second auto-height row below the original.
        /// </summary>
        public MeetingRecordParagraphView(bool sideBySide)
        {
            var body = new Grid();
            if (sideBySide)
            {
                body.ColumnDefinitions.Add(new ColumnDefinition());
                body.ColumnDefinitions.Add(new ColumnDefinition());
                _translation.Margin = new Thickness(32, 0, 0, 0);
                Grid.SetColumn(_translation, 1);
            }
            else
            {
                body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                _translation.Margin = new Thickness(0, 6, 0, 0);
                Grid.SetRow(_translation, 1);
            }
            body.Children.Add(_original);
            body.Children.Add(_translation);
            var root = new StackPanel { Margin = new Thickness(0, 0, 0, 24) };
            root.Children.Add(_time);
            root.Children.Add(body);
            Root = root;
        }

        /// <summary>
        /// The last arguments passed to Update, as a boxed tuple; it is null before the first call.
        /// </summary>
        private object? _shown;

        public FrameworkElement Root { get; }

        /// <summary>
        /// A paragraph whose text, confirmation and look are unchanged is left as it is, so only
        /// the paragraphs that grow are laid out again.
        /// </summary>
        public void Update(string timeRange, string original, int originalConfirmed,
            string translation, int translationConfirmed, double originalSize,
            double translationSize, Brush originalBrush, Brush translationBrush)
        {
            // Tuple equality compares each element; brushes compare by reference, so the same
            // shared theme brush counts as unchanged.
            var shown = (timeRange, original, originalConfirmed, translation, translationConfirmed,
                originalSize, translationSize, originalBrush, translationBrush);
            if (shown.Equals(_shown)) return;
            _shown = shown;
            _time.Text = timeRange;
            Fill(_original, original, originalConfirmed, originalSize, originalBrush);
            Fill(_translation, translation, translationConfirmed, translationSize, translationBrush);
        }

        /// <summary>
        /// Confirmed text is drawn in full colour and the rest dimmed, as on the live view.
        /// </summary>
        private static void Fill(TextBlock block, string text, int confirmed, double size, Brush brush)
        {
            // An empty side is collapsed, so it takes no space in the grid.
            block.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            block.FontFamily = SubtitleTypography.FontFamily();
            block.FontSize = size;
            block.Inlines.Clear();
            // Clamping keeps the split inside the text; for example, 12 confirmed characters on a
            // 10-character text gives 10, all in full colour, and a negative count gives 0.
            var split = Math.Clamp(confirmed, 0, text.Length);
            // As in RenderRows, the dimmed brush is a clone, since the given brush may be frozen.
            var pending = brush.Clone();
            pending.Opacity = 0.6;
            block.Inlines.Add(new Run(text[..split]) { Foreground = brush });
            block.Inlines.Add(new Run(text[split..]) { Foreground = pending });
        }
    }
}
