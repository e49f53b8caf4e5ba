using PCSubtitle.Core.Models;

namespace PCSubtitle.Core.Subtitles;

/// <summary>
/// Holds at most one pending bilingual pair update; a newer offer replaces the older one, so only
/// the latest partial pair is ever applied.
/// </summary>
public sealed class BilingualPairUiSlot
{
    private SubtitleBarPresentationUpdate? _latest;

    public int PendingCount => _latest is null ? 0 : 1;

    /// <summary>
    /// Returns true when an unapplied pair was overwritten. Final updates and other modes or
    /// writers are rejected with ArgumentException.
    /// </summary>
    public bool Offer(SubtitleBarPresentationUpdate update)
    {
        ArgumentNullException.ThrowIfNull(update);
        if (update.Mode != SubtitleDisplayMode.OriginalAndTranslation
            || update.Writer != SubtitleBarWriter.TransBilingual
            || update.IsFinal)
        {
            throw new ArgumentException(
                "Only bilingual partial pair updates can enter this slot.",
                nameof(update));
        }

        var replacedPending = _latest is not null;
        _latest = update;
        return replacedPending;
    }

    public SubtitleBarPresentationUpdate? Take()
    {
        var update = _latest;
        _latest = null;
        return update;
    }

    public SubtitleBarPresentationUpdate? Clear()
    {
        return Take();
    }
}
