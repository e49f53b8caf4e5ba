/*
 * Checks that a leading space dropped from a row is not counted as confirmed text: with 2 of "
 * abc" confirmed, the row confirms 1 character, and a later " axy" shows as "axy".
 */
using PCSubtitle.App.Controls;

namespace PCSubtitle.Tests.App;

public sealed class StableInterpretationTrackTests
{
    [Fact]
    public void LeadingWhitespaceDroppedFromARowDoesNotCountAsConfirmedText()
    {
        var track = new StableInterpretationTrack();
        Func<string, double, double, double> measure = (text, _, _) => text.Length;
        track.SetContent(" abc", 2);
        Assert.Equal(1, track.Layout(100, 10, 1, measure).Single().ConfirmedLength);

        track.SetContent(" axy", 2);
        Assert.Equal("axy", track.Layout(100, 10, 1, measure).Single().Text);
    }
}
