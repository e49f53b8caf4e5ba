/*
 * Connects, follows and stops one transcript WebSocket. _gate serializes StartAsync, CompleteAsync
 * and DisposeAsync. Each start runs ReceiveLoopAsync as a background task that owns the live
 * connection until stopped, and the loop itself calls ReconnectAsync after a drop. _completing and
 * the run token let the loop tell a stop from this side apart from a dropped connection. Events
 * come from the calling thread during StartAsync and from the loop's thread-pool thread
 * afterwards.
 */
using System.Net.WebSockets;
using PCSubtitle.Core.Contracts;
using PCSubtitle.Core.Models;
using PCSubtitle.Core.Recovery;
using PCSubtitle.Core.Settings;

namespace PCSubtitle.Infrastructure.Backend;

/// <summary>
/// Follows one remote meeting's transcript. StartAsync connects with the host code and reads the
/// meeting title the server answers first; subtitles then stream in. CompleteAsync ends the
/// connection (a pause), and StartAsync may run again with new options (a resume). A dropped
/// connection is reported as a recoverable failure and retried on the RetrySchedule; a normal close
/// from the server means the meeting ended.
/// </summary>
public sealed class RemoteTranscriptBackendSession : IAsyncDisposable
{
    /// <summary>
    /// Bounds the close handshake in StopAsync; when it runs out, the cancellation is swallowed and
    /// teardown goes on.
    /// </summary>
    private static readonly TimeSpan CloseTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Read on every connect, so each start or reconnect uses the address current at that moment.
    /// </summary>
    private readonly Func<string> _serverAddress;
    private readonly string _hostCode;
    private readonly IPrivacySafeLogger _logger;
    private readonly IBackendWebSocketTransportFactory _transports;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Replaced by ReconnectAsync from the loop without taking _gate, so StopAsync closes whichever
    /// connection is current.
    /// </summary>
    private IBackendWebSocketTransport? _transport;
    /// <summary>
    /// Non-null from a successful StartAsync until StopAsync; its token stops both the receive loop
    /// and any reconnect delay.
    /// </summary>
    private CancellationTokenSource? _run;
    private Task _receiveLoop = Task.CompletedTask;
    /// <summary>
    /// Never reset, so subtitles keep rising numbers across pauses and reconnects: the first gets
    /// 1, the next 2.
    /// </summary>
    private long _localEventSequence;
    /// <summary>
    /// Volatile because StopAsync sets it while the loop reads it on another thread.
    /// </summary>
    private volatile bool _completing;
    private bool _disposed;

    internal RemoteTranscriptBackendSession(
        Func<string> serverAddress,
        string hostCode,
        IPrivacySafeLogger logger,
        IBackendWebSocketTransportFactory transports)
    {
        _serverAddress = serverAddress;
        _hostCode = hostCode;
        _logger = logger;
        _transports = transports;
    }

    public event EventHandler<BackendSessionState>? StateChanged;

    public event EventHandler<BackendSubtitleEvent>? SubtitleReceived;

    public event EventHandler<BackendFailure>? FailureReceived;

    /// <summary>
    /// The title the server answered on the last connection.
    /// </summary>
    internal string? MeetingTitle { get; private set; }

    /// <summary>
    /// Throws RemoteMeetingRejectedException when the server knows no meeting for the host code,
    /// and InvalidOperationException while a connection is already running.
    /// </summary>
    public async Task StartAsync(BackendSessionOptions options, CancellationToken cancellationToken = default)
    {
        // The wait sits before the try, so a cancelled wait never releases a gate it did not take.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_run is not null)
            {
                throw new InvalidOperationException("The transcript session is already running.");
            }

            // If ConnectAsync throws, _run stays null and StartAsync may be called again.
            SetState(BackendSessionState.Connecting);
            var transport = await ConnectAsync(cancellationToken);
            _transport = transport;
            // Cleared only after a successful connect, so the true left by the last pause cannot
            // make the new loop mistake a drop for its own stop.
            _completing = false;
            _run = new CancellationTokenSource();
            var token = _run.Token;
            // The loop gets its own transport reference, which it swaps after a reconnect.
            _receiveLoop = Task.Run(() => ReceiveLoopAsync(transport, token));
            _logger.Information("transcript.connected", $"SessionId={options.SessionId}.");
            SetState(BackendSessionState.Connected);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Closes the connection normally and stops the stream; nothing is reported as a failure.
    /// </summary>
    public async Task CompleteAsync()
    {
        // Takes no token, so a pause always waits for a StartAsync in progress to finish first.
        await _gate.WaitAsync();
        try
        {
            await StopAsync();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _gate.WaitAsync();
        try
        {
            await StopAsync();
            // Set after stopping, so a later StartAsync throws ObjectDisposedException while
            // further CompleteAsync or DisposeAsync calls just return.
            _disposed = true;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task StopAsync()
    {
        // Returning when nothing runs makes repeated CompleteAsync or DisposeAsync calls harmless.
        var run = _run;
        if (run is null)
        {
            return;
        }

        // Both flags change before the close is sent, so the server's Close reply, or any
        // exception it causes in the loop, ends the loop quietly instead of starting a reconnect.
        _run = null;
        _completing = true;
        using (var close = new CancellationTokenSource(CloseTimeout))
        {
            try
            {
                if (_transport is { IsOpen: true } open)
                {
                    await open.CloseAsync(WebSocketCloseStatus.NormalClosure, "paused", close.Token);
                }
            }
            catch (Exception exception) when (exception is WebSocketException or OperationCanceledException)
            {
                // The server may already be gone; the socket is torn down below either way.
            }
        }

        // Cancelling after the close attempt wakes the loop if it is still blocked in a receive or
        // a reconnect delay.
        run.Cancel();
        // The empty continuation waits for the loop to end but swallows any exception it ended
        // with, so stopping never rethrows the loop's failure.
        await _receiveLoop.ContinueWith(_ => { }, TaskScheduler.Default);
        // Disposed only after the loop has finished, so the loop never touches a disposed token.
        run.Dispose();
        if (_transport is { } transport)
        {
            _transport = null;
            await transport.DisposeAsync();
        }
    }

    private async Task<IBackendWebSocketTransport> ConnectAsync(CancellationToken cancellationToken)
    {
        // The timestamp is taken per call, so every attempt builds a fresh URI.
        var uri = TranscriptEndpoint.BuildUri(_serverAddress(),
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), _hostCode);
        try
        {
            // ReadMeetingTitleAsync is handed to the factory as the step to run on the new
            // connection.
            return await _transports.OpenAsync(uri, ReadMeetingTitleAsync,
                "The transcript server did not answer in time.", cancellationToken);
        }
        catch (RecognitionBackendException exception) when (exception.StatusCode is 403 or 404)
        {
            // Only 403 and 404 become a rejection; other status codes stay
            // RecognitionBackendException, which ReconnectAsync retries.
            throw new RemoteMeetingRejectedException(exception);
        }
    }

    private async Task ReadMeetingTitleAsync(IBackendWebSocketTransport transport, CancellationToken cancellationToken)
    {
        var first = await transport.ReceiveAsync(cancellationToken);
        // A close or binary frame as the first message counts as no meeting.
        if (first.Kind != BackendWebSocketMessageKind.Text)
        {
            throw new RemoteMeetingRejectedException();
        }

        using var document = BackendSubtitleEventParser.ParseDocument(first.Text!);
        var root = document.RootElement;
        // Both checks must pass: {"kind":"meeting","title":""} is refused. StartAsync passes this
        // exception to its caller, while ReconnectAsync retries it.
        if (BackendSubtitleEventParser.ReadString(root, "kind") != "meeting"
            || BackendSubtitleEventParser.ReadString(root, "title") is not { Length: > 0 } title)
        {
            throw new InvalidOperationException("The transcript server did not name the meeting.");
        }

        // Set on every successful connect, reconnects included.
        MeetingTitle = title;
    }

    private async Task ReceiveLoopAsync(IBackendWebSocketTransport transport, CancellationToken cancellationToken)
    {
        var parser = new BackendSubtitleEventParser();
        // Per connection: Recognizing is raised once at the first subtitle and again after each
        // reconnect.
        var recognizing = false;
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var message = await transport.ReceiveAsync(cancellationToken);
                if (message.Kind == BackendWebSocketMessageKind.Close)
                {
                    if (_completing)
                    {
                        return;
                    }

                    // A normal close from the server ends the loop without reconnecting; any other
                    // close status is thrown so the catch below treats it as a drop.
                    if (message.CloseStatus == WebSocketCloseStatus.NormalClosure)
                    {
                        _logger.Information("transcript.meeting_ended", "The server closed the transcript.");
                        SetState(BackendSessionState.SessionEnded);
                        return;
                    }

                    throw new WebSocketException(WebSocketError.ConnectionClosedPrematurely);
                }

                if (message.Kind != BackendWebSocketMessageKind.Text)
                {
                    continue;
                }

                var subtitle = parser.Parse(message.Text!, DateTimeOffset.UtcNow, out var rejection);
                // The warning is logged whether or not a subtitle came back.
                if (rejection != FinalFlagRejectionReason.None)
                {
                    _logger.Warning("transcript.final_rejected", $"Reason={rejection}.");
                }

                if (subtitle is null)
                {
                    continue;
                }

                if (!recognizing)
                {
                    recognizing = true;
                    SetState(BackendSessionState.Recognizing);
                }

                // Handlers run synchronously on the loop, so a slow handler delays the next
                // receive.
                SubtitleReceived?.Invoke(this, subtitle with
                {
                    LocalEventSequence = Interlocked.Increment(ref _localEventSequence),
                });
            }
            catch (Exception exception) when (!_completing && !cancellationToken.IsCancellationRequested
                && exception is WebSocketException or InvalidOperationException or RecognitionBackendException)
            {
                // Only these three exception types, and only while no stop is under way, count as
                // a drop; any other exception faults the loop task and ends it.
                _logger.Warning("transcript.connection_lost",
                    $"Type={exception.GetType().Name};HResult=0x{exception.HResult:X8}.");
                // The true last argument reports this failure as recoverable.
                FailureReceived?.Invoke(this, new BackendFailure(
                    "RemoteTranscriptConnectionLost", "RemoteTranscriptConnectionFailed", true));
                SetState(BackendSessionState.Reconnecting);
                // The broken transport is disposed before retrying; _transport keeps pointing at
                // it until a reconnect succeeds.
                await transport.DisposeAsync();
                // Null means cancellation or rejection, and the loop ends.
                if (await ReconnectAsync(cancellationToken) is not { } next)
                {
                    return;
                }

                transport = next;
                recognizing = false;
            }
            catch (Exception) when (_completing || cancellationToken.IsCancellationRequested)
            {
                // Once stopping or cancelled, any exception just ends the loop.
                return;
            }
        }
    }

    private async Task<IBackendWebSocketTransport?> ReconnectAsync(CancellationToken cancellationToken)
    {
        // A new schedule for each outage, so the delays start over every time the connection
        // drops.
        var schedule = new RetrySchedule();
        while (true)
        {
            try
            {
                // The delay also comes before the first attempt.
                await Task.Delay(schedule.NextDelay(), cancellationToken);
                var transport = await ConnectAsync(cancellationToken);
                // Updated so that StopAsync closes the new connection rather than the dead one.
                _transport = transport;
                SetState(BackendSessionState.Connected);
                return transport;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return null;
            }
            catch (RemoteMeetingRejectedException)
            {
                // Rejection is final: it is reported as not recoverable and the loop ends. _run is
                // still set, so StartAsync throws until CompleteAsync has run.
                FailureReceived?.Invoke(this, new BackendFailure(
                    "RemoteMeetingRejected", "RemoteMeetingRejected", false));
                SetState(BackendSessionState.Failed);
                return null;
            }
            catch (Exception exception) when (exception is WebSocketException or TimeoutException
                or InvalidOperationException or RecognitionBackendException)
            {
                // Any other failure is logged and retried with no limit on attempts.
                _logger.Warning("transcript.reconnect_failed", $"Type={exception.GetType().Name}.");
            }
        }
    }

    /// <summary>
    /// Handlers run on the thread that raised the state, synchronously.
    /// </summary>
    private void SetState(BackendSessionState state) => StateChanged?.Invoke(this, state);
}
