/*
 * ReadableUnits first breaks text into text elements with StringInfo. It then merges runs of ASCII
 * letters and digits into one word unit, together with apostrophes or hyphens that follow such a
 * run. The pacer relies on these units for reveal steps and prefix matching.
 */
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace PCSubtitle.Core.Subtitles;

/// <summary>
/// Splits subtitle text into display units: every text element outside a word is its own unit,
/// while an English word, including apostrophes and hyphens, is kept whole.
/// </summary>
public static class SubtitleTextSegmentation
{
    public static string[] ReadableUnits(string value)
    {
        var elements = TextElements(value);
        var units = new List<string>(elements.Length);
        var word = new System.Text.StringBuilder();
        foreach (var element in elements)
        {
            // A connector joins only once a word has started. For example, "don't-stop!" gives
            // "don't-stop" and "!", while "'hi" gives "'" and "hi", and "我说hi" gives "我", "说",
            // "hi".
            if (IsEnglishWordElement(element) || word.Length > 0 && IsWordConnector(element))
            {
                word.Append(element);
            }
            else
            {
                FlushWord(units, word);
                units.Add(element);
            }
        }
        FlushWord(units, word);
        return units.ToArray();
    }

    public static string[] TextElements(string value)
    {
        var elements = new List<string>(value.Length);
        // A base character with combining marks, or a surrogate pair, stays one element.
        var enumerator = StringInfo.GetTextElementEnumerator(value);
        while (enumerator.MoveNext())
        {
            elements.Add(enumerator.GetTextElement());
        }
        return elements.ToArray();
    }

    public static bool IsEnglishWord(string value) =>
        value.Length > 0 && value.Any(char.IsAsciiLetterOrDigit);

    /// <summary>
    /// Only single-character elements qualify, so an ASCII letter carrying a combining mark ends
    /// the word.
    /// </summary>
    private static bool IsEnglishWordElement(string value) =>
        value.Length is 1 && char.IsAsciiLetterOrDigit(value[0]);

    private static bool IsWordConnector(string value) =>
        value is "'" or "’" or "-";

    private static void FlushWord(List<string> units, System.Text.StringBuilder word)
    {
        if (word.Length is 0)
        {
            return;
        }
        units.Add(word.ToString());
        word.Clear();
    }
}
