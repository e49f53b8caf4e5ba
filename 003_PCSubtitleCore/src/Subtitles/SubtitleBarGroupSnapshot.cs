/*
 * Immutable record capturing one subtitle bar group's original and translated text, their
 * finality, display hash, visual-node and frozen flags, and a version number.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace PCSubtitle.Core.Subtitles;

public sealed record SubtitleBarGroupSnapshot(
    string Correlation,
    string OriginalSnapshot,
    string TranslationSnapshot,
    bool OriginalFinal,
    bool TranslationFinal,
    string DisplayHash,
    bool VisualNodeCreated,
    bool Frozen,
    long Version)
{
    /// <summary>
    /// Init-only members sit outside the constructor, so they take defaults unless set through an
    /// object initializer or a with-expression; record equality still compares them.
    /// </summary>
    public SubtitleBarGroupLifecycle Lifecycle { get; init; }
    public int OriginalStablePrefixLength { get; init; }
    public int TranslationStablePrefixLength { get; init; }
    public DateTimeOffset? FirstVisibleAt { get; init; }
    public DateTimeOffset? PairedVisibleAt { get; init; }
    public DateTimeOffset? HoldUntil { get; init; }
}
