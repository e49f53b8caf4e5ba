namespace PCSubtitle.Infrastructure.Backend;

/// <summary>
/// Recognition cannot start because the client parameters are missing, invalid or unreadable.
/// </summary>
public sealed class RecognitionBackendAuthenticationException(RecognitionParameterValidationFailure failureCode)
    : Exception($"Recognition client parameters are not usable. Failure={failureCode}.")
{
    public RecognitionParameterValidationFailure FailureCode { get; } = failureCode;
}
