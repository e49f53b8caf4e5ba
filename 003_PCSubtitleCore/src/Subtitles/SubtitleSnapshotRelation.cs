/*
 * Five snapshot relations; NewSegment is value 0 and the default.
 */
namespace PCSubtitle.Core.Subtitles;

public enum SubtitleSnapshotRelation
{
    NewSegment,
    Identical,
    CumulativeExtension,
    TailRewrite,
    MiddleRewrite,
}
