using System.Net.WebSockets;
using PCSubtitle.Core.Contracts;
using PCSubtitle.Core.Models;
using PCSubtitle.Core.Settings;

namespace PCSubtitle.Infrastructure.Backend;

/// <summary>
/// One connection to the recognition gateway's /asr endpoint, signed by the validated client
/// parameters. Audio goes out as binary frames; originals and translations come back as JSON text.
/// </summary>
public sealed class AliyunParaformerRealtimeBackendClient : IAsyncDisposable
{
    private readonly RecognitionAuthenticationProvider _authentication;
    private readonly IBackendWebSocketTransportFactory _transports;
    private readonly BackendSubtitleEventParser _parser = new();
    private IBackendWebSocketTransport? _transport;

    public AliyunParaformerRealtimeBackendClient(
        RecognitionAuthenticationProvider authentication,
        IBackendWebSocketTransportFactory? transportFactory = null)
    {
        _authentication = authentication;
        _transports = transportFactory ?? new ClientWebSocketBackendTransportFactory();
    }

    private IBackendWebSocketTransport Transport =>
        _transport ?? throw new InvalidOperationException("The recognition client is not connected.");

    /// <summary>
    /// The target language to ask for, or null when translation is off ("none" counts as off).
    /// </summary>
    internal static string? TranslationTarget(BackendSessionOptions options) =>
        options.TranslationEnabled
        && !string.IsNullOrWhiteSpace(options.TargetLanguage)
        && !string.Equals(options.TargetLanguage, "none", StringComparison.Ordinal)
            ? options.TargetLanguage
            : null;

    /// <summary>
    /// Throws TimeoutException when the gateway does not answer within 10 s.
    /// </summary>
    internal async Task ConnectAsync(BackendSessionOptions options, CancellationToken cancellationToken)
    {
        var uri = RecognitionEndpoint.BuildAsrUri(
            options.RecognitionServerHost,
            _authentication.Create(),
            options.SourceLanguage,
            TranslationTarget(options) ?? string.Empty);
        _transport = await _transports.OpenAsync(uri, null,
            "The recognition gateway did not answer in time.", cancellationToken);
    }

    internal ValueTask SendAudioAsync(ReadOnlyMemory<byte> pcm, CancellationToken cancellationToken) =>
        Transport.SendBinaryAsync(pcm, cancellationToken);

    /// <summary>
    /// The next subtitle, or null once the gateway has closed. Events with a refused final flag are
    /// logged and skipped.
    /// </summary>
    internal async Task<BackendSubtitleEvent?> ReceiveAsync(
        IPrivacySafeLogger logger,
        CancellationToken cancellationToken)
    {
        while (true)
        {
            var message = await Transport.ReceiveAsync(cancellationToken);
            if (message.Kind == BackendWebSocketMessageKind.Close)
            {
                return null;
            }

            if (message.Kind != BackendWebSocketMessageKind.Text)
            {
                continue;
            }

            var subtitle = _parser.Parse(message.Text!, DateTimeOffset.UtcNow, out var rejection);
            if (rejection != FinalFlagRejectionReason.None)
            {
                logger.Warning("recognition.final_rejected", $"Reason={rejection}.");
            }

            if (subtitle is not null)
            {
                return subtitle;
            }
        }
    }

    internal Task CloseAsync(CancellationToken cancellationToken) =>
        _transport is { IsOpen: true } transport
            ? transport.CloseAsync(WebSocketCloseStatus.NormalClosure, "client closing", cancellationToken)
            : Task.CompletedTask;

    public ValueTask DisposeAsync() => _transport?.DisposeAsync() ?? ValueTask.CompletedTask;
}
