using System.Text.Json;
using PCSubtitle.Core.Models;

namespace PCSubtitle.Infrastructure.Backend;

/// <summary>
/// Reads the gateway's JSON events: kind "asr" (original) or "trans" (translation) with text, final,
/// seq and ts (Unix milliseconds), and kind "error" with status, code and providerStatus. Other kinds
/// are not subtitles and give null. A translation takes as its source the original last seen with
/// the same seq, else the last final original.
/// </summary>
internal sealed class BackendSubtitleEventParser
{
    private const int RememberedOriginals = 256;

    private readonly Dictionary<long, string> _originals = [];
    private string _lastFinalOriginal = string.Empty;

    /// <summary>
    /// Null with a rejection reason when the final flag is missing or not a boolean. Throws
    /// RecognitionBackendException for an error event and InvalidOperationException for malformed
    /// JSON or a subtitle without text.
    /// </summary>
    public BackendSubtitleEvent? Parse(
        string json,
        DateTimeOffset receivedAt,
        out FinalFlagRejectionReason rejection)
    {
        rejection = FinalFlagRejectionReason.None;
        using var document = ParseDocument(json);
        var root = document.RootElement;
        var kindText = ReadString(root, "kind");
        if (kindText == "error")
        {
            throw new RecognitionBackendException(
                root.TryGetProperty("status", out var status) && status.TryGetInt32(out var code) ? code : null,
                ReadString(root, "code"),
                ReadString(root, "providerStatus"));
        }

        BackendSubtitleKind kind;
        switch (kindText)
        {
            case "asr":
                kind = BackendSubtitleKind.Original;
                break;
            case "trans":
                kind = BackendSubtitleKind.Translation;
                break;
            default:
                return null;
        }

        rejection = ReadFinal(root, out var isFinal);
        if (rejection != FinalFlagRejectionReason.None)
        {
            return null;
        }

        var text = ReadString(root, "text")
            ?? throw new InvalidOperationException("A subtitle event carries no text.");
        long? sequence = root.TryGetProperty("seq", out var seq) && seq.TryGetInt64(out var seqValue) ? seqValue : null;
        long? unixMilliseconds = root.TryGetProperty("ts", out var ts) && ts.TryGetInt64(out var tsValue) ? tsValue : null;
        var timestamp = unixMilliseconds is { } milliseconds
            ? DateTimeOffset.FromUnixTimeMilliseconds(milliseconds)
            : receivedAt;

        var source = string.Empty;
        if (kind == BackendSubtitleKind.Original)
        {
            RememberOriginal(sequence, text, isFinal);
        }
        else
        {
            source = sequence is { } key && _originals.TryGetValue(key, out var original)
                ? original
                : _lastFinalOriginal;
        }

        // ProtocolCorrelationHash stays unset: the App's SubtitleCorrelationTracker pairs originals
        // with their translations by a shared id, which a per-event hash would split apart.
        return new BackendSubtitleEvent(kind, text, isFinal, sequence, timestamp)
        {
            TranslationSourceText = source,
            ProtocolReceivedAt = receivedAt,
        };
    }

    internal static FinalFlagRejectionReason ReadFinal(JsonElement root, out bool isFinal)
    {
        isFinal = false;
        if (!root.TryGetProperty("final", out var final))
        {
            return FinalFlagRejectionReason.Missing;
        }

        if (final.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            return FinalFlagRejectionReason.InvalidType;
        }

        isFinal = final.GetBoolean();
        return FinalFlagRejectionReason.None;
    }

    internal static string? ReadString(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    internal static JsonDocument ParseDocument(string json)
    {
        try
        {
            var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                return document;
            }

            document.Dispose();
        }
        catch (JsonException exception)
        {
            throw new InvalidOperationException("The backend sent a malformed event.", exception);
        }

        throw new InvalidOperationException("The backend sent an event that is not a JSON object.");
    }

    private void RememberOriginal(long? sequence, string text, bool isFinal)
    {
        if (isFinal)
        {
            _lastFinalOriginal = text;
        }

        if (sequence is not { } key)
        {
            return;
        }

        _originals[key] = text;
        if (_originals.Count > RememberedOriginals)
        {
            _originals.Remove(_originals.Keys.Min());
        }
    }
}
