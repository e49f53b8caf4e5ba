namespace PCSubtitle.Infrastructure.Backend;

/// <summary>
/// Supported when both the engine and the language are served; otherwise names the part that is not.
/// </summary>
public enum OfficialSpeechLanguageStatus
{
    Supported,
    UnsupportedEngine,
    UnsupportedLanguage,
}

/// <summary>
/// Checks an engine and language pair before recognition starts. RecognitionEndpoint.MapLanguage
/// turns any unknown language into "cn", so an unsupported one has to be caught here.
/// </summary>
public sealed class OfficialSpeechLanguageValidator
{
    private static readonly HashSet<string> Engines = new(StringComparer.Ordinal) { "server-managed" };

    private static readonly HashSet<string> Languages = new(StringComparer.Ordinal)
    {
        "zh", "zh-CN", "cn", "en", "en-US", "de", "de-DE",
    };

    public OfficialSpeechLanguageStatus Validate(string engine, string language) =>
        !Engines.Contains(engine) ? OfficialSpeechLanguageStatus.UnsupportedEngine
        : !Languages.Contains(language) ? OfficialSpeechLanguageStatus.UnsupportedLanguage
        : OfficialSpeechLanguageStatus.Supported;
}

/// <summary>
/// Recognition was asked for an engine or language that the official speech service does not serve.
/// </summary>
public sealed class UnsupportedOfficialSpeechLanguageException(OfficialSpeechLanguageStatus status)
    : Exception($"The selected engine and language are not supported. Status={status}.")
{
    public OfficialSpeechLanguageStatus Status { get; } = status;
}
