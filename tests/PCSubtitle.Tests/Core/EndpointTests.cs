/*
 * Checks how recognition and transcript endpoint URIs are built and how host and host-code input
 * is validated. Recognition endpoints default to wss on port 55667, while transcript endpoints
 * default to ws on the same port.
 */
using PCSubtitle.Core.Models;
using PCSubtitle.Core.Settings;

namespace PCSubtitle.Tests.Core;

public sealed class EndpointTests
{
    [Fact]
    public void AsrUriCarriesAuthenticationAndMappedLanguages()
    {
        var uri = RecognitionEndpoint.BuildAsrUri(
            "ws://127.0.0.1:9000",
            new RecognitionAuthentication(1_700_000_000_000, "a+b/c"),
            "en-US",
            "zh");

        // The signature is percent-encoded, en-US maps to en, and zh maps to cn.
        Assert.Equal("ws://127.0.0.1:9000/asr?time=1700000000000&skey=a%2Bb%2Fc&lang=en&transLang=cn", uri.AbsoluteUri);
        // A bare host gets wss and port 55667, and an empty translation target leaves out the
        // transLang parameter.
        var originalOnly = RecognitionEndpoint.BuildAsrUri("example.com", new RecognitionAuthentication(1, "s"), "de", "");
        Assert.Equal("wss://example.com:55667/asr?time=1&skey=s&lang=de", originalOnly.AbsoluteUri);
        // A whitespace signature and an http scheme are both rejected.
        Assert.Throws<ArgumentException>(() => RecognitionEndpoint.BuildAsrUri("example.com", new RecognitionAuthentication(1, " "), "zh", ""));
        Assert.Throws<ArgumentException>(() => RecognitionEndpoint.BuildAsrUri("http://example.com", new RecognitionAuthentication(1, "s"), "zh", ""));
    }

    [Fact]
    public void HostValidationAcceptsOnlyBareWebSocketAuthorities()
    {
        Assert.Equal(RecognitionHostValidationError.Required, RecognitionEndpoint.ValidateHost(null!, out _));
        Assert.Equal(RecognitionHostValidationError.Required, RecognitionEndpoint.ValidateHost("   ", out _));
        // Surrounding spaces are trimmed, but the letter case is kept.
        Assert.Equal(RecognitionHostValidationError.None, RecognitionEndpoint.ValidateHost(" Example.com ", out var trimmed));
        Assert.Equal("Example.com", trimmed);
        // Each value is refused for one reason: a non-WebSocket scheme, a path, a query, user
        // info, a port outside 1–65535, a non-numeric port, a space, an empty authority or a
        // control character.
        foreach (var invalid in new[] { "http://example.com", "ws://example.com/path", "example.com?x=1", "user@example.com",
                     "example.com:0", "example.com:65536", "example.com:x", "exa mple.com", "ws://", "a\u0001b" })
        {
            Assert.Equal(RecognitionHostValidationError.Invalid, RecognitionEndpoint.ValidateHost(invalid, out _));
        }

        // A bare host means wss on the default port; a given scheme and port are kept; IPv6 gets brackets.
        Assert.Equal("wss://example.com:55667/", RecognitionEndpoint.BuildUri("example.com").AbsoluteUri);
        Assert.Equal("ws://127.0.0.1:9000/", RecognitionEndpoint.BuildUri("ws://127.0.0.1:9000").AbsoluteUri);
        // A bare IPv6 literal is wrapped in brackets and gets the default wss port.
        Assert.Equal("wss://[::1]:55667/", RecognitionEndpoint.BuildUri("::1").AbsoluteUri);
        Assert.Equal("wss://[::1]:8443/", RecognitionEndpoint.BuildUri("wss://[::1]:8443").AbsoluteUri);
        // zh-CN maps to cn, a region suffix is dropped, and the unsupported fr falls back to cn.
        Assert.Equal(("cn", "en", "de", "cn"), (RecognitionEndpoint.MapLanguage("zh-CN"), RecognitionEndpoint.MapLanguage("en"),
            RecognitionEndpoint.MapLanguage("de-DE"), RecognitionEndpoint.MapLanguage("fr")));
    }

    [Fact]
    public void TranscriptUriSignsTheTimeAndEscapesTheHostCode()
    {
        // The host code is trimmed and its inner space is escaped as %20.
        var uri = TranscriptEndpoint.BuildUri("127.0.0.1:9000", 123, " ab c ");
        var later = TranscriptEndpoint.BuildUri("127.0.0.1:9000", 124, "ab c");

        Assert.Equal("ws://127.0.0.1:9000/transcript", uri.GetLeftPart(UriPartial.Path));
        var query = uri.Query.TrimStart('?').Split('&');
        Assert.Equal("time=123", query[0]);
        Assert.Matches("^skey=[0-9a-f]{32}$", query[1]);
        Assert.Equal("hostCode=ab%20c", query[2]);
        // The signature is 32 hex characters and changes when only the time changes from 123 to
        // 124.
        Assert.NotEqual(query[1], later.Query.TrimStart('?').Split('&')[1]);
        Assert.Equal("ws://example.com:55667/transcript", TranscriptEndpoint.BuildUri("example.com", 1, "x").GetLeftPart(UriPartial.Path));

        Assert.False(TranscriptEndpoint.IsValidHostCode(" "));
        Assert.False(TranscriptEndpoint.IsValidHostCode("a\nb"));
        Assert.False(TranscriptEndpoint.IsValidHostCode(new string('a', 257)));
        // Host codes may be up to 256 characters long and must not be blank or contain control
        // characters.
        Assert.True(TranscriptEndpoint.IsValidHostCode(new string('a', 256)));
        Assert.Throws<ArgumentException>(() => TranscriptEndpoint.BuildUri("127.0.0.1:9000", 1, ""));
        Assert.Throws<ArgumentException>(() => TranscriptEndpoint.BuildUri("ftp://127.0.0.1", 1, "x"));
        Assert.False(TranscriptEndpoint.TryValidateServerAddress("", out _));
    }
}
