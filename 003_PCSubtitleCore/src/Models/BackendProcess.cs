using System;

namespace PCSubtitle.Core.Models;

/// <summary>
/// The PC->subtitle service audio PCM format. Fields are <b>mandatory</b>:
/// every <see cref="BackendSessionOptions"/> must carry an explicit, self-consistent
/// format so the 16 kHz / mono / little-endian int16 contract is asserted rather than
/// assumed.
/// </summary>
public sealed record AudioStreamFormat(
    int SampleRate,
    int ChannelCount,
    int BitsPerSample,
    string Encoding);

/// <summary>
/// Positional record, so equality compares every field, including the nested AudioFormat record by
/// value.
/// </summary>
public sealed record BackendSessionOptions(
    string DeviceId,
    string SessionId,
    string Engine,
    string SourceLanguage,
    string TargetLanguage,
    bool TranslationEnabled,
    AudioStreamFormat AudioFormat)
{
    /// <summary>
    /// Settings.RecognitionServerHost for a local recognition session; the remote transcript
    /// session takes its server address from the lookup service instead.
    /// </summary>
    public string RecognitionServerHost { get; init; } = "";
}

/// <summary>
/// The Timestamp primary-constructor parameter seeds all four stage timestamps below, so an event
/// built without setting them reports every stage at that one instant.
/// </summary>
public sealed record BackendSubtitleEvent(
    BackendSubtitleKind Kind,
    string Text,
    bool IsFinal,
    long? Sequence,
    DateTimeOffset Timestamp)
{
    /// <summary>
    /// App-local monotonic identity for this projected event. Assigned
    /// at the backend->application projection boundary and never supplied by the
    /// service. 0 until stamped.
    /// </summary>
    public long LocalEventSequence { get; init; }

    /// <summary>
    /// Cumulative diagnostic event count, separate from both protocol
    /// <see cref="Sequence"/> and <see cref="LocalEventSequence"/>. 0 until stamped.
    /// </summary>
    public long DiagnosticSequence { get; init; }

    /// <summary>
    /// Hex correlation hash of a well-formed protocol event's
    /// identity tuple (kind/text/final/seq/ts). Never a raw
    /// tuple, and never a protocol identity.
    /// </summary>
    public string ProtocolCorrelationHash { get; init; }

    /// <summary>
    /// Source text captured
    /// <b>explicitly</b> by the backend event parser for translation requests. This
    /// is NOT "whatever source happened to be rendered" - see
    /// <c>BackendSubtitleEventParser.Parse</c> for the exact rule.
    /// </summary>
    public string TranslationSourceText { get; init; }

    /// <summary>
    /// The initializer runs only at construction; a with-expression that changes Timestamp leaves
    /// these stage times at the old value.
    /// </summary>
    public DateTimeOffset ProtocolReceivedAt { get; init; } = Timestamp;

    public DateTimeOffset ParsedAt { get; init; } = Timestamp;

    public DateTimeOffset StateReceivedAt { get; init; } = Timestamp;

    /// <summary>
    /// Setting one stage time in an object initializer leaves the others equal to Timestamp, so the
    /// gap between two unset stages reads as zero.
    /// </summary>
    public DateTimeOffset PacerEnqueuedAt { get; init; } = Timestamp;

    /// <summary>
    /// True only when this raw tick is a protocol-final source kind or a translation on
    /// the release path.
    /// </summary>
    public bool IsFinalPresentationStage { get; init; }
}
