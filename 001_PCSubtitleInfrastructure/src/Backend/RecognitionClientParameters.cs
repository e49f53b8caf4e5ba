using System.ComponentModel;

namespace PCSubtitle.Infrastructure.Backend;

/// <summary>
/// The client's signing key for the recognition gateway, as stored. StoreAvailable false means the
/// store could not be read at all.
/// </summary>
public sealed record RecognitionClientParameters(string SigningKey, bool StoreAvailable = true)
{
    public bool IsComplete => StoreAvailable && !string.IsNullOrWhiteSpace(SigningKey);
}

/// <summary>
/// Load reads the stored parameters: null when none are stored, and parameters with StoreAvailable
/// false when the platform store fails.
/// </summary>
public static class RecognitionClientParameterStoreExtensions
{
    public static RecognitionClientParameters? Load(this IRecognitionClientParameterStore store)
    {
        try
        {
            return store.IsConfigured() ? new RecognitionClientParameters(store.Read()) : null;
        }
        catch (Exception exception) when (exception is Win32Exception or DllNotFoundException
            or EntryPointNotFoundException)
        {
            return new RecognitionClientParameters(string.Empty, StoreAvailable: false);
        }
    }
}
