/*
 * Translated text with a timestamp and a flag marking whether it is final.
 */
namespace PCSubtitle.Core.Models;

public sealed record TranslationSegment(string Text, bool IsFinal, DateTimeOffset Timestamp);
