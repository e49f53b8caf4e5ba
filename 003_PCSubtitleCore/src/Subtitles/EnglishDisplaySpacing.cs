/*
 * Cleans English subtitle text for display: line breaks and runs of spaces collapse to single
 * spaces, then a space is inserted after a sentence mark stuck to a following Latin letter. Tokens
 * that look like emails, URLs, dotted abbreviations or listed domains keep their marks unspaced.
 */
using System.Text;

namespace PCSubtitle.Core.Subtitles;

public static class EnglishDisplaySpacing {
  private static readonly HashSet<string> DomainSuffixes = new(StringComparer.OrdinalIgnoreCase) { "com", "org", "net", "edu", "gov", "mil", "int", "io", "ai", "cn", "de", "jp", "uk", "co" };

  public static string Normalize(string value) {
    if (string.IsNullOrWhiteSpace(value)) return string.Empty;
    var source = string.Join(' ', value.Replace("\r\n", " ", StringComparison.Ordinal).Replace('\n', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    var destination = new StringBuilder(source.Length + 4);
    for (var index = 0; index < source.Length; index++) {
      var character = source[index];
      destination.Append(character);
      // Only a '.', '!' or '?' with a character on each side qualifies, and decimals like 3.5 are
      // excluded, so "end.Next" becomes "end. Next".
      if (index == 0 || index + 1 >= source.Length || character is not ('.' or '!' or '?') || !IsLatinLetter(source[index + 1])
        || char.IsPunctuation(source[index - 1]) || char.IsPunctuation(source[index + 1]) || (character == '.' && char.IsDigit(source[index - 1]) && char.IsDigit(source[index + 1]))) continue;
      // The token is the whitespace-bounded run around the mark, read from the unmodified source
      // rather than the builder.
      var tokenStart = index - 1;
      while (tokenStart > 0 && !char.IsWhiteSpace(source[tokenStart - 1])) tokenStart--;
      var tokenEnd = index + 1;
      while (tokenEnd + 1 < source.Length && !char.IsWhiteSpace(source[tokenEnd + 1])) tokenEnd++;
      var token = source[tokenStart..(tokenEnd + 1)];
      if (token.Contains('@', StringComparison.Ordinal) || token.Contains("://", StringComparison.Ordinal) || token.StartsWith("www.", StringComparison.OrdinalIgnoreCase)
        || IsAbbreviation(token) || IsKnownDomain(token, index - tokenStart)) continue;
      destination.Append(' ');
    }
    return destination.ToString();
  }

  /// <summary>
  /// punctuationIndex is the mark's offset inside the token; the suffix is the run of letters right
  /// after it, so "site.com/x" yields "com".
  /// </summary>
  private static bool IsKnownDomain(string token, int punctuationIndex) {
    if (punctuationIndex <= 0 || punctuationIndex + 1 >= token.Length) return false;
    var suffix = new string(token[(punctuationIndex + 1)..].TakeWhile(char.IsLetter).ToArray());
    return DomainSuffixes.Contains(suffix);
  }

  private static bool IsAbbreviation(string token) {
    var letters = 0;
    var periods = 0;
    foreach (var character in token) {
      if (char.IsLetter(character)) letters++;
      else if (character == '.') periods++;
      else return false;
    }
    // "U.S.A" has three letters and two periods and counts as an abbreviation; "a.bcd.e" has five
    // letters and fails.
    return periods >= 2 && letters <= periods + 1;
  }

  private static bool IsLatinLetter(char value) => value is >= 'a' and <= 'z' or >= 'A' and <= 'Z';
}
