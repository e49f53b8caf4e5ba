/*
 * Defines the contract for a backend WebSocket connection: connect to a URI, send binary or text
 * payloads, receive messages one at a time, then close with a status or abort. A factory yields
 * new transport instances, each disposed asynchronously.
 */
using System.Net.WebSockets;

namespace PCSubtitle.Infrastructure.Backend;

public enum BackendWebSocketMessageKind
{
    Text,
    Binary,
    Close,
}

public interface IBackendWebSocketTransport : IAsyncDisposable
{
    bool IsOpen { get; }

    Task ConnectAsync(Uri uri, CancellationToken cancellationToken);
    ValueTask SendBinaryAsync(ReadOnlyMemory<byte> payload, CancellationToken cancellationToken);
    ValueTask SendTextAsync(string payload, CancellationToken cancellationToken);
    ValueTask<BackendWebSocketMessage> ReceiveAsync(CancellationToken cancellationToken);
    Task CloseAsync(WebSocketCloseStatus status, string reason, CancellationToken cancellationToken);
    void Abort();
}

public interface IBackendWebSocketTransportFactory
{
    IBackendWebSocketTransport Create();
}
