/*
 * Tests the text helpers that space, join and split subtitle text. EnglishDisplaySpacing.Normalize
 * collapses whitespace and adds a space after sentence marks, but leaves numbers, ellipses,
 * abbreviations, addresses and CJK punctuation alone. NeedsSeparator decides whether two fragments
 * need a space between them when joined. SubtitleBoundaryOverlap.Remove trims repeated words at a
 * join, and ReadableUnits splits text into the units the pacer reveals.
 */
using PCSubtitle.Core.Subtitles;

namespace PCSubtitle.Tests.Core;

public sealed class TextBoundaryTests
{
    [Fact]
    public void EnglishDisplaySpacingAddsTheMissingSpaceAfterSentenceMarksOnly()
    {
        Assert.Equal("Hello. World is big! Really? Yes", EnglishDisplaySpacing.Normalize("Hello.World is big!Really?Yes"));
        // Line breaks and runs of spaces collapse to one space and the ends are trimmed;
        // whitespace alone becomes empty.
        Assert.Equal("a b c", EnglishDisplaySpacing.Normalize("  a\r\nb \n c "));
        Assert.Equal("", EnglishDisplaySpacing.Normalize(" \r\n "));
        // No space is added after a decimal point, ellipsis, mixed mark run, abbreviation, domain,
        // mail or web address, or the CJK full stop.
        foreach (var unchanged in new[] { "It costs 3.5 euros", "Wait...Go", "Huh?!Ok", "the U.S.A is", "visit site.com/x now",
                     "mail me@host.Org", "see www.Example now", "open https://a.b/c.Html", "中文。English" })
        {
            Assert.Equal(unchanged, EnglishDisplaySpacing.Normalize(unchanged));
        }
    }

    [Fact]
    public void SeparatorIsNeededBetweenAsciiWordsAndAfterSentenceEnds()
    {
        Assert.True(SubtitleTextBoundary.NeedsSeparator("Hello", "world"));
        Assert.True(SubtitleTextBoundary.NeedsSeparator("Hi!", "there"));
        Assert.True(SubtitleTextBoundary.NeedsSeparator("the end.", "Next"));
        // After a period a space is needed only before an uppercase word.
        Assert.False(SubtitleTextBoundary.NeedsSeparator("the end.", "next"));
        Assert.False(SubtitleTextBoundary.NeedsSeparator("wait..", "Next"));
        // Known abbreviations, dotted initials, web prefixes and a single capital letter before
        // the period count as no sentence end.
        Assert.False(SubtitleTextBoundary.NeedsSeparator("ask Dr.", "Who"));
        Assert.False(SubtitleTextBoundary.NeedsSeparator("the U.S.", "Army"));
        Assert.False(SubtitleTextBoundary.NeedsSeparator("see www.a.", "B"));
        Assert.False(SubtitleTextBoundary.NeedsSeparator("plan A.", "B"));
        // No separator after CJK text, after trailing whitespace, or after an empty fragment.
        Assert.False(SubtitleTextBoundary.NeedsSeparator("你好", "world"));
        Assert.False(SubtitleTextBoundary.NeedsSeparator("Hello ", "world"));
        Assert.False(SubtitleTextBoundary.NeedsSeparator("", "world"));
    }

    [Fact]
    public void BoundaryOverlapDropsOnlyLongRepeatedWordRuns()
    {
        // The three words that end the first text open the second, matched across case and
        // punctuation, so they and the comma after them are removed.
        Assert.Equal("and then lunch", SubtitleBoundaryOverlap.Remove("We discuss the budget today.", "The budget today, and then lunch", out var removed));
        Assert.True(removed);
        // A two-word overlap is kept and reported as not removed.
        Assert.Equal("the end is near", SubtitleBoundaryOverlap.Remove("this is the end", "the end is near", out removed));
        Assert.False(removed);
        Assert.Equal("budget today", SubtitleBoundaryOverlap.Remove("", "budget today", out removed));
        Assert.False(removed);
    }

    [Fact]
    public void ReadableUnitsKeepEnglishWordsWholeAndSplitEverythingElse()
    {
        // English words stay whole with apostrophes and hyphens, each CJK character is its own
        // unit, and a letter with a combining accent stays one unit.
        Assert.Equal(new[] { "Hi", ",", " ", "it's", " ", "co-op", " ", "你", "好", "e\u0301" }, SubtitleTextSegmentation.ReadableUnits("Hi, it's co-op 你好e\u0301"));
        // A hyphen with no word before it is a unit of its own.
        Assert.Equal(new[] { "-", "x" }, SubtitleTextSegmentation.ReadableUnits("-x"));
        Assert.True(SubtitleTextSegmentation.IsEnglishWord("a1"));
        Assert.False(SubtitleTextSegmentation.IsEnglishWord("你好"));
    }
}
