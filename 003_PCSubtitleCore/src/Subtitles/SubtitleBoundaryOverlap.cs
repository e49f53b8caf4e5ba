/*
 * Strips from a new partial subtitle the leading words that repeat the end of the previous final
 * line, trying the longest overlap of at least two words first.
 */
namespace PCSubtitle.Core.Subtitles;

public static class SubtitleBoundaryOverlap {
  public static string Remove(string previousFinal, string nextPartial, out bool removed) {
    removed = false;
    if (string.IsNullOrWhiteSpace(previousFinal) || string.IsNullOrWhiteSpace(nextPartial)) return nextPartial;
    var left = Words(previousFinal);
    var right = Words(nextPartial);
    for (var length = Math.Min(left.Length, right.Length); length >= 2; length--) {
      var tail = left[^length..];
      var head = right[..length];
      if (!tail.SequenceEqual(head, StringComparer.OrdinalIgnoreCase)) continue;
      // Rebuilt from trimmed words, so edge punctuation in the remainder is dropped.
      var suffix = string.Join(' ', right[length..]);
      // Short overlaps are kept: "to the store" is 12 characters, so "to the store today" becomes
      // "today".
      if (string.Join(' ', head).Length < 12) continue;
      removed = true;
      return suffix;
    }
    return nextPartial;
  }

  private static string[] Words(string value) => value.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
    .Select(static word => word.Trim(',', '.', '?', '!', ';', ':', '\'', '"', '(', ')'))
    .Where(static word => word.Length > 0).ToArray();
}
