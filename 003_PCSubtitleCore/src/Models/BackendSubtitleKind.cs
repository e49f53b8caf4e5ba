namespace PCSubtitle.Core.Models;

/// <summary>
/// Whether a backend subtitle event carries recognised original text or its translation.
/// </summary>
public enum BackendSubtitleKind
{
    Original = 0,
    Translation
}
