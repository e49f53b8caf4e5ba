/*
 * Lays out subtitle text into rows no wider than a given width and tracks how much of each row is
 * confirmed. SetContent stores the text and a global confirmed length, and Layout turns them into
 * rows. When width, font size or DPI change, or the new text no longer starts with the previously
 * confirmed prefix, Layout rebuilds everything. Otherwise it drops only unconfirmed row text and
 * appends the rest, so confirmed rows keep their breaks. Each row's absolute Start offset lets its
 * confirmed count be derived from the single global confirmed length.
 */
using PCSubtitle.Core.Subtitles;

namespace PCSubtitle.App.Controls;

internal sealed class StableInterpretationTrack
{
    private readonly List<Row> _rows = [];
    private string _text = "";
    private int _confirmedLength;
    private string _laidOutText = "";
    private int _laidOutConfirmedLength;
    /// <summary>
    /// The -1 sentinels can never equal the clamped inputs, which are at least 1, so the first
    /// Layout always rebuilds.
    /// </summary>
    private double _layoutWidth = -1;
    private double _layoutFontSize = -1;
    private double _layoutPixelsPerDip = -1;

    public int LayoutRebuildCount { get; private set; }

    public void SetContent(string? text, int confirmedLength)
    {
        _text = text ?? "";
        // For example, text "abc" with confirmedLength 5 stores 3, and with -2 stores 0.
        _confirmedLength = Math.Clamp(confirmedLength, 0, _text.Length);
    }

    public IReadOnlyList<Row> Layout(double width, double fontSize, double pixelsPerDip,
        Func<string, double, double, double> measure)
    {
        // Clamping to at least 1 avoids zero or negative widths and keeps real values distinct
        // from the -1 sentinels.
        width = Math.Max(1, width);
        fontSize = Math.Max(1, fontSize);
        pixelsPerDip = Math.Max(1, pixelsPerDip);
        if (_layoutWidth != width || _layoutFontSize != fontSize || _layoutPixelsPerDip != pixelsPerDip)
        {
            Rebuild(width, fontSize, pixelsPerDip, measure);
            return _rows;
        }

        if (!string.Equals(_laidOutText, _text, StringComparison.Ordinal))
        {
            // For example, if "Hello wor" was laid out with 6 confirmed and the new text is "Hello
            // world", the prefix "Hello " matches. The rows are trimmed to their confirmed text,
            // and "world" is appended from offset 6.
            var stableLength = Math.Min(_laidOutConfirmedLength, _laidOutText.Length);
            var stablePrefix = _laidOutText[..stableLength];
            if (_text.StartsWith(stablePrefix, StringComparison.Ordinal))
            {
                // This must run before Append, which extends the last row; otherwise the old
                // unconfirmed text would stay in front of the new text.
                RemovePendingSuffix();
                Append(_text[stableLength..], stableLength, width, fontSize, pixelsPerDip, measure);
                _laidOutText = _text;
                _laidOutConfirmedLength = _confirmedLength;
                PromoteConfirmedPrefix();
            }
            else
            {
                Rebuild(width, fontSize, pixelsPerDip, measure);
            }
        }
        else if (_laidOutConfirmedLength != _confirmedLength)
            PromoteConfirmedPrefix();

        return _rows;
    }

    /// <summary>
    /// Resetting the width sentinel makes the next Layout take the rebuild path.
    /// </summary>
    public void InvalidateLayout() => _layoutWidth = -1;

    private void Rebuild(double width, double fontSize, double pixelsPerDip,
        Func<string, double, double, double> measure)
    {
        _rows.Clear();
        _layoutWidth = width;
        _layoutFontSize = fontSize;
        _layoutPixelsPerDip = pixelsPerDip;
        // Only full rebuilds are counted; incremental appends are not.
        LayoutRebuildCount++;
        Append(_text, 0, width, fontSize, pixelsPerDip, measure);
        _laidOutText = _text;
        _laidOutConfirmedLength = _confirmedLength;
        PromoteConfirmedPrefix();
    }

    private void Append(string text, int absoluteStart, double width, double fontSize,
        double pixelsPerDip, Func<string, double, double, double> measure)
    {
        // Empty text adds no row, so rebuilding with "" leaves the row list empty.
        if (text.Length == 0)
            return;
        // A row is added only when none exist, so appended text continues the last row left by
        // RemovePendingSuffix.
        EnsureRow(absoluteStart);
        var cursor = absoluteStart;
        foreach (var unit in SubtitleTextSegmentation.ReadableUnits(text))
        {
            var line = _rows[^1];
            // A whitespace unit never starts a new row, even when it overflows; the next
            // non-whitespace unit wraps instead.
            if (line.Text.Length > 0 && !string.IsNullOrWhiteSpace(unit) &&
                measure(line.Text + unit, fontSize, pixelsPerDip) > width)
            {
                _rows.Add(new Row("", 0, cursor));
                line = _rows[^1];
            }

            // Leading whitespace on a fresh row is dropped but still advances the cursor and the
            // row's Start, keeping Start offsets aligned with the source text.
            if (line.Text.Length == 0 && string.IsNullOrWhiteSpace(unit))
            {
                cursor += unit.Length;
                _rows[^1] = line with { Start = cursor };
                continue;
            }

            // An English word wider than the whole width on its own is split into text elements,
            // which wrap one at a time.
            if (SubtitleTextSegmentation.IsEnglishWord(unit) && measure(unit, fontSize, pixelsPerDip) > width)
            {
                foreach (var element in SubtitleTextSegmentation.TextElements(unit))
                {
                    line = _rows[^1];
                    // The wrap needs a non-empty row, so a single element wider than the width
                    // still gets placed.
                    if (line.Text.Length > 0 && measure(line.Text + element, fontSize, pixelsPerDip) > width)
                        _rows.Add(new Row("", 0, cursor));
                    AppendUnit(element, cursor);
                    cursor += element.Length;
                }
                continue;
            }

            AppendUnit(unit, cursor);
            cursor += unit.Length;
        }
    }

    private void AppendUnit(string unit, int absoluteStart)
    {
        var line = _rows[^1];
        // For example, with 10 confirmed overall, Start 6 and a new row length of 7, the row gets
        // 4 confirmed.
        var confirmed = Math.Clamp(_confirmedLength - line.Start, 0,
            line.Text.Length + unit.Length);
        _rows[^1] = line with { Text = line.Text + unit, ConfirmedLength = confirmed };
    }

    private void RemovePendingSuffix()
    {
        // Walks from the end: fully confirmed rows are kept, rows with nothing confirmed are
        // removed, and partly confirmed rows are cut to their confirmed text.
        for (var index = _rows.Count - 1; index >= 0; index--)
        {
            var row = _rows[index];
            if (row.ConfirmedLength == row.Text.Length)
                continue;
            if (row.ConfirmedLength == 0)
                _rows.RemoveAt(index);
            else
                _rows[index] = row with { Text = row.Text[..row.ConfirmedLength] };
        }
    }

    private void PromoteConfirmedPrefix()
    {
        for (var index = 0; index < _rows.Count; index++)
        {
            var row = _rows[index];
            // For example, with 8 confirmed and rows starting at 0 and 5 with lengths 5 and 6, the
            // rows get 5 and 3.
            _rows[index] = row with
            {
                ConfirmedLength = Math.Clamp(_confirmedLength - row.Start, 0, row.Text.Length)
            };
        }
        _laidOutConfirmedLength = _confirmedLength;
    }

    private void EnsureRow(int start)
    {
        if (_rows.Count == 0)
            _rows.Add(new Row("", 0, start));
    }

    /// <summary>
    /// Start is the row's offset in the full text, including skipped leading whitespace.
    /// </summary>
    internal sealed record Row(string Text, int ConfirmedLength, int Start);
}
