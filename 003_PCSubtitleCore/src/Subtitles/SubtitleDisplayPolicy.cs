using PCSubtitle.Core.Models;

namespace PCSubtitle.Core.Subtitles;

public static class SubtitleDisplayPolicy
{
    /// <summary>
    /// With translation off or the target set to none, only the original can be shown.
    /// Map the mode to <see cref="SubtitleDisplayMode.OriginalOnly"/> in memory and
    /// deliberately do not mutate the settings enum.
    /// </summary>
    public static SubtitleDisplayMode EffectiveMode(AppSettings settings) =>
        EffectiveMode(settings, settings.SubtitleDisplayMode);

    /// <summary>Interpretation uses its own overlay mode under the same readability rule.</summary>
    public static SubtitleDisplayMode EffectiveInterpretationMode(AppSettings settings) =>
        EffectiveMode(settings, settings.InterpretationScreen.SubtitleDisplayMode);

    /// <summary>
    /// Translation is treated as off when disabled or when the target is the literal "none"; any
    /// other target, even empty, keeps the requested mode.
    /// </summary>
    private static SubtitleDisplayMode EffectiveMode(
        AppSettings settings, SubtitleDisplayMode requestedMode) =>
        !settings.TranslationEnabled || settings.TranslationTargetLanguage is "none" ?
            SubtitleDisplayMode.OriginalOnly : requestedMode;
}
