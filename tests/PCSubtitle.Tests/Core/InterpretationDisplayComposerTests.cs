/*
 * Checks how the interpretation composer groups correlated originals and translations into display
 * groups, joins partial text onto its final prefix, attaches uncorrelated translations, and caps
 * its transcript. Each Push takes a fits predicate on the joined original and translation, and
 * when that returns false the current group closes into history.
 */
using PCSubtitle.Core.Subtitles;
using static PCSubtitle.Tests.Core.SubtitleEvents;

namespace PCSubtitle.Tests.Core;

public sealed class InterpretationDisplayComposerTests
{
    /// <summary>
    /// Always lets every group grow without limit.
    /// </summary>
    private static readonly Func<string, string, bool> Always = (_, _) => true;

    [Fact]
    public void CorrelatedOriginalAndTranslationShareAGroupUntilTheNextDoesNotFit()
    {
        var tracker = new SubtitleCorrelationTracker();
        var composer = new InterpretationDisplayComposer();
        // A group fits only while its joined original has at most 12 characters.
        Func<string, string, bool> fits = (original, _) => original.Length <= 12;

        // The tracker assigns correlations so that later translations find the originals they
        // belong to.
        composer.Push(tracker.Assign(Original("今天", false, 1)), fits);
        composer.Push(tracker.Assign(Original("今天开会。", true, 2)), fits);
        var change = composer.Push(tracker.Assign(Translation("Meeting", false, sequence: 3, seconds: 1)), fits);
        // The second number equals the length of the final text: 5 for the final original, 0 for
        // the partial "Meeting", and 14 for the final "Meeting today.".
        Assert.Equal(new InterpretationDisplayText("今天开会。", 5), change.Current!.Original);
        Assert.Equal(new InterpretationDisplayText("Meeting", 0), change.Current.Translation);
        change = composer.Push(tracker.Assign(Translation("Meeting today.", true, "今天开会。", 4, seconds: 1)), fits);
        Assert.Equal(new InterpretationDisplayText("Meeting today.", 14), change.Current!.Translation);
        Assert.False(change.HistoryChanged);

        // The new 12-character original fits alone, but joined to the existing 5 characters it
        // would make 17. The group therefore closes and a new group starts with sequence 2.
        change = composer.Push(tracker.Assign(Original("下午讨论预算和人员安排。", true, 5, seconds: 4)), fits);
        Assert.True(change.HistoryChanged);
        var closed = Assert.Single(change.History);
        Assert.Equal((1L, Start, "今天开会。"), (closed.SequenceId, closed.Timestamp, closed.Original.Text));
        Assert.Equal((2L, "下午讨论预算和人员安排。", ""), (change.Current!.SequenceId, change.Current.Original.Text, change.Current.Translation.Text));
    }

    [Fact]
    public void TextIsJoinedWithItsFinalPrefixAndTheLiveOriginalCanBeShown()
    {
        var composer = new InterpretationDisplayComposer();

        composer.Push(Original("Hi", true, hash: "a"), Always);
        var change = composer.Push(Original("there", false, hash: "b"), Always);
        // The final "Hi" and the partial "there" are joined with a space, and the final prefix
        // length is 2.
        Assert.Equal(new InterpretationDisplayText("Hi there", 2), change.Current!.Original);

        // A final translation brings the corrected source; the live view keeps what was recognized.
        composer.Push(Original("I red it", true, hash: "c"), Always);
        change = composer.Push(Translation("Ich las es.", true, "I read it.", hash: "c"), Always, useAuthoritativeOriginal: false);
        Assert.Equal("Hi there I red it", change.Current!.Original.Text);
        Assert.Equal("Hi there I read it.", composer.UseAuthoritativeOriginal(true).Current!.Original.Text);

        // Without a correlation, a translation goes to the oldest final original still lacking one.
        change = composer.Push(Translation("Hallo", true), Always);
        // With no correlation, "Hallo" goes to "Hi", the oldest final original without a
        // translation, so it comes before "Ich las es.".
        Assert.Equal("Hallo Ich las es.", change.Current!.Translation.Text);
        Assert.Equal(3, composer.TranscriptEntries.Count);

        change = composer.ClearTransient();
        // ClearTransient removes the partial "there" and leaves two entries.
        Assert.Equal("Hi I read it.", change.Current!.Original.Text);
        Assert.Equal(2, composer.TranscriptEntries.Count);
        change = composer.Clear();
        Assert.True(change.HistoryChanged);
        Assert.Null(change.Current);
        // After Clear, sequence numbering starts again at 1, even with a fits predicate that
        // always fails.
        Assert.Equal(1L, composer.Push(Original("again", true, hash: "d"), (_, _) => false).Current!.SequenceId);
    }

    [Fact]
    public void TwoHundredAndOneFinalsThatAllFitDoNotThrow()
    {
        var composer = new InterpretationDisplayComposer();
        InterpretationDisplayChange change = null!;

        for (var index = 1; index <= 201; index++)
        {
            change = composer.Push(Original($"line {index}", true, index, hash: $"h{index}"), Always);
        }

        Assert.Empty(change.History);
        Assert.Equal(InterpretationTranscriptBuffer.MaximumEntries, composer.TranscriptEntries.Count);
        Assert.StartsWith("line 2 line 3", change.Current!.Original.Text);
        Assert.EndsWith("line 201", change.Current.Original.Text);
    }
}
