/*
 * Validates a typed recognition server address and turns it into WebSocket URIs.
 * RecognitionEndpoint is the public entry point. Its ValidateHost and BuildUri both delegate to
 * WebSocketServerAddress. Validate only checks that parsing succeeds with scheme ws and port 1,
 * and discards the URI. BuildAuthority parses again with wss and port 55667, so an address without
 * a scheme or port takes these. BuildAsrUri then swaps in the /asr path and a query carrying the
 * timestamp, signature and mapped language codes.
 */
using PCSubtitle.Core.Models;
using System;
using System.Net;
using System.Net.Sockets;
using System.Linq;

namespace PCSubtitle.Core.Settings;

public static class RecognitionEndpoint
{
    public const string Scheme = "wss";
    public const int Port = 55667;
    public const string AsrPath = "/asr";

    public static RecognitionHostValidationError ValidateHost(
        string value,
        out string normalizedHost) =>
        WebSocketServerAddress.Validate(value, out normalizedHost);

    public static Uri BuildUri(string host)
    {
        // Empty, whitespace-only and unparsable hosts all throw here. The host passed on is the
        // trimmed form.
        if (ValidateHost(host, out var valid) != RecognitionHostValidationError.None)
        {
            throw new ArgumentException("A valid recognition server host is required.", nameof(host));
        }
        return WebSocketServerAddress.BuildAuthority(valid, Scheme, Port);
    }

    public static Uri BuildAsrUri(
        string host,
        RecognitionAuthentication authentication,
        string sourceLanguage,
        string targetLanguage)
    {
        // The signature is checked before the host, so a blank signature throws even when the host
        // is valid.
        ArgumentException.ThrowIfNullOrWhiteSpace(authentication.Signature);
        var baseUri = BuildUri(host);
        var source = MapLanguage(sourceLanguage);
        // Yields, for example, time=1700000000000&skey=…&lang=en. The signature and language are
        // escaped because the signature may hold characters such as + or /.
        var query = $"time={authentication.UnixTimeMilliseconds}&skey={Uri.EscapeDataString(authentication.Signature)}&lang={Uri.EscapeDataString(source)}";
        // A null or whitespace target omits transLang entirely. Any other target goes through
        // MapLanguage, so an unknown code is still sent, as cn.
        if (!string.IsNullOrWhiteSpace(targetLanguage))
        {
            query += $"&transLang={Uri.EscapeDataString(MapLanguage(targetLanguage))}";
        }
        // Scheme, host and port come from the validated authority; only the path and query are
        // replaced.
        var builder = new UriBuilder(baseUri)
        {
            Path = AsrPath,
            Query = query,
        };
        return builder.Uri;
    }

    /// <summary>
    /// Matching is exact and case-sensitive. Anything else, including "EN", "fr" or null, falls to
    /// "cn".
    /// </summary>
    public static string MapLanguage(string language) => language switch
    {
        "zh-CN" or "zh" or "cn" => "cn",
        "en-US" or "en" => "en",
        "de-DE" or "de" => "de",
        _ => "cn",
    };
}

internal static class WebSocketServerAddress
{
    /// <summary>
    /// Applied in TryParse to the trimmed input, not to the raw value.
    /// </summary>
    private const int MaximumLength = 512;

    public static RecognitionHostValidationError Validate(
        string value,
        out string preservedAddress)
    {
        // The trimmed text is handed back even when the result is Invalid, and null becomes an
        // empty string, so callers can show what was checked.
        preservedAddress = value?.Trim() ?? string.Empty;
        if (preservedAddress.Length is 0)
        {
            return RecognitionHostValidationError.Required;
        }
        // Control characters are checked on the untrimmed value. A leading tab or trailing newline
        // therefore makes the input Invalid even though trimming would remove it.
        return value.Any(char.IsControl)
            || !TryParse(preservedAddress, "ws", 1, out _)
                ? RecognitionHostValidationError.Invalid
                : RecognitionHostValidationError.None;
    }

    public static Uri BuildAuthority(string value, string defaultScheme, int defaultPort)
    {
        // Trims again so callers may pass untrimmed text. This throws rather than returning a
        // status.
        if (!TryParse(value.Trim(), defaultScheme, defaultPort, out var uri))
        {
            throw new ArgumentException("A valid WebSocket server address is required.", nameof(value));
        }
        return uri;
    }

    private static bool TryParse(
        string input,
        string defaultScheme,
        int defaultPort,
        out Uri? authority)
    {
        authority = null;
        // Any whitespace inside the address rejects it, since a host with a port never contains
        // spaces.
        if (input.Length is 0 || input.Length > MaximumLength
            || input.Any(char.IsControl) || input.Any(char.IsWhiteSpace))
        {
            return false;
        }
        var index = input.IndexOf("://", StringComparison.Ordinal);
        var hasScheme = index >= 0;
        var scheme = hasScheme ? input[..index] : defaultScheme;
        var ws = scheme.Equals("ws", StringComparison.OrdinalIgnoreCase);
        var wss = scheme.Equals("wss", StringComparison.OrdinalIgnoreCase);
        if (!ws && !wss)
        {
            return false;
        }
        var rawAuthority = hasScheme ? input[(index + 3)..] : input;
        // Only an authority is allowed: any path, backslash, query, fragment, user info or second
        // scheme marker rejects the input.
        if (rawAuthority.Length is 0
            || rawAuthority.IndexOfAny(['/', '\\', '?', '#', '@']) >= 0
            || rawAuthority.Contains("://", StringComparison.Ordinal))
        {
            return false;
        }
        // An explicit port must be digits only in the range 1–65535. Otherwise the whole input
        // fails instead of falling back to the default.
        var hasExplicitPort = HasExplicitPort(rawAuthority);
        if (hasExplicitPort && !HasValidExplicitPort(rawAuthority))
        {
            return false;
        }

        var authorityForUri = rawAuthority;
        // A bare IPv6 address such as "fe80::1" is bracketed for Uri. Its colons belong to the
        // address, so the default port applies.
        if (!rawAuthority.StartsWith('[') && IPAddress.TryParse(rawAuthority, out var ip)
            && ip.AddressFamily is AddressFamily.InterNetworkV6)
        {
            authorityForUri = $"[{rawAuthority}]";
            hasExplicitPort = false;
        }
        // Uri supplies "/" for an empty path, so any other AbsolutePath means extra path content
        // slipped through.
        if (!Uri.TryCreate($"{scheme}://{authorityForUri}", UriKind.Absolute, out var parsed)
            || string.IsNullOrWhiteSpace(parsed.Host)
            || parsed.HostNameType is UriHostNameType.Unknown
            || !string.IsNullOrEmpty(parsed.UserInfo)
            || parsed.AbsolutePath is not "/"
            || !string.IsNullOrEmpty(parsed.Query)
            || !string.IsNullOrEmpty(parsed.Fragment))
        {
            return false;
        }
        var builder = new UriBuilder(parsed)
        {
            Port = hasExplicitPort ? parsed.Port : defaultPort,
            Path = string.Empty,
            Query = string.Empty,
            Fragment = string.Empty,
        };
        authority = builder.Uri;
        return true;
    }

    /// <summary>
    /// For bracketed hosts, only a colon directly after "]" marks a port. Otherwise exactly one
    /// colon means host:port, and two or more means an unbracketed IPv6 address with no port.
    /// </summary>
    private static bool HasExplicitPort(string rawAuthority)
    {
        if (rawAuthority.StartsWith('['))
        {
            var close = rawAuthority.IndexOf(']');
            return close >= 0 && close + 1 < rawAuthority.Length && rawAuthority[close + 1] is ':';
        }
        return rawAuthority.Count(character => character is ':') is 1;
    }

    /// <summary>
    /// With "[" but no "]", IndexOf gives -1 and the separator becomes 0, which is "[" and fails.
    /// NumberStyles.None rejects signs and spaces, so "host:+80" and "host:0" both fail.
    /// </summary>
    private static bool HasValidExplicitPort(string rawAuthority)
    {
        var separator = rawAuthority.StartsWith('[')
            ? rawAuthority.IndexOf(']') + 1
            : rawAuthority.LastIndexOf(':');
        return separator >= 0
            && separator < rawAuthority.Length
            && rawAuthority[separator] is ':'
            && int.TryParse(
                rawAuthority[(separator + 1)..],
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out var port)
            && port is >= 1 and <= 65535;
    }
}
