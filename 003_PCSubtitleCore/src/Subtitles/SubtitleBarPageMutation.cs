/*
 * Four page mutation kinds; ReplacePage is value 0 and the default.
 */
namespace PCSubtitle.Core.Subtitles;

public enum SubtitleBarPageMutation
{
    ReplacePage,
    UpdateActiveTail,
    RevisePairedTail,
    AppendPairedSegment,
}
