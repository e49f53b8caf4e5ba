/*
 * Immutable record for one subtitle bar update: display mode, writer, text pair, final and reset
 * flags, and token rollback diagnostics.
 */
using PCSubtitle.Core.Models;

namespace PCSubtitle.Core.Subtitles;

public sealed record SubtitleBarPresentationUpdate(
  SubtitleDisplayMode Mode,
  SubtitleBarWriter Writer,
  string SegmentKey,
  string Original,
  string Translation,
  bool IsFinal,
  bool Reset,
  long Sequence,
  DateTimeOffset RawReceivedAt,
  int RawTokenCount,
  IReadOnlyList<string> TokenHashes,
  int LongestCommonPrefixTokens,
  int RawRollbackTokens,
  int UiRollbackTokens,
  int UiExtraLossTokens) {
  /// <summary>
  /// Set through an initializer or with; still part of record equality.
  /// </summary>
  public long PairRevision { get; init; }
}
