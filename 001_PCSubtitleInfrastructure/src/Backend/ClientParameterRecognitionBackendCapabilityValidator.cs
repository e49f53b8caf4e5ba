using PCSubtitle.Core.Models;

namespace PCSubtitle.Infrastructure.Backend;

/// <summary>
/// Checks session options against what the client can ask of the gateway before it connects: the
/// engine and languages must be served, and the audio must be the 16 kHz mono s16le contract.
/// </summary>
public sealed class ClientParameterRecognitionBackendCapabilityValidator
{
    private static readonly AudioStreamFormat RequiredFormat = new(16000, 1, 16, "pcm_s16le");

    private readonly OfficialSpeechLanguageValidator _languages = new();

    /// <summary>
    /// Throws UnsupportedOfficialSpeechLanguageException for the language and ArgumentException for
    /// the audio format.
    /// </summary>
    public void Validate(BackendSessionOptions options)
    {
        var status = _languages.Validate(options.Engine, options.SourceLanguage);
        if (status == OfficialSpeechLanguageStatus.Supported
            && AliyunParaformerRealtimeBackendClient.TranslationTarget(options) is { } target)
        {
            status = _languages.Validate(options.Engine, target);
        }

        if (status != OfficialSpeechLanguageStatus.Supported)
        {
            throw new UnsupportedOfficialSpeechLanguageException(status);
        }

        if (options.AudioFormat != RequiredFormat)
        {
            throw new ArgumentException("The audio format must be 16 kHz mono pcm_s16le.", nameof(options));
        }
    }
}
