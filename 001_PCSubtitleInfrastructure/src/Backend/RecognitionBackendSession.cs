using System.Net.WebSockets;
using System.Threading.Channels;
using PCSubtitle.Core.Contracts;
using PCSubtitle.Core.Models;
using PCSubtitle.Infrastructure.Audio;

namespace PCSubtitle.Infrastructure.Backend;

/// <summary>
/// One local recognition session. Once connected it binds itself to the SwitchablePcmFrameSink, so
/// captured PCM waits in a bounded send queue and goes out in order; a frame offered while the
/// session is not connected or the queue is full is refused. Disposal unbinds, closes and stops.
/// </summary>
public sealed class RecognitionBackendSession : IAsyncDisposable
{
    private const int SendQueueCapacity = 64;
    private static readonly TimeSpan CloseTimeout = TimeSpan.FromSeconds(2);
    private static long s_lastConnectionGeneration;

    private readonly Channel<ReadOnlyMemory<byte>> _sendQueue =
        Channel.CreateBounded<ReadOnlyMemory<byte>>(new BoundedChannelOptions(SendQueueCapacity)
        {
            SingleReader = true,
            FullMode = BoundedChannelFullMode.Wait,
        });

    private readonly AliyunParaformerRealtimeBackendClient _client;
    private readonly SwitchablePcmFrameSink _sink;
    private readonly ClientParameterRecognitionBackendCapabilityValidator _capabilityValidator;
    private readonly IPrivacySafeLogger _logger;
    private readonly CancellationTokenSource _stop = new();
    private Task _sendLoop = Task.CompletedTask;
    private Task _receiveLoop = Task.CompletedTask;
    private long _localEventSequence;
    private int _started;
    private int _disposed;
    private int _failed;
    private volatile bool _connected;

    public RecognitionBackendSession(
        AliyunParaformerRealtimeBackendClient client,
        SwitchablePcmFrameSink sink,
        ClientParameterRecognitionBackendCapabilityValidator capabilityValidator,
        IPrivacySafeLogger logger)
    {
        _client = client;
        _sink = sink;
        _capabilityValidator = capabilityValidator;
        _logger = logger;
    }

    public event EventHandler<BackendSessionState>? StateChanged;

    public event EventHandler<BackendSubtitleEvent>? SubtitleReceived;

    public event EventHandler<BackendFailure>? FailureReceived;

    /// <summary>
    /// Process-wide connection number, taken when the session connects; 0 until then.
    /// </summary>
    public long ConnectionGeneration { get; private set; }

    /// <summary>
    /// Copies the frame into the send queue, since the caller may reuse its buffer.
    /// </summary>
    public bool TryQueueAudio(ReadOnlyMemory<byte> pcm) =>
        _connected && !pcm.IsEmpty && _sendQueue.Writer.TryWrite(pcm.ToArray());

    /// <summary>
    /// Checks the options, connects and binds the sink. Throws what the validator or the gateway
    /// refuses; a session starts once.
    /// </summary>
    public async Task StartAsync(BackendSessionOptions options, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        if (Interlocked.Exchange(ref _started, 1) != 0)
        {
            throw new InvalidOperationException("The recognition session has already been started.");
        }

        _capabilityValidator.Validate(options);
        SetState(BackendSessionState.Connecting);
        await _client.ConnectAsync(options, cancellationToken);
        ConnectionGeneration = Interlocked.Increment(ref s_lastConnectionGeneration);
        _connected = true;
        _logger.Information("recognition.connected",
            $"ConnectionGeneration={ConnectionGeneration};Translation={AliyunParaformerRealtimeBackendClient.TranslationTarget(options) is not null}.");
        SetState(BackendSessionState.Connected);
        _sink.Attach(this);
        _sendLoop = Task.Run(() => SendLoopAsync(_stop.Token));
        _receiveLoop = Task.Run(() => ReceiveLoopAsync(_stop.Token));
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _connected = false;
        _sink.Detach(this);
        _sendQueue.Writer.TryComplete();
        using (var close = new CancellationTokenSource(CloseTimeout))
        {
            try
            {
                // Frames already queued go out first, then the close, so the two never overlap.
                await _sendLoop.WaitAsync(close.Token);
                await _client.CloseAsync(close.Token);
            }
            catch (Exception exception) when (exception is WebSocketException or OperationCanceledException)
            {
                // The gateway may already be gone; the socket is torn down below either way.
            }
        }

        _stop.Cancel();
        await Task.WhenAll(_sendLoop, _receiveLoop).ContinueWith(_ => { }, TaskScheduler.Default);
        await _client.DisposeAsync();
        _stop.Dispose();
        SetState(BackendSessionState.Stopped);
    }

    private async Task SendLoopAsync(CancellationToken cancellationToken)
    {
        var sentAny = false;
        try
        {
            await foreach (var frame in _sendQueue.Reader.ReadAllAsync(cancellationToken))
            {
                await _client.SendAudioAsync(frame, cancellationToken);
                if (!sentAny)
                {
                    sentAny = true;
                    SetState(BackendSessionState.Recognizing);
                }
            }
        }
        catch (Exception exception) when (Volatile.Read(ref _disposed) == 0
            && exception is WebSocketException or InvalidOperationException)
        {
            Fail("ConnectionLost", RecognitionBackendFailureKind.Unknown, true, exception);
        }
        catch (Exception) when (Volatile.Read(ref _disposed) != 0)
        {
            // Disposal cancels the loop and closes the socket under it.
        }
    }

    private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (await _client.ReceiveAsync(_logger, cancellationToken) is { } subtitle)
            {
                SubtitleReceived?.Invoke(this, subtitle with
                {
                    LocalEventSequence = Interlocked.Increment(ref _localEventSequence),
                });
            }

            if (Volatile.Read(ref _disposed) == 0)
            {
                Fail("ConnectionClosed", RecognitionBackendFailureKind.Unknown, true, null);
            }
        }
        catch (RecognitionBackendException exception) when (Volatile.Read(ref _disposed) == 0)
        {
            var kind = RecognitionBackendFailureMapper.Map(exception.StatusCode,
                exception.BackendFailureCode, exception.ProviderStatusCode);
            Fail(kind.ToString(), kind, false, exception);
        }
        catch (InvalidOperationException exception) when (Volatile.Read(ref _disposed) == 0)
        {
            Fail("PayloadInvalid", RecognitionBackendFailureKind.PayloadInvalid, false, exception);
        }
        catch (WebSocketException exception) when (Volatile.Read(ref _disposed) == 0)
        {
            Fail("ConnectionLost", RecognitionBackendFailureKind.Unknown, true, exception);
        }
        catch (Exception) when (Volatile.Read(ref _disposed) != 0)
        {
            // Disposal cancels the loop and closes the socket under it.
        }
    }

    private void Fail(string code, RecognitionBackendFailureKind kind, bool recoverable, Exception? exception)
    {
        // Only the first failure is reported; the other loop ends on the same broken socket.
        if (Interlocked.Exchange(ref _failed, 1) != 0 || !_connected)
        {
            return;
        }

        _connected = false;
        _sink.Detach(this);
        _sendQueue.Writer.TryComplete();
        _logger.LogError("recognition.session_failed", $"Code={code};Recoverable={recoverable}.", exception);
        SetState(BackendSessionState.Failed);
        FailureReceived?.Invoke(this, new BackendFailure(code,
            RecognitionBackendFailureMapper.MessageKeyFor(kind), recoverable));
    }

    private void SetState(BackendSessionState state) => StateChanged?.Invoke(this, state);
}
