namespace PCSubtitle.Infrastructure.Backend;

/// <summary>
/// The gateway refused the connection or reported an error: StatusCode is the HTTP or event status,
/// BackendFailureCode the gateway's own code and ProviderStatusCode the speech provider's status,
/// each null when not given.
/// </summary>
public sealed class RecognitionBackendException(
    int? statusCode,
    string? backendFailureCode,
    string? providerStatusCode,
    Exception? innerException = null)
    : Exception(
        $"The recognition backend refused the request. Status={statusCode?.ToString() ?? "none"};Code={backendFailureCode ?? "none"}.",
        innerException)
{
    public int? StatusCode { get; } = statusCode;

    public string? BackendFailureCode { get; } = backendFailureCode;

    public string? ProviderStatusCode { get; } = providerStatusCode;
}
