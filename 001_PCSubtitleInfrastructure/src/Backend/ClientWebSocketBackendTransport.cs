using System.Net.WebSockets;
using System.Text;

namespace PCSubtitle.Infrastructure.Backend;

/// <summary>
/// IBackendWebSocketTransport over ClientWebSocket. A handshake that the server answers with an
/// HTTP status instead of 101 throws RecognitionBackendException carrying that status and the
/// server's X-Gateway-Failure header.
/// </summary>
public sealed class ClientWebSocketBackendTransport : IBackendWebSocketTransport
{
    public const string FailureHeader = "X-Gateway-Failure";

    private readonly ClientWebSocket _socket = new() { Options = { CollectHttpResponseDetails = true } };

    public bool IsOpen => _socket.State == WebSocketState.Open;

    public async Task ConnectAsync(Uri uri, CancellationToken cancellationToken)
    {
        try
        {
            await _socket.ConnectAsync(uri, cancellationToken);
        }
        catch (WebSocketException exception) when (_socket.HttpStatusCode != 0)
        {
            // A status of 0 means no HTTP answer came back at all, which stays a socket failure.
            var code = _socket.HttpResponseHeaders?.TryGetValue(FailureHeader, out var values) == true
                ? values.FirstOrDefault()
                : null;
            throw new RecognitionBackendException((int)_socket.HttpStatusCode, code, null, exception);
        }
    }

    public ValueTask SendBinaryAsync(ReadOnlyMemory<byte> payload, CancellationToken cancellationToken) =>
        _socket.SendAsync(payload, WebSocketMessageType.Binary, true, cancellationToken);

    public ValueTask SendTextAsync(string payload, CancellationToken cancellationToken) =>
        _socket.SendAsync(Encoding.UTF8.GetBytes(payload).AsMemory(), WebSocketMessageType.Text, true, cancellationToken);

    public async ValueTask<BackendWebSocketMessage> ReceiveAsync(CancellationToken cancellationToken)
    {
        var buffer = new byte[8192];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await _socket.ReceiveAsync(buffer.AsMemory(), cancellationToken);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                return new BackendWebSocketMessage(BackendWebSocketMessageKind.Close,
                    CloseStatus: _socket.CloseStatus);
            }

            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage)
            {
                continue;
            }

            return result.MessageType == WebSocketMessageType.Text
                ? new BackendWebSocketMessage(BackendWebSocketMessageKind.Text,
                    Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length))
                : new BackendWebSocketMessage(BackendWebSocketMessageKind.Binary, Data: message.ToArray());
        }
    }

    public Task CloseAsync(WebSocketCloseStatus status, string reason, CancellationToken cancellationToken) =>
        _socket.State is WebSocketState.Open or WebSocketState.CloseReceived
            ? _socket.CloseAsync(status, reason, cancellationToken)
            : Task.CompletedTask;

    public void Abort() => _socket.Abort();

    public ValueTask DisposeAsync()
    {
        _socket.Dispose();
        return ValueTask.CompletedTask;
    }
}

/// <summary>
/// Creates a fresh ClientWebSocket transport for each connection.
/// </summary>
public sealed class ClientWebSocketBackendTransportFactory : IBackendWebSocketTransportFactory
{
    public IBackendWebSocketTransport Create() => new ClientWebSocketBackendTransport();
}
