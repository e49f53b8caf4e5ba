using System.Net.WebSockets;

namespace PCSubtitle.Infrastructure.Backend;

/// <summary>
/// One whole message read from the backend socket: Text for a text message, Data for a binary one,
/// and the peer's close status for a close.
/// </summary>
public sealed record BackendWebSocketMessage(
    BackendWebSocketMessageKind Kind,
    string? Text = null,
    ReadOnlyMemory<byte> Data = default,
    WebSocketCloseStatus? CloseStatus = null);
