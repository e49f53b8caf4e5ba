/*
 * Checks the UI slot that holds bilingual pairs coming from the presenter. The slot keeps only the
 * newest partial pair and rejects final pairs.
 */
using PCSubtitle.Core.Models;
using PCSubtitle.Core.Subtitles;

namespace PCSubtitle.Tests.Core;

public sealed class BilingualPairUiSlotTests
{
    [Fact]
    public void PartialPairsFromThePresenterCoalesceToTheNewestAndFinalsAreRefused()
    {
        var presenter = new SubtitleBarPresenterState(SubtitleDisplayMode.OriginalAndTranslation);
        var slot = new BilingualPairUiSlot();
        // Pair sends a translation event with its source text and correlation hash through the
        // presenter, and returns the update the presenter produces.
        SubtitleBarPresentationUpdate Pair(string source, string translation, bool final) =>
            presenter.Offer(new BackendSubtitleEvent(BackendSubtitleKind.Translation, translation, final, 1,
                DateTimeOffset.UtcNow) { TranslationSourceText = source, ProtocolCorrelationHash = "c1" })!;

        var first = Pair("你好", "Hello", false);
        var second = Pair("你好世界", "Hello world", false);
        Assert.False(slot.Offer(first));
        // Offer returns false for the first pair and true for the second, which replaces the
        // first, so PendingCount stays at 1 and Take returns the newer pair.
        Assert.True(slot.Offer(second));
        Assert.Equal(1, slot.PendingCount);
        Assert.Same(second, slot.Take());
        Assert.Equal(0, slot.PendingCount);
        // Clear on an empty slot returns null.
        Assert.Null(slot.Clear());

        // A final pair throws and leaves nothing pending.
        Assert.Throws<ArgumentException>(() => slot.Offer(Pair("你好世界。", "Hello world.", true)));
        Assert.Equal(0, slot.PendingCount);
    }
}
