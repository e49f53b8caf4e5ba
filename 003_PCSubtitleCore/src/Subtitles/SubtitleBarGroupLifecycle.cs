/*
 * Five group lifecycle stages; Collecting is value 0 and the default.
 */
namespace PCSubtitle.Core.Subtitles;

public enum SubtitleBarGroupLifecycle
{
    Collecting,
    Paired,
    ReadableHold,
    Exiting,
    Retired,
}
