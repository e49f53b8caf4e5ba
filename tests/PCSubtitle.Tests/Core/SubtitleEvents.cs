/*
 * Gives test events with a fixed start time, the sequence number set twice and optional hash and
 * source text.
 */
using PCSubtitle.Core.Models;

namespace PCSubtitle.Tests.Core;

/// <summary>
/// Builds backend subtitle events as the recognition session delivers them: no correlation hash
/// unless one is given.
/// </summary>
internal static class SubtitleEvents
{
    /// <summary>
    /// Fixed base time, so event timestamps are Start plus a number of seconds.
    /// </summary>
    public static readonly DateTimeOffset Start = new(2026, 3, 2, 9, 30, 0, TimeSpan.Zero);

    /// <summary>
    /// The sequence is both the event's constructor sequence and its DiagnosticSequence; a null
    /// hash is passed on as it is.
    /// </summary>
    public static BackendSubtitleEvent Original(string text, bool isFinal, long sequence = 0, double seconds = 0, string? hash = null)
        => new(BackendSubtitleKind.Original, text, isFinal, sequence, Start.AddSeconds(seconds))
        {
            DiagnosticSequence = sequence,
            ProtocolCorrelationHash = hash!
        };

    /// <summary>
    /// The source text is set only on translations, where a null default leaves
    /// TranslationSourceText unset.
    /// </summary>
    public static BackendSubtitleEvent Translation(string text, bool isFinal, string? source = null, long sequence = 0, double seconds = 0, string? hash = null)
        => new(BackendSubtitleKind.Translation, text, isFinal, sequence, Start.AddSeconds(seconds))
        {
            DiagnosticSequence = sequence,
            ProtocolCorrelationHash = hash!,
            TranslationSourceText = source!
        };
}
