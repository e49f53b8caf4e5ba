/*
 * Recognized text with a timestamp and a flag marking whether it is final.
 */
namespace PCSubtitle.Core.Models;

public sealed record RecognitionSegment(string Text, bool IsFinal, DateTimeOffset Timestamp);
