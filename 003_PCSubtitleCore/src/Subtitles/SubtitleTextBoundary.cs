/*
 * NeedsSeparator is the only public entry. It looks at the last character of the existing text and
 * the first of the incoming text. The full-stop rule also inspects the last whitespace-delimited
 * token of the existing text.
 */
using System.Collections.Generic;
using static System.StringComparer;
using System;
using System.Linq;

namespace PCSubtitle.Core.Subtitles;

/// <summary>
/// Decides whether a space is needed when joining two subtitle text fragments:
/// between ASCII words, after an exclamation or question mark, and after a full stop
/// that ends a sentence rather than an ellipsis, URL, e-mail address or abbreviation.
/// </summary>
public static class SubtitleTextBoundary
{
    /// <summary>
    /// Matched without the trailing period and ignoring case, so "Dr." and "DR." both qualify.
    /// </summary>
    private static readonly HashSet<string> CommonAbbreviations = new(OrdinalIgnoreCase)
    {
        "mr", "mrs", "ms", "dr", "prof", "sr", "jr", "st", "vs", "etc", "e.g", "i.e",
    };

    public static bool NeedsSeparator(string existing, string incoming)
    {
        // Existing whitespace at either edge already separates the fragments.
        if (existing.Length is 0 || incoming.Length is 0
            || char.IsWhiteSpace(existing[^1]) || char.IsWhiteSpace(incoming[0]))
        {
            return false;
        }
        if (IsAsciiLetterOrDigit(existing[^1]) && IsAsciiLetterOrDigit(incoming[0]))
        {
            return true;
        }
        // This includes full-width marks. For example, "好！" followed by "OK" gets a space.
        if (IsStrongSentenceTerminator(existing[^1]) && IsAsciiLetterOrDigit(incoming[0]))
        {
            return true;
        }
        // A full stop asks for a space only before an uppercase ASCII letter.
        return existing[^1] is '.' && IsAsciiUpper(incoming[0])
            && !IsEllipsis(existing) && !EndsWithUrlEmailOrAbbreviation(existing);
    }

    private static bool EndsWithUrlEmailOrAbbreviation(string value)
    {
        // This walks back to the start of the last token. The token excludes the final period, so
        // "Ask Dr." yields "Dr".
        var start = value.Length - 1;
        while (start > 0 && !char.IsWhiteSpace(value[start - 1]))
        {
            start--;
        }
        var token = value[start..^1];
        if (token.Contains('@') || token.Contains("://", StringComparison.Ordinal)
            || token.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // A single letter, such as an initial in "J. Smith", is treated as an abbreviation.
        if (token.Length is 1 && char.IsAsciiLetter(token[0]))
        {
            return true;
        }
        if (CommonAbbreviations.Contains(token))
        {
            return true;
        }
        // Dotted letter runs such as "U.S" from "U.S." count as abbreviations.
        return token.Contains('.') && token.All(static character =>
            character is '.' || char.IsAsciiLetter(character));
    }

    /// <summary>
    /// Any text ending in two periods, such as "wait...", counts as an ellipsis.
    /// </summary>
    private static bool IsEllipsis(string value) =>
        value.Length >= 2 && value[^2] is '.';

    private static bool IsAsciiLetterOrDigit(char value) =>
        value <= sbyte.MaxValue && char.IsLetterOrDigit(value);

    private static bool IsAsciiUpper(char value) => value is >= 'A' and <= 'Z';

    private static bool IsStrongSentenceTerminator(char value) => value is '!' or '?' or '！' or '？';
}
