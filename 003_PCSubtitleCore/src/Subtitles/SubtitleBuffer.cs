/*
 * Holds finished subtitle lines and at most one in-progress line, exposing the newest few for
 * display. Receive overwrites the pending text on each partial; a final clears it and is appended
 * unless equal to the last final.
 */
namespace PCSubtitle.Core.Subtitles;

public sealed class SubtitleBuffer
{
    private readonly int _maximumFinalLines;
    private readonly List<string> _finalLines = [];
    private string? _pendingText;

    public SubtitleBuffer(int maximumFinalLines)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maximumFinalLines, 1);
        _maximumFinalLines = maximumFinalLines;
    }

    public IReadOnlyList<string> VisibleLines
    {
        get
        {
            var lines = new List<string>(_finalLines.TakeLast(_maximumFinalLines));
            if (!string.IsNullOrWhiteSpace(_pendingText))
                lines.Add(_pendingText);
            // A pending line pushes out the oldest final: with a limit of 2, finals A and B plus
            // pending C show B and C.
            return lines.TakeLast(_maximumFinalLines).ToArray();
        }
    }

    public void Receive(string text, bool isFinal)
    {
        var normalized = text?.Trim();
        if (string.IsNullOrEmpty(normalized))
            return;

        if (!isFinal)
        {
            _pendingText = normalized;
            return;
        }

        _pendingText = null;
        // A final that exactly repeats the previous final is stored only once.
        if (_finalLines.Count is 0 || !string.Equals(_finalLines[^1], normalized, StringComparison.Ordinal))
            _finalLines.Add(normalized);

        // Keep a little more than the display window, but not an unbounded transcript.
        if (_finalLines.Count > _maximumFinalLines * 2)
            _finalLines.RemoveRange(0, _finalLines.Count - _maximumFinalLines);
    }

    public void Clear()
    {
        _finalLines.Clear();
        _pendingText = null;
    }
}
