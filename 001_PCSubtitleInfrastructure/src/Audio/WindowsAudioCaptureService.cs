/*
 * Captures Windows audio through WASAPI, either as loopback from a render endpoint or from a
 * microphone. Each captured buffer is converted to 16-bit PCM, cut into frames and handed to a
 * real-time output pipeline, which paces frames to the sink and substitutes silence when real
 * input stops. The public lifecycle calls and the internal restart, device-loss and default-switch
 * paths all serialize on one semaphore and share the recorder, queue, consumer task and selection
 * fields. Each recorder start opens a new capture generation, and callbacks or consumer exits
 * tagged with an older generation are ignored. Release work that overruns its timeouts is
 * deferred, and new starts are refused until it finishes.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Buffers;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using PCSubtitle.Core.Audio;
using PCSubtitle.Core.Contracts;
using PCSubtitle.Core.Models;

namespace PCSubtitle.Infrastructure.Audio;

[SupportedOSPlatform("windows10.0.22000")]
public sealed class WindowsAudioCaptureService : IAudioCaptureService, IAsyncDisposable
{
    /// <summary>
    /// Capacity of the queue created for each capture generation between the recorder callback and
    /// the consumer. When a write is refused or displaces an older packet, OnDataAvailable counts
    /// it as rejected.
    /// </summary>
    private const int CaptureQueueCapacity = 32;
    /// <summary>
    /// Base delay before acting on a default-device notification, also used to scale retry waits.
    /// With three attempts the delays are 250 ms before the first try, 250 ms after the first
    /// failure and 500 ms after the second.
    /// </summary>
    private const int DefaultDeviceChangeDebounceMilliseconds = 250;
    /// <summary>
    /// Number of switch attempts in ProcessDefaultDeviceChangeAsync before it gives up silently. A
    /// failed attempt has already published DeviceUnavailable.
    /// </summary>
    private const int DefaultDeviceSwitchAttempts = 3;
    /// <summary>
    /// StopCaptureResourcesAsync waits for the sum of this and RecorderDisposeTimeout, 4 s in
    /// total, before treating the recorder release as deferred.
    /// </summary>
    private static readonly TimeSpan RecorderStopTimeout = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan RecorderDisposeTimeout = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Time the consumer gets to finish after its queue is completed. A consumer still running
    /// after this is observed in the background, and the release counts as not done.
    /// </summary>
    private static readonly TimeSpan ConsumerDrainTimeout = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Only a warning is logged when this expires. Capture carries on, and the no-samples probe is
    /// what can trigger recovery.
    /// </summary>
    private static readonly TimeSpan FirstCallbackTimeout = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Used for listing endpoints, resolving defaults and opening the selected device. It is
    /// disposed last but one in DisposeAsync.
    /// </summary>
    private readonly MMDeviceEnumerator _enumerator = new();
    private readonly MMDeviceNotificationClient _notifications;
    private readonly IPrivacySafeLogger _logger;
    private readonly AudioUplinkDiagnostics _diagnostics;
    private readonly RealtimeAudioOutputPipeline _outputPipeline;
    private readonly CaptureRecoverySupervisor _captureRecovery;
    /// <summary>
    /// Serializes every path that opens or closes the recorder: public lifecycle calls,
    /// RestartCaptureAsync, HandleSelectedDeviceLostAsync and TrySwitchToCurrentDefaultDeviceAsync.
    /// StartRecorder and StopCaptureResourcesAsync assume the caller holds it.
    /// </summary>
    private readonly SemaphoreSlim _lifecycleGate = new(1, 1);
    /// <summary>
    /// Guards the pair _defaultDeviceChangeCts and _defaultDeviceChangeTask, so that a new
    /// notification and DisposeAsync see a consistent pair.
    /// </summary>
    private readonly object _defaultDeviceChangeGate = new();
    private WasapiRecorder? _recorder;
    /// <summary>
    /// The exact delegates attached to the recorder are kept so StopCaptureResourcesAsync can
    /// detach them before stopping it.
    /// </summary>
    private CaptureDataAvailableHandler? _dataAvailableHandler;
    private EventHandler<StoppedEventArgs>? _recordingStoppedHandler;
    private MMDevice? _activeDevice;
    private BoundedAudioPacketBuffer<PooledAudioPacket>? _captureQueue;
    private Task? _consumerTask;
    private Task _defaultDeviceChangeTask = Task.CompletedTask;
    private CancellationTokenSource? _defaultDeviceChangeCts;
    private AudioDeviceSelection? _selection;
    private string? _localSessionId;
    private long _rejectedPackets;
    /// <summary>
    /// Zero means no recorder is current. StartRecorder sets it to a fresh value from the
    /// diagnostics, and StopCaptureResourcesAsync swaps it back to zero first thing.
    /// </summary>
    private long _activeCaptureGeneration;
    /// <summary>
    /// Set by StopAsync and StopCaptureResourcesAsync, cleared by StartRecorder. While it is true,
    /// recording-stopped events, consumer exits and first-callback timeouts are not treated as
    /// faults.
    /// </summary>
    private bool _intentionalStop;
    private bool _levelMonitoringEnabled;
    /// <summary>
    /// Counts silent paced frames in a row. OnFramePaced only switches to the silence state once
    /// this reaches five.
    /// </summary>
    private int _consecutiveSilenceFrames;
    private long _captureStartedTimestamp;
    private long _lastNoSamplesProbeTimestamp;
    /// <summary>
    /// Holds the last generation for which the first callback was logged. Exchanging in the current
    /// generation logs once per generation and lets the no-samples probe tell whether the current
    /// recorder ever called back.
    /// </summary>
    private long _firstCallbackGeneration;
    /// <summary>
    /// Same once-per-generation pattern as _firstCallbackGeneration, applied to the first PCM frame
    /// written to the pipeline.
    /// </summary>
    private long _firstPcmGeneration;
    private long _staleCaptureCallbacks;
    /// <summary>
    /// Last published pacing state: -1 unknown, 0 real input, 1 silence. StartAsync resets it to
    /// -1.
    /// </summary>
    private int _lastPacedSilenceState = -1;
    /// <summary>
    /// Completed by the first non-empty callback of a generation. StopCaptureResourcesAsync drops
    /// the reference, so a retired generation's observer simply times out.
    /// </summary>
    private TaskCompletionSource<bool>? _firstCallbackSignal;
    /// <summary>
    /// Holds the deferred release of a recorder, consumer or device that overran its timeouts.
    /// While it is incomplete, StartAsync and StartRecorder throw
    /// AudioCaptureResourceBusyException.
    /// </summary>
    private Task _pendingResourceRelease = Task.CompletedTask;
    private bool _disposed;

    /// <summary>
    /// Replaced as a whole by PublishStatus, which raises StatusChanged with the new value.
    /// </summary>
    public AudioCaptureStatus Status { get; private set; } = new(
        AudioCaptureState.Stopped,
        "AudioStatusStopped");

    public event EventHandler? DevicesChanged;
    public event EventHandler? SelectedDeviceDisconnected;
    public event EventHandler<AudioCaptureStatus>? StatusChanged;
    public event EventHandler<AudioLevel>? LevelChanged;
    /// <summary>
    /// Counts both refused packets and packets displaced from a full queue since the last
    /// StartAsync.
    /// </summary>
    public long RejectedPacketCount => Interlocked.Read(ref _rejectedPackets);

    /// <summary>
    /// Builds the output pipeline around the sink and hands RestartCaptureAsync to the recovery
    /// supervisor as its restart action. It also subscribes to endpoint notifications, so device
    /// events can arrive as soon as construction ends.
    /// </summary>
    public WindowsAudioCaptureService(
        ILocalPcmFrameSink sink,
        IPrivacySafeLogger? logger = null,
        AudioUplinkDiagnostics? diagnostics = null,
        IMonotonicClock? monotonicClock = null)
    {
        _logger = logger ?? NullPrivacySafeLogger.Instance;
        _diagnostics = diagnostics ?? new AudioUplinkDiagnostics();
        _outputPipeline = new RealtimeAudioOutputPipeline(
            sink,
            _diagnostics,
            monotonicClock);
        _outputPipeline.FramePaced += OnFramePaced;
        _captureRecovery = new CaptureRecoverySupervisor(RestartCaptureAsync);
        _captureRecovery.StateChanged += OnCaptureRecoveryStateChanged;
        _notifications = _enumerator.CreateNotificationClient(true);
        _notifications.DeviceAdded += OnDeviceListChanged;
        _notifications.DeviceRemoved += OnDeviceRemoved;
        _notifications.DeviceStateChanged += OnDeviceStateChanged;
        _notifications.DefaultDeviceChanged += OnDefaultDeviceChanged;
        _notifications.PropertyValueChanged += OnDeviceListChanged;
    }

    /// <summary>
    /// Works synchronously and returns a completed task. Render endpoints come first as loopback
    /// sources, then capture endpoints as microphones.
    /// </summary>
    public Task<IReadOnlyList<AudioDeviceDescriptor>> GetDevicesAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        cancellationToken.ThrowIfCancellationRequested();
        var devices = new List<AudioDeviceDescriptor>();
        AddDevices(devices, DataFlow.Render, AudioSourceKind.SystemOutputLoopback);
        AddDevices(devices, DataFlow.Capture, AudioSourceKind.Microphone);
        return Task.FromResult<IReadOnlyList<AudioDeviceDescriptor>>(devices);
    }

    /// <summary>
    /// Checks, before recognition starts, that the endpoint the device stands for is active,
    /// belongs to its source and has a mix format the converter reads. Nothing is opened for
    /// capture; any failure is an AudioCaptureStartupException.
    /// </summary>
    public Task BeginFormatDiscoveryAsync(AudioDeviceDescriptor device, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        cancellationToken.ThrowIfCancellationRequested();
        // A default-following descriptor carries no ID, so it is resolved here. The ID
        // dereferenced below is then always set.
        var selection = ToSelection(device);
        if (selection.FollowSystemDefault)
        {
            selection = ResolveCurrentDefaultSelection(selection.SourceKind)
                ?? throw new AudioCaptureStartupException("No default audio endpoint is active.");
        }
        try
        {
            using var endpoint = _enumerator.GetDevice(selection.DeviceId!);
            if (endpoint.State != DeviceState.Active || !MatchesSource(endpoint.DataFlow, selection.SourceKind))
            {
                throw new AudioCaptureStartupException("The audio endpoint is unavailable or belongs to another source type.");
            }
            using var client = endpoint.CreateAudioClient();
            var format = MapFormat(client.MixFormat);
            // The instance is thrown away; only its construction matters here, and any exception
            // from it is wrapped below.
            _ = new AudioFormatConverter(format);
            TryLogDiagnosticInformation(
                "audio.format_discovered",
                $"Source={selection.SourceKind};SampleRate={format.SampleRate};Channels={format.Channels};BitsPerSample={format.BitsPerSample};Encoding={format.Encoding}.");
        }
        catch (Exception exception) when (exception is not (AudioCaptureStartupException or OutOfMemoryException))
        {
            throw new AudioCaptureStartupException("The audio endpoint or its format cannot be used for capture.", exception);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Converts the descriptor with ToSelection; the default-following case is resolved inside the
    /// selection overload.
    /// </summary>
    public Task StartAsync(AudioDeviceDescriptor device, CancellationToken cancellationToken = default) =>
        StartAsync(ToSelection(device), cancellationToken);

    public async Task StartAsync(AudioDeviceSelection selection, CancellationToken cancellationToken = default)
    {
        // If the token is cancelled while waiting, nothing has changed yet.
        await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // An earlier stop whose release overran is still running, so the old recorder or
            // endpoint may still be held.
            if (!_pendingResourceRelease.IsCompleted)
            {
                PublishStatus(
                    AudioCaptureState.Faulted,
                    "AudioStatusReleasePending");
                throw new AudioCaptureResourceBusyException();
            }
            // A selection that follows the default carries no device ID, so it is resolved to
            // the current default endpoint first.
            if (selection.FollowSystemDefault)
            {
                selection = ResolveCurrentDefaultSelection(selection.SourceKind)
                    ?? throw new AudioCaptureStartupException("No default audio endpoint is active.");
            }

            // Records compare by value, and a resolved default still carries FollowSystemDefault.
            // Starting again on the same selection while starting or capturing is therefore a
            // no-op.
            if (Status.State is AudioCaptureState.Starting or AudioCaptureState.Capturing
                && selection == _selection)
            {
                return;
            }

            // Any recorder kept for level monitoring or from a previous session is released before
            // the pipeline is restarted.
            if (!await StopCaptureResourcesAsync().ConfigureAwait(false))
            {
                throw new AudioCaptureResourceBusyException();
            }
            await _outputPipeline.StopAsync(CancellationToken.None).ConfigureAwait(false);
            _selection = selection;
            // Each start gets a new session ID, which PublishStatus attaches to every later
            // status.
            _localSessionId = Guid.NewGuid().ToString("D");
            _rejectedPackets = 0;
            // Resetting to unknown means the first paced frames of the session publish no
            // Recovered status until silence has been seen.
            Interlocked.Exchange(ref _lastPacedSilenceState, -1);
            Interlocked.Exchange(ref _consecutiveSilenceFrames, 0);
            _captureRecovery.StartSession();
            PublishStatus(AudioCaptureState.Starting, "AudioStatusStarting");
            try
            {
                // The pipeline starts before the recorder, so the frames from the first callback
                // already have a running destination.
                await _outputPipeline.StartAsync(_localSessionId, cancellationToken).ConfigureAwait(false);
                StartRecorder(selection);
                PublishStatus(AudioCaptureState.Capturing, "AudioStatusCapturing");
            }
            catch
            {
                await StopCaptureResourcesAsync().ConfigureAwait(false);
                await _outputPipeline.StopAsync(CancellationToken.None).ConfigureAwait(false);
                PublishStatus(AudioCaptureState.Faulted, "AudioStatusInitializationFailed");
                throw;
            }
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Acts only from Capturing; any other state returns without change. Clearing the pipeline
    /// drops frames already queued for the sink.
    /// </summary>
    public async Task PauseAsync(CancellationToken cancellationToken = default)
    {
        await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (Status.State != AudioCaptureState.Capturing)
            {
                return;
            }
            _outputPipeline.Clear();
            _captureRecovery.SetPaused(true);
            PublishStatus(
                AudioCaptureState.Paused,
                "AudioStatusPaused",
                AudioInputHealthState.Paused,
                usingSilenceSubstitution: true);
            _diagnostics.RecordCapturePause();
            TryLogDiagnosticInformation(
                "audio.capture_pause",
                $"CaptureGeneration={_diagnostics.Snapshot().CaptureGeneration}.");
            // With level monitoring on, the recorder keeps running. The consumer still raises
            // LevelChanged but discards frames, because the state is no longer Capturing.
            if (!_levelMonitoringEnabled)
            {
                await StopCaptureResourcesAsync().ConfigureAwait(false);
                LevelChanged?.Invoke(this, new AudioLevel(0, 0));
            }
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Calling this while already capturing is a no-op. Any state other than Paused with a stored
    /// selection is rejected.
    /// </summary>
    public async Task ResumeAsync(CancellationToken cancellationToken = default)
    {
        await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (Status.State == AudioCaptureState.Capturing)
            {
                return;
            }
            if (Status.State != AudioCaptureState.Paused || _selection is null)
            {
                throw new InvalidOperationException("A paused local capture session is required before resume.");
            }
            PublishStatus(AudioCaptureState.Starting, "AudioStatusStarting");
            try
            {
                // The running recorder is reused only if it is open on the selected device. A
                // deferred default switch while paused changes the selected ID, which forces a
                // reopen here.
                if (_recorder is null
                    || !string.Equals(_activeDevice?.ID, _selection.DeviceId, StringComparison.Ordinal))
                {
                    if (!await StopCaptureResourcesAsync().ConfigureAwait(false))
                    {
                        throw new AudioCaptureResourceBusyException();
                    }
                    StartRecorder(_selection);
                }
                _captureRecovery.SetPaused(false);
                PublishStatus(AudioCaptureState.Capturing, "AudioStatusCapturing");
                _diagnostics.RecordCaptureResume();
                TryLogDiagnosticInformation(
                    "audio.capture_resume",
                    $"CaptureGeneration={_diagnostics.Snapshot().CaptureGeneration}.");
            }
            catch
            {
                if (!await StopCaptureResourcesAsync().ConfigureAwait(false))
                {
                    PublishStatus(
                        AudioCaptureState.Faulted,
                        "AudioStatusReleasePending");
                }
                PublishStatus(AudioCaptureState.Faulted, "AudioStatusInitializationFailed");
                throw;
            }
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Returns whether a recorder is now running that feeds LevelChanged. A capturing session
    /// counts as true; Starting, Faulted and DeviceUnavailable give false without any change.
    /// </summary>
    public async Task<bool> SetLevelMonitoringEnabledAsync(
        bool enabled,
        AudioDeviceSelection? selection = null,
        CancellationToken cancellationToken = default)
    {
        await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _levelMonitoringEnabled = enabled;
            if (!enabled)
            {
                // Disabling closes the recorder only when no session needs it, that is, when
                // stopped or paused, and then resets the meter to zero.
                if (Status.State is AudioCaptureState.Stopped or AudioCaptureState.Paused)
                {
                    await StopCaptureResourcesAsync().ConfigureAwait(false);
                    LevelChanged?.Invoke(this, new AudioLevel(0, 0));
                }
                return false;
            }
            if (Status.State == AudioCaptureState.Capturing)
            {
                return true;
            }
            if (Status.State is not (AudioCaptureState.Stopped or AudioCaptureState.Paused))
            {
                return false;
            }
            // An explicit selection wins over the stored one. When stopped, the stored selection
            // is null, so the caller must pass one.
            var monitorSelection = selection ?? _selection;
            if (monitorSelection?.FollowSystemDefault == true)
            {
                monitorSelection = ResolveCurrentDefaultSelection(monitorSelection.SourceKind);
            }
            if (monitorSelection is null)
            {
                return false;
            }
            // A recorder already open on that exact endpoint is kept.
            if (_recorder is not null
                && string.Equals(_activeDevice?.ID, monitorSelection.DeviceId, StringComparison.Ordinal))
            {
                return true;
            }

            try
            {
                await StopCaptureResourcesAsync().ConfigureAwait(false);
                // The monitor selection becomes the stored selection, so a later ResumeAsync from
                // Paused can reuse this recorder when the device matches.
                _selection = monitorSelection;
                StartRecorder(monitorSelection);
                return true;
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                await StopCaptureResourcesAsync().ConfigureAwait(false);
                LevelChanged?.Invoke(this, new AudioLevel(0, 0));
                _logger.Warning(
                    "audio.level_monitor_start_failed",
                    $"ExceptionType={exception.GetType().Name};HResult={exception.HResult}.");
                return false;
            }
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// These flags are set before the gate is awaited. Recording-stopped and consumer-exit handlers
    /// therefore skip fault reporting even while another lifecycle call still holds the gate.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        _logger.Information(
            "audio.stop_requested",
            $"CaptureGeneration={Interlocked.Read(ref _activeCaptureGeneration)}.");
        _intentionalStop = true;
        _captureRecovery.StopSession();
        await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A false result means some release was deferred. The service then ends Faulted with
            // AudioStatusReleasePending rather than Stopped.
            var released = await StopCaptureResourcesAsync().ConfigureAwait(false);
            await _outputPipeline.StopAsync(cancellationToken).ConfigureAwait(false);
            _selection = null;
            _localSessionId = null;
            PublishStatus(
                released ? AudioCaptureState.Stopped : AudioCaptureState.Faulted,
                released ? "AudioStatusStopped" : "AudioStatusReleasePending");
            LevelChanged?.Invoke(this, new AudioLevel(0, 0));
        }
        finally
        {
            _lifecycleGate.Release();
            _logger.Information("audio.lifecycle_gate_released", "Operation=Stop.");
        }
    }

    /// <summary>
    /// A second call returns at once. Because _disposed is set first, QueueDefaultDeviceRefresh
    /// ignores notifications that arrive during teardown.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        Task defaultDeviceChangeTask;
        // The pending debounce is cancelled and its task captured under the lock, so no new worker
        // can replace it unseen.
        lock (_defaultDeviceChangeGate)
        {
            _defaultDeviceChangeCts?.Cancel();
            defaultDeviceChangeTask = _defaultDeviceChangeTask;
        }
        try
        {
            // Waiting here lets a switch already holding the gate finish before StopAsync takes
            // it.
            await defaultDeviceChangeTask.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        // StopAsync has no disposed check, so it still runs after the flag is set.
        await StopAsync().ConfigureAwait(false);
        _outputPipeline.FramePaced -= OnFramePaced;
        _captureRecovery.StateChanged -= OnCaptureRecoveryStateChanged;
        await _outputPipeline.DisposeAsync().ConfigureAwait(false);
        _captureRecovery.Dispose();
        lock (_defaultDeviceChangeGate)
        {
            _defaultDeviceChangeCts?.Dispose();
            _defaultDeviceChangeCts = null;
        }
        // Notifications are only unsubscribed after capture has stopped. Events in between reach
        // handlers that either no longer find a selection or see _disposed.
        _notifications.Dispose();
        _enumerator.Dispose();
        _lifecycleGate.Dispose();
    }

    /// <summary>
    /// Each endpoint is marked default by an ordinal ID comparison with the multimedia default.
    /// Only active endpoints are enumerated, and every MMDevice is disposed once its fields are
    /// read.
    /// </summary>
    private void AddDevices(
        List<AudioDeviceDescriptor> destination,
        DataFlow flow,
        AudioSourceKind kind)
    {
        string? defaultId = null;
        if (_enumerator.TryGetDefaultAudioEndpoint(flow, Role.Multimedia, out var defaultDevice))
        {
            using var defaultDeviceToDispose = defaultDevice;
            defaultId = defaultDevice.ID;
        }
        using var endpoints = _enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active);
        foreach (var endpoint in endpoints)
        {
            using var device = endpoint;
            destination.Add(new AudioDeviceDescriptor(
                device.ID,
                device.FriendlyName,
                kind,
                string.Equals(device.ID, defaultId, StringComparison.Ordinal),
                device.State == DeviceState.Active));
        }
    }

    /// <summary>
    /// Opens the recorder for one generation and wires its callbacks, queue, consumer and
    /// first-callback watch. On the success path _recorder, _captureQueue, _consumerTask and the
    /// handlers are all set, which is what StopCaptureResourcesAsync later unwinds.
    /// </summary>
    private void StartRecorder(AudioDeviceSelection selection)
    {
        if (!_pendingResourceRelease.IsCompleted)
        {
            throw new AudioCaptureResourceBusyException();
        }
        // The endpoint stays in _activeDevice for health probes and device comparisons.
        // StopCaptureResourcesAsync disposes it, or leaves it to the deferred release.
        _activeDevice = _enumerator.GetDevice(selection.DeviceId);
        if (_activeDevice.State != DeviceState.Active
            || !MatchesSource(_activeDevice.DataFlow, selection.SourceKind))
        {
            throw new InvalidOperationException("The selected audio endpoint is unavailable or belongs to another source type.");
        }

        var recorderBuilder = new WasapiRecorderBuilder()
            .WithDevice(_activeDevice)
            .WithSharedMode()
            .WithEventSync()
            .WithBufferLength(50);
        // Only system output is opened as loopback. Microphones use plain capture of the same
        // shared-mode, event-driven recorder.
        if (selection.SourceKind == AudioSourceKind.SystemOutputLoopback)
        {
            recorderBuilder.WithLoopbackCapture();
        }

        var recorder = recorderBuilder.Build();
        _recorder = recorder;
        // The converter format comes from the recorder's actual wave format, not from the endpoint
        // mix format checked in BeginFormatDiscoveryAsync.
        var format = MapFormat(recorder.WaveFormat);
        // Every closure below captures this value. A callback from a replaced recorder then
        // carries an old generation and is dropped.
        var captureGeneration = _diagnostics.BeginCaptureGeneration();
        Interlocked.Exchange(ref _activeCaptureGeneration, captureGeneration);
        _firstCallbackSignal = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // A new queue per generation means completing it stops only this generation's consumer.
        _captureQueue = new BoundedAudioPacketBuffer<PooledAudioPacket>(CaptureQueueCapacity);
        _intentionalStop = false;
        _consumerTask = ConsumeAsync(
            _captureQueue,
            format,
            captureGeneration,
            CancellationToken.None);
        // Runs in the background and reports a fault if the consumer ends while its generation is
        // still current and no stop was intended.
        _ = ObserveConsumerExitAsync(_consumerTask, captureGeneration);
        _dataAvailableHandler = (buffer, flags, devicePosition, qpcPosition) =>
            OnDataAvailable(
                captureGeneration,
                buffer,
                flags,
                devicePosition,
                qpcPosition);
        _recordingStoppedHandler = (sender, args) =>
            OnRecordingStopped(captureGeneration, sender, args);
        recorder.DataAvailable += _dataAvailableHandler;
        recorder.RecordingStopped += _recordingStoppedHandler;
        // The start time serves as the callback age before any callback arrives. Resetting the
        // last probe to zero lets the first silent frame probe at once.
        Interlocked.Exchange(ref _captureStartedTimestamp, Stopwatch.GetTimestamp());
        Interlocked.Exchange(ref _lastNoSamplesProbeTimestamp, 0);
        // Handlers are attached before recording starts, so the first buffer is not missed.
        recorder.StartRecording();
        _diagnostics.RecordCaptureStart();
        TryLogDiagnosticInformation(
            "audio.recorder_started",
            $"CaptureGeneration={captureGeneration};Source={selection.SourceKind}.");
        TryLogDiagnosticInformation(
            "audio.capture_start",
            $"CaptureGeneration={captureGeneration};ConsumerAlive={_diagnostics.Snapshot().CaptureConsumerAlive}.");
        TryLogDiagnosticInformation(
            "audio.awaiting_first_callback",
            $"CaptureGeneration={captureGeneration};Source={selection.SourceKind};ObservationMs={(int)FirstCallbackTimeout.TotalMilliseconds}.");
        _ = ObserveFirstCallbackAsync(
            captureGeneration,
            selection.SourceKind,
            _firstCallbackSignal.Task);
    }

    /// <summary>
    /// Returns true only if the recorder and consumer were released within their timeouts and no
    /// earlier deferred release is still running. With nothing open, it returns true unless an
    /// older release is pending.
    /// </summary>
    private async Task<bool> StopCaptureResourcesAsync()
    {
        _intentionalStop = true;
        // Zeroing the generation first makes callbacks that arrive during teardown count as stale,
        // and makes recording-stopped and consumer-exit handlers ignore this stop.
        var previousCaptureGeneration = Interlocked.Exchange(ref _activeCaptureGeneration, 0);
        _firstCallbackSignal = null;
        if (previousCaptureGeneration > 0)
        {
            TryLogDiagnosticInformation(
                "audio.capture_generation_retired",
                $"CaptureGeneration={previousCaptureGeneration}.");
        }
        // Fields are detached before any await, so a later start begins from empty fields even if
        // this release is deferred.
        var recorder = _recorder;
        _recorder = null;
        var dataAvailable = _dataAvailableHandler;
        _dataAvailableHandler = null;
        var recordingStopped = _recordingStoppedHandler;
        _recordingStoppedHandler = null;
        var pendingReleases = new List<Task>();
        var resourcesReleased = true;
        if (recorder is not null)
        {
            if (dataAvailable is not null)
            {
                recorder.DataAvailable -= dataAvailable;
            }
            if (recordingStopped is not null)
            {
                recorder.RecordingStopped -= recordingStopped;
            }
            // Stop and dispose are bounded separately inside, and the whole release is bounded
            // here. If it is still running after 4 s it joins the deferred list.
            var recorderReleaseTask = ReleaseRecorderAsync(recorder, previousCaptureGeneration);
            if (!await CompletesWithinAsync(
                recorderReleaseTask,
                RecorderStopTimeout + RecorderDisposeTimeout).ConfigureAwait(false))
            {
                resourcesReleased = false;
                pendingReleases.Add(recorderReleaseTask);
            }
        }

        var queue = _captureQueue;
        _captureQueue = null;
        // Completing the queue lets the consumer's read loop finish, after which it gets
        // ConsumerDrainTimeout to exit.
        queue?.Complete();
        var consumer = _consumerTask;
        _consumerTask = null;
        if (consumer is not null)
        {
            TryLogDiagnosticInformation(
                "audio.consumer_drain_begin",
                $"CaptureGeneration={previousCaptureGeneration}.");
            if (await CompletesWithinAsync(consumer, ConsumerDrainTimeout).ConfigureAwait(false))
            {
                await ObserveReleaseTaskAsync("ConsumerDrain", consumer).ConfigureAwait(false);
                TryLogDiagnosticInformation(
                    "audio.consumer_drain_completed",
                    $"CaptureGeneration={previousCaptureGeneration}.");
            }
            else
            {
                resourcesReleased = false;
                // The consumer is wrapped so its eventual failure is logged, not left unobserved,
                // in the deferred release.
                pendingReleases.Add(ObserveReleaseTaskAsync("ConsumerDrain", consumer));
                _logger.Warning(
                    "audio.consumer_drain_timeout",
                    $"CaptureGeneration={previousCaptureGeneration};TimeoutMs={(int)ConsumerDrainTimeout.TotalMilliseconds}.");
            }
        }
        var activeDevice = _activeDevice;
        _activeDevice = null;
        // The endpoint is disposed now only if nothing is deferred. Otherwise the deferred release
        // disposes it after the recorder or consumer has finished with it.
        if (pendingReleases.Count == 0 && activeDevice is not null)
        {
            try
            {
                activeDevice.Dispose();
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                LogReleaseWarning("EndpointDispose", exception);
            }
        }
        else if (pendingReleases.Count > 0)
        {
            // This replaces any earlier completed release task. While it runs, the return value
            // below is false and StartRecorder refuses to open a recorder.
            _pendingResourceRelease = CompletePendingReleaseAsync(
                pendingReleases,
                activeDevice,
                previousCaptureGeneration);
        }
        if (previousCaptureGeneration > 0)
        {
            _diagnostics.RecordCaptureStop();
            TryLogDiagnosticInformation(
                "audio.capture_stop",
                $"CaptureGeneration={previousCaptureGeneration};ConsumerAlive={_diagnostics.Snapshot().CaptureConsumerAlive}.");
        }
        return resourcesReleased && _pendingResourceRelease.IsCompleted;
    }

    /// <summary>
    /// StopRecording runs on the thread pool, so a blocking stop cannot hold the caller. A timeout
    /// is only logged: the stop is still awaited before dispose starts, and the caller's own 4 s
    /// bound decides whether the whole release is deferred.
    /// </summary>
    private async Task ReleaseRecorderAsync(WasapiRecorder recorder, long captureGeneration)
    {
        TryLogDiagnosticInformation(
            "audio.recorder_stop_begin",
            $"CaptureGeneration={captureGeneration}.");
        var stopTask = Task.Run(recorder.StopRecording);
        if (!await CompletesWithinAsync(stopTask, RecorderStopTimeout).ConfigureAwait(false))
        {
            _logger.Warning(
                "audio.recorder_stop_timeout",
                $"CaptureGeneration={captureGeneration};TimeoutMs={(int)RecorderStopTimeout.TotalMilliseconds}.");
        }
        await ObserveReleaseTaskAsync("RecorderStop", stopTask).ConfigureAwait(false);
        TryLogDiagnosticInformation(
            "audio.recorder_stop_completed",
            $"CaptureGeneration={captureGeneration}.");

        TryLogDiagnosticInformation(
            "audio.recorder_dispose_begin",
            $"CaptureGeneration={captureGeneration}.");
        var disposeTask = recorder.DisposeAsync().AsTask();
        if (!await CompletesWithinAsync(disposeTask, RecorderDisposeTimeout).ConfigureAwait(false))
        {
            _logger.Warning(
                "audio.recorder_dispose_timeout",
                $"CaptureGeneration={captureGeneration};TimeoutMs={(int)RecorderDisposeTimeout.TotalMilliseconds}.");
        }
        await ObserveReleaseTaskAsync("RecorderDispose", disposeTask).ConfigureAwait(false);
        TryLogDiagnosticInformation(
            "audio.recorder_dispose_completed",
            $"CaptureGeneration={captureGeneration}.");
    }

    /// <summary>
    /// The task is not cancelled on timeout and keeps running; the result only says whether it
    /// finished first.
    /// </summary>
    private static async Task<bool> CompletesWithinAsync(Task task, TimeSpan timeout)
    {
        var completed = await Task.WhenAny(task, Task.Delay(timeout)).ConfigureAwait(false);
        return ReferenceEquals(completed, task);
    }

    /// <summary>
    /// Converts a failed release step into a logged warning. Only out-of-memory propagates.
    /// </summary>
    private async Task ObserveReleaseTaskAsync(string component, Task task)
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            LogReleaseWarning(component, exception);
        }
    }

    /// <summary>
    /// Waits for every deferred task, logging failures, before disposing the endpoint, so the
    /// device outlives the recorder that uses it.
    /// </summary>
    private async Task CompletePendingReleaseAsync(
        IReadOnlyList<Task> pendingReleases,
        MMDevice? activeDevice,
        long captureGeneration)
    {
        await Task.WhenAll(pendingReleases.Select(task =>
            ObserveReleaseTaskAsync("DeferredRelease", task))).ConfigureAwait(false);
        activeDevice?.Dispose();
        TryLogDiagnosticInformation(
            "audio.deferred_release_completed",
            $"CaptureGeneration={captureGeneration}.");
    }

    /// <summary>
    /// Logging failures are swallowed so diagnostics cannot break capture callbacks or teardown.
    /// </summary>
    private void TryLogDiagnosticInformation(string eventName, string message)
    {
        try
        {
            _logger.Information(eventName, message);
        }
        catch
        {
        }
    }

    private void LogReleaseWarning(string component, Exception exception)
    {
        try
        {
            _logger.Warning(
                "audio.capture_release_warning",
                $"Component={component};ExceptionType={exception.GetType().Name};HResult={exception.HResult}.");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Runs on the recorder's callback thread. The span is valid only during the call, so its bytes
    /// are copied into a pooled array before queueing.
    /// </summary>
    private void OnDataAvailable(
        long captureGeneration,
        ReadOnlySpan<byte> buffer,
        AudioClientBufferFlags flags,
        long devicePosition,
        long qpcPosition)
    {
        // Buffers from a retired recorder are counted and dropped before touching the current
        // queue.
        if (captureGeneration != Interlocked.Read(ref _activeCaptureGeneration))
        {
            Interlocked.Increment(ref _staleCaptureCallbacks);
            return;
        }
        var queue = _captureQueue;
        // Empty buffers do not complete the first-callback signal and do not count as samples for
        // recovery.
        if (buffer.IsEmpty || queue is null)
        {
            return;
        }
        _diagnostics.RecordCaptureCallback(buffer.Length);
        // The exchange returns the previous generation, so the log line appears only for the first
        // buffer of each generation.
        if (Interlocked.Exchange(ref _firstCallbackGeneration, captureGeneration) != captureGeneration)
        {
            TryLogDiagnosticInformation(
                "audio.first_real_callback",
                $"CaptureGeneration={captureGeneration}.");
        }
        _firstCallbackSignal?.TrySetResult(true);
        _captureRecovery.NotifyRealSamples();
        // The rented array can be longer than the buffer. The packet keeps the real length, and
        // its Dispose returns the array.
        var rented = ArrayPool<byte>.Shared.Rent(buffer.Length);
        buffer.CopyTo(rented);
        var packet = new PooledAudioPacket(
            rented,
            buffer.Length,
            (flags & AudioClientBufferFlags.Silent) != 0);
        // A refused packet and a displaced older packet are each counted as rejected and give
        // their arrays back to the pool.
        if (!queue.TryWriteLatest(packet, out var replacedPacket))
        {
            Interlocked.Increment(ref _rejectedPackets);
            _diagnostics.RecordCaptureQueueRejected();
            packet.Dispose();
            return;
        }
        if (replacedPacket is not null)
        {
            Interlocked.Increment(ref _rejectedPackets);
            _diagnostics.RecordCaptureQueueRejected();
            replacedPacket.Dispose();
        }
        _diagnostics.RecordCaptureQueueAccepted(queue.HighWatermark);
    }

    /// <summary>
    /// The converter and chunker are created per generation, so partial samples or frames from an
    /// old recorder never mix with a new one.
    /// </summary>
    private async Task ConsumeAsync(
        BoundedAudioPacketBuffer<PooledAudioPacket> queue,
        InputAudioFormat format,
        long captureGeneration,
        CancellationToken cancellationToken)
    {
        var converter = new AudioFormatConverter(format);
        var chunker = new Pcm16FrameChunker();
        _diagnostics.RecordCaptureConsumerStarted(captureGeneration);
        try
        {
            await foreach (var captured in queue.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                // Marks the packet as taken out of the bounded queue, before it is processed.
                queue.MarkRead();
                using (captured)
                {
                    // Data in a buffer flagged silent is not used; a zeroed buffer of the same
                    // byte length takes its place.
                    var source = captured.IsSilent
                        ? new byte[captured.Length]
                        : captured.Memory.Span;
                    var converted = converter.Convert(source);
                    _diagnostics.RecordConvertedPcmBytes(converted.Pcm16.Length);
                    // Levels are raised even when not capturing, which is what keeps the meter
                    // alive during level monitoring and pause.
                    LevelChanged?.Invoke(this, converted.Level);
                    // Outside Capturing, any partial frame is dropped so it cannot join audio
                    // captured after a resume.
                    if (Status.State != AudioCaptureState.Capturing)
                    {
                        chunker.DiscardResidual();
                        continue;
                    }

                    // Push yields only complete frames and keeps the remainder for the next
                    // packet. For example, a packet shorter than one frame yields nothing yet.
                    foreach (var pacedFrame in chunker.Push(converted.Pcm16))
                    {
                        _diagnostics.RecordChunkedFrame();
                        if (Interlocked.Exchange(ref _firstPcmGeneration, captureGeneration) != captureGeneration)
                        {
                            TryLogDiagnosticInformation(
                                "audio.first_real_pcm_queued",
                                $"CaptureGeneration={captureGeneration};FrameBytes={pacedFrame.Length}.");
                        }
                        _outputPipeline.WriteRealFrame(pacedFrame);
                    }
                }
            }
            // Reached when the queue completes normally. Leftover partial input and frames are
            // discarded rather than flushed.
            converter.DiscardInputResidual();
            chunker.DiscardResidual();
        }
        finally
        {
            // Runs on faults too, so CaptureConsumerAlive in the diagnostics drops whenever the
            // consumer ends.
            _diagnostics.RecordCaptureConsumerStopped(captureGeneration);
        }
    }

    /// <summary>
    /// Only an unexpected stop of the current generation's recorder is reported to the recovery
    /// supervisor.
    /// </summary>
    private void OnRecordingStopped(
        long captureGeneration,
        object? sender,
        StoppedEventArgs eventArgs)
    {
        if (_intentionalStop || captureGeneration != Interlocked.Read(ref _activeCaptureGeneration))
        {
            return;
        }
        _ = _captureRecovery.ReportFaultAsync();
    }

    /// <summary>
    /// Debounces the silence status. Trace from reset: a real frame with previous -1 publishes
    /// nothing; silent frames 1 to 4 return early; the fifth swaps 0 to 1 and publishes
    /// SendingSilence; later silent frames find 1 and return; the next real frame resets the count,
    /// swaps 1 to 0 and publishes Recovered.
    /// </summary>
    private void OnFramePaced(RealtimeAudioOutputStatus status)
    {
        if (status.IsSilence)
        {
            // Every silent frame may probe for missing samples, including the first four that
            // publish nothing.
            QueueNoSamplesProbeIfDue();
            if (Interlocked.Increment(ref _consecutiveSilenceFrames) < 5)
            {
                return;
            }
        }
        else
        {
            Interlocked.Exchange(ref _consecutiveSilenceFrames, 0);
        }
        var desired = status.IsSilence ? 1 : 0;
        var previous = Interlocked.Exchange(ref _lastPacedSilenceState, desired);
        if (previous == desired || (!status.IsSilence && previous < 1))
        {
            return;
        }
        // While paused the new state is still recorded, but Paused is not overwritten.
        if (Status.State == AudioCaptureState.Paused)
        {
            return;
        }
        if (status.IsSilence)
        {
            // The capture state is kept and only the message and input health change.
            PublishStatus(
                Status.State,
                "AudioStatusSendingSilence",
                AudioInputHealthState.SendingSilence,
                usingSilenceSubstitution: true);
            TryLogDiagnosticInformation(
                "audio.silence_substitution_started",
                $"CaptureGeneration={_diagnostics.Snapshot().CaptureGeneration};PacerAlive=True.");
        }
        else
        {
            PublishStatus(
                AudioCaptureState.Capturing,
                "AudioStatusRecovered",
                AudioInputHealthState.Recovered);
            TryLogDiagnosticInformation(
                "audio.real_input_resumed",
                $"CaptureGeneration={_diagnostics.Snapshot().CaptureGeneration};PacerAlive=True.");
        }
    }

    /// <summary>
    /// Rate-limits the no-samples check to one per second. The compare-exchange lets only one of
    /// several concurrent callers claim the slot.
    /// </summary>
    private void QueueNoSamplesProbeIfDue()
    {
        if (Status.State is AudioCaptureState.Stopped or AudioCaptureState.Paused)
        {
            return;
        }
        var now = Stopwatch.GetTimestamp();
        var lastProbe = Interlocked.Read(ref _lastNoSamplesProbeTimestamp);
        if (lastProbe != 0 && Stopwatch.GetElapsedTime(lastProbe, now) < TimeSpan.FromSeconds(1))
        {
            return;
        }
        if (Interlocked.CompareExchange(ref _lastNoSamplesProbeTimestamp, now, lastProbe) != lastProbe)
        {
            return;
        }
        var diagnostics = _diagnostics.Snapshot();
        var captureGeneration = Interlocked.Read(ref _activeCaptureGeneration);
        // True only if the current generation has delivered a non-empty buffer.
        var hadFirstCallback = captureGeneration > 0
            && Interlocked.Read(ref _firstCallbackGeneration) == captureGeneration;
        if (_selection is null
            || !AudioCallbackHealthPolicy.ShouldRecoverFromNoSamples(
                _selection.SourceKind,
                hadFirstCallback))
        {
            return;
        }
        // A negative age means no callback yet, so the age falls back to the time since
        // StartRecorder began recording.
        var callbackAge = diagnostics.LastCaptureCallbackAgeMilliseconds >= 0
            ? TimeSpan.FromMilliseconds(diagnostics.LastCaptureCallbackAgeMilliseconds)
            : Stopwatch.GetElapsedTime(Interlocked.Read(ref _captureStartedTimestamp), now);
        var endpointActive = false;
        try
        {
            // Reading the state of a removed endpoint can throw; the endpoint then counts as
            // inactive.
            endpointActive = _activeDevice?.State == DeviceState.Active;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            TryLogDiagnosticInformation(
                "audio.endpoint_health_probe_failed",
                $"ExceptionType={exception.GetType().Name};HResult={exception.HResult}.");
        }
        _ = _captureRecovery.ObserveNoSamplesAsync(
            callbackAge,
            _recorder is not null,
            diagnostics.CaptureConsumerAlive == 1,
            endpointActive);
    }

    /// <summary>
    /// Logs a consumer failure and, if the generation is still current and no stop was intended,
    /// reports it as a capture fault.
    /// </summary>
    private async Task ObserveConsumerExitAsync(Task consumerTask, long captureGeneration)
    {
        try
        {
            await consumerTask.ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            TryLogDiagnosticInformation(
                "audio.capture_consumer_fault",
                $"CaptureGeneration={captureGeneration};ExceptionType={exception.GetType().Name};HResult={exception.HResult}.");
        }
        if (!_intentionalStop && captureGeneration == Interlocked.Read(ref _activeCaptureGeneration))
        {
            await _captureRecovery.ReportFaultAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The supervisor's restart action. It takes the gate like any lifecycle call, and exceptions
    /// are logged and rethrown to the supervisor.
    /// </summary>
    private async ValueTask RestartCaptureAsync(CancellationToken cancellationToken)
    {
        _logger.Information(
            "audio.restart_begin",
            $"CaptureGeneration={Interlocked.Read(ref _activeCaptureGeneration)}.");
        await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var selection = _selection;
            // A stop or pause that won the gate first makes the restart inapplicable, and this is
            // signalled as an exception.
            if (selection is null
                || Status.State is AudioCaptureState.Stopped or AudioCaptureState.Paused)
            {
                throw new InvalidOperationException("Capture recovery is no longer applicable.");
            }
            // A default-following selection is re-resolved, so a restart moves to the current
            // default and stores it.
            if (selection.FollowSystemDefault)
            {
                selection = ResolveCurrentDefaultSelection(selection.SourceKind) ??
                    throw new InvalidOperationException("The current default audio endpoint is unavailable.");
                _selection = selection;
            }
            // Queued frames from the failing recorder are dropped before it is released.
            _outputPipeline.Clear();
            if (!await StopCaptureResourcesAsync().ConfigureAwait(false))
            {
                throw new AudioCaptureResourceBusyException();
            }
            StartRecorder(selection);
            _logger.Information(
                "audio.restart_completed",
                $"CaptureGeneration={Interlocked.Read(ref _activeCaptureGeneration)}.");
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            _logger.LogError(
                "audio.restart_failed",
                $"Type={exception.GetType().Name};HResult=0x{exception.HResult:X8}.");
            throw;
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Returns null when there is no multimedia default for the flow or when it is not active.
    /// Otherwise the selection carries the default's ID and keeps FollowSystemDefault.
    /// </summary>
    private AudioDeviceSelection? ResolveCurrentDefaultSelection(AudioSourceKind sourceKind)
    {
        var flow = sourceKind == AudioSourceKind.SystemOutputLoopback
            ? DataFlow.Render
            : DataFlow.Capture;
        if (!_enumerator.TryGetDefaultAudioEndpoint(flow, Role.Multimedia, out var endpoint))
        {
            return null;
        }
        using var device = endpoint;
        return device.State == DeviceState.Active
            ? new AudioDeviceSelection(sourceKind, device.ID, FollowSystemDefault: true)
            : null;
    }

    /// <summary>
    /// Maps supervisor health states to published statuses. A Degraded state ends in Faulted, while
    /// Restarting and Recovered keep Capturing.
    /// </summary>
    private void OnCaptureRecoveryStateChanged(AudioInputHealthState state)
    {
        switch (state)
        {
            case AudioInputHealthState.Restarting:
                TryLogDiagnosticInformation(
                    "audio.restart_requested",
                    $"CaptureGeneration={Interlocked.Read(ref _activeCaptureGeneration)};RestartCount={_captureRecovery.RestartCount}.");
                PublishStatus(
                    AudioCaptureState.Capturing,
                    "AudioStatusRestarting",
                    state,
                    usingSilenceSubstitution: true);
                break;
            case AudioInputHealthState.Degraded:
                _outputPipeline.Clear();
                PublishStatus(
                    AudioCaptureState.Faulted,
                    "AudioStatusCaptureFailed",
                    state,
                    usingSilenceSubstitution: true);
                break;
            case AudioInputHealthState.Recovered:
                PublishStatus(
                    AudioCaptureState.Capturing,
                    "AudioStatusRecovered",
                    state);
                break;
            case AudioInputHealthState.Ok:
                // An Ok report after a stop or during an intentional stop must not bring the
                // status back to Capturing.
                if (!_intentionalStop && Status.State != AudioCaptureState.Stopped)
                {
                    PublishStatus(
                        AudioCaptureState.Capturing,
                        "AudioStatusCapturing",
                        state);
                }
                break;
        }
    }

    /// <summary>
    /// Only logs. A signal dropped by a stop never completes, so it times out and returns on the
    /// generation check.
    /// </summary>
    private async Task ObserveFirstCallbackAsync(
        long captureGeneration,
        AudioSourceKind sourceKind,
        Task firstCallbackTask)
    {
        try
        {
            await firstCallbackTask.WaitAsync(FirstCallbackTimeout)
                .ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            if (captureGeneration != Interlocked.Read(ref _activeCaptureGeneration)
                || _intentionalStop)
            {
                return;
            }
            _logger.Warning(
                "audio.first_callback_pending",
                $"CaptureGeneration={captureGeneration};Source={sourceKind};ObservationMs={(int)FirstCallbackTimeout.TotalMilliseconds};ConnectionUnaffected=True.");
        }
    }

    /// <summary>
    /// A removed selected device is handled by a default refresh when following the default, or by
    /// the device-lost path for a fixed device. DevicesChanged is raised either way.
    /// </summary>
    private void OnDeviceRemoved(object? sender, DeviceNotificationEventArgs eventArgs)
    {
        DevicesChanged?.Invoke(this, EventArgs.Empty);
        if (string.Equals(eventArgs.DeviceId, _selection?.DeviceId, StringComparison.Ordinal))
        {
            if (_selection?.FollowSystemDefault == true)
            {
                QueueDefaultDeviceRefresh();
            }
            else
            {
                _ = HandleSelectedDeviceLostAsync();
            }
        }
    }

    private void OnDeviceStateChanged(object? sender, DeviceStateChangedEventArgs eventArgs)
    {
        DevicesChanged?.Invoke(this, EventArgs.Empty);
        // Only transitions away from Active count as loss of the selected device.
        if (eventArgs.NewState != DeviceState.Active
            && string.Equals(eventArgs.DeviceId, _selection?.DeviceId, StringComparison.Ordinal))
        {
            if (_selection?.FollowSystemDefault == true)
            {
                QueueDefaultDeviceRefresh();
            }
            else
            {
                _ = HandleSelectedDeviceLostAsync();
            }
        }
    }

    private void OnDefaultDeviceChanged(object? sender, DefaultDeviceChangedEventArgs eventArgs)
    {
        DevicesChanged?.Invoke(this, EventArgs.Empty);
        // Only multimedia-role changes for the same flow as the followed source trigger a refresh.
        if (eventArgs.Role == Role.Multimedia
            && _selection?.FollowSystemDefault == true
            && MatchesSource(eventArgs.Flow, _selection.SourceKind))
        {
            QueueDefaultDeviceRefresh();
        }
    }

    private void OnDeviceListChanged(object? sender, EventArgs eventArgs)
    {
        DevicesChanged?.Invoke(this, EventArgs.Empty);
        // An added device or a property change can make a default available again, so a refresh is
        // queued while waiting in DeviceUnavailable.
        if (_selection?.FollowSystemDefault == true
            && Status.State == AudioCaptureState.DeviceUnavailable)
        {
            QueueDefaultDeviceRefresh();
        }
    }

    /// <summary>
    /// Each call cancels the pending worker and starts a new one. A burst of notifications within
    /// the debounce therefore produces one switch.
    /// </summary>
    private void QueueDefaultDeviceRefresh()
    {
        if (_disposed)
        {
            return;
        }
        lock (_defaultDeviceChangeGate)
        {
            _defaultDeviceChangeCts?.Cancel();
            var cancellation = new CancellationTokenSource();
            _defaultDeviceChangeCts = cancellation;
            _defaultDeviceChangeTask = ProcessDefaultDeviceChangeAsync(cancellation);
        }
        _logger.Information(
            "audio.default_change_observed",
            $"Source={_selection?.SourceKind};FollowDefault={_selection?.FollowSystemDefault ?? false}.");
    }

    private async Task ProcessDefaultDeviceChangeAsync(
        CancellationTokenSource cancellation)
    {
        try
        {
            await Task.Delay(
                    DefaultDeviceChangeDebounceMilliseconds,
                    cancellation.Token)
                .ConfigureAwait(false);
            // True ends the worker. False, meaning no default yet or the recorder failed to start,
            // leads to a longer wait and another try.
            for (var attempt = 1; attempt <= DefaultDeviceSwitchAttempts; attempt++)
            {
                if (await TrySwitchToCurrentDefaultDeviceAsync(cancellation.Token)
                    .ConfigureAwait(false))
                {
                    return;
                }
                if (attempt < DefaultDeviceSwitchAttempts)
                {
                    await Task.Delay(
                            TimeSpan.FromMilliseconds(
                                DefaultDeviceChangeDebounceMilliseconds * attempt),
                            cancellation.Token)
                        .ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            _logger.LogError(
                "audio.default_switch_failed",
                $"Stage=NotificationWorker;ExceptionType={exception.GetType().Name};HResult={exception.HResult}.",
                exception);
            PublishStatus(
                AudioCaptureState.DeviceUnavailable,
                "AudioStatusDefaultUnavailable");
            LevelChanged?.Invoke(this, new AudioLevel(0, 0));
        }
        finally
        {
            // A newer worker may already own the field, so it is cleared only if it still holds
            // this worker's source.
            lock (_defaultDeviceChangeGate)
            {
                if (ReferenceEquals(_defaultDeviceChangeCts, cancellation))
                {
                    _defaultDeviceChangeCts = null;
                }
            }
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Handles loss of a fixed device. A removal and a state change for the same device both arrive
    /// here, and the second returns on the DeviceUnavailable check.
    /// </summary>
    private async Task HandleSelectedDeviceLostAsync()
    {
        await _lifecycleGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (Status.State == AudioCaptureState.DeviceUnavailable)
            {
                return;
            }
            // If release is deferred, the status shows ReleasePending and no device-lost events
            // are raised.
            if (!await StopCaptureResourcesAsync().ConfigureAwait(false))
            {
                PublishStatus(
                    AudioCaptureState.Faulted,
                    "AudioStatusReleasePending");
                return;
            }
            PublishStatus(AudioCaptureState.DeviceUnavailable, "AudioStatusDeviceLost");
            LevelChanged?.Invoke(this, new AudioLevel(0, 0));
            SelectedDeviceDisconnected?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            _lifecycleGate.Release();
        }
        // The fault is reported after the gate is released, so any restart it triggers through
        // RestartCaptureAsync, which takes the gate, does not wait on this call.
        await _captureRecovery.ReportFaultAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// True means nothing more to do and false means retry. Every branch runs under the gate, so it
    /// cannot interleave with start, stop or restart.
    /// </summary>
    private async Task<bool> TrySwitchToCurrentDefaultDeviceAsync(
        CancellationToken cancellationToken)
    {
        await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var selection = _selection;
            // A selection that no longer follows the default, or none at all, ends the worker.
            if (selection?.FollowSystemDefault != true)
            {
                return true;
            }
            var defaultDeviceId = TryGetDefaultDeviceId(selection.SourceKind);
            if (string.IsNullOrWhiteSpace(defaultDeviceId))
            {
                await StopCaptureResourcesAsync().ConfigureAwait(false);
                // A user's pause is kept: ResumeAsync reopens the recorder, and a default that
                // comes back meanwhile is only recorded (see below).
                if (Status.State != AudioCaptureState.Paused)
                {
                    PublishStatus(
                        AudioCaptureState.DeviceUnavailable,
                        "AudioStatusDefaultUnavailable");
                }
                LevelChanged?.Invoke(this, new AudioLevel(0, 0));
                _logger.Warning(
                    "audio.default_switch_waiting",
                    $"Source={selection.SourceKind};Reason=NoDefaultEndpoint.");
                return false;
            }
            // The same default in a healthy state means the notification changed nothing for
            // capture.
            if (string.Equals(defaultDeviceId, selection.DeviceId, StringComparison.Ordinal)
                && Status.State != AudioCaptureState.DeviceUnavailable)
            {
                return true;
            }
            // The new ID is stored even when paused or stopped, so a later resume or restart opens
            // the new default.
            _selection = selection with { DeviceId = defaultDeviceId };
            if (Status.State == AudioCaptureState.Paused)
            {
                _logger.Information(
                    "audio.default_switch_deferred",
                    $"Source={selection.SourceKind};Reason=UserPaused.");
                return true;
            }
            // Faulted and Stopped keep the new ID but open nothing.
            if (Status.State is not (AudioCaptureState.Starting or AudioCaptureState.Capturing or AudioCaptureState.DeviceUnavailable))
            {
                return true;
            }
            _logger.Information(
                "audio.default_switch_started",
                $"Source={selection.SourceKind};PreviousState={Status.State}.");
            PublishStatus(
                AudioCaptureState.Starting,
                "AudioStatusSwitchingDefault");
            // Its result is not checked; StartRecorder itself throws while a deferred release is
            // pending, which lands in the catch below.
            await StopCaptureResourcesAsync().ConfigureAwait(false);
            _outputPipeline.Clear();
            try
            {
                StartRecorder(_selection);
                PublishStatus(
                    AudioCaptureState.Capturing,
                    "AudioStatusCapturing");
                _logger.Information(
                    "audio.default_switch_completed",
                    $"Source={selection.SourceKind};State={Status.State}.");
                return true;
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                await StopCaptureResourcesAsync().ConfigureAwait(false);
                PublishStatus(
                    AudioCaptureState.DeviceUnavailable,
                    "AudioStatusDefaultUnavailable");
                LevelChanged?.Invoke(this, new AudioLevel(0, 0));
                _logger.LogError(
                    "audio.default_switch_failed",
                    $"Stage=RecorderStart;AttemptPending=True;ExceptionType={exception.GetType().Name};HResult={exception.HResult}.",
                    exception);
                return false;
            }
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Same resolution as ResolveCurrentDefaultSelection, returning only the ID, or null when there
    /// is no active default.
    /// </summary>
    private string? TryGetDefaultDeviceId(AudioSourceKind source)
    {
        var flow = source == AudioSourceKind.SystemOutputLoopback ? DataFlow.Render : DataFlow.Capture;
        if (!_enumerator.TryGetDefaultAudioEndpoint(flow, Role.Multimedia, out var endpoint))
        {
            return null;
        }
        using var device = endpoint;
        return device.State == DeviceState.Active ? device.ID : null;
    }

    /// <summary>
    /// Always stamps the current session ID, which is null after StopAsync. StatusChanged is raised
    /// synchronously on the calling thread, which may be a capture, pacing or notification thread.
    /// </summary>
    private void PublishStatus(
        AudioCaptureState state,
        string messageKey,
        AudioInputHealthState inputHealth = AudioInputHealthState.Ok,
        bool usingSilenceSubstitution = false)
    {
        Status = new AudioCaptureStatus(
            state,
            messageKey,
            _localSessionId,
            inputHealth,
            usingSilenceSubstitution);
        StatusChanged?.Invoke(this, Status);
    }

    /// <summary>
    /// A descriptor with an empty ID (DefaultMicrophone, DefaultSystemLoopback) follows the system
    /// default; any other names one endpoint.
    /// </summary>
    private static AudioDeviceSelection ToSelection(AudioDeviceDescriptor device) =>
        string.IsNullOrEmpty(device.Id)
            ? new AudioDeviceSelection(device.SourceKind, null, FollowSystemDefault: true)
            : new AudioDeviceSelection(device.SourceKind, device.Id);

    /// <summary>
    /// Loopback sources must be render endpoints and microphones capture endpoints.
    /// </summary>
    private static bool MatchesSource(DataFlow flow, AudioSourceKind source) =>
        source == AudioSourceKind.SystemOutputLoopback ? flow == DataFlow.Render : flow == DataFlow.Capture;

    /// <summary>
    /// For an extensible format the subformat decides the encoding. Anything not IEEE float is
    /// labelled Pcm16, while sample rate, channels and bits per sample are passed on unchanged.
    /// </summary>
    private static InputAudioFormat MapFormat(WaveFormat format)
    {
        var encoding = format.Encoding;
        if (format is WaveFormatExtensible extensible)
        {
            if (extensible.SubFormat == AudioMediaSubtypes.MEDIASUBTYPE_PCM)
            {
                encoding = WaveFormatEncoding.Pcm;
            }
            else if (extensible.SubFormat == AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT)
            {
                encoding = WaveFormatEncoding.IeeeFloat;
            }
        }
        return new InputAudioFormat(
            format.SampleRate,
            format.Channels,
            format.BitsPerSample,
            encoding == WaveFormatEncoding.IeeeFloat
                ? AudioSampleEncoding.Float32
                : AudioSampleEncoding.Pcm16);
    }

    /// <summary>
    /// Owns one rented array. Dispose returns it to the shared pool, so the packet must not be used
    /// afterwards, and Memory exposes only the captured length.
    /// </summary>
    private sealed class PooledAudioPacket(byte[] buffer, int length, bool isSilent) : IDisposable
    {
        public int Length { get; } = length;
        public bool IsSilent { get; } = isSilent;
        public ReadOnlyMemory<byte> Memory { get; } = buffer.AsMemory(0, length);

        public void Dispose()
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Used when no logger is given; every call does nothing.
    /// </summary>
    private sealed class NullPrivacySafeLogger : IPrivacySafeLogger
    {
        public static NullPrivacySafeLogger Instance { get; } = new();

        public void Information(string eventName, string message)
        {
        }

        public void Warning(string eventName, string message)
        {
        }

        public void LogError(string eventName, string message, Exception? exception = null)
        {
        }
    }
}
