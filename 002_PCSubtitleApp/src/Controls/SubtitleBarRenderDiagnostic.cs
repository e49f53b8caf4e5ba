namespace PCSubtitle.App.Controls;

/// <summary>Performance evidence for the visible subtitle surface.</summary>
internal sealed record SubtitleBarRenderDiagnostic(
    long DiagnosticSequence,
    DateTimeOffset VisibleAt,
    long RenderDurationMicroseconds,
    bool ModeReset);
