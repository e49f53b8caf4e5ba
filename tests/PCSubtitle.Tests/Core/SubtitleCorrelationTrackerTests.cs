/*
 * Tests how the correlation tracker hands out local ids and pairs translations with originals. An
 * original keeps one id from its partials through its final, and the next original gets the next
 * counter value. Translations take the ids of finished originals oldest first, and one that brings
 * its own hash keeps it. Clear restarts the counter, and at most sixty-four finished originals
 * wait to be paired.
 */
using PCSubtitle.Core.Subtitles;
using static PCSubtitle.Tests.Core.SubtitleEvents;

namespace PCSubtitle.Tests.Core;

public sealed class SubtitleCorrelationTrackerTests
{
    [Fact]
    public void TranslationsTakeTheIdsOfFinishedOriginalsInOrder()
    {
        var tracker = new SubtitleCorrelationTracker();

        var first = tracker.Assign(Original("今天", false)).ProtocolCorrelationHash;
        Assert.Equal("L00000000001", first);
        // The final of the same original keeps the id its partial got, so the counter moves on
        // only after a final.
        Assert.Equal(first, tracker.Assign(Original("今天开会。", true)).ProtocolCorrelationHash);
        var second = tracker.Assign(Original("下午", true)).ProtocolCorrelationHash;
        Assert.Equal("L00000000002", second);
        // A new original gets the next id while partial, before any final.
        Assert.Equal("L00000000003", tracker.Assign(Original("明天", false)).ProtocolCorrelationHash);

        // A partial translation takes the oldest finished id without using it up, so the following
        // final translation gets the same one.
        Assert.Equal(first, tracker.Assign(Translation("Today", false)).ProtocolCorrelationHash);
        Assert.Equal(first, tracker.Assign(Translation("Meeting today.", true)).ProtocolCorrelationHash);
        // The final before it used up the first id, so this one pairs with the second finished
        // original.
        Assert.Equal(second, tracker.Assign(Translation("Afternoon.", true)).ProtocolCorrelationHash);
        // The third original is still partial, so a translation now has nothing to pair with.
        Assert.Null(tracker.Assign(Translation("Tomorrow", false)).ProtocolCorrelationHash);
        Assert.Equal("server-1", tracker.Assign(Translation("x", true, hash: "server-1")).ProtocolCorrelationHash);

        tracker.Clear();
        // After Clear the counter starts again at one.
        Assert.Equal("L00000000001", tracker.Assign(Original("再来", true)).ProtocolCorrelationHash);
    }

    [Fact]
    public void AtMostSixtyFourOriginalsWaitForTheirTranslations()
    {
        var tracker = new SubtitleCorrelationTracker();
        for (var index = 0; index < 65; index++)
        {
            tracker.Assign(Original($"line {index}", true));
        }

        // Sixty-five finals overflow the waiting queue of sixty-four, so the oldest id is dropped
        // and the first translation gets the second.
        Assert.Equal("L00000000002", tracker.Assign(Translation("first answer", true)).ProtocolCorrelationHash);
    }
}
