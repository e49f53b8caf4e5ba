/*
 * Builds the transcript WebSocket URI from a server address, a millisecond timestamp and a host
 * code. It shares validation and parsing with the recognition endpoint through
 * WebSocketServerAddress. Here a missing scheme defaults to ws rather than wss, with the same
 * default port, and the path is /transcript.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace PCSubtitle.Core.Settings;

public static class TranscriptEndpoint
{
    public const int DefaultPort = RecognitionEndpoint.Port;
    public const string Path = "/transcript";

    public static bool TryValidateServerAddress(string value, out string preservedAddress) =>
        WebSocketServerAddress.Validate(value, out preservedAddress) == RecognitionHostValidationError.None;

    public static Uri BuildUri(string serverAddress, long unixTimeMilliseconds, string hostCode)
    {
        if (!TryValidateServerAddress(serverAddress, out var validAddress))
        {
            throw new ArgumentException("A valid transcript server address is required.", nameof(serverAddress));
        }
        if (!IsValidHostCode(hostCode))
        {
            throw new ArgumentException("A non-empty host code is required.", nameof(hostCode));
        }
        // The signature is the lowercase hex MD5 of a fixed prefix followed by the timestamp's
        // invariant-culture digits. The same timestamp appears as time in the query, and the input
        // buffer is zeroed afterwards.
        var input = Encoding.UTF8.GetBytes("TRANSCRIPT_SIGNING_KEY_PLACEHOLDER" + unixTimeMilliseconds.ToString(CultureInfo.InvariantCulture));
        string signature;
        try
        {
            signature = Convert.ToHexStringLower(MD5.HashData(input));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(input);
        }
        var builder = new UriBuilder(WebSocketServerAddress.BuildAuthority(
            validAddress,
            "ws",
            DefaultPort))
        {
            Path = Path,
            Query = $"time={unixTimeMilliseconds}&skey={signature}&hostCode={Uri.EscapeDataString(hostCode.Trim())}",
        };
        return builder.Uri;
    }

    /// <summary>
    /// A host code needs a non-whitespace character, at most 256 characters and no control
    /// characters.
    /// </summary>
    public static bool IsValidHostCode(string hostCode) =>
        !string.IsNullOrWhiteSpace(hostCode)
        && hostCode.Length <= 256
        && !hostCode.Any(char.IsControl);
}
