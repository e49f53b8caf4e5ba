using System.Net.WebSockets;
using PCSubtitle.Core.Contracts;
using PCSubtitle.Core.Models;
using PCSubtitle.Core.Settings;

namespace PCSubtitle.Infrastructure.Backend;

/// <summary>
/// Looks a host code up by opening its transcript session at the remote transcript server; the
/// title the server answers is the result, and the open session waits for TakePendingSession. A new
/// lookup or a cancel disposes the session still waiting. Failures surface as
/// InvalidOperationException with a message the dialog can show.
/// </summary>
public sealed class RemoteMeetingLookupService : IMeetingLookupService, IMeetingLookupSessionProvider
{
    private readonly Func<string> _serverAddress;
    private readonly Func<BackendSessionOptions> _optionsFactory;
    private readonly IPrivacySafeLogger _logger;
    private readonly IBackendWebSocketTransportFactory _transports;
    private readonly object _sync = new();
    private CancellationTokenSource? _lookup;
    private MeetingLookupResult? _pendingMeeting;
    private RemoteTranscriptBackendSession? _pendingSession;

    public RemoteMeetingLookupService(
        Func<string> serverAddress,
        Func<BackendSessionOptions> optionsFactory,
        IPrivacySafeLogger logger,
        IBackendWebSocketTransportFactory? transportFactory = null)
    {
        _serverAddress = serverAddress;
        _optionsFactory = optionsFactory;
        _logger = logger;
        _transports = transportFactory ?? new ClientWebSocketBackendTransportFactory();
    }

    public async Task<MeetingLookupResult> LookupAsync(string hostCode)
    {
        await CancelPendingAsync();
        if (!TranscriptEndpoint.TryValidateServerAddress(_serverAddress(), out _))
        {
            throw new InvalidOperationException("The remote transcript server address is not set.");
        }

        if (!TranscriptEndpoint.IsValidHostCode(hostCode))
        {
            throw new InvalidOperationException("Enter a host code.");
        }

        var lookup = new CancellationTokenSource();
        lock (_sync)
        {
            _lookup = lookup;
        }

        var session = new RemoteTranscriptBackendSession(_serverAddress, hostCode.Trim(), _logger, _transports);
        try
        {
            await session.StartAsync(_optionsFactory(), lookup.Token);
        }
        catch (Exception exception)
        {
            await session.DisposeAsync();
            EndLookup(lookup);
            _logger.Warning("transcript.lookup_failed", $"Type={exception.GetType().Name}.");
            throw exception switch
            {
                RemoteMeetingRejectedException => exception,
                OperationCanceledException => new InvalidOperationException("The meeting lookup was cancelled.", exception),
                WebSocketException or TimeoutException or InvalidOperationException or RecognitionBackendException =>
                    new InvalidOperationException("The remote transcript server could not be reached.", exception),
                _ => exception,
            };
        }

        var meeting = new MeetingLookupResult(session.MeetingTitle!);
        bool current;
        lock (_sync)
        {
            current = ReferenceEquals(_lookup, lookup);
            if (current)
            {
                _pendingMeeting = meeting;
                _pendingSession = session;
            }
        }

        EndLookup(lookup);
        if (!current)
        {
            await session.DisposeAsync();
            throw new InvalidOperationException("The meeting lookup was cancelled.");
        }

        return meeting;
    }

    public async Task CancelPendingAsync()
    {
        RemoteTranscriptBackendSession? session;
        lock (_sync)
        {
            _lookup?.Cancel();
            _lookup = null;
            session = _pendingSession;
            _pendingSession = null;
            _pendingMeeting = null;
        }

        if (session is not null)
        {
            await session.DisposeAsync();
        }
    }

    public IAsyncDisposable? TakePendingSession(MeetingLookupResult meeting)
    {
        lock (_sync)
        {
            if (_pendingSession is not { } session || !Equals(_pendingMeeting, meeting))
            {
                return null;
            }

            _pendingSession = null;
            _pendingMeeting = null;
            return session;
        }
    }

    public async ValueTask DisposeAsync() => await CancelPendingAsync();

    private void EndLookup(CancellationTokenSource lookup)
    {
        lock (_sync)
        {
            if (ReferenceEquals(_lookup, lookup))
            {
                _lookup = null;
            }
        }

        lookup.Dispose();
    }
}
