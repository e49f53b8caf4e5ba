namespace PCSubtitle.Infrastructure.Audio;

/// <summary>
/// Raised before capture starts when the endpoint to capture from is missing, inactive, of the
/// other source type, or offers a mix format that cannot be converted.
/// </summary>
public sealed class AudioCaptureStartupException : Exception
{
    public AudioCaptureStartupException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
