/*
 * Breaks subtitle text into display lines that fit a width given by a caller-supplied measure, and
 * keeps each line's offset in the source. Layout cuts the text into readable units, fills lines
 * greedily and splits any English word that is too wide on its own. It then drops empty lines and
 * lets BalanceLastLine pull units from the second-to-last line onto a short last line. Widths are
 * always measured on joined strings, not summed per unit.
 */
namespace PCSubtitle.Core.Subtitles;

public static class InterpretationLineLayout
{
    public static IReadOnlyList<InterpretationLine> Layout(
        string text,
        double maximumWidth,
        Func<string, double> measure)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(measure);
        if (!double.IsFinite(maximumWidth) || maximumWidth <= 0)
            throw new ArgumentOutOfRangeException(nameof(maximumWidth));
        if (text.Length == 0) return [];

        var units = Units(text);
        var lines = new List<List<TextUnit>> { new() };
        foreach (var unit in units)
        {
            var current = lines[^1];
            var candidate = string.Concat(current.Select(value => value.Text)) + unit.Text;
            // Only a non-whitespace unit on a non-empty line opens a new line, so spaces stay at
            // the end of the line they follow and a too-wide unit still lands alone on a line.
            if (current.Count > 0 && !string.IsNullOrWhiteSpace(unit.Text) && measure(candidate) > maximumWidth)
            {
                lines.Add([]);
                current = lines[^1];
            }
            // A line never begins with whitespace.
            if (current.Count == 0 && string.IsNullOrWhiteSpace(unit.Text)) continue;
            // An English word wider than the limit is broken into text elements, each wrapped on
            // its own, so it may span several lines.
            if (SubtitleTextSegmentation.IsEnglishWord(unit.Text) && measure(unit.Text) > maximumWidth)
            {
                foreach (var element in SplitOversized(unit))
                    AppendElement(lines, element, maximumWidth, measure);
                continue;
            }
            current.Add(unit);
        }
        // The first line stays empty when, for example, every unit is whitespace.
        lines.RemoveAll(line => line.Count == 0);
        BalanceLastLine(lines, maximumWidth, measure);
        return lines.Select(ToLine).ToArray();
    }

    private static List<TextUnit> Units(string text)
    {
        var result = new List<TextUnit>();
        var start = 0;
        foreach (var value in SubtitleTextSegmentation.ReadableUnits(text))
        {
            result.Add(new TextUnit(value, start));
            start += value.Length;
        }
        return result;
    }

    private static IEnumerable<TextUnit> SplitOversized(TextUnit unit)
    {
        var offset = unit.Start;
        foreach (var element in SubtitleTextSegmentation.TextElements(unit.Text))
        {
            yield return new TextUnit(element, offset);
            offset += element.Length;
        }
    }

    private static void AppendElement(
        List<List<TextUnit>> lines,
        TextUnit element,
        double maximumWidth,
        Func<string, double> measure)
    {
        var current = lines[^1];
        var candidate = string.Concat(current.Select(value => value.Text)) + element.Text;
        if (current.Count > 0 && measure(candidate) > maximumWidth)
        {
            lines.Add([]);
            current = lines[^1];
        }
        current.Add(element);
    }

    private static void BalanceLastLine(
        List<List<TextUnit>> lines,
        double maximumWidth,
        Func<string, double> measure)
    {
        if (lines.Count < 2) return;
        var previous = lines[^2];
        var last = lines[^1];
        // Each pass moves the last non-whitespace unit of the previous line, with the whitespace
        // after it, to the front of the last line. It stops when the last line is no longer an
        // orphan, when the previous line has one unit left, or when the move would overflow.
        while (IsOrphan(last, maximumWidth, measure) && previous.Count > 1)
        {
            var end = previous.Count - 1;
            while (end > 0 && string.IsNullOrWhiteSpace(previous[end].Text)) end--;
            var leading = previous[end];
            var separators = previous.Skip(end + 1).ToArray();
            var candidate = leading.Text +
                string.Concat(separators.Select(value => value.Text)) +
                string.Concat(last.Select(value => value.Text));
            if (measure(candidate) > maximumWidth) break;
            previous.RemoveRange(end, previous.Count - end);
            last.InsertRange(0, separators.Prepend(leading));
        }
    }

    private static bool IsOrphan(List<TextUnit> line, double maximumWidth, Func<string, double> measure)
    {
        var text = string.Concat(line.Select(value => value.Text));
        var meaningful = line.Where(value => !string.IsNullOrWhiteSpace(value.Text)).ToArray();
        var punctuation = SubtitleTextSegmentation.TextElements(text).Count(
            element => element.Length > 0 &&
                !char.IsWhiteSpace(element[0]) &&
                !char.IsLetterOrDigit(element[0]));
        // With maximumWidth 400, a line measuring under 80 is an orphan. So is a line whose only
        // non-space unit is one English word, or one with one to three punctuation elements and no
        // English word.
        return measure(text) < maximumWidth * 0.2 ||
            (meaningful.Length == 1 && SubtitleTextSegmentation.IsEnglishWord(meaningful[0].Text)) ||
            (punctuation > 0 &&
                punctuation <= 3 &&
                meaningful.All(value => !SubtitleTextSegmentation.IsEnglishWord(value.Text)));
    }

    private static InterpretationLine ToLine(List<TextUnit> units)
    {
        var text = string.Concat(units.Select(value => value.Text));
        // The span starts at the first unit's offset and runs for the joined text's length.
        var start = units[0].Start;
        return new InterpretationLine(text, start, text.Length);
    }

    private sealed record TextUnit(string Text, int Start);
}
