namespace PCSubtitle.Infrastructure.Backend;

/// <summary>
/// What a backend failure means for the user; Unknown covers everything not listed.
/// </summary>
public enum RecognitionBackendFailureKind
{
    Unknown,
    Authentication,
    UnsupportedLanguage,
    PayloadInvalid,
    Timeout,
}

/// <summary>
/// Turns a gateway refusal into a failure kind and the message key the program shows for it. The
/// gateway's own code wins over the HTTP status, which wins over the provider's status.
/// </summary>
public static class RecognitionBackendFailureMapper
{
    public static RecognitionBackendFailureKind Map(
        int? statusCode,
        string? backendFailureCode,
        string? providerStatusCode)
    {
        var byCode = backendFailureCode?.Trim().ToLowerInvariant() switch
        {
            "authenticationfailed" => RecognitionBackendFailureKind.Authentication,
            "unsupportedlanguage" => RecognitionBackendFailureKind.UnsupportedLanguage,
            "payloadinvalid" or "invalidaudio" => RecognitionBackendFailureKind.PayloadInvalid,
            "timeout" => RecognitionBackendFailureKind.Timeout,
            _ => RecognitionBackendFailureKind.Unknown,
        };
        if (byCode != RecognitionBackendFailureKind.Unknown)
        {
            return byCode;
        }

        var byStatus = FromStatus(statusCode);
        return byStatus != RecognitionBackendFailureKind.Unknown
            ? byStatus
            : FromStatus(int.TryParse(providerStatusCode, out var providerStatus) ? providerStatus : null);
    }

    public static string MessageKeyFor(RecognitionBackendFailureKind kind) => kind switch
    {
        RecognitionBackendFailureKind.Authentication => "RecognitionAuthenticationMissing",
        RecognitionBackendFailureKind.UnsupportedLanguage => "UnsupportedOfficialSpeechLanguage",
        RecognitionBackendFailureKind.PayloadInvalid => "RecognitionBackendPayloadInvalid",
        RecognitionBackendFailureKind.Timeout => "RecognitionBackendTimeout",
        _ => "RecognitionStartFailed",
    };

    private static RecognitionBackendFailureKind FromStatus(int? statusCode) => statusCode switch
    {
        401 or 403 => RecognitionBackendFailureKind.Authentication,
        400 or 413 or 415 or 422 => RecognitionBackendFailureKind.PayloadInvalid,
        408 or 504 => RecognitionBackendFailureKind.Timeout,
        _ => RecognitionBackendFailureKind.Unknown,
    };
}
