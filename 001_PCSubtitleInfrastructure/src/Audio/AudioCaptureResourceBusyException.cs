/*
 * Exception carrying a fixed message, for when earlier audio capture resources are still being
 * released.
 */
namespace PCSubtitle.Infrastructure.Audio;

public sealed class AudioCaptureResourceBusyException : InvalidOperationException
{
    public AudioCaptureResourceBusyException()
        : base("The previous audio capture resources are still being released.")
    {
    }
}
