/*
 * Runs the desktop subtitle program from launch to exit. It reads command-line switches for
 * automated acceptance runs, keeps to a single instance, loads settings and licence state, builds
 * audio capture, the two presentation windows, the tray icon and timers, and then either starts
 * recognition or asks for activation. The local audio session or the remote transcript session
 * raises state, subtitle and failure events off the UI thread; the handlers move them to the
 * dispatcher and drop events from any session that is no longer active. Subtitles are buffered
 * under a lock, merged, drained at Render priority into a pacer, and released by a timer to the
 * interpretation window, while the overlay gets raw snapshots. Start, pause, stop and language
 * restarts are serialized by a lifecycle semaphore, settings writes by a save semaphore, and a
 * pause epoch invalidates subtitles still queued when a pause happens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using PCSubtitle.App.Controls;
using PCSubtitle.App.Services;
using PCSubtitle.Core.Audio;
using PCSubtitle.Core.Contracts;
using PCSubtitle.Core.Licensing;
using PCSubtitle.Core.Models;
using PCSubtitle.Core.Settings;
using PCSubtitle.Core.Subtitles;
using PCSubtitle.Infrastructure.Audio;
using PCSubtitle.Infrastructure.Backend;
using PCSubtitle.Infrastructure.Licensing;
using PCSubtitle.Infrastructure.Logging;
using PCSubtitle.Infrastructure.Storage;

namespace PCSubtitle.App;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Merges back-to-back language changes into one restart. Each request inside this window
    /// cancels the one before it, so a recognition change followed 100 ms later by a translation
    /// change stops and starts the session once.
    /// </summary>
    private static readonly TimeSpan LanguageRestartCoalesceDelay = TimeSpan.FromMilliseconds(300);
    /// <summary>
    /// Created in OnStartup. A second launch uses it to signal the primary instance, then disposes
    /// it and sets it back to null. The primary keeps it listening until ExitApplication disposes
    /// it.
    /// </summary>
    private SingleInstanceGuard? _singleInstance;
    /// <summary>
    /// Not readonly because an automated run with --acceptance-settings-path replaces it before
    /// settings are loaded.
    /// </summary>
    private JsonSettingsStore _settingsStore = new();
    /// <summary>
    /// One logger, shared by every service, window handler and diagnostics method in this class.
    /// </summary>
    private readonly RollingFileLogger _logger = new();
    /// <summary>
    /// Passed both to the switchable sink and to the capture service, so each side records uplink
    /// diagnostics into the same object.
    /// </summary>
    private readonly AudioUplinkDiagnostics _audioUplinkDiagnostics = new();
    private OfflineLicenseService? _offlineLicenseService;
    /// <summary>
    /// Assigned in the constructor because it needs the diagnostics and logger instances. The same
    /// sink is handed to the capture service and to every local session; stop and dispose detach a
    /// session from it rather than replacing the sink.
    /// </summary>
    private readonly SwitchablePcmFrameSink _audioSink;
    /// <summary>
    /// Created in OnStartup before any window. OpenSettings throws if it is missing, and
    /// ExitApplication disposes it and sets it back to null.
    /// </summary>
    private WindowsAudioCaptureService? _audioCapture;
    /// <summary>
    /// Local audio recognition session. StartAudioCaptureAsync sets it while holding the lifecycle
    /// gate, and DisposeBackendSessionAsync clears it.
    /// </summary>
    private RecognitionBackendSession? _backendSession;
    /// <summary>
    /// Remote transcript session adopted from the meeting selection dialog. When set, it takes
    /// precedence over the local session in ActiveBackendSession.
    /// </summary>
    private RemoteTranscriptBackendSession? _remoteTranscriptSession;
    private TrayIconService? _trayIcon;
    private SettingsWindow? _settingsWindow;
    private ActivationWindow? _activationWindow;
    private StartupWindow? _startupWindow;
    private System.Diagnostics.Stopwatch? _startupStopwatch;
    /// <summary>
    /// Retries auto-start every 5 s. TryAutoStartRecognitionAsync returns at once while anything is
    /// capturing or a session exists, so ticks do nothing once recognition is running. The timer is
    /// stopped when the server host is missing, when auto-start is off, and on exit.
    /// </summary>
    private readonly DispatcherTimer _autoRetryTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// True only for --phase3-live-acceptance runs. It gates the success and failure screenshot
    /// helpers.
    /// </summary>
    private bool _liveAcceptance;
    /// <summary>
    /// Screenshot target for the first suitable live subtitle or start failure. It is set to null
    /// once used, so only one capture is taken.
    /// </summary>
    private string? _liveAcceptanceScreenshotPath;
    private string? _liveAcceptancePausedScreenshotPath;
    private bool _liveAcceptanceScreenshotNeedsTranslation;
    private string? _audioLevelAcceptanceScreenshotPath;
    private string? _originalProtectionScreenshotDirectory;
    /// <summary>
    /// Serializes start, pause, stop and the remote toggle. StartAudioCaptureAsync releases it
    /// during the slow discovery, licence and credential work and takes it again before installing
    /// a session.
    /// </summary>
    private readonly SemaphoreSlim _recognitionLifecycleGate = new(1, 1);
    /// <summary>
    /// Lock for swapping, cancelling and disposing the current start's token source.
    /// StopRecognitionAsync cancels through it without waiting for the lifecycle gate, so a start
    /// that is blocked in network work can give up.
    /// </summary>
    private readonly object _recognitionStartCancellationGate = new();
    /// <summary>
    /// Serializes read-modify-write cycles on Settings in SaveSettingsAsync, UpdateLanguageAsync,
    /// SaveOverlayPlacementAsync and SaveInterpretationScreenGeometryAsync.
    /// </summary>
    private readonly SemaphoreSlim _settingsSaveGate = new(1, 1);
    /// <summary>
    /// Lets only one coalesced language restart run its stop-and-start sequence at a time.
    /// </summary>
    private readonly SemaphoreSlim _languageRestartGate = new(1, 1);
    private readonly object _languageRestartSync = new();
    /// <summary>
    /// Token source of the newest pending language restart. It is replaced under
    /// _languageRestartSync each time a restart is scheduled.
    /// </summary>
    private CancellationTokenSource? _languageRestartCancellation;
    /// <summary>
    /// Grows by one for each scheduled language restart. A running restart compares its own number
    /// against this value, so a newer request takes over from an older one.
    /// </summary>
    private long _languageRestartGeneration;
    /// <summary>
    /// Guards _pendingSubtitles and _subtitleDispatchScheduled, which session threads and the
    /// dispatcher both use.
    /// </summary>
    private readonly object _subtitleDispatchGate = new();
    /// <summary>
    /// Subtitle events waiting for the next dispatcher drain. It holds at most 64 items, and
    /// consecutive partials of the same kind are merged.
    /// </summary>
    private readonly List<PendingSubtitle> _pendingSubtitles = [];
    /// <summary>
    /// Receives subtitles in DrainPendingSubtitles and releases them step by step on each
    /// presentation timer tick.
    /// </summary>
    private readonly SubtitlePresentationPacer _subtitlePacer = new();
    /// <summary>
    /// Gives each drained event its correlation before it goes to the pacer. It is cleared on pause
    /// and when a session is disposed.
    /// </summary>
    private readonly SubtitleCorrelationTracker _subtitleCorrelationTracker = new();
    /// <summary>
    /// Ticks at the pacer's own step interval, so each tick matches one Advance call.
    /// </summary>
    private readonly DispatcherTimer _subtitlePresentationTimer = new() { Interval = TimeSpan.FromMilliseconds(SubtitlePresentationPacer.TickMilliseconds) };
    private readonly DispatcherTimer _subtitleDiagnosticsTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// True while a drain is queued on the dispatcher, so a burst of callbacks queues only one
    /// drain.
    /// </summary>
    private bool _subtitleDispatchScheduled;
    /// <summary>
    /// Volatile because session callbacks read it on background threads before they take any lock.
    /// </summary>
    private volatile bool _userPaused;
    /// <summary>
    /// Increases on each pause. A pending subtitle keeps the epoch it arrived under, and the drain
    /// compares that value with the current one to drop subtitles that were queued before a pause.
    /// </summary>
    private long _subtitleDispatchEpoch;
    /// <summary>
    /// Counts subtitle events dropped because of a pause, including pending items thrown away; the
    /// pause log reports it.
    /// </summary>
    private long _pausedSubtitleCallbacksIgnored;
    /// <summary>
    /// Raw session state as last applied. The pause, failure and auto-start paths read it again to
    /// work out what to show.
    /// </summary>
    private BackendSessionState _backendSessionState = BackendSessionState.Idle;
    /// <summary>
    /// State the windows currently show. It can differ from the raw state when the user has paused
    /// or capture is off.
    /// </summary>
    private BackendSessionState _visibleBackendState = BackendSessionState.Idle;
    /// <summary>
    /// Failure message key that is showing, kept so a settings window opened later can display the
    /// same failure. ApplyVisibleBackendState clears it.
    /// </summary>
    private string? _visibleBackendMessageKey;
    private CancellationTokenSource? _recognitionStartCancellation;
    /// <summary>
    /// Placeholder until OnStartup installs the remote lookup service. ExitApplication disposes
    /// whichever service is set.
    /// </summary>
    private IMeetingLookupService _meetingLookupService = new UnavailableMeetingLookupService();
    /// <summary>
    /// False in the shown startup path. When true, startup opens the settings window in preview
    /// mode, and choosing a meeting only records its title without taking a session.
    /// </summary>
    private bool _meetingUiPreviewEnabled;
    /// <summary>
    /// Stays false until a path shows the presentation windows. Until then
    /// ApplyConfiguredWindowVisibility does nothing, so a settings save made before activation does
    /// not pop windows up.
    /// </summary>
    private bool _presentationWindowsEnabled;
    private readonly object _subtitleFreshnessGate = new();
    /// <summary>
    /// Application receive time for each diagnostic sequence, used to work out the time from
    /// receipt to visibility. It is capped at 512 entries by removing the smallest sequence.
    /// </summary>
    private readonly Dictionary<long, DateTimeOffset> _subtitleDiagnosticReceiveTimes = [];
    private string? _selectedMeetingTitle;
    /// <summary>
    /// Sequence numbers handed out to received subtitles. These counters and the freshness fields
    /// below are read and written through Interlocked because several threads touch them.
    /// </summary>
    private long _subtitleDiagnosticSequence;
    private long _latestReceivedSequence;
    private long _latestAsrSequence;
    private long _latestTransSequence;
    private long _latestLiveScrollDispatchedSequence;
    private long _latestSubtitleBarAcceptedSequence;
    private long _latestSubtitleBarVisibleSequence;
    /// <summary>
    /// UTC ticks of the last subtitle bar render that moved the visible sequence forward. Zero
    /// means nothing has become visible yet.
    /// </summary>
    private long _lastSubtitleBarVisibleTicks;
    /// <summary>
    /// Counts diagnostics ticks on which live scroll had dispatched a later sequence than the
    /// subtitle bar showed.
    /// </summary>
    private long _liveScrollAheadOfSubtitleBarEvents;

    /// <summary>
    /// Replaced as a whole through record `with` expressions rather than changed in place, so a
    /// snapshot handed to a window stays consistent.
    /// </summary>
    public AppSettings Settings { get; private set; } = new();
    /// <summary>
    /// The sink is built here, not in a field initializer, because it takes the diagnostics and
    /// logger instance fields.
    /// </summary>
    public App()
    {
        _audioSink = new SwitchablePcmFrameSink(_audioUplinkDiagnostics, _logger);
    }
    /// <summary>
    /// Null-forgiving until OnStartup creates it. The early exits for a second instance and
    /// installer cleanup return before it is assigned.
    /// </summary>
    public MainWindow OverlayWindow { get; private set; } = null!;
    public InterpretationScreenWindow InterpretationWindow { get; private set; } = null!;
    /// <summary>
    /// Set once by ExitApplication. Start attempts, window restoring and the acceptance loops check
    /// it to stop work during shutdown.
    /// </summary>
    public bool IsExiting { get; private set; }

    /// <summary>
    /// True only in the Capturing state, so Paused or Starting read as not capturing and the toggle
    /// resumes instead of pausing.
    /// </summary>
    public bool IsAudioCapturing => _audioCapture?.Status.State == AudioCaptureState.Capturing;

    /// <summary>
    /// The remote session wins over the local one. Every event handler compares its sender with
    /// this by reference to ignore events from sessions that have been replaced.
    /// </summary>
    private object? ActiveBackendSession => _remoteTranscriptSession ?? (object?)_backendSession;

    /// <summary>
    /// Startup order matters: the single-instance check runs before any window, handlers are
    /// registered before settings load, the licence is read before windows are built, and only then
    /// does the code choose between acceptance modes, meeting preview, and the normal tray plus
    /// activation path.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Any switch starting with --acceptance- marks an automated run. That run gets its own
        // instance name, may use another settings file, and skips the startup window.
        var automatedAcceptance = e.Args.Any(argument =>
            argument.StartsWith("--acceptance-", StringComparison.Ordinal));
        var acceptanceSettingsPath = e.Args.FirstOrDefault(argument =>
            argument.StartsWith("--acceptance-settings-path=", StringComparison.Ordinal));
        // The store path is what follows the prefix; for example
        // --acceptance-settings-path=run1.json gives run1.json.
        if (automatedAcceptance && acceptanceSettingsPath is not null)
        {
            _settingsStore = new JsonSettingsStore(acceptanceSettingsPath[
                "--acceptance-settings-path=".Length..]);
        }

        // Installer cleanup deletes the stored recognition client parameters and exits with code 0
        // on success or 1 on any failure. It runs before the instance guard, so it works while
        // another copy is open.
        if (e.Args.Contains("--installer-cleanup-credential", StringComparer.Ordinal))
        {
            try
            {
                new WindowsCredentialRecognitionClientParameterStore().Delete();
                Shutdown(0);
            }
            catch
            {
                Shutdown(1);
            }
            return;
        }

        // The optional instance name separates parallel automated runs; without it each automated
        // process gets a name of its own.
        var instanceDiscriminator = e.Args.FirstOrDefault(argument =>
            argument.StartsWith("--acceptance-instance-name=", StringComparison.Ordinal));
        var instanceName = automatedAcceptance
            ? BuildAcceptanceInstanceName(instanceDiscriminator)
            : "Local\\PCSubtitle.Phase1.UIPrototype";
        _singleInstance = new SingleInstanceGuard(instanceName);
        // A secondary launch tells the primary to come forward, then exits without loading
        // settings or creating windows.
        if (!_singleInstance.IsPrimaryInstance)
        {
            _singleInstance.NotifyPrimary();
            _singleInstance.Dispose();
            _singleInstance = null;
            Shutdown();
            return;
        }
        // The listener calls back off the UI thread, so bringing the window forward is queued on
        // the dispatcher.
        _singleInstance.StartListening(() => Dispatcher.BeginInvoke(BringPrimaryWindowToFront));

        // Normal launches show a startup window. The empty Background-priority InvokeAsync lets
        // that window render before the heavy startup work holds the dispatcher.
        if (ShouldShowStartupWindow(e.Args))
        {
            _startupWindow = new StartupWindow();
            _startupStopwatch = System.Diagnostics.Stopwatch.StartNew();
            _startupWindow.Show();
            _startupWindow.Activate();
            await Dispatcher.InvokeAsync(static () => { }, DispatcherPriority.Background);
        }

        // UI-thread exceptions are logged with type, HResult and throwing method, then marked
        // handled so the program keeps running.
        DispatcherUnhandledException += (_, args) =>
        {
            _logger.LogError("ui.unhandled", $"Unhandled UI exception. Type={args.Exception.GetType().Name};" +
                $"HResult={args.Exception.HResult};Context={SafeExceptionContext(args.Exception)}.", args.Exception);
            args.Handled = true;
        };
        // Process-level exceptions can only be logged; the Terminating flag records whether the
        // runtime is about to end the process.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            var exception = args.ExceptionObject as Exception;
            _logger.LogError("process.unhandled",
                $"Unhandled process exception. Terminating={args.IsTerminating};" +
                $"Type={exception?.GetType().Name ?? "unknown"};" +
                $"HResult={exception?.HResult ?? 0}.", exception);
        };
        // Fire-and-forget tasks started with `_ =` in this class report failures here. They are
        // logged and marked observed.
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            _logger.LogError("task.unobserved",
                $"Unobserved task exception. Type={args.Exception.GetType().Name};" +
                $"HResult={args.Exception.HResult}.", args.Exception);
            args.SetObserved();
        };

        // The installation id is added if missing and saved at once, so the licence service below
        // always parses a persisted id.
        Settings = SettingsFactory.EnsureInstallationId(await _settingsStore.LoadAsync());
        _meetingUiPreviewEnabled = false;
        // With the preview flag cleared, the remote lookup service replaces the placeholder. It
        // reads the server address through a delegate, so later settings changes apply without
        // rebuilding it.
        if (!_meetingUiPreviewEnabled)
            _meetingLookupService = new RemoteMeetingLookupService(() => Settings.RemoteTranscriptServerAddress,
                CreateRemoteSessionOptions, _logger);
        await _settingsStore.SaveAsync(Settings);

        // Guid.Parse throws on a malformed id, which the earlier EnsureInstallationId call is
        // relied on to prevent. The accepted issue sequence is read live and status changes come
        // back through SaveLicenseStatusAsync.
        _offlineLicenseService = new OfflineLicenseService(
            Guid.Parse(Settings.InstallationId),
            () => Settings.License.AcceptedIssueSequence,
            SaveLicenseStatusAsync);
        // The current licence state is written into Settings.License before the code branches on
        // it below.
        var licenseStatus = await _offlineLicenseService.GetStatusAsync();
        await SaveLicenseStatusAsync(licenseStatus);
        // The UI language is applied before the windows are built, so they first render with
        // localized text.
        LocalizationService.Apply(Settings.UiLanguage);

        _audioCapture = new WindowsAudioCaptureService(_audioSink, _logger, _audioUplinkDiagnostics);
        _audioCapture.StatusChanged += OnAudioCaptureStatusChanged;
        // Disconnect events come from the capture side; recovery is queued on the dispatcher so it
        // stops and restarts on the UI thread.
        _audioCapture.SelectedDeviceDisconnected += (_, _) =>
            Dispatcher.BeginInvoke(async () => await RecoverFromDeviceChangeAsync());
        OverlayWindow = new MainWindow();
        InterpretationWindow = new InterpretationScreenWindow();
        // The presentation and diagnostics timers start before any session exists and run until
        // ExitApplication stops them.
        _subtitlePresentationTimer.Tick += (_, _) => PresentNextSubtitleStep();
        _subtitlePresentationTimer.Start();
        _subtitleDiagnosticsTimer.Tick += (_, _) => LogSubtitlePresentationSummary();
        _subtitleDiagnosticsTimer.Start();
        // The retry handler is attached here, but the timer only starts once auto-start applies.
        _autoRetryTimer.Tick += async (_, _) => await TryAutoStartRecognitionAsync();
        OverlayWindow.ApplySettings(Settings);
        InterpretationWindow.ApplySettings(Settings);
        // Acceptance modes configure their own windows and exit paths, so they skip the tray and
        // licence branch below.
        if (TryStartLiveAcceptance(e.Args))
        {
            await CloseStartupWindowAsync();
            return;
        }
        if (TryStartAcceptanceView(e.Args))
        {
            await CloseStartupWindowAsync();
            return;
        }

        // Preview path: overlay in the taskbar, tray icon, settings window, and no recognition
        // start.
        if (_meetingUiPreviewEnabled)
        {
            OverlayWindow.ShowInTaskbar = true;
            ShowOverlay();
            _trayIcon = new TrayIconService(
                ShowOrHideAllPresentationWindows,
                ToggleSubtitleBarVisibility,
                ToggleInterpretationScreenVisibility,
                () => OverlayWindow.IsVisible || InterpretationWindow.IsVisible,
                () => OverlayWindow.IsVisible,
                () => InterpretationWindow.IsVisible,
                () => _ = ToggleAudioCaptureAsync(),
                () => OpenSettings(),
                RequestExitApplication);
            OpenSettings();
            await CloseStartupWindowAsync();
            return;
        }

        // The tray gets delegates for visibility toggles, visibility queries, capture toggle,
        // settings and exit, so it never holds window references itself.
        _trayIcon = new TrayIconService(
            ShowOrHideAllPresentationWindows,
            ToggleSubtitleBarVisibility,
            ToggleInterpretationScreenVisibility,
            () => OverlayWindow.IsVisible || InterpretationWindow.IsVisible,
            () => OverlayWindow.IsVisible,
            () => InterpretationWindow.IsVisible,
            () => _ = ToggleAudioCaptureAsync(),
            () => OpenSettings(),
            RequestExitApplication);

        // Only an activated licence shows the presentation windows. Otherwise the activation
        // window opens, and its Continue handler starts recognition later.
        if (Settings.License.State == MockLicenseState.Activated)
        {
            ShowConfiguredPresentationWindows();
            if (Settings.AutoStartRecognition)
            {
                _autoRetryTimer.Start();
                // The first auto-start attempt runs at once; the 5 s timer keeps retrying if it
                // fails or the server is unreachable.
                await TryAutoStartRecognitionAsync();
            }
        }
        else
        {
            OpenActivation();
        }
        await CloseStartupWindowAsync();
        _logger.Information("app.started", $"Version={typeof(App).Assembly.GetName().Version}");
    }

    /// <summary>
    /// Keeps the startup window up for at least 450 ms. If startup took 120 ms it waits another 330
    /// ms; without a stopwatch the elapsed time counts as 450 and there is no wait.
    /// </summary>
    private async Task CloseStartupWindowAsync()
    {
        if (_startupWindow is null) return;
        var elapsed = _startupStopwatch?.ElapsedMilliseconds ?? 450;
        if (elapsed < 450) await Task.Delay((int)(450 - elapsed));
        CloseStartupWindow();
    }

    /// <summary>
    /// The startup window is skipped for automated switches and live acceptance, so screenshots and
    /// timings are not affected by it.
    /// </summary>
    private static bool ShouldShowStartupWindow(string[] args) => !args.Any(argument =>
        argument.StartsWith("--acceptance-", StringComparison.Ordinal) ||
        string.Equals(argument, "--phase3-live-acceptance", StringComparison.Ordinal));

    /// <summary>
    /// Without a discriminator the process id makes the name unique. With one, SHA-256 of its UTF-8
    /// text is cut to the first 8 bytes, so any text, backslashes included, becomes a fixed
    /// 16-hex-character suffix.
    /// </summary>
    private static string BuildAcceptanceInstanceName(string? argument)
    {
        if (argument is null)
            return $"Local\\PCSubtitle.Acceptance.{Environment.ProcessId}";
        var discriminator = argument["--acceptance-instance-name=".Length..];
        var hash = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(discriminator));
        return "Local\\PCSubtitle.Acceptance." + Convert.ToHexString(hash.AsSpan(0, 8));
    }

    /// <summary>
    /// Safe to call more than once: the fields are nulled, so later calls find nothing to close.
    /// </summary>
    private void CloseStartupWindow()
    {
        _startupWindow?.Close();
        _startupWindow = null;
        _startupStopwatch = null;
    }

    /// <summary>
    /// Called when a second launch signals. It brings forward the first visible dialog in order
    /// activation, settings, startup, then the presentation window that fits the configured mode.
    /// </summary>
    private void BringPrimaryWindowToFront()
    {
        if (IsExiting) return;
        _logger.Information("app.activation_requested",
            "The existing application window was restored by a second launch.");
        if (_activationWindow?.IsVisible == true) RestoreAndActivate(_activationWindow);
        else if (_settingsWindow?.IsVisible == true) RestoreAndActivate(_settingsWindow);
        else if (_startupWindow?.IsVisible == true) RestoreAndActivate(_startupWindow);
        else if (Settings.PresentationWindowMode == PresentationWindowMode.InterpretationScreen
            && InterpretationWindow is not null) RestoreAndActivate(InterpretationWindow);
        else if (OverlayWindow is not null) RestoreAndActivate(OverlayWindow);
    }

    /// <summary>
    /// Shows the window if hidden and restores it from minimized before activating it, so Activate
    /// works on a window the user can see.
    /// </summary>
    private static void RestoreAndActivate(System.Windows.Window window)
    {
        if (!window.IsVisible) window.Show();
        if (window.WindowState == System.Windows.WindowState.Minimized)
            window.WindowState = System.Windows.WindowState.Normal;
        window.Activate();
    }

    /// <summary>
    /// Live acceptance changes Settings only in memory, never saving them. It then shows the
    /// overlay with a tray icon, starts capture, and queues any scripted sequences requested by
    /// switches.
    /// </summary>
    private bool TryStartLiveAcceptance(string[] args)
    {
        if (!args.Contains("--phase3-live-acceptance", StringComparer.Ordinal)) return false;
        _liveAcceptance = true;
        if (args.Contains("--acceptance-audio=microphone", StringComparer.Ordinal))
            Settings = Settings with { AudioSource = AudioSourceKind.Microphone, AudioDeviceId = null };
        else if (args.Contains("--acceptance-audio=system", StringComparer.Ordinal))
            Settings = Settings with { AudioSource = AudioSourceKind.SystemOutputLoopback, AudioDeviceId = null };
        // English is applied directly and the overlay relabels at once, because the overlay was
        // built earlier under the saved language.
        if (args.Contains("--acceptance-language=en-US", StringComparer.Ordinal))
        {
            Settings = Settings with { UiLanguage = "en-US" };
            LocalizationService.Apply("en-US");
            OverlayWindow.RefreshLocalization();
        }
        if (args.Contains("--acceptance-translation=none", StringComparer.Ordinal))
        {
            Settings = Settings with { TranslationEnabled = false, TranslationTargetLanguage = "none" };
            OverlayWindow.ApplySettings(Settings);
        }
        // Text after the prefix is the file path; without the switch the path stays null and no
        // success or failure screenshot is taken.
        _liveAcceptanceScreenshotPath = args.FirstOrDefault(value =>
            value.StartsWith("--acceptance-screenshot=", StringComparison.Ordinal))?[
                "--acceptance-screenshot=".Length..];
        _liveAcceptanceScreenshotNeedsTranslation = args.Contains("--acceptance-require-translation",
            StringComparer.Ordinal);
        _liveAcceptancePausedScreenshotPath = args.FirstOrDefault(value =>
            value.StartsWith("--acceptance-paused-screenshot=", StringComparison.Ordinal))?[
                "--acceptance-paused-screenshot=".Length..];
        _audioLevelAcceptanceScreenshotPath = args.FirstOrDefault(value =>
            value.StartsWith("--acceptance-level-screenshot=", StringComparison.Ordinal))?[
                "--acceptance-level-screenshot=".Length..];
        OverlayWindow.ShowInTaskbar = true;
        ShowOverlay();
        _trayIcon = new TrayIconService(ShowOrHideAllPresentationWindows, ToggleSubtitleBarVisibility,
            ToggleInterpretationScreenVisibility,
            () => OverlayWindow.IsVisible || InterpretationWindow.IsVisible,
            () => OverlayWindow.IsVisible, () => InterpretationWindow.IsVisible,
            () => _ = ToggleAudioCaptureAsync(), OpenSettings, RequestExitApplication);
        // Capture starts through BeginInvoke so it runs after OnStartup has finished its
        // synchronous part.
        _ = Dispatcher.BeginInvoke(async () => await StartAudioCaptureAsync());
        if (args.Contains("--acceptance-subtitle-bar-mode-sequence",
            StringComparer.Ordinal))
        {
            _ = Dispatcher.BeginInvoke(() =>
                RunSubtitleBarModeSequenceAsync(args));
        }
        // The audio level check opens the settings audio panel and samples its meter while capture
        // runs.
        if (args.Contains("--acceptance-open-audio-settings", StringComparer.Ordinal))
            _ = Dispatcher.BeginInvoke(async () => await RunAudioLevelAcceptanceAsync(args));
        if (args.Contains("--acceptance-lifecycle-smoke", StringComparer.Ordinal))
            _ = Dispatcher.BeginInvoke(RunLifecycleSmokeAsync);
        // A preview screenshot directory also enables CaptureOriginalProtectionFrame, which writes
        // into the same folder.
        var screenshotDirectoryArgument = args.FirstOrDefault(value => value.StartsWith(
            "--acceptance-subtitle-preview-screenshot-dir=", StringComparison.Ordinal));
        if (screenshotDirectoryArgument is not null)
        {
            var screenshotDirectory = screenshotDirectoryArgument[
                "--acceptance-subtitle-preview-screenshot-dir=".Length..];
            _originalProtectionScreenshotDirectory = screenshotDirectory;
            _ = Dispatcher.BeginInvoke(async () => await
                CaptureSubtitlePreviewSequenceAsync(screenshotDirectory));
        }
        var durationArgument = args.FirstOrDefault(value =>
            value.StartsWith("--acceptance-duration-seconds=", StringComparison.Ordinal));
        // Only a positive whole number of seconds arms the timed exit; "0", "-5" or "abc" leave
        // the run open.
        if (durationArgument is not null &&
            int.TryParse(durationArgument["--acceptance-duration-seconds=".Length..],
                out var durationSeconds) && durationSeconds > 0)
        {
            _ = Dispatcher.BeginInvoke(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(durationSeconds));
                await StopRecognitionAsync();
                ExitApplication();
            });
        }
        return true;
    }

    /// <summary>
    /// Waits 4 s for subtitles to appear, then saves up to eight overlay frames 6 s apart, stopping
    /// early if exit starts.
    /// </summary>
    private async Task CaptureSubtitlePreviewSequenceAsync(string directory)
    {
        await Task.Delay(TimeSpan.FromSeconds(4));
        for (var frame = 1; frame <= 8 && !IsExiting; frame++)
        {
            AcceptanceScreenshotService.Save(OverlayWindow,
                Path.Combine(directory, $"live-original-preview-{frame:00}.png"));
            await Task.Delay(TimeSpan.FromSeconds(6));
        }
        _logger.Information("subtitle.preview_screenshot_sequence",
            $"Frames=8;IntervalSeconds=6;Completed=True.");
    }

    /// <summary>
    /// Does nothing unless a preview screenshot directory was given. The stage keeps only letters,
    /// digits and hyphens, so "final shown!" becomes "finalshown", and the file name joins UTC
    /// time, six-digit sequence and stage.
    /// </summary>
    internal void CaptureOriginalProtectionFrame(string stage, long sequence)
    {
        if (string.IsNullOrWhiteSpace(_originalProtectionScreenshotDirectory)) return;
        var safeStage = new string(stage.Where(character =>
            char.IsLetterOrDigit(character) || character == '-').ToArray());
        var path = Path.Combine(_originalProtectionScreenshotDirectory,
            $"{DateTimeOffset.UtcNow:HHmmssfff}-{sequence:D6}-{safeStage}.png");
        AcceptanceScreenshotService.Save(OverlayWindow, path);
        _logger.Information("subtitle.original_final_protection_screenshot",
            $"Stage={safeStage};Sequence={sequence};File={Path.GetFileName(path)}.");
    }

    /// <summary>
    /// async void because it is queued straight onto the dispatcher. The dwell time is clamped to
    /// 20–30 s, so a request of 45 gives 30 and 5 gives 20. Each of the four modes is applied for
    /// that long, then the run stops and exits.
    /// </summary>
    private async void RunSubtitleBarModeSequenceAsync(string[] args)
    {
        await Task.Delay(TimeSpan.FromSeconds(3));
        var dwellSeconds = 30;
        var dwellArgument = args.FirstOrDefault(value => value.StartsWith(
            "--acceptance-subtitle-bar-mode-seconds=", StringComparison.Ordinal));
        if (dwellArgument is not null && int.TryParse(
            dwellArgument["--acceptance-subtitle-bar-mode-seconds=".Length..], out var requested))
            dwellSeconds = Math.Clamp(requested, 20, 30);
        SubtitleDisplayMode[] modes = [
            SubtitleDisplayMode.OriginalAndTranslation,
            SubtitleDisplayMode.OriginalOnly,
            SubtitleDisplayMode.TranslationOnly,
            SubtitleDisplayMode.OriginalAndTranslation
        ];
        foreach (var mode in modes)
        {
            var startedAt = DateTimeOffset.UtcNow;
            // Counters are read before and after each dwell, and the log records differences for
            // rollback, loss and writer counters, so each mode gets only its own share.
            var before = OverlayWindow.SubtitleBarDiagnostics;
            // The mode is applied to the overlay only, through a modified copy; Settings itself
            // stays as it is.
            OverlayWindow.ApplySettings(Settings with { SubtitleDisplayMode = mode });
            await Task.Delay(TimeSpan.FromSeconds(dwellSeconds));
            var after = OverlayWindow.SubtitleBarDiagnostics;
            _logger.Information("subtitle.mode_gate",
                $"Mode={mode};DurationMs={ElapsedMilliseconds(startedAt, DateTimeOffset.UtcNow)};" +
                $"ReceivedStart={before.LatestReceivedSequence};ReceivedEnd={after.LatestReceivedSequence};" +
                $"AcceptedStart={before.LatestAcceptedSequence};AcceptedEnd={after.LatestAcceptedSequence};" +
                $"VisibleStart={before.LatestVisibleSequence};VisibleEnd={after.LatestVisibleSequence};" +
                $"LatestAsrReceived={after.LatestAsrReceivedSequence};" +
                $"LatestTransReceived={after.LatestTransReceivedSequence};" +
                $"LatestTranslationVisible={after.LatestTranslationVisibleSequence};" +
                $"RawRollbackTokens={after.RawRollbackTokens - before.RawRollbackTokens};" +
                $"UiRollbackTokens={after.UiRollbackTokens - before.UiRollbackTokens};" +
                $"UiExtraLossTokens={after.UiExtraLossTokens - before.UiExtraLossTokens};" +
                $"WrongWriterEventsIgnored={after.WrongWriterEventsIgnored - before.WrongWriterEventsIgnored};" +
                $"OldWriterCallsAfterSwitch={after.OldWriterCallsAfterSwitch - before.OldWriterCallsAfterSwitch};" +
                $"WriterCount={after.WriterCount}.");
        }
        await StopRecognitionAsync();
        ExitApplication();
    }

    /// <summary>
    /// Samples the settings window's audio meter about every 67 ms, roughly 15 times a second, for
    /// the observation period (60 s unless a positive override is given), then logs one summary
    /// line.
    /// </summary>
    private async Task RunAudioLevelAcceptanceAsync(string[] args)
    {
        var observationSeconds = 60;
        var observationArgument = args.FirstOrDefault(value => value.StartsWith(
            "--acceptance-level-observe-seconds=", StringComparison.Ordinal));
        if (observationArgument is not null && int.TryParse(
            observationArgument["--acceptance-level-observe-seconds=".Length..],
            out var seconds) && seconds > 0)
        {
            observationSeconds = seconds;
        }
        await Task.Delay(TimeSpan.FromSeconds(2));
        OpenSettings();
        _settingsWindow?.ShowAudioPanel();
        int samples = 0, visibleSamples = 0, changes = 0;
        // Minimum starts at 100 and maximum at 0 so the first sample sets both; previous of -1
        // means there is no earlier sample yet.
        double minimum = 100, maximum = 0, previous = -1;
        bool screenshotSaved = false;
        bool closeReopenPassed = false;
        bool pauseZeroPassed = false;
        bool resumePassed = false;
        var runLifecycleChecks = args.Contains("--acceptance-level-lifecycle",
            StringComparer.Ordinal);
        var startedAt = DateTimeOffset.UtcNow;
        var deadline = DateTimeOffset.UtcNow.AddSeconds(observationSeconds);
        while (DateTimeOffset.UtcNow < deadline && !IsExiting)
        {
            await Task.Delay(67);
            var elapsed = DateTimeOffset.UtcNow - startedAt;
            // At 15 s the settings window is closed and reopened, and the meter must show at least
            // 1 % again within 1.5 s.
            if (runLifecycleChecks && !closeReopenPassed && elapsed >= TimeSpan.FromSeconds(15))
            {
                _settingsWindow?.Close();
                await Task.Delay(500);
                OpenSettings();
                _settingsWindow?.ShowAudioPanel();
                await Task.Delay(1500);
                closeReopenPassed = _settingsWindow?.IsLoaded == true &&
                    _settingsWindow.CurrentAudioLevelPercent >= 1;
            }
            // At 30 s capture is paused, and the meter must fall below 0.5 %, then rise to 1 % or
            // more after resuming. If the window is gone, the lifted comparisons on null give
            // false.
            if (runLifecycleChecks && !pauseZeroPassed && elapsed >= TimeSpan.FromSeconds(30))
            {
                await PauseAudioCaptureAsync();
                await Task.Delay(500);
                pauseZeroPassed = _settingsWindow?.CurrentAudioLevelPercent < 0.5;
                await StartAudioCaptureAsync();
                await Task.Delay(1500);
                resumePassed = _settingsWindow?.CurrentAudioLevelPercent >= 1;
            }
            // Only samples taken while the settings window is loaded count; closed periods are
            // skipped without counting.
            if (_settingsWindow is not { IsLoaded: true } settings) continue;
            var current = settings.CurrentAudioLevelPercent;
            samples++;
            minimum = Math.Min(minimum, current);
            maximum = Math.Max(maximum, current);
            if (current >= 1) visibleSamples++;
            // A change is counted when consecutive samples differ by at least 0.5 points: 3.2 to
            // 3.6 does not count, 3.2 to 3.8 does.
            if (previous >= 0 && Math.Abs(current - previous) >= 0.5) changes++;
            previous = current;
            // The screenshot is taken once, on the first sample at 10 % or more, and only if a
            // path was given.
            if (!screenshotSaved && current >= 10 &&
                !string.IsNullOrWhiteSpace(_audioLevelAcceptanceScreenshotPath))
            {
                AcceptanceScreenshotService.Save(settings, _audioLevelAcceptanceScreenshotPath);
                screenshotSaved = true;
            }
        }
        _logger.Information("audio.level_acceptance",
            $"Samples={samples};VisibleSamples={visibleSamples};Changes={changes};" +
            $"MinPercent={minimum:0.0};MaxPercent={maximum:0.0};ScreenshotSaved={screenshotSaved};" +
            $"CloseReopen={closeReopenPassed};PauseZero={pauseZeroPassed};Resume={resumePassed}.");
    }

    /// <summary>
    /// Scripted lifecycle run: pause after 12 s, optional paused screenshot after 400 ms, resume 3
    /// s later, stop after 12 s more, then start a fresh session 3 s after that.
    /// </summary>
    private async void RunLifecycleSmokeAsync()
    {
        await Task.Delay(TimeSpan.FromSeconds(12));
        await PauseAudioCaptureAsync();
        _logger.Information("recognition.acceptance_lifecycle", "Pause completed; audio sink detached.");
        if (!string.IsNullOrWhiteSpace(_liveAcceptancePausedScreenshotPath))
        {
            var pausedPath = _liveAcceptancePausedScreenshotPath;
            // The path is cleared before use so a second run of this method takes no second paused
            // screenshot.
            _liveAcceptancePausedScreenshotPath = null;
            await Task.Delay(400);
            AcceptanceScreenshotService.Save(OverlayWindow, pausedPath);
        }
        await Task.Delay(TimeSpan.FromSeconds(3));
        await StartAudioCaptureAsync();
        _logger.Information("recognition.acceptance_lifecycle", "Resume completed; audio sink attached.");
        await Task.Delay(TimeSpan.FromSeconds(12));
        await StopRecognitionAsync();
        _logger.Information("recognition.acceptance_lifecycle", "Stop completed; transport and capture released.");
        await Task.Delay(TimeSpan.FromSeconds(3));
        await StartAudioCaptureAsync();
        _logger.Information("recognition.acceptance_lifecycle", "Restart completed with a new recognition session.");
    }

    /// <summary>
    /// Renders one named view for a screenshot or timed exit and returns true. An unknown or
    /// missing name returns false so normal startup continues.
    /// </summary>
    private bool TryStartAcceptanceView(string[] args)
    {
        var viewName = args.FirstOrDefault(argument =>
            argument.StartsWith("--acceptance-view=", StringComparison.Ordinal))?[
                "--acceptance-view=".Length..];
        if (viewName is null) return false;
        if (args.Contains("--acceptance-language=en-US", StringComparer.Ordinal))
            LocalizationService.Apply("en-US");
        System.Windows.Window? acceptanceWindow;
        switch (viewName)
        {
            case "activation":
                OpenActivation();
                acceptanceWindow = _activationWindow;
                break;
            case "phase4-activation-success":
                OpenActivation();
                _activationWindow?.ShowAcceptanceStatus(AcceptanceLicenseStatus(
                    LicensedFeature.Full, MockLicenseState.Activated, "LicenseStatusOfflineActivated"));
                acceptanceWindow = _activationWindow;
                break;
            case "phase4-wrong-device":
                OpenActivation();
                _activationWindow?.ShowAcceptanceStatus(AcceptanceLicenseStatus(
                    LicensedFeature.None, MockLicenseState.WrongDevice, "LicenseStatusWrongDevice"));
                acceptanceWindow = _activationWindow;
                break;
            case "phase4-no-translation":
                OpenActivation();
                _activationWindow?.ShowAcceptanceStatus(AcceptanceLicenseStatus(
                    LicensedFeature.OriginalSubtitles, MockLicenseState.Activated, "LicenseStatusOfflineActivated"));
                acceptanceWindow = _activationWindow;
                break;
            case "settings":
                OpenSettings();
                _settingsWindow?.ShowRecognitionForAcceptance(false);
                acceptanceWindow = _settingsWindow;
                break;
            case "settings-invalid":
                OpenSettings();
                _settingsWindow?.ShowRecognitionForAcceptance(true);
                acceptanceWindow = _settingsWindow;
                break;
            case "settings-recognition-empty":
                OpenSettings();
                _settingsWindow?.ShowEmptyRecognitionForAcceptance();
                acceptanceWindow = _settingsWindow;
                break;
            case "settings-spacing-subtitle":
                OpenSettings();
                // The numbers passed here select settings panels by index in the settings window;
                // their meaning lives in that window's code.
                _settingsWindow?.ShowPanelForAcceptance(4);
                acceptanceWindow = _settingsWindow;
                break;
            case "settings-spacing-interpretation":
                OpenSettings();
                _settingsWindow?.ShowInterpretationSettingsForAcceptance();
                acceptanceWindow = _settingsWindow;
                break;
            case "settings-custom":
                OpenSettings();
                _settingsWindow?.ShowPanelForAcceptance(5);
                acceptanceWindow = _settingsWindow;
                break;
            case "settings-spacing-audio":
                OpenSettings();
                _settingsWindow?.ShowPanelForAcceptance(1);
                acceptanceWindow = _settingsWindow;
                break;
            case "settings-spacing-translation":
                OpenSettings();
                _settingsWindow?.ShowPanelForAcceptance(3);
                acceptanceWindow = _settingsWindow;
                break;
            case "settings-spacing-recognition-focus":
                OpenSettings();
                _settingsWindow?.FocusRecognitionServerForAcceptance();
                acceptanceWindow = _settingsWindow;
                break;
            case "settings-about":
                OpenSettings();
                _settingsWindow?.ShowPanelForAcceptance(7);
                // The About view can check the displayed version. A mismatch exits at once with
                // code 1 and takes no screenshot.
                var expectedVersion = args.FirstOrDefault(value =>
                    value.StartsWith("--acceptance-expected-version=",
                    StringComparison.Ordinal))?["--acceptance-expected-version=".Length..];
                if (!string.IsNullOrWhiteSpace(expectedVersion) &&
                    !string.Equals(_settingsWindow?.DisplayedVersionForAcceptance,
                        expectedVersion, StringComparison.Ordinal))
                {
                    Shutdown(1);
                    return true;
                }
                acceptanceWindow = _settingsWindow;
                break;
            case "audio-system":
                OpenSettings();
                _settingsWindow?.ShowAudioForAcceptance(AudioSourceKind.SystemOutputLoopback, "AudioStatusStopped");
                acceptanceWindow = _settingsWindow;
                break;
            case "audio-microphone":
                OpenSettings();
                _settingsWindow?.ShowAudioForAcceptance(AudioSourceKind.Microphone, "AudioStatusStopped");
                acceptanceWindow = _settingsWindow;
                break;
            case "audio-capturing":
                OpenSettings();
                _settingsWindow?.ShowAudioForAcceptance(AudioSourceKind.SystemOutputLoopback, "AudioStatusCapturing");
                acceptanceWindow = _settingsWindow;
                break;
            case "audio-device-lost":
                OpenSettings();
                _settingsWindow?.ShowAudioForAcceptance(AudioSourceKind.SystemOutputLoopback, "AudioStatusDeviceLost");
                acceptanceWindow = _settingsWindow;
                break;
            case "subtitle":
                OverlayWindow.ShowInTaskbar = true;
                ShowOverlay();
                OverlayWindow.UpdateBackendState(BackendSessionState.Idle);
                acceptanceWindow = OverlayWindow;
                break;
            case "interpretation-screen":
                PrepareInterpretationScreenAcceptanceState(showControls: false, fullScreen: false);
                acceptanceWindow = InterpretationWindow;
                break;
            case "interpretation-screen-controls":
                PrepareInterpretationScreenAcceptanceState(showControls: true, fullScreen: false);
                acceptanceWindow = InterpretationWindow;
                break;
            case "interpretation-screen-fullscreen":
                PrepareInterpretationScreenAcceptanceState(showControls: false, fullScreen: true);
                acceptanceWindow = InterpretationWindow;
                break;
            case "phase4-overlay-default":
                PrepareOverlayAcceptanceState(BackendSessionState.Recognizing);
                acceptanceWindow = OverlayWindow;
                break;
            case "phase4-overlay-controls":
                PrepareOverlayAcceptanceState(BackendSessionState.Recognizing);
                OverlayWindow.ShowControlsForAcceptance();
                acceptanceWindow = OverlayWindow;
                break;
            case "phase4-overlay-connected":
                PrepareOverlayAcceptanceState(BackendSessionState.Recognizing);
                acceptanceWindow = OverlayWindow;
                break;
            case "phase4-overlay-recognizing":
                PrepareOverlayAcceptanceState(BackendSessionState.Recognizing);
                acceptanceWindow = OverlayWindow;
                break;
            case "phase4-overlay-paused":
                PrepareOverlayAcceptanceState(BackendSessionState.Paused);
                acceptanceWindow = OverlayWindow;
                break;
            case "phase5-exit-layering":
                PrepareOverlayAcceptanceState(BackendSessionState.Recognizing);
                OpenSettings();
                acceptanceWindow = _settingsWindow;
                // The exit request is queued so the confirmation dialog opens above the already
                // visible settings window.
                _ = Dispatcher.BeginInvoke(new Action(RequestExitApplication));
                break;
            case "phase4-fixed-monolingual":
                PrepareFixedAcceptance(SubtitleSizePreset.Medium, SubtitleWidthPreset.Medium,
                    bilingual: false, partial: true);
                acceptanceWindow = OverlayWindow;
                break;
            case "phase4-fixed-bilingual":
                PrepareFixedAcceptance(SubtitleSizePreset.Medium, SubtitleWidthPreset.Medium,
                    bilingual: true, partial: true);
                acceptanceWindow = OverlayWindow;
                break;
            case "phase4-fixed-size-small":
                PrepareFixedAcceptance(SubtitleSizePreset.Small, SubtitleWidthPreset.Medium,
                    bilingual: true, partial: false);
                acceptanceWindow = OverlayWindow;
                break;
            case "phase4-fixed-size-medium":
                PrepareFixedAcceptance(SubtitleSizePreset.Medium, SubtitleWidthPreset.Medium,
                    bilingual: true, partial: false);
                acceptanceWindow = OverlayWindow;
                break;
            case "phase4-fixed-size-large":
                PrepareFixedAcceptance(SubtitleSizePreset.Large, SubtitleWidthPreset.Medium,
                    bilingual: true, partial: false);
                acceptanceWindow = OverlayWindow;
                break;
            case "phase4-fixed-width-small":
                PrepareFixedAcceptance(SubtitleSizePreset.Medium, SubtitleWidthPreset.Small,
                    bilingual: false, partial: false);
                acceptanceWindow = OverlayWindow;
                break;
            case "phase4-fixed-width-medium":
                PrepareFixedAcceptance(SubtitleSizePreset.Medium, SubtitleWidthPreset.Medium,
                    bilingual: false, partial: false);
                acceptanceWindow = OverlayWindow;
                break;
            case "phase4-fixed-width-large":
                PrepareFixedAcceptance(SubtitleSizePreset.Medium, SubtitleWidthPreset.Large,
                    bilingual: false, partial: false);
                acceptanceWindow = OverlayWindow;
                break;
            case "phase4-fixed-menu-hover":
                PrepareFixedAcceptance(SubtitleSizePreset.Medium, SubtitleWidthPreset.Medium,
                    bilingual: true, partial: true);
                OverlayWindow.ShowControlsForAcceptance();
                acceptanceWindow = OverlayWindow;
                break;
            case "phase4-fixed-stress":
                PrepareFixedAcceptance(SubtitleSizePreset.Medium, SubtitleWidthPreset.Medium,
                    bilingual: true, partial: true);
                acceptanceWindow = OverlayWindow;
                // The stress run is queued so it starts after the overlay has been shown and
                // configured.
                _ = Dispatcher.BeginInvoke(new Action(RunFixedSubtitleStressAcceptanceAsync));
                break;
            case "phase3-connecting":
                OverlayWindow.ShowInTaskbar = true;
                ShowOverlay();
                OverlayWindow.UpdateBackendState(BackendSessionState.Connecting);
                acceptanceWindow = OverlayWindow;
                break;
            case "phase3-paused":
                OverlayWindow.ShowInTaskbar = true;
                ShowOverlay();
                OverlayWindow.UpdateBackendState(BackendSessionState.Paused);
                acceptanceWindow = OverlayWindow;
                break;
            case "phase3-auth-error":
                OverlayWindow.ShowInTaskbar = true;
                ShowOverlay();
                OverlayWindow.UpdateBackendFailure("RecognitionAuthenticationMissing");
                acceptanceWindow = OverlayWindow;
                break;
            default:
                return false;
        }
        // With a screenshot path, the chosen window is captured 600 ms later and the program
        // exits. Without one, a positive exit-after-seconds value can close it on a timer.
        var screenshotPath = args.FirstOrDefault(argument =>
            argument.StartsWith("--acceptance-screenshot=", StringComparison.Ordinal))?[
            "--acceptance-screenshot=".Length..];
        if (screenshotPath is not null && acceptanceWindow is not null)
        {
            _ = acceptanceWindow.Dispatcher.BeginInvoke(async () =>
            {
                await Task.Delay(600);
                AcceptanceScreenshotService.Save(acceptanceWindow, screenshotPath);
                ExitApplication();
            });
        }
        else
        {
            var exitSeconds = args.FirstOrDefault(argument =>
                argument.StartsWith("--acceptance-exit-after-seconds=", StringComparison.Ordinal))?[
                    "--acceptance-exit-after-seconds=".Length..];
            if (exitSeconds is not null && int.TryParse(exitSeconds, out var seconds) && seconds > 0)
            {
                _ = Dispatcher.BeginInvoke(async () =>
                {
                    await Task.Delay(TimeSpan.FromSeconds(seconds));
                    ExitApplication();
                });
            }
        }
        return true;
    }

    /// <summary>
    /// Stress run of 100 preset changes and 10,000 subtitle events, yielding to rendering at
    /// intervals, then one log line and exit.
    /// </summary>
    private async void RunFixedSubtitleStressAcceptanceAsync()
    {
        for (var index = 0; index < 100; index++)
        {
            // Size and width both follow index % 3, so the 100 changes cycle through three pairs
            // of enum values 0,1,2: (0,0), (1,2) and (2,1).
            var sizePreset = (SubtitleSizePreset)(index % 3);
            var widthPreset = (SubtitleWidthPreset)((index * 2) % 3);
            OverlayWindow.ApplySettings(Settings with
            {
                Appearance = Settings.Appearance with { SizePreset = sizePreset, WidthPreset = widthPreset }
            });
            if (index % 5 == 0) await Dispatcher.Yield(DispatcherPriority.Render);
        }
        for (var index = 0; index < 10_000; index++)
        {
            // Every 25th original event is final (indexes 24, 49, 74 and so on); the others are
            // partials with the same text.
            var terminalPair = index % 25 == 24;
            OverlayWindow.UpdateSubtitle(new BackendSubtitleEvent(
                BackendSubtitleKind.Original,
                terminalPair ? "TestSubtitleOriginalFinal1" : "TestSubtitleOriginalPartial1",
                terminalPair, index, DateTimeOffset.UtcNow));
            // A translation follows every third original, using the same final flag and sequence.
            if (index % 3 == 0)
            {
                OverlayWindow.UpdateSubtitle(new BackendSubtitleEvent(
                    BackendSubtitleKind.Translation,
                    terminalPair ? "TestSubtitleTranslationFinal1" : "TestSubtitleTranslationPartial1",
                    terminalPair, index, DateTimeOffset.UtcNow));
            }
            // Yielding at Render priority every 100 events lets the overlay draw during the burst.
            if (index % 100 == 0) await Dispatcher.Yield(DispatcherPriority.Render);
        }
        await Task.Delay(500);
        _logger.Information("subtitle.stress_acceptance",
            "PresetChanges=100;Events=10000;Completed=True.");
        ExitApplication();
    }

    /// <summary>
    /// Puts a fixed final original and translation on the overlay and sets the state shown; Paused
    /// also shows paused capture, any other state shows capturing.
    /// </summary>
    private void PrepareOverlayAcceptanceState(BackendSessionState state)
    {
        OverlayWindow.ShowInTaskbar = true;
        ShowOverlay();
        OverlayWindow.UpdateSubtitle(new BackendSubtitleEvent(BackendSubtitleKind.Original,
            "TestSubtitleOriginalFinal1", true, 1, DateTimeOffset.UtcNow));
        OverlayWindow.UpdateSubtitle(new BackendSubtitleEvent(BackendSubtitleKind.Translation,
            "TestSubtitleTranslationFinal1", true, 2, DateTimeOffset.UtcNow));
        OverlayWindow.UpdateBackendState(state);
        OverlayWindow.UpdateAudioCaptureState(state == BackendSessionState.Paused
            ? AudioCaptureState.Paused : AudioCaptureState.Capturing);
        OverlayWindow.ShowBilingualContentForAcceptance();
    }

    /// <summary>
    /// Normalizes a bilingual interpretation-screen configuration into Settings without saving it,
    /// then fills the screen with five sample pairs.
    /// </summary>
    private void PrepareInterpretationScreenAcceptanceState(bool showControls, bool fullScreen)
    {
        Settings = SettingsValidator.Normalize(Settings with
        {
            TranslationEnabled = true,
            TranslationTargetLanguage = "en",
            PresentationWindowMode = PresentationWindowMode.InterpretationScreen,
            InterpretationScreen = Settings.InterpretationScreen with
            {
                SubtitleDisplayMode = SubtitleDisplayMode.OriginalAndTranslation,
                IsFullScreen = fullScreen,
                IsLocked = false,
                IsTopmost = true,
                SizePreset = SubtitleSizePreset.Medium,
                HistoryDensity = InterpretationHistoryDensity.Spacious
            }
        });
        InterpretationWindow.ApplySettings(Settings);
        InterpretationWindow.ShowInTaskbar = true;
        InterpretationWindow.Show();
        InterpretationWindow.UpdateBackendState(BackendSessionState.Recognizing);
        (string Original, string Translation)[] pairs =
        [
            ("今天我们会介绍实时字幕在多语言会议中的使用方式。",
             "Today we will introduce how live subtitles support multilingual meetings."),
            ("大屏会持续保留最近的上下文，方便会场观众理解。",
             "The large screen keeps recent context visible for everyone in the room."),
            ("字幕栏和同传大屏可以放在不同显示器上。",
             "The subtitle bar and interpretation screen can be placed on different displays."),
            ("每个窗口都可以独立调整位置、大小和显示语言。",
             "Each window can independently control placement, size, and language display."),
            ("当前句会突出显示，历史内容则保持清晰但不会抢占注意力。",
             "The current sentence is emphasized while history remains readable without distraction.")
        ];
        for (var index = 0; index < pairs.Length; index++)
        {
            // Timestamps are 3 s apart and end 3 s before now: index 0 gets 15 s ago and index 4
            // gets 3 s ago, so the history reads in order.
            var receivedAt = DateTimeOffset.Now.AddSeconds((index - pairs.Length) * 3);
            // The same correlation value on an original and its translation pairs them in the
            // interpretation window.
            var correlation = $"acceptance-{index}";
            InterpretationWindow.UpdateSubtitle(new BackendSubtitleEvent(
                BackendSubtitleKind.Original, pairs[index].Original, true, index, receivedAt)
            { ProtocolCorrelationHash = correlation });
            InterpretationWindow.UpdateSubtitle(new BackendSubtitleEvent(
                BackendSubtitleKind.Translation, pairs[index].Translation, true, index, receivedAt)
            { ProtocolCorrelationHash = correlation });
        }
        if (showControls) InterpretationWindow.ShowControlsForAcceptance();
    }

    private void PrepareFixedAcceptance(SubtitleSizePreset sizePreset,
        SubtitleWidthPreset widthPreset, bool bilingual, bool partial)
    {
        OverlayWindow.ShowInTaskbar = true;
        ShowOverlay();
        OverlayWindow.ConfigureFixedAcceptance(sizePreset, widthPreset, bilingual, partial);
        OverlayWindow.UpdateBackendState(BackendSessionState.Recognizing);
        OverlayWindow.UpdateAudioCaptureState(AudioCaptureState.Capturing);
    }

    /// <summary>
    /// Fake status for activation screenshots, expiring one year from now with issue sequence 1; it
    /// is never saved.
    /// </summary>
    private static LicenseStatus AcceptanceLicenseStatus(LicensedFeature features,
        MockLicenseState state, string messageKey) => new(state, true,
            DateTimeOffset.Now.AddYears(1), messageKey)
        { Features = features, Languages = LicensedLanguage.ChineseEnglish, IssueSequence = 1 };

    /// <summary>
    /// Keeps one settings window. A loaded window is only activated; otherwise a new one is wired
    /// to save, language, activation and exit handlers and starts with the current visible state
    /// and any failure key.
    /// </summary>
    public void OpenSettings()
    {
        if (_settingsWindow?.IsLoaded == true)
        {
            _settingsWindow.Activate();
            return;
        }
        // The settings window needs the capture service, so calling this before OnStartup builds
        // it throws.
        _settingsWindow = new SettingsWindow(Settings,
            _audioCapture ?? throw new InvalidOperationException("Audio service unavailable."));
        _settingsWindow.SettingsChanged += async settings => await SaveSettingsAsync(settings);
        _settingsWindow.RecognitionLanguageChanged += UpdateRecognitionLanguageAsync;
        _settingsWindow.TranslationLanguageChanged += UpdateTranslationLanguageAsync;
        _settingsWindow.ActivationRequested += OpenActivation;
        _settingsWindow.ExitRequested += RequestExitApplication;
        // Clearing the field on close lets the next call build a new window.
        _settingsWindow.Closed += (_, _) => _settingsWindow = null;
        _settingsWindow.Show();
        _settingsWindow.UpdateRecognitionStatus(_visibleBackendState);
        if (_visibleBackendMessageKey is not null)
            _settingsWindow.UpdateRecognitionFailure(_visibleBackendMessageKey);
        _settingsWindow.Activate();
    }

    /// <summary>
    /// Keeps one activation window, owned by the settings window when that is showing. Continue
    /// closes it, shows the presentation windows and starts recognition if auto-start is on.
    /// </summary>
    public void OpenActivation()
    {
        var owner = _settingsWindow is { IsLoaded: true } settings && settings.IsVisible
            ? _settingsWindow : null;
        if (_activationWindow?.IsLoaded == true)
        {
            // An existing activation window is moved under the settings window if it became
            // visible after the activation window was created.
            if (owner is not null && !ReferenceEquals(_activationWindow.Owner, owner))
            {
                _activationWindow.Owner = owner;
                _activationWindow.WindowStartupLocation =
                    System.Windows.WindowStartupLocation.CenterOwner;
            }
            RestoreAndActivate(_activationWindow);
            return;
        }
        _activationWindow = new ActivationWindow(
            Settings,
            _offlineLicenseService?.DeviceApplicationCode ?? string.Empty,
            ActivateOnlineAsync,
            ActivateOfflineAsync);
        if (owner is not null)
        {
            _activationWindow.Owner = owner;
            _activationWindow.WindowStartupLocation =
                System.Windows.WindowStartupLocation.CenterOwner;
        }
        _activationWindow.UiLanguageChanged += async language => await ChangeLanguageAsync(language);
        _activationWindow.ContinueRequested += () =>
        {
            _activationWindow?.Close();
            ShowConfiguredPresentationWindows();
            if (Settings.AutoStartRecognition)
            {
                _autoRetryTimer.Start();
                _ = TryAutoStartRecognitionAsync();
            }
        };
        // When activation closes, a settings window that is still visible is brought back to the
        // front.
        _activationWindow.Closed += (_, _) =>
        {
            _activationWindow = null;
            if (_settingsWindow is { IsLoaded: true } activeSettings && activeSettings.IsVisible)
                RestoreAndActivate(_settingsWindow);
        };
        _activationWindow.Show();
        RestoreAndActivate(_activationWindow);
    }

    /// <summary>
    /// Both activation paths save the returned status into Settings before returning it, so the
    /// window and settings agree.
    /// </summary>
    public async Task<LicenseStatus> ActivateOnlineAsync(string code)
    {
        var offline = _offlineLicenseService ?? throw new InvalidOperationException("License service unavailable.");
        var status = await offline.ActivateOnlineAsync(code, Settings.InstallationId);
        await SaveLicenseStatusAsync(status);
        return status;
    }

    public async Task<LicenseStatus> ActivateOfflineAsync()
    {
        var offline = _offlineLicenseService ?? throw new InvalidOperationException("License service unavailable.");
        var status = await offline.ActivateOfflineAsync(Settings.InstallationId);
        await SaveLicenseStatusAsync(status);
        return status;
    }

    /// <summary>
    /// Persists the new UI language first, then relocalizes both presentation windows, the settings
    /// window and tray text.
    /// </summary>
    public async Task ChangeLanguageAsync(string language)
    {
        Settings = Settings with { UiLanguage = language };
        await _settingsStore.SaveAsync(Settings);
        LocalizationService.Apply(language);
        OverlayWindow.RefreshLocalization();
        InterpretationWindow.RefreshLocalization();
        _settingsWindow?.ApplyExternalSettings(Settings);
        _trayIcon?.RefreshText();
    }

    /// <summary>
    /// Merges the incoming settings with the current ones and works out every difference before
    /// Settings is replaced. When options that shape the session change while recognition is
    /// active, it stops first. It then saves, refreshes the windows, and restarts if auto-start
    /// applies.
    /// </summary>
    public async Task SaveSettingsAsync(AppSettings settings)
    {
        await _settingsSaveGate.WaitAsync();
        try
        {
            settings = SettingsValidator.MergeImmediateUpdate(Settings, settings);
            var previousLanguage = Settings.UiLanguage;
            // Whether the old host was valid is kept so the code below can detect a host that has
            // just become valid.
            var previousServerWasValid = RecognitionEndpoint.ValidateHost(
                Settings.RecognitionServerHost, out _) == RecognitionHostValidationError.None;
            // Paused capture counts as active, so a change made while paused also stops the old
            // session.
            var wasActive = ActiveBackendSession is not null ||
                _audioCapture?.Status.State is AudioCaptureState.Capturing
                    or AudioCaptureState.Paused;
            var subtitleSourceChanged = Settings.SubtitleSourceMode != settings.SubtitleSourceMode;
            var presentationWindowModeChanged = Settings.PresentationWindowMode != settings.PresentationWindowMode;
            var hardwareSelectionChanged = Settings.AudioSource != settings.AudioSource ||
                Settings.FollowDefaultAudioDevice != settings.FollowDefaultAudioDevice ||
                !string.Equals(Settings.AudioDeviceId, settings.AudioDeviceId, StringComparison.Ordinal);
            var languageChanged =
                !string.Equals(Settings.RecognitionLanguage, settings.RecognitionLanguage, StringComparison.Ordinal) ||
                !string.Equals(Settings.TranslationTargetLanguage, settings.TranslationTargetLanguage, StringComparison.Ordinal) ||
                Settings.TranslationEnabled != settings.TranslationEnabled;
            // A language difference forces a restart only when the previous mode was local audio;
            // source, device, host or remote address differences always do.
            var sessionOptionsChanged = subtitleSourceChanged || hardwareSelectionChanged
                || !string.Equals(Settings.RecognitionServerHost, settings.RecognitionServerHost, StringComparison.Ordinal)
                || !string.Equals(Settings.RemoteTranscriptServerAddress, settings.RemoteTranscriptServerAddress, StringComparison.Ordinal)
                || (Settings.SubtitleSourceMode == SubtitleSourceMode.LocalAudio && languageChanged);
            // Stopping before Settings changes means the stop resolves its visible state under the
            // old source mode.
            if (sessionOptionsChanged && wasActive)
                await StopRecognitionAsync();
            Settings = SettingsValidator.Normalize(settings);
            await _settingsStore.SaveAsync(Settings);
            if (!string.Equals(previousLanguage, Settings.UiLanguage, StringComparison.Ordinal))
            {
                LocalizationService.Apply(Settings.UiLanguage);
                _trayIcon?.RefreshText();
            }
            // Both windows and the settings window get the normalized snapshot, including values
            // the validator changed.
            OverlayWindow.ApplySettings(Settings);
            InterpretationWindow.ApplySettings(Settings);
            _settingsWindow?.ApplyExternalSettings(Settings);
            // Switching back to local audio clears the chosen remote meeting from both windows and
            // forgets its title.
            if (subtitleSourceChanged && Settings.SubtitleSourceMode == SubtitleSourceMode.LocalAudio)
            {
                OverlayWindow.ClearRemoteMeeting();
                InterpretationWindow.ClearRemoteMeeting();
                _selectedMeetingTitle = null;
            }
            OverlayWindow.RefreshLocalization();
            InterpretationWindow.RefreshLocalization();
            // Window visibility changes only when the presentation mode changed, so saving an
            // unrelated field does not reshow windows the user hid.
            if (presentationWindowModeChanged) ApplyConfiguredWindowVisibility();
            _logger.Information("settings.saved", "Non-sensitive application settings updated.");
            if (Settings.AutoStartRecognition &&
                Settings.SubtitleSourceMode == SubtitleSourceMode.LocalAudio)
            {
                _autoRetryTimer.Start();
                var currentServerIsValid = RecognitionEndpoint.ValidateHost(
                    Settings.RecognitionServerHost, out _) == RecognitionHostValidationError.None;
                // Restarts when the session options changed and recognition was running, or when
                // the host has just become valid. For example, typing a valid host into an empty
                // field starts recognition even though nothing was running.
                if (sessionOptionsChanged && (wasActive || (!previousServerWasValid && currentServerIsValid)))
                {
                    // The user pause flag is cleared first because TryAutoStartRecognitionAsync
                    // returns early while it is set.
                    _userPaused = false;
                    await TryAutoStartRecognitionAsync();
                }
            }
            else _autoRetryTimer.Stop();
        }
        finally
        {
            _settingsSaveGate.Release();
        }
    }

    /// <summary>
    /// A null argument means that language is left as it is; these two wrappers change only one
    /// field each.
    /// </summary>
    public Task UpdateRecognitionLanguageAsync(string value) =>
        UpdateLanguageAsync(value, null);

    public Task UpdateTranslationLanguageAsync(string value) =>
        UpdateLanguageAsync(null, value);

    /// <summary>
    /// Applies one language change under the save gate, persists it, and updates the windows. If a
    /// local session is running, starting or paused, it schedules a coalesced restart after the
    /// gate is released.
    /// </summary>
    private async Task UpdateLanguageAsync(string? recognitionLanguage, string? translationLanguage)
    {
        var changed = false;
        var restartLocalSession = false;
        await _settingsSaveGate.WaitAsync();
        try
        {
            var current = Settings;
            var updated = current;
            if (recognitionLanguage is not null &&
                !string.Equals(current.RecognitionLanguage, recognitionLanguage, StringComparison.Ordinal))
            {
                updated = GlobalLanguageSettingsUpdater.WithRecognitionLanguage(
                    updated, recognitionLanguage);
                changed = true;
            }
            if (translationLanguage is not null &&
                !string.Equals(current.TranslationTargetLanguage, translationLanguage, StringComparison.Ordinal))
            {
                updated = GlobalLanguageSettingsUpdater.WithTranslationLanguage(
                    updated, translationLanguage);
                changed = true;
            }
            // Returning here still runs the finally block, so the gate is released when nothing
            // changed.
            if (!changed)
                return;

            var normalized = SettingsValidator.Normalize(updated);
            // The store is written before Settings is assigned, so a failed save leaves the
            // in-memory settings as they were.
            await _settingsStore.SaveAsync(normalized);
            Settings = normalized;
            ApplySettingsSnapshot(Settings);
            // Starting counts here too, so a change made while capture is still starting also
            // restarts the session.
            restartLocalSession = Settings.SubtitleSourceMode == SubtitleSourceMode.LocalAudio
                && (ActiveBackendSession is not null
                    || _audioCapture?.Status.State is AudioCaptureState.Starting
                        or AudioCaptureState.Capturing or AudioCaptureState.Paused);
            _logger.Information("settings.language_updated",
                $"Field={(recognitionLanguage is null ? "Translation" : "Recognition")};" +
                $"LocalRestartScheduled={restartLocalSession}.");
        }
        finally
        {
            _settingsSaveGate.Release();
        }

        if (restartLocalSession)
            ScheduleCoalescedLanguageRestart();
    }

    private void ApplySettingsSnapshot(AppSettings settings)
    {
        OverlayWindow.ApplySettings(settings);
        InterpretationWindow.ApplySettings(settings);
        _settingsWindow?.ApplyExternalSettings(settings);
        OverlayWindow.RefreshLocalization();
        InterpretationWindow.RefreshLocalization();
    }

    /// <summary>
    /// Cancels and disposes the previous pending restart, then records a new token and generation
    /// under one lock so the two always belong together.
    /// </summary>
    private void ScheduleCoalescedLanguageRestart()
    {
        CancellationTokenSource cancellation;
        long generation;
        lock (_languageRestartSync)
        {
            _languageRestartCancellation?.Cancel();
            _languageRestartCancellation?.Dispose();
            cancellation = new CancellationTokenSource();
            _languageRestartCancellation = cancellation;
            generation = ++_languageRestartGeneration;
        }
        _ = RunCoalescedLanguageRestartAsync(generation, cancellation.Token);
    }

    /// <summary>
    /// Waits out the coalescing delay, takes the restart gate, and checks its generation both
    /// before and after stopping. If a newer request arrived, the older run quits and leaves the
    /// start to it.
    /// </summary>
    private async Task RunCoalescedLanguageRestartAsync(
        long generation, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(LanguageRestartCoalesceDelay, cancellationToken);
            await _languageRestartGate.WaitAsync(cancellationToken);
            try
            {
                // Example: restarts 1 and 2 are requested 100 ms apart. Number 1 is cancelled
                // during its delay; if it was already stopping when 2 arrived, this check after
                // the stop fails and only 2 starts a session.
                if (generation != Volatile.Read(ref _languageRestartGeneration) ||
                    Settings.SubtitleSourceMode != SubtitleSourceMode.LocalAudio)
                    return;
                _logger.Information("recognition.language_restart_begin",
                    $"Generation={generation}.");
                // The stop itself is not cancellable, so a superseded run finishes stopping before
                // it checks again.
                await StopRecognitionAsync();
                if (generation != Volatile.Read(ref _languageRestartGeneration) ||
                    Settings.SubtitleSourceMode != SubtitleSourceMode.LocalAudio)
                    return;
                // Without auto-start the restart only stops the session, and the user starts it
                // again.
                if (Settings.AutoStartRecognition)
                {
                    _userPaused = false;
                    await TryAutoStartRecognitionAsync();
                }
                _logger.Information("recognition.language_restart_completed",
                    $"Generation={generation}.");
            }
            finally
            {
                _languageRestartGate.Release();
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            _logger.Information("recognition.language_restart_superseded",
                $"Generation={generation}.");
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            _logger.LogError("recognition.language_restart_failed",
                $"Generation={generation};Type={exception.GetType().Name};" +
                $"HResult=0x{exception.HResult:X8}.", null);
        }
    }

    /// <summary>
    /// Preview applies settings to the presentation windows without saving them or changing
    /// Settings.
    /// </summary>
    public void PreviewSettings(AppSettings settings)
    {
        OverlayWindow.ApplySettings(settings);
        InterpretationWindow.ApplySettings(settings);
    }

    /// <summary>
    /// Saves the overlay position under the save gate, so it cannot interleave with a full settings
    /// save.
    /// </summary>
    public async Task SaveOverlayPlacementAsync(double left, double top)
    {
        await _settingsSaveGate.WaitAsync();
        try
        {
            Settings = Settings with
            {
                Appearance = Settings.Appearance with { Left = left, Top = top }
            };
            await _settingsStore.SaveAsync(Settings);
        }
        finally
        {
            _settingsSaveGate.Release();
        }
    }

    /// <summary>
    /// Changes the overlay position in memory only; the next save of any kind persists it.
    /// </summary>
    public void UpdateOverlayPlacementInMemory(double left, double top)
    {
        Settings = Settings with
        {
            Appearance = Settings.Appearance with { Left = left, Top = top }
        };
    }

    /// <summary>
    /// Persists the lock flag and pushes the new snapshot to the overlay and the settings window.
    /// </summary>
    public async Task SetOverlayLockedAsync(bool locked)
    {
        Settings = Settings with { OverlayLocked = locked };
        await _settingsStore.SaveAsync(Settings);
        OverlayWindow.ApplySettings(Settings);
        _settingsWindow?.ApplyExternalSettings(Settings);
    }

    /// <summary>
    /// Persists the interpretation window's bounds, monitor and full-screen flag under the save
    /// gate.
    /// </summary>
    public async Task SaveInterpretationScreenGeometryAsync(double left, double top,
        double width, double height, string? monitorDeviceName, bool isFullScreen)
    {
        await _settingsSaveGate.WaitAsync();
        try
        {
            Settings = Settings with
            {
                InterpretationScreen = Settings.InterpretationScreen with
                {
                    Left = left, Top = top, Width = width, Height = height,
                    MonitorDeviceName = monitorDeviceName, IsFullScreen = isFullScreen
                }
            };
            await _settingsStore.SaveAsync(Settings);
        }
        finally
        {
            _settingsSaveGate.Release();
        }
    }

    public async Task SetInterpretationScreenLockedAsync(bool locked)
    {
        Settings = Settings with
        {
            InterpretationScreen = Settings.InterpretationScreen with { IsLocked = locked }
        };
        await _settingsStore.SaveAsync(Settings);
        InterpretationWindow.ApplySettings(Settings);
        _settingsWindow?.ApplyExternalSettings(Settings);
    }

    /// <summary>
    /// Only the interpretation window is refreshed; the settings window keeps its own copy until
    /// its next external update.
    /// </summary>
    public async Task SetInterpretationFullScreenAsync(bool isFullScreen)
    {
        Settings = Settings with
        {
            InterpretationScreen = Settings.InterpretationScreen with
            {
                IsFullScreen = isFullScreen
            }
        };
        await _settingsStore.SaveAsync(Settings);
        InterpretationWindow.ApplySettings(Settings);
    }

    /// <summary>
    /// Starts local recognition. The newest start cancels any earlier one, and the host and
    /// language are checked under the lifecycle gate. Slow work (format discovery, licence signing,
    /// credentials) runs with the gate released; then the gate is retaken to install the session
    /// and start capture. Failures are mapped to a message key shown in every window.
    /// </summary>
    public async Task StartAudioCaptureAsync()
    {
        var cancellationSource = new CancellationTokenSource();
        // The token is taken now: a newer start cancels and disposes this source, and a token
        // read from a disposed source would throw ObjectDisposedException instead of cancelling.
        var cancellationToken = cancellationSource.Token;
        // The previous start is cancelled and disposed here, so of two overlapping starts only the
        // later one can install a session.
        lock (_recognitionStartCancellationGate)
        {
            _recognitionStartCancellation?.Cancel();
            _recognitionStartCancellation?.Dispose();
            _recognitionStartCancellation = cancellationSource;
        }
        await _recognitionLifecycleGate.WaitAsync();
        // Records whether this call holds the gate, so the outer finally releases it exactly once
        // across the release and retake below.
        bool gateHeld = true;
        try
        {
            // After exit begins this throws ObjectDisposedException to the caller; the outer
            // finally still releases the gate.
            ObjectDisposedException.ThrowIf(IsExiting, this);
            cancellationToken.ThrowIfCancellationRequested();
            // An invalid or empty host shows the not-configured state and starts nothing.
            if (RecognitionEndpoint.ValidateHost(Settings.RecognitionServerHost, out _) !=
                RecognitionHostValidationError.None)
            {
                ApplyVisibleBackendState(BackendSessionState.RecognitionServerNotConfigured);
                return;
            }
            // The language check is skipped in preview mode; otherwise an unsupported pair removes
            // any existing session before showing the state.
            if (!_meetingUiPreviewEnabled &&
                new OfficialSpeechLanguageValidator().Validate(
                Settings.RecognitionEngine, Settings.RecognitionLanguage) !=
                OfficialSpeechLanguageStatus.Supported)
            {
                await DisposeBackendSessionAsync();
                ApplyVisibleBackendState(BackendSessionState.UnsupportedLanguage);
                _logger.Warning("recognition.unsupported_language_start",
                    $"The selected language is not supported by the selected engine. Category={Settings.RecognitionLanguage}.");
                return;
            }
            AudioDeviceDescriptor device;
            // A microphone with a saved id is looked up among the current capture devices, off the
            // UI thread, comparing ids case-insensitively. If it is not found, the default
            // microphone is used instead.
            if (Settings.AudioSource == AudioSourceKind.Microphone)
            {
                if (!Settings.FollowDefaultAudioDevice &&
                    !string.IsNullOrWhiteSpace(Settings.AudioDeviceId))
                {
                    var microphones = await Task.Run(() =>
                        WindowsAudioEndpointEnumerator.GetCaptureDevices(),
                        cancellationToken);
                    cancellationToken.ThrowIfCancellationRequested();
                    device = microphones.FirstOrDefault(candidate =>
                        string.Equals(candidate.Id, Settings.AudioDeviceId, StringComparison.OrdinalIgnoreCase))
                        ?? AudioDeviceDescriptor.DefaultMicrophone;
                }
                else
                {
                    device = AudioDeviceDescriptor.DefaultMicrophone;
                }
            }
            else
            {
                // The system source always uses the default loopback device; no saved id is
                // consulted.
                device = AudioDeviceDescriptor.DefaultSystemLoopback;
            }

            RecognitionBackendSession? candidateSession = null;
            // The gate is released for the slow steps so pause, stop or a newer start are not
            // blocked behind network and credential work.
            _recognitionLifecycleGate.Release();
            gateHeld = false;
            try
            {
                await _audioCapture!.BeginFormatDiscoveryAsync(device, cancellationToken);
                // The session options are signed by the licence service before the session is
                // built, so a licence that fails here aborts the start.
                var options = await _offlineLicenseService!.CreateSignedSessionOptionsAsync(
                    CreateSessionOptions(), cancellationToken);
                var credentialStore = new WindowsCredentialRecognitionClientParameterStore();
                var validator = new RecognitionClientParameterValidator();
                // Credentials are loaded off the UI thread. If they are incomplete, the embedded
                // ones are provisioned once and loaded again; if provisioning does not store them,
                // the validator's failure, or Missing, becomes an authentication error.
                var parameters = await Task.Run(() => credentialStore.Load(), cancellationToken);
                if (parameters?.IsComplete != true)
                {
                    var provisioning = new EmbeddedRecognitionCredentialProvisioner(
                        credentialStore, typeof(App).Assembly).ProvisionIfMissing();
                    _logger.Information("recognition.credential_provisioning", $"Result={provisioning}.");
                    if (provisioning != EmbeddedCredentialProvisioningResult.Stored)
                    {
                        _ = validator.TryValidate(parameters, out var validationFailure);
                        throw new RecognitionBackendAuthenticationException(
                            validationFailure ?? RecognitionParameterValidationFailure.Missing);
                    }
                    parameters = await Task.Run(() => credentialStore.Load(), cancellationToken);
                }
                if (!validator.TryValidate(parameters, out var validatedFailure))
                    throw new RecognitionBackendAuthenticationException(
                        validatedFailure ?? RecognitionParameterValidationFailure.Invalid);
                // The validated parameters become a provider for the realtime backend client that
                // the new session wraps.
                var client = new AliyunParaformerRealtimeBackendClient(
                    validator.CreateValidatedProvider(parameters!));
                var session = new RecognitionBackendSession(
                    client,
                    _audioSink,
                    new ClientParameterRecognitionBackendCapabilityValidator(),
                    _logger);
                // The candidate is recorded before its handlers are attached, so every catch block
                // below can detach and dispose it.
                candidateSession = session;
                session.StateChanged += OnBackendStateChanged;
                session.SubtitleReceived += OnBackendSubtitleReceived;
                session.FailureReceived += OnBackendFailureReceived;
                // With the gate held again, exit or cancellation that happened during the unlocked
                // steps is checked before anything is installed.
                await _recognitionLifecycleGate.WaitAsync();
                gateHeld = true;
                if (IsExiting || cancellationSource.IsCancellationRequested)
                {
                    session.StateChanged -= OnBackendStateChanged;
                    session.SubtitleReceived -= OnBackendSubtitleReceived;
                    session.FailureReceived -= OnBackendFailureReceived;
                    await session.DisposeAsync();
                    return;
                }
                // A session left connected by a pause is disposed before the new one replaces it.
                await DisposeBackendSessionAsync();
                _backendSession = session;
                // The backend session is started before capture begins on the same device.
                await _backendSession.StartAsync(options, cancellationToken);
                await _audioCapture.StartAsync(device, cancellationToken);
                // A stop or newer start that arrives during startup undoes both steps instead of
                // leaving capture running.
                if (cancellationSource.IsCancellationRequested)
                {
                    await _audioCapture.StopAsync();
                    await DisposeBackendSessionAsync();
                    return;
                }
                // Success clears any user pause so later auto-start and toggle logic treats
                // recognition as running.
                _userPaused = false;
                _logger.Information("recognition.started", $"Device={device.SourceKind}");
            }
            catch (OperationCanceledException) when (cancellationSource.IsCancellationRequested)
            {
                if (candidateSession is not null)
                {
                    candidateSession.StateChanged -= OnBackendStateChanged;
                    candidateSession.SubtitleReceived -= OnBackendSubtitleReceived;
                    candidateSession.FailureReceived -= OnBackendFailureReceived;
                    await candidateSession.DisposeAsync();
                }
                await _audioCapture!.StopAsync();
            }
            catch (OperationCanceledException) when (IsExiting)
            {
                if (candidateSession is not null)
                {
                    candidateSession.StateChanged -= OnBackendStateChanged;
                    candidateSession.SubtitleReceived -= OnBackendSubtitleReceived;
                    candidateSession.FailureReceived -= OnBackendFailureReceived;
                    await candidateSession.DisposeAsync();
                }
                await _audioCapture!.StopAsync();
            }
            catch (Exception exception) when (!cancellationSource.IsCancellationRequested)
            {
                if (candidateSession is not null)
                {
                    candidateSession.StateChanged -= OnBackendStateChanged;
                    candidateSession.SubtitleReceived -= OnBackendSubtitleReceived;
                    candidateSession.FailureReceived -= OnBackendFailureReceived;
                    await candidateSession.DisposeAsync();
                }
                var messageKey = exception is RecognitionBackendAuthenticationException authenticationError
                    ? authenticationError.FailureCode switch
                    {
                        RecognitionParameterValidationFailure.CredentialStoreUnavailable =>
                            "SecureCredentialAccessFailed",
                        RecognitionParameterValidationFailure.Missing =>
                            "RecognitionClientParametersMissing",
                        _ => "RecognitionClientParametersInvalid"
                    }
                    : exception is UnsupportedOfficialSpeechLanguageException ? "UnsupportedOfficialSpeechLanguage"
                    : exception is AudioCaptureStartupException ? "AudioCaptureFailed"
                    : exception is RemoteMeetingRejectedException ? "RemoteMeetingRejected"
                    : exception switch
                    {
                        RecognitionBackendException backend =>
                            RecognitionBackendFailureMapper.MessageKeyFor(
                                RecognitionBackendFailureMapper.Map(backend.StatusCode,
                                    backend.BackendFailureCode, backend.ProviderStatusCode)),
                        TimeoutException => "RecognitionBackendTimeout",
                        InvalidOperationException => "RecognitionBackendPayloadInvalid",
                        _ => "RecognitionStartFailed"
                    };
                _logger.LogError("recognition.start_failed",
                    $"Failure={messageKey};Type={exception.GetType().Name};HResult=0x{exception.HResult:X8}.",
                    null);
                // Disposing here also removes a session that was installed before capture failed,
                // and clears the subtitles.
                await DisposeBackendSessionAsync();
                _trayIcon?.CloseMenu();
                OverlayWindow.UpdateBackendFailure(messageKey);
                InterpretationWindow.UpdateBackendFailure(messageKey);
                // The fields are set directly instead of through ApplyVisibleBackendState, because
                // that method would clear the failure message key.
                _backendSessionState = BackendSessionState.Failed;
                _visibleBackendState = BackendSessionState.Failed;
                _visibleBackendMessageKey = messageKey;
                _settingsWindow?.UpdateRecognitionFailure(messageKey);
                CaptureLiveAcceptanceFailureScreenshot();
            }
            finally
            {
                // The source is disposed only if it is still current; when a newer start replaced
                // it, that start already cancelled and disposed it.
                lock (_recognitionStartCancellationGate)
                {
                    if (ReferenceEquals(_recognitionStartCancellation, cancellationSource))
                    {
                        _recognitionStartCancellation = null;
                        cancellationSource.Dispose();
                    }
                }
            }
        }
        finally
        {
            if (gateHeld) _recognitionLifecycleGate.Release();
        }
    }

    /// <summary>
    /// Pauses only while capturing. It sets the user pause flag, bumps the dispatch epoch, throws
    /// away queued and shown subtitles, and pauses capture; if that fails, the previous flag is
    /// restored and the exception rethrown.
    /// </summary>
    public async Task PauseAudioCaptureAsync()
    {
        await _recognitionLifecycleGate.WaitAsync();
        try
        {
            if (_audioCapture is null || !IsAudioCapturing) return;
            _logger.Information("recognition.pause_requested",
                $"BackendState={_backendSessionState};AudioCapturing={IsAudioCapturing}.");
            var previousUserPaused = _userPaused;
            _userPaused = true;
            // Bumping the epoch before discarding means a drain already queued drops whatever it
            // still holds from before the pause.
            Interlocked.Increment(ref _subtitleDispatchEpoch);
            DiscardPendingSubtitlesForPause();
            ApplyVisibleBackendState(_backendSessionState);
            try
            {
                await _audioCapture.PauseAsync();
                ApplyVisibleBackendState(_backendSessionState);
                _logger.Information("recognition.pause_applied",
                    $"BackendState={_backendSessionState};" +
                    $"IgnoredPausedCallbacks={Interlocked.Read(ref _pausedSubtitleCallbacksIgnored)}.");
            }
            catch
            {
                _userPaused = previousUserPaused;
                ApplyVisibleBackendState(_backendSessionState);
                throw;
            }
        }
        finally
        {
            _recognitionLifecycleGate.Release();
        }
    }

    /// <summary>
    /// Does nothing in remote mode; in local mode it pauses while capturing and otherwise starts,
    /// which also resumes from pause.
    /// </summary>
    public Task ToggleAudioCaptureAsync()
    {
        if (Settings.SubtitleSourceMode != SubtitleSourceMode.LocalAudio)
            return Task.CompletedTask;
        return IsAudioCapturing ? PauseAudioCaptureAsync() : StartAudioCaptureAsync();
    }

    /// <summary>
    /// In remote mode, opens meeting selection when there is no session yet; otherwise pauses or
    /// resumes that session.
    /// </summary>
    public async Task ToggleRecognitionAsync()
    {
        if (Settings.SubtitleSourceMode == SubtitleSourceMode.LocalAudio)
        {
            await ToggleAudioCaptureAsync();
            return;
        }
        if (_remoteTranscriptSession is null)
        {
            await OpenMeetingSelectionAsync();
            return;
        }
        await ToggleRemoteTranscriptAsync();
    }

    /// <summary>
    /// Remote toggle under the lifecycle gate. While connecting, connected, recognizing or
    /// reconnecting and not paused, it pauses by completing the session and clearing subtitles.
    /// Otherwise it completes any earlier run, clears the pause, and starts the same session again.
    /// </summary>
    private async Task ToggleRemoteTranscriptAsync()
    {
        await _recognitionLifecycleGate.WaitAsync();
        try
        {
            var session = _remoteTranscriptSession;
            if (session is null || Settings.SubtitleSourceMode != SubtitleSourceMode.RemoteSubtitles)
                return;
            if (!_userPaused && _backendSessionState is BackendSessionState.Connecting
                    or BackendSessionState.Connected or BackendSessionState.Recognizing
                    or BackendSessionState.Reconnecting)
            {
                _userPaused = true;
                Interlocked.Increment(ref _subtitleDispatchEpoch);
                DiscardPendingSubtitlesForPause();
                await session.CompleteAsync();
                ApplyVisibleBackendState(BackendSessionState.Paused);
                return;
            }
            else
            {
                // The session is completed before StartAsync reuses it, so a failed or stale run
                // does not remain open under the restart.
                await session.CompleteAsync();
                _userPaused = false;
            }
            try
            {
                await session.StartAsync(CreateRemoteSessionOptions());
                ApplyVisibleBackendState(BackendSessionState.Connected);
            }
            catch (RemoteMeetingRejectedException)
            {
                OverlayWindow.UpdateBackendFailure("RemoteMeetingRejected");
                InterpretationWindow.UpdateBackendFailure("RemoteMeetingRejected");
                _backendSessionState = BackendSessionState.Failed;
                _visibleBackendState = BackendSessionState.Failed;
                _visibleBackendMessageKey = "RemoteMeetingRejected";
                _settingsWindow?.UpdateRecognitionFailure("RemoteMeetingRejected");
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                _logger.LogError("transcript.resume_failed",
                    $"Remote transcript resume failed. Type={exception.GetType().Name};HResult=0x{exception.HResult:X8}.",
                    null);
                OverlayWindow.UpdateBackendFailure("RemoteTranscriptConnectionFailed");
                InterpretationWindow.UpdateBackendFailure("RemoteTranscriptConnectionFailed");
                _backendSessionState = BackendSessionState.Failed;
                _visibleBackendState = BackendSessionState.Failed;
                _visibleBackendMessageKey = "RemoteTranscriptConnectionFailed";
                _settingsWindow?.UpdateRecognitionFailure("RemoteTranscriptConnectionFailed");
            }
        }
        finally
        {
            _recognitionLifecycleGate.Release();
        }
    }

    /// <summary>
    /// Cancels any pending start first without waiting, which unblocks a start working with the
    /// gate released. Then, under the gate, it detaches the sink, stops capture, disposes sessions,
    /// clears the pause and shows Stopped.
    /// </summary>
    public async Task StopRecognitionAsync()
    {
        lock (_recognitionStartCancellationGate)
        {
            _recognitionStartCancellation?.Cancel();
        }

        await _recognitionLifecycleGate.WaitAsync();
        try
        {
            // Detaching before capture stops means no frames reach the session while capture shuts
            // down.
            _audioSink.Detach(_backendSession);
            _logger.Information("recognition.stop_sink_detached",
                "Local audio sink detached before capture shutdown.");
            if (_audioCapture is not null)
                await _audioCapture.StopAsync();
            await DisposeBackendSessionAsync();
            _userPaused = false;
            ApplyVisibleBackendState(BackendSessionState.Stopped);
        }
        finally
        {
            _recognitionLifecycleGate.Release();
        }
    }

    /// <summary>
    /// Logs only the throwing method's type and name, not the exception message; without a
    /// TargetSite it returns "Unavailable".
    /// </summary>
    private static string SafeExceptionContext(Exception exception)
    {
        var method = exception.TargetSite;
        return method is null ? "Unavailable"
            : $"{method.DeclaringType?.FullName ?? "UnknownType"}.{method.Name}";
    }

    /// <summary>
    /// Records the raw state and works out what to show. In remote mode a user pause shows Paused
    /// and otherwise the raw state; in local mode the resolver also weighs the pause flag and
    /// capture. It clears any failure key, updates every window, and logs only when the raw or
    /// shown state changed.
    /// </summary>
    private void ApplyVisibleBackendState(BackendSessionState backendState)
    {
        var previousBackendState = _backendSessionState;
        var previousVisibleState = _visibleBackendState;
        _backendSessionState = backendState;
        var visibleState = Settings.SubtitleSourceMode == SubtitleSourceMode.RemoteSubtitles
            ? _userPaused ? BackendSessionState.Paused : backendState
            : BackendVisibleStateResolver.Resolve(backendState, _userPaused, IsAudioCapturing);
        _visibleBackendState = visibleState;
        _visibleBackendMessageKey = null;
        OverlayWindow.UpdateBackendState(visibleState);
        InterpretationWindow.UpdateBackendState(visibleState);
        _settingsWindow?.UpdateRecognitionStatus(visibleState);
        if (backendState != previousBackendState || visibleState != previousVisibleState)
        {
            _logger.Information("recognition.visible_state",
                $"BackendState={backendState};UserPaused={_userPaused};" +
                $"AudioCapturing={IsAudioCapturing};ResolvedVisibleState={visibleState}.");
        }
    }

    /// <summary>
    /// Empties the pending queue, pacer, correlation tracker and both windows' subtitles, adding
    /// the dropped pending count to the ignored-while-paused counter.
    /// </summary>
    private void DiscardPendingSubtitlesForPause()
    {
        var discarded = 0;
        lock (_subtitleDispatchGate)
        {
            discarded = _pendingSubtitles.Count;
            _pendingSubtitles.Clear();
        }
        if (discarded > 0) Interlocked.Add(ref _pausedSubtitleCallbacksIgnored, discarded);
        _subtitlePacer.Clear();
        _subtitleCorrelationTracker.Clear();
        OverlayWindow.ClearAllSubtitles();
        InterpretationWindow.ClearAllSubtitles();
    }

    /// <summary>
    /// Runs on the session's thread; the state is applied on the dispatcher only if the sender is
    /// still the active session at that moment.
    /// </summary>
    private void OnBackendStateChanged(object? sender, BackendSessionState state)
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (!ReferenceEquals(sender, ActiveBackendSession)) return;
            ApplyVisibleBackendState(state);
        });
    }

    /// <summary>
    /// A status change from a capture service that has been replaced is ignored; otherwise the
    /// visible state is resolved again and the overlay gets the new capture status.
    /// </summary>
    private void OnAudioCaptureStatusChanged(object? sender, AudioCaptureStatus status)
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (!ReferenceEquals(sender, _audioCapture)) return;
            ApplyVisibleBackendState(_backendSessionState);
            OverlayWindow?.UpdateAudioCaptureStatus(status);
        });
    }

    /// <summary>
    /// Runs on the session's thread. It drops events while paused, stamps each one with a
    /// diagnostic sequence and receive time, logs a content-free summary, and queues it under the
    /// dispatch lock. There, a partial replaces the previous same-kind partial, and the queue is
    /// kept to 64 items.
    /// </summary>
    private void OnBackendSubtitleReceived(object? sender, BackendSubtitleEvent subtitle)
    {
        if (sender is null)
            return;
        // This first pause check skips the diagnostic work cheaply; it is checked again under the
        // lock because a pause may land in between.
        if (_userPaused)
        {
            Interlocked.Increment(ref _pausedSubtitleCallbacksIgnored);
            return;
        }
        var sequence = Interlocked.Increment(ref _subtitleDiagnosticSequence);
        var applicationReceivedAt = DateTimeOffset.UtcNow;
        subtitle = subtitle with
        {
            DiagnosticSequence = sequence,
            StateReceivedAt = applicationReceivedAt
        };
        Interlocked.Exchange(ref _latestReceivedSequence, sequence);
        if (subtitle.Kind == BackendSubtitleKind.Original)
            Interlocked.Exchange(ref _latestAsrSequence, sequence);
        else
            Interlocked.Exchange(ref _latestTransSequence, sequence);
        lock (_subtitleFreshnessGate)
        {
            _subtitleDiagnosticReceiveTimes[sequence] = applicationReceivedAt;
            // Eviction removes the smallest sequence, normally the oldest, one at a time until 512
            // entries remain.
            while (_subtitleDiagnosticReceiveTimes.Count > 512)
            {
                _subtitleDiagnosticReceiveTimes.Remove(
                    _subtitleDiagnosticReceiveTimes.Keys.Min());
            }
        }
        _logger.Information("subtitle.fresh_receive",
            $"Sequence={sequence};Kind={subtitle.Kind};Final={subtitle.IsFinal};" +
            $"Chars={subtitle.Text.Length};Words={CountWords(subtitle.Text)};" +
            $"Hash={SafeHash(subtitle.Text)};WebSocketAt={subtitle.ProtocolReceivedAt:O};" +
            $"ApplicationAt={applicationReceivedAt:O}.");
        lock (_subtitleDispatchGate)
        {
            // The sender is checked under the lock so an event from a session replaced meanwhile
            // is not queued.
            if (!ReferenceEquals(sender, ActiveBackendSession)) return;
            if (_userPaused)
            {
                Interlocked.Increment(ref _pausedSubtitleCallbacksIgnored);
                return;
            }
            var dispatchEpoch = Interlocked.Read(ref _subtitleDispatchEpoch);

            // Partial merging: with [..., Original partial "hel"] pending, a new Original partial
            // "hello" from the same sender and epoch replaces it. A Translation partial, a final,
            // or a different epoch is appended instead.
            if (!subtitle.IsFinal && _pendingSubtitles.Count > 0)
            {
                var previous = _pendingSubtitles[^1];
                if (ReferenceEquals(previous.Sender, sender) &&
                    previous.DispatchEpoch == dispatchEpoch &&
                    previous.Event.Kind == subtitle.Kind && !previous.Event.IsFinal)
                {
                    _pendingSubtitles[^1] = new PendingSubtitle(sender, subtitle,
                        dispatchEpoch);
                    ScheduleSubtitleDispatchLocked();
                    return;
                }
            }

            // At 64 items the oldest partial is removed first; if all 64 are finals, the oldest
            // item at index 0 goes.
            if (_pendingSubtitles.Count >= 64)
            {
                var dropIndex = _pendingSubtitles.FindIndex(item => !item.Event.IsFinal);
                _pendingSubtitles.RemoveAt(dropIndex >= 0 ? dropIndex : 0);
            }
            _pendingSubtitles.Add(new PendingSubtitle(sender, subtitle,
                dispatchEpoch));
            ScheduleSubtitleDispatchLocked();
        }
    }

    /// <summary>
    /// The Locked suffix means callers must hold _subtitleDispatchGate. The flag ensures only one
    /// Render-priority drain is queued at a time.
    /// </summary>
    private void ScheduleSubtitleDispatchLocked()
    {
        if (_subtitleDispatchScheduled) return;
        _subtitleDispatchScheduled = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Render, DrainPendingSubtitles);
    }

    /// <summary>
    /// Copies and empties the queue under the lock, then delivers items outside it, so session
    /// threads can keep queuing while the UI works.
    /// </summary>
    private void DrainPendingSubtitles()
    {
        PendingSubtitle[] values;
        lock (_subtitleDispatchGate)
        {
            values = _pendingSubtitles.ToArray();
            _pendingSubtitles.Clear();
            // The flag is reset before processing, so an event arriving during the loop queues a
            // fresh drain.
            _subtitleDispatchScheduled = false;
        }

        foreach (var item in values)
        {
            // Items from a session replaced after they were queued are skipped without counting.
            if (!ReferenceEquals(item.Sender, ActiveBackendSession)) continue;
            // Items queued under an earlier pause epoch, or while paused, are counted as ignored
            // and skipped.
            if (!BackendVisibleStateResolver.CanPresentSubtitle(_userPaused,
                item.DispatchEpoch, Interlocked.Read(ref _subtitleDispatchEpoch)))
            {
                Interlocked.Increment(ref _pausedSubtitleCallbacksIgnored);
                continue;
            }
            var stateMachineAt = DateTimeOffset.UtcNow;
            // The correlation is assigned in delivery order, and the pacer enqueue time is stamped
            // for the latency logs.
            var subtitle = _subtitleCorrelationTracker.Assign(item.Event) with
            {
                PacerEnqueuedAt = stateMachineAt
            };
            _logger.Information("recognition.subtitle_event",
                $"Kind={subtitle.Kind};LocalSeq={subtitle.LocalEventSequence};" +
                $"Correlation={subtitle.ProtocolCorrelationHash ?? "none"};" +
                $"Final={subtitle.IsFinal};Chars={subtitle.Text.Length};" +
                $"ProtocolAt={subtitle.ProtocolReceivedAt:O};ParsedAt={subtitle.ParsedAt:O};" +
                $"StateAt={subtitle.StateReceivedAt:O};PacerAt={subtitle.PacerEnqueuedAt:O};" +
                $"ReceiveToStateMs={ElapsedMilliseconds(subtitle.ProtocolReceivedAt, subtitle.StateReceivedAt)}.");
            // The visible state is resolved again for each delivered subtitle, before the overlay
            // snapshot and the pacer step.
            ApplyVisibleBackendState(_backendSessionState);
            OverlayWindow.QueueRawSubtitleSnapshot(subtitle);
            _subtitlePacer.Enqueue(subtitle);
            Interlocked.Exchange(ref _latestLiveScrollDispatchedSequence, subtitle.DiagnosticSequence);
            _logger.Information("subtitle.fresh_dispatch",
                $"Sequence={subtitle.DiagnosticSequence};StateMachineAt={stateMachineAt:O};" +
                $"LiveScrollPipelineAt={DateTimeOffset.UtcNow:O}.");
        }

        // Schedules another drain if items remain; ScheduleSubtitleDispatchLocked returns at once
        // when one is already queued.
        lock (_subtitleDispatchGate)
        {
            if (_pendingSubtitles.Count > 0) ScheduleSubtitleDispatchLocked();
        }
    }

    /// <summary>
    /// Presentation timer tick: while not paused, each update the pacer releases goes to the
    /// interpretation window, is logged with receive-to-visible time, and may trigger the live
    /// success screenshot.
    /// </summary>
    private void PresentNextSubtitleStep()
    {
        if (_userPaused) return;
        foreach (var update in _subtitlePacer.Advance())
        {
            InterpretationWindow.UpdateSubtitle(update);
            Interlocked.Exchange(ref _latestLiveScrollDispatchedSequence, update.DiagnosticSequence);
            var visibleAt = DateTimeOffset.UtcNow;
            _logger.Information("subtitle.presentation_visible",
                $"Kind={update.Kind};LocalSeq={update.LocalEventSequence};" +
                $"Correlation={update.ProtocolCorrelationHash ?? "none"};Final={update.IsFinal};VisibleChars={update.Text.Length};" +
                $"VisibleAt={visibleAt:O};ReceiveToVisibleMs={ElapsedMilliseconds(update.ProtocolReceivedAt, visibleAt)}.");
            TryCaptureLiveAcceptanceSuccessScreenshot(update);
        }
    }

    /// <summary>
    /// Every 30 s, logs pacer counts for both tracks, final-transition counts, subtitle bar counts,
    /// and a freshness summary.
    /// </summary>
    private void LogSubtitlePresentationSummary()
    {
        LogSubtitleTrackSummary(_subtitlePacer.Snapshot(BackendSubtitleKind.Original));
        LogSubtitleTrackSummary(_subtitlePacer.Snapshot(BackendSubtitleKind.Translation));
        var transitions = OverlayWindow.SubtitleFinalTransitionDiagnostics;
        _logger.Information("subtitle.final_transition_summary",
            $"OriginalPostFinalTextMutationTotal={transitions.OriginalPostFinalTextMutationTotal};" +
            $"OriginalPostFinalGeometryChangeTotal={transitions.OriginalPostFinalGeometryChangeTotal};" +
            $"TranslationPostFinalTextMutationTotal={transitions.TranslationPostFinalTextMutationTotal};" +
            $"TranslationPostFinalGeometryChangeTotal={transitions.TranslationPostFinalGeometryChangeTotal};" +
            $"OriginalFinalColorOnlyTransitionTotal={transitions.OriginalFinalColorOnlyTransitionTotal};" +
            $"TranslationFinalColorOnlyTransitionTotal={transitions.TranslationFinalColorOnlyTransitionTotal}.");
        var presenter = OverlayWindow.SubtitleBarDiagnostics;
        var animation = OverlayWindow.SubtitleBarAnimationDiagnostics;
        _logger.Information("subtitle.bar_summary",
            $"Mode={presenter.Mode};WriterCount={presenter.WriterCount};" +
            $"LatestReceivedSequence={presenter.LatestReceivedSequence};" +
            $"LatestAcceptedSequence={presenter.LatestAcceptedSequence};" +
            $"LatestVisibleSequence={presenter.LatestVisibleSequence};" +
            $"LatestAsrReceivedSequence={presenter.LatestAsrReceivedSequence};" +
            $"LatestTransReceivedSequence={presenter.LatestTransReceivedSequence};" +
            $"LatestTranslationVisibleSequence={presenter.LatestTranslationVisibleSequence};" +
            $"RawRollbackTokens={presenter.RawRollbackTokens};" +
            $"UiRollbackTokens={presenter.UiRollbackTokens};" +
            $"UiExtraLossTokens={presenter.UiExtraLossTokens};" +
            $"OriginalPartialReceived={presenter.OriginalPartialReceived};" +
            $"OriginalPartialApplied={presenter.OriginalPartialApplied};" +
            $"OriginalPartialCoalesced={presenter.OriginalPartialCoalesced};" +
            $"OriginalPartialDuplicateIgnored={presenter.OriginalPartialDuplicateIgnored};" +
            $"OriginalPartialEmptyIgnored={presenter.OriginalPartialEmptyIgnored};" +
            $"OriginalPartialRevision={presenter.OriginalPartialRevision};" +
            $"ActivePartialVisualNodeCount={presenter.ActivePartialVisualNodeCount};" +
            $"PendingUiUpdateCount={presenter.PendingUiUpdateCount};" +
            $"PostFinalTextMutation={transitions.OriginalPostFinalTextMutationTotal};" +
            $"FinalGeometryChange={transitions.OriginalPostFinalGeometryChangeTotal};" +
            $"UnexpectedWriter={presenter.WrongWriterEventsIgnored};" +
            $"DuplicateFinalsIgnored={presenter.DuplicateFinalsIgnored};" +
            $"WrongWriterEventsIgnored={presenter.WrongWriterEventsIgnored};" +
            $"OldWriterCallsAfterSwitch={presenter.OldWriterCallsAfterSwitch};" +
            $"ModeSwitches={presenter.ModeSwitches};" +
            $"ExitAnimationStarted={animation.ExitAnimationStarted};" +
            $"ExitAnimationCompleted={animation.ExitAnimationCompleted}.");
        LogSubtitleFreshnessSummary(animation);
    }

    /// <summary>
    /// Works out how long the subtitle bar has shown nothing new while newer data exists. Example:
    /// received sequence 120, visible 115, last visible render 1.5 s ago, giving 1500 ms. It is
    /// stalled when the mode's relevant kind has a newer sequence than the visible one and that
    /// wait is at least 1000 ms.
    /// </summary>
    private void LogSubtitleFreshnessSummary(SubtitleBarAnimationDiagnosticSnapshot animation)
    {
        var now = DateTimeOffset.UtcNow;
        var presenter = OverlayWindow.SubtitleBarFreshnessDiagnostics;
        var latestReceived = Interlocked.Read(ref _latestReceivedSequence);
        var latestVisible = Interlocked.Read(ref _latestSubtitleBarVisibleSequence);
        var latestDispatched = Interlocked.Read(ref _latestLiveScrollDispatchedSequence);
        var lastVisibleTicks = Interlocked.Read(ref _lastSubtitleBarVisibleTicks);
        var visibleNoProgress = latestReceived > latestVisible && lastVisibleTicks > 0
            ? Math.Max(0, (now.UtcTicks - lastVisibleTicks) / TimeSpan.TicksPerMillisecond)
            : 0;
        // The live-scroll lag is reported only when live scroll has dispatched past what the bar
        // shows, and it reuses the no-progress time.
        var liveAheadMs = latestDispatched > latestVisible ? visibleNoProgress : 0;
        if (latestDispatched > latestVisible)
            Interlocked.Increment(ref _liveScrollAheadOfSubtitleBarEvents);
        // OriginalOnly mode watches the latest original sequence; every other mode watches the
        // latest translation sequence.
        var kindReceived = presenter.Mode == SubtitleDisplayMode.OriginalOnly
            ? presenter.LatestAsrReceivedSequence : presenter.LatestTransReceivedSequence;
        var stalled = kindReceived > latestVisible && visibleNoProgress >= 1000;
        var reason = stalled ? "AuthoritativeSourceNotVisible" : "None";
        var finalTransitions = OverlayWindow.SubtitleFinalTransitionDiagnostics;
        _logger.Information("subtitle.fresh_summary",
            $"Mode={presenter.Mode};LatestReceivedSequence={latestReceived};" +
            $"LatestAsrSequence={Interlocked.Read(ref _latestAsrSequence)};" +
            $"LatestTransSequence={Interlocked.Read(ref _latestTransSequence)};" +
            $"LatestLiveScrollDispatchedSequence={latestDispatched};" +
            $"LatestSubtitleBarAcceptedSequence={presenter.LatestAcceptedSequence};" +
            $"LatestSubtitleBarVisibleSequence={latestVisible};" +
            $"LatestTranslationVisibleSequence={presenter.LatestTranslationVisibleSequence};" +
            $"RawRollbackTokens={presenter.RawRollbackTokens};" +
            $"UiRollbackTokens={presenter.UiRollbackTokens};" +
            $"UiExtraLossTokens={presenter.UiExtraLossTokens};" +
            $"WrongWriterEventsIgnored={presenter.WrongWriterEventsIgnored};" +
            $"OldWriterCallsAfterSwitch={presenter.OldWriterCallsAfterSwitch};" +
            $"BilingualTransPairReceived={presenter.BilingualTransPairReceived};" +
            $"BilingualCompletePartialPairReceived={presenter.BilingualCompletePartialPairReceived};" +
            $"BilingualPairApplied={presenter.BilingualPairApplied};" +
            $"BilingualPairCoalesced={presenter.BilingualPairCoalesced};" +
            $"BilingualPairDuplicateIgnored={presenter.BilingualPairDuplicateIgnored};" +
            $"BilingualIncompletePairIgnored={presenter.BilingualIncompletePairIgnored};" +
            $"BilingualPairRevision={presenter.BilingualPairRevision};" +
            $"BilingualActivePairCount={presenter.BilingualActivePairCount};" +
            $"BilingualPendingPairDepth={presenter.BilingualPendingPairDepth};" +
            $"BilingualCrossEventPairing={presenter.BilingualCrossEventPairing};" +
            $"BilingualAsrVisibleWrites={presenter.BilingualAsrVisibleWrites};" +
            $"BilingualOneSidedRender={presenter.BilingualOneSidedRender};" +
            $"BilingualPairRenderSkew={presenter.BilingualPairRenderSkew};" +
            $"BilingualPostFinalSourceMutation={finalTransitions.OriginalPostFinalTextMutationTotal};" +
            $"BilingualPostFinalTranslationMutation={finalTransitions.TranslationPostFinalTextMutationTotal};" +
            $"BilingualFinalSourceGeometryChange={finalTransitions.OriginalPostFinalGeometryChangeTotal};" +
            $"BilingualFinalTranslationGeometryChange={finalTransitions.TranslationPostFinalGeometryChangeTotal};" +
            $"LiveScrollAheadOfSubtitleBarEvents={Interlocked.Read(ref _liveScrollAheadOfSubtitleBarEvents)};" +
            $"LiveScrollAheadOfSubtitleBarMs={liveAheadMs};" +
            $"VisibleNoProgressWhileNewDataExistsMs={visibleNoProgress};" +
            $"Stalled={stalled};StalledReason={reason}.");
        if (stalled)
        {
            _logger.Warning("subtitle.bar_stalled",
                $"Event=SUBTITLE BAR STALLED;Reason={reason};LatestReceivedSequence={latestReceived};" +
                $"LatestVisibleSequence={latestVisible}.");
        }
    }

    private void LogSubtitleTrackSummary(SubtitlePresentationSnapshot value)
    {
        _logger.Information("subtitle.presentation_summary",
            $"Kind={value.Kind};PartialReceived={value.PartialReceived};" +
            $"PartialReplaced={value.PartialReplaced};" +
            $"PartialDiscardedByFinal={value.PartialDiscardedByFinal};" +
            $"FinalEnqueued={value.FinalEnqueued};FinalStarted={value.FinalStarted};" +
            $"FinalCompleted={value.FinalCompleted};PendingSentences={value.PendingSentences};" +
            $"PendingChars={value.PendingCharacters};OldestPendingAgeMs={value.OldestPendingAgeMilliseconds};" +
            $"FinalHoldRemainingTicks={value.FinalHoldRemainingTicks};" +
            $"CatchUpTotal={value.CatchUpTotal}.");
    }

    /// <summary>
    /// Negative spans, as from clock skew between timestamps, are clamped to zero.
    /// </summary>
    private static long ElapsedMilliseconds(DateTimeOffset start, DateTimeOffset end) =>
        Math.Max(0, (long)(end - start).TotalMilliseconds);

    /// <summary>
    /// Logs one subtitle bar update stage with lengths, 12-character hashes and counters, never the
    /// text itself.
    /// </summary>
    internal void LogSubtitleBarStage(SubtitleBarPresentationUpdate update,
        DateTimeOffset dispatcherStartedAt, DateTimeOffset appliedAt,
        SubtitleBarPresenterSnapshot counters)
    {
        _logger.Information("subtitle.bar_stage",
            $"Sequence={update.Sequence};Mode={update.Mode};Writer={update.Writer};" +
            $"Final={update.IsFinal};Reset={update.Reset};Segment={SafeHash(update.SegmentKey)};" +
            $"PairRevision={update.PairRevision};" +
            $"PairSourceChars={update.Original.Length};" +
            $"PairTranslationChars={update.Translation.Length};" +
            $"PairSourceHash={SafeHash(update.Original)};" +
            $"PairTranslationHash={SafeHash(update.Translation)};" +
            $"RawTokenCount={update.RawTokenCount};" +
            $"TokenHashes={string.Join(',', update.TokenHashes)};" +
            $"LongestCommonPrefixTokens={update.LongestCommonPrefixTokens};" +
            $"RawRollbackTokens={update.RawRollbackTokens};" +
            $"UiRollbackTokens={update.UiRollbackTokens};" +
            $"UiExtraLossTokens={update.UiExtraLossTokens};" +
            $"RawToDispatcherMs={ElapsedMilliseconds(update.RawReceivedAt, dispatcherStartedAt)};" +
            $"DispatcherToUiApplyMs={ElapsedMilliseconds(dispatcherStartedAt, appliedAt)};" +
            $"RawToUiApplyMs={ElapsedMilliseconds(update.RawReceivedAt, appliedAt)};" +
            $"OriginalPartialReceived={counters.OriginalPartialReceived};" +
            $"OriginalPartialApplied={counters.OriginalPartialApplied};" +
            $"OriginalPartialCoalesced={counters.OriginalPartialCoalesced};" +
            $"OriginalPartialDuplicateIgnored={counters.OriginalPartialDuplicateIgnored};" +
            $"OriginalPartialEmptyIgnored={counters.OriginalPartialEmptyIgnored};" +
            $"OriginalPartialRevision={counters.OriginalPartialRevision};" +
            $"ActivePartialVisualNodeCount={counters.ActivePartialVisualNodeCount};" +
            $"PendingUiUpdateCount={counters.PendingUiUpdateCount};" +
            $"BilingualTransPairReceived={counters.BilingualTransPairReceived};" +
            $"BilingualCompletePartialPairReceived={counters.BilingualCompletePartialPairReceived};" +
            $"BilingualPairApplied={counters.BilingualPairApplied};" +
            $"BilingualPairCoalesced={counters.BilingualPairCoalesced};" +
            $"BilingualPairDuplicateIgnored={counters.BilingualPairDuplicateIgnored};" +
            $"BilingualIncompletePairIgnored={counters.BilingualIncompletePairIgnored};" +
            $"BilingualPairRevision={counters.BilingualPairRevision};" +
            $"BilingualActivePairCount={counters.BilingualActivePairCount};" +
            $"BilingualPendingPairDepth={counters.BilingualPendingPairDepth};" +
            $"BilingualCrossEventPairing={counters.BilingualCrossEventPairing};" +
            $"BilingualAsrVisibleWrites={counters.BilingualAsrVisibleWrites};" +
            $"BilingualOneSidedRender={counters.BilingualOneSidedRender};" +
            $"BilingualPairRenderSkew={counters.BilingualPairRenderSkew};" +
            $"UnexpectedWriter={counters.WrongWriterEventsIgnored};" +
            $"LatestAcceptedSequence={counters.LatestAcceptedSequence}.");
    }

    /// <summary>
    /// Logs one final-protection event with visible time, pending depth, overwrite count and added
    /// delay to one decimal place.
    /// </summary>
    internal void LogOriginalFinalProtection(string eventName, long finalSequence,
        double visibleMilliseconds, int pendingDepth, long pendingOverwriteCount,
        double addedDelayMilliseconds)
    {
        _logger.Information("subtitle.original_final_protection",
            $"Event={eventName};FinalSequence={finalSequence};" +
            $"VisibleMs={visibleMilliseconds:F1};PendingDepth={pendingDepth};" +
            $"PendingOverwriteCount={pendingOverwriteCount};" +
            $"AddedDelayMs={addedDelayMilliseconds:F1}.");
    }

    /// <summary>
    /// The readable hold is the time from paired visibility to the start of exit, or -1 when the
    /// group never became paired-visible.
    /// </summary>
    internal void LogSubtitleBarExit(SubtitleBarExitRequest exit, DateTimeOffset startedAt)
    {
        _logger.Information("subtitle.bar_lifecycle",
            $"Event=exit_started;Correlation={exit.CorrelationHash};" +
            $"Lifecycle={exit.Group.Lifecycle};Version={exit.Group.Version};" +
            $"ReadableHoldActualMs={(exit.Group.PairedVisibleAt is { } visibleAt
                ? ElapsedMilliseconds(visibleAt, startedAt) : -1)}.");
    }

    /// <summary>
    /// Records the bar's latest accepted sequence for the freshness summary and logs the decision
    /// with its counters.
    /// </summary>
    internal void LogSubtitleBarDecision(BackendSubtitleEvent value,
        DateTimeOffset stateMachineAt, bool visibleUpdateProduced,
        SubtitleBarPresenterSnapshot freshness, (int Original, int Translation) visualLines)
    {
        Interlocked.Exchange(ref _latestSubtitleBarAcceptedSequence, freshness.LatestAcceptedSequence);
        _logger.Information("subtitle.fresh_bar_decision",
            $"Sequence={value.DiagnosticSequence};Kind={value.Kind};Final={value.IsFinal};" +
            $"Mode={freshness.Mode};StateMachineAt={stateMachineAt:O};" +
            $"VisibleUpdateProduced={visibleUpdateProduced};" +
            $"LatestAcceptedSequence={freshness.LatestAcceptedSequence};" +
            $"OriginalVisualLines={visualLines.Original};" +
            $"TranslationVisualLines={visualLines.Translation};" +
            $"WriterCount={freshness.WriterCount};" +
            $"OriginalPartialReceived={freshness.OriginalPartialReceived};" +
            $"OriginalPartialApplied={freshness.OriginalPartialApplied};" +
            $"OriginalPartialCoalesced={freshness.OriginalPartialCoalesced};" +
            $"OriginalPartialDuplicateIgnored={freshness.OriginalPartialDuplicateIgnored};" +
            $"OriginalPartialEmptyIgnored={freshness.OriginalPartialEmptyIgnored};" +
            $"OriginalPartialRevision={freshness.OriginalPartialRevision};" +
            $"ActivePartialVisualNodeCount={freshness.ActivePartialVisualNodeCount};" +
            $"PendingUiUpdateCount={freshness.PendingUiUpdateCount};" +
            $"BilingualTransPairReceived={freshness.BilingualTransPairReceived};" +
            $"BilingualCompletePartialPairReceived={freshness.BilingualCompletePartialPairReceived};" +
            $"BilingualPairApplied={freshness.BilingualPairApplied};" +
            $"BilingualPairCoalesced={freshness.BilingualPairCoalesced};" +
            $"BilingualPairDuplicateIgnored={freshness.BilingualPairDuplicateIgnored};" +
            $"BilingualIncompletePairIgnored={freshness.BilingualIncompletePairIgnored};" +
            $"BilingualPairRevision={freshness.BilingualPairRevision};" +
            $"BilingualActivePairCount={freshness.BilingualActivePairCount};" +
            $"BilingualPendingPairDepth={freshness.BilingualPendingPairDepth};" +
            $"BilingualCrossEventPairing={freshness.BilingualCrossEventPairing};" +
            $"BilingualAsrVisibleWrites={freshness.BilingualAsrVisibleWrites};" +
            $"UnexpectedWriter={freshness.WrongWriterEventsIgnored};" +
            $"WrongWriterEventsIgnored={freshness.WrongWriterEventsIgnored}.");
    }
    /// <summary>
    /// Moves the visible sequence forward only for a newer render or a mode reset; Max keeps it
    /// from going backward. Example: visible 40 and a reset render at 35 leave it at 40 but still
    /// update the visible time. If the receive time was already evicted, VisibleAt is used and the
    /// latency logs as 0.
    /// </summary>
    internal void RecordSubtitleBarRendered(SubtitleBarRenderDiagnostic render,
        SubtitleBarPresenterSnapshot freshness, (int Original, int Translation) visualLines)
    {
        var previousVisible = Interlocked.Read(ref _latestSubtitleBarVisibleSequence);
        if (render.DiagnosticSequence <= previousVisible && !render.ModeReset) return;
        Interlocked.Exchange(ref _latestSubtitleBarVisibleSequence,
            Math.Max(previousVisible, render.DiagnosticSequence));
        Interlocked.Exchange(ref _lastSubtitleBarVisibleTicks, render.VisibleAt.UtcTicks);
        DateTimeOffset receivedAt;
        lock (_subtitleFreshnessGate)
        {
            receivedAt = _subtitleDiagnosticReceiveTimes.GetValueOrDefault(
                render.DiagnosticSequence, render.VisibleAt);
        }
        _logger.Information("subtitle.fresh_visible",
            $"Sequence={render.DiagnosticSequence};Mode={freshness.Mode};" +
            $"ModeReset={render.ModeReset};VisibleAt={render.VisibleAt:O};" +
            $"ReceivedToSubtitleBarVisibleMs={ElapsedMilliseconds(receivedAt, render.VisibleAt)};" +
            $"RenderDurationUs={render.RenderDurationMicroseconds};" +
            $"LatestAcceptedSequence={freshness.LatestAcceptedSequence};" +
            $"OriginalVisualLines={visualLines.Original};" +
            $"TranslationVisualLines={visualLines.Translation};" +
            $"RawRollbackTokens={freshness.RawRollbackTokens};" +
            $"UiRollbackTokens={freshness.UiRollbackTokens};" +
            $"UiExtraLossTokens={freshness.UiExtraLossTokens}.");
    }

    /// <summary>
    /// Splits on spaces only, so "a  b " counts 2 and text without spaces, such as Chinese, counts
    /// as 1.
    /// </summary>
    private static int CountWords(string value) =>
        value.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Length;

    /// <summary>
    /// The first 12 hex characters of SHA-256 (48 bits) let logs match identical texts without
    /// recording them.
    /// </summary>
    private static string SafeHash(string value) =>
        Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)))[..12];

    /// <summary>
    /// Handled on the dispatcher for the active session only. A failure while paused shows Failed;
    /// a recoverable remote failure shows Reconnecting; anything else shows the failure key
    /// everywhere.
    /// </summary>
    private void OnBackendFailureReceived(object? sender, BackendFailure failure)
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (!ReferenceEquals(sender, ActiveBackendSession)) return;
            if (_userPaused)
            {
                _logger.Warning("recognition.failure_while_paused",
                    $"Code={failure.Code};Recoverable={failure.IsRecoverable}.");
                ApplyVisibleBackendState(BackendSessionState.Failed);
                return;
            }
            if (Settings.SubtitleSourceMode == SubtitleSourceMode.RemoteSubtitles && failure.IsRecoverable)
            {
                ApplyVisibleBackendState(BackendSessionState.Reconnecting);
                return;
            }
            OverlayWindow.UpdateBackendFailure(failure.MessageKey);
            InterpretationWindow.UpdateBackendFailure(failure.MessageKey);
            // The fields are set directly so the failure key stays stored for a settings window
            // opened later.
            _backendSessionState = BackendSessionState.Failed;
            _visibleBackendState = BackendSessionState.Failed;
            _visibleBackendMessageKey = failure.MessageKey;
            _settingsWindow?.UpdateRecognitionFailure(failure.MessageKey);
        });
    }

    /// <summary>
    /// Clears both session fields first, so any late callback sees no active session and is
    /// dropped. It then detaches the sink, clears every subtitle buffer and display, and unhooks
    /// and disposes each session.
    /// </summary>
    private async Task DisposeBackendSessionAsync()
    {
        var session = _backendSession;
        var remoteSession = _remoteTranscriptSession;
        _backendSession = null;
        _remoteTranscriptSession = null;
        _audioSink.Detach(session);
        lock (_subtitleDispatchGate) _pendingSubtitles.Clear();
        _subtitlePacer.Clear();
        _subtitleCorrelationTracker.Clear();
        // Subtitles are cleared even when no session exists, so a stop always leaves both windows
        // empty.
        OverlayWindow.ClearAllSubtitles();
        InterpretationWindow.ClearAllSubtitles();
        if (session is null && remoteSession is null) return;
        if (session is not null)
        {
            session.StateChanged -= OnBackendStateChanged;
            session.SubtitleReceived -= OnBackendSubtitleReceived;
            session.FailureReceived -= OnBackendFailureReceived;
            await session.DisposeAsync();
        }
        if (remoteSession is not null)
        {
            remoteSession.StateChanged -= OnBackendStateChanged;
            remoteSession.SubtitleReceived -= OnBackendSubtitleReceived;
            remoteSession.FailureReceived -= OnBackendFailureReceived;
            await remoteSession.DisposeAsync();
        }
    }

    /// <summary>
    /// Starts only in local mode with auto-start on, no user pause, no capture and no session. A
    /// missing host stops retries and shows the failure once; the key check avoids repeating the
    /// window updates. Other host errors reach StartAudioCaptureAsync, which shows the
    /// not-configured state.
    /// </summary>
    private async Task TryAutoStartRecognitionAsync()
    {
        if (IsExiting || Settings.SubtitleSourceMode != SubtitleSourceMode.LocalAudio ||
            !Settings.AutoStartRecognition || _userPaused || IsAudioCapturing || ActiveBackendSession is not null) return;
        if (RecognitionEndpoint.ValidateHost(Settings.RecognitionServerHost, out _) ==
            RecognitionHostValidationError.Required)
        {
            _autoRetryTimer.Stop();
            if (!string.Equals(_visibleBackendMessageKey,
                "RecognitionServerNotConfigured", StringComparison.Ordinal))
            {
                OverlayWindow.UpdateBackendFailure("RecognitionServerNotConfigured");
                InterpretationWindow.UpdateBackendFailure("RecognitionServerNotConfigured");
                _visibleBackendState = BackendSessionState.Failed;
                _visibleBackendMessageKey = "RecognitionServerNotConfigured";
                _settingsWindow?.UpdateRecognitionFailure("RecognitionServerNotConfigured");
            }
            return;
        }
        await StartAudioCaptureAsync();
    }

    /// <summary>
    /// Shows a modal meeting picker over the given or visible window. A chosen meeting's pending
    /// session is taken from the lookup service, any current recognition stopped, and the new
    /// session wired up and shown as connected.
    /// </summary>
    public async Task OpenMeetingSelectionAsync(Window? owner = null)
    {
        if (Settings.SubtitleSourceMode != SubtitleSourceMode.RemoteSubtitles) return;
        var parent = owner ?? (OverlayWindow.IsVisible ? OverlayWindow : InterpretationWindow);
        var selection = new MeetingSelectionWindow(_meetingLookupService, _selectedMeetingTitle)
        { Owner = parent, WindowStartupLocation = WindowStartupLocation.CenterOwner, Topmost = true };
        if (selection.ShowDialog() == true && selection.SelectedMeeting is { } meeting)
        {
            // In preview mode only the title is recorded and shown; no session is taken.
            if (_meetingUiPreviewEnabled)
            {
                _selectedMeetingTitle = meeting.Title;
                OverlayWindow.SelectRemoteMeeting(meeting.Title, true);
                InterpretationWindow.SelectRemoteMeeting(meeting.Title, true);
                return;
            }
            var session = (_meetingLookupService as IMeetingLookupSessionProvider)?.TakePendingSession(meeting)
                as RemoteTranscriptBackendSession;
            // Without a pending session for the meeting, both windows show a connection failure
            // and recognition is left untouched.
            if (session is null)
            {
                OverlayWindow.UpdateBackendFailure("RemoteTranscriptConnectionFailed");
                InterpretationWindow.UpdateBackendFailure("RemoteTranscriptConnectionFailed");
                return;
            }
            await StopRecognitionAsync();
            session.StateChanged += OnBackendStateChanged;
            session.SubtitleReceived += OnBackendSubtitleReceived;
            session.FailureReceived += OnBackendFailureReceived;
            _remoteTranscriptSession = session;
            _userPaused = false;
            _selectedMeetingTitle = meeting.Title;
            OverlayWindow.SelectRemoteMeeting(meeting.Title, false);
            InterpretationWindow.SelectRemoteMeeting(meeting.Title, false);
            ApplyVisibleBackendState(BackendSessionState.Connected);
        }
    }

    /// <summary>
    /// Each call makes a new session id, always asks for translation, and uses 16 kHz mono 16-bit
    /// little-endian PCM.
    /// </summary>
    private BackendSessionOptions CreateRemoteSessionOptions() => new(
        Settings.InstallationId,
        Guid.NewGuid().ToString("D"),
        Settings.RecognitionEngine,
        Settings.RecognitionLanguage,
        Settings.TranslationTargetLanguage,
        true,
        new AudioStreamFormat(16000, 1, 16, "pcm_s16le"));

    /// <summary>
    /// Local recognition options carry the translation setting and the recognition server host; the
    /// licence gate may still turn translation off when it signs them.
    /// </summary>
    private BackendSessionOptions CreateSessionOptions() => CreateRemoteSessionOptions() with
    {
        TranslationEnabled = Settings.TranslationEnabled,
        RecognitionServerHost = Settings.RecognitionServerHost
    };

    /// <summary>
    /// The user pause is read before stopping because StopRecognitionAsync clears it; a paused user
    /// stays stopped after a device change.
    /// </summary>
    private async Task RecoverFromDeviceChangeAsync()
    {
        var userPaused = _userPaused;
        await StopRecognitionAsync();
        if (Settings.AutoStartRecognition && !userPaused)
            await TryAutoStartRecognitionAsync();
    }
    /// <summary>
    /// Takes one overlay screenshot 400 ms after the first final subtitle of the required kind
    /// (translation if requested, else original), then clears the path.
    /// </summary>
    private void TryCaptureLiveAcceptanceSuccessScreenshot(BackendSubtitleEvent subtitle)
    {
        if (!_liveAcceptance || string.IsNullOrWhiteSpace(_liveAcceptanceScreenshotPath) || !subtitle.IsFinal)
            return;
        if (_liveAcceptanceScreenshotNeedsTranslation &&
            subtitle.Kind != BackendSubtitleKind.Translation) return;
        if (!_liveAcceptanceScreenshotNeedsTranslation && subtitle.Kind != BackendSubtitleKind.Original) return;
        var path = _liveAcceptanceScreenshotPath;
        _liveAcceptanceScreenshotPath = null;
        _ = Dispatcher.BeginInvoke(async () =>
        {
            await Task.Delay(400);
            AcceptanceScreenshotService.Save(OverlayWindow, path);
        });
    }

    /// <summary>
    /// A start failure consumes the same path, so a run produces either the success or the failure
    /// screenshot, whichever comes first.
    /// </summary>
    private void CaptureLiveAcceptanceFailureScreenshot()
    {
        if (!_liveAcceptance || string.IsNullOrWhiteSpace(_liveAcceptanceScreenshotPath)) return;
        var path = _liveAcceptanceScreenshotPath;
        _liveAcceptanceScreenshotPath = null;
        _ = Dispatcher.BeginInvoke(async () =>
        {
            await Task.Delay(400);
            AcceptanceScreenshotService.Save(OverlayWindow, path);
        });
    }

    /// <summary>
    /// Showing the overlay directly also enables configured visibility for later settings saves.
    /// </summary>
    public void ShowOverlay()
    {
        _presentationWindowsEnabled = true;
        OverlayWindow.Show();
        OverlayWindow.Activate();
    }

    public void ShowConfiguredPresentationWindows()
    {
        _presentationWindowsEnabled = true;
        ApplyConfiguredWindowVisibility();
    }

    /// <summary>
    /// The subtitle bar shows in its own mode or the combined mode, the interpretation screen
    /// likewise; when both show, the interpretation screen is activated.
    /// </summary>
    private void ApplyConfiguredWindowVisibility()
    {
        if (!_presentationWindowsEnabled) return;
        var showSubtitleBar = Settings.PresentationWindowMode is
            PresentationWindowMode.SubtitleBar or PresentationWindowMode.SubtitleBarAndInterpretationScreen;
        var showInterpretationScreen = Settings.PresentationWindowMode is
            PresentationWindowMode.InterpretationScreen or PresentationWindowMode.SubtitleBarAndInterpretationScreen;
        if (showSubtitleBar) OverlayWindow.Show(); else OverlayWindow.Hide();
        if (showInterpretationScreen) InterpretationWindow.Show(); else InterpretationWindow.Hide();
        if (showInterpretationScreen) InterpretationWindow.Activate();
        else if (showSubtitleBar) OverlayWindow.Activate();
    }

    /// <summary>
    /// Hiding is all that happens here; the window remains available to tray toggles.
    /// </summary>
    public void MinimizeOverlayToTray() => OverlayWindow.Hide();

    public void MinimizeInterpretationScreenToTray() => InterpretationWindow.Hide();

    /// <summary>
    /// If either window is visible, both are hidden; otherwise the windows configured for the mode
    /// are shown.
    /// </summary>
    private void ShowOrHideAllPresentationWindows()
    {
        if (OverlayWindow.IsVisible || InterpretationWindow.IsVisible)
        {
            OverlayWindow.Hide();
            InterpretationWindow.Hide();
            return;
        }
        ShowConfiguredPresentationWindows();
    }

    /// <summary>
    /// Toggling from the tray also enables configured visibility, so later saves can reshow
    /// windows.
    /// </summary>
    private void ToggleSubtitleBarVisibility()
    {
        _presentationWindowsEnabled = true;
        if (OverlayWindow.IsVisible)
        {
            OverlayWindow.Hide();
            return;
        }
        OverlayWindow.Show();
        OverlayWindow.Activate();
    }

    private void ToggleInterpretationScreenVisibility()
    {
        _presentationWindowsEnabled = true;
        if (InterpretationWindow.IsVisible)
        {
            InterpretationWindow.Hide();
            return;
        }
        InterpretationWindow.Show();
        InterpretationWindow.Activate();
    }

    /// <summary>
    /// Copies the status into Settings.License and saves it. The accepted issue sequence is taken
    /// as the larger of the stored and new values, so stored 5 and new 3 keep 5. An activated
    /// status also provisions embedded credentials; the listed I/O, crypto and Win32 errors are
    /// only logged.
    /// </summary>
    private async Task SaveLicenseStatusAsync(LicenseStatus status)
    {
        Settings = Settings with
        {
            License = new MockLicenseSettings
            {
                State = status.State,
                IsOffline = status.IsOffline,
                ExpiresAt = status.ExpiresAt,
                AcceptedIssueSequence = Math.Max(
                    Settings.License.AcceptedIssueSequence, status.IssueSequence),
                Features = status.Features,
                Languages = status.Languages
            }
        };
        await _settingsStore.SaveAsync(Settings);
        if (status.State == MockLicenseState.Activated)
        {
            try
            {
                var provisioning = new EmbeddedRecognitionCredentialProvisioner(
                    new WindowsCredentialRecognitionClientParameterStore(), typeof(App).Assembly)
                    .ProvisionIfMissing();
                _logger.Information("recognition.credential_provisioning", $"Result={provisioning}.");
            }
            catch (Exception exception) when (exception is CryptographicException
                or InvalidDataException or IOException or System.ComponentModel.Win32Exception)
            {
                _logger.Warning("recognition.credential_provisioning_failed",
                    $"Embedded recognition credential provisioning failed. Type={exception.GetType().Name}.");
            }
        }
        _settingsWindow?.RefreshLicense(Settings.License);
    }

    /// <summary>
    /// Exit asks for confirmation first, with the settings window as owner when it is visible.
    /// </summary>
    private void RequestExitApplication()
    {
        if (IsExiting) return;
        var confirmation = new ExitConfirmationWindow(_settingsWindow?.IsVisible == true
            ? _settingsWindow : null);
        if (confirmation.ShowDialog() == true) ExitApplication();
    }

    /// <summary>
    /// Runs once, guarded by IsExiting. It stops timers, stops recognition, disposes the lookup and
    /// capture services, then the tray, closes every window, releases the instance guard and shuts
    /// down.
    /// </summary>
    private async void ExitApplication()
    {
        if (IsExiting) return;
        IsExiting = true;
        _autoRetryTimer.Stop();
        _subtitlePresentationTimer.Stop();
        _subtitleDiagnosticsTimer.Stop();
        await StopRecognitionAsync();
        await _meetingLookupService.DisposeAsync();
        if (_audioCapture is not null)
        {
            await _audioCapture.DisposeAsync();
            _audioCapture = null;
        }
        _logger.Information("app.stopped", "Application exit requested.");
        _trayIcon?.Dispose();
        CloseStartupWindow();
        _activationWindow?.Close();
        _settingsWindow?.Close();
        OverlayWindow.Close();
        InterpretationWindow.Close();
        _singleInstance?.Dispose();
        Shutdown();
    }

    /// <summary>
    /// Session end runs the same exit path; its synchronous part, up to the first awaited step,
    /// runs before the base handler.
    /// </summary>
    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        ExitApplication();
        base.OnSessionEnding(e);
    }

    /// <summary>
    /// A queued subtitle with the session that sent it and the dispatch epoch current when it
    /// arrived.
    /// </summary>
    private sealed record PendingSubtitle(
        object Sender,
        BackendSubtitleEvent Event,
        long DispatchEpoch);
}
