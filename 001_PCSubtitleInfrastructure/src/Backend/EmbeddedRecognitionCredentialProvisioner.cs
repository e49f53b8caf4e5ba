using System.Reflection;

namespace PCSubtitle.Infrastructure.Backend;

/// <summary>
/// Stores client parameters shipped inside the App assembly when the store has none. The protected
/// payload is not part of the source and its format is not known here, so a payload that is present
/// is not read: it throws InvalidDataException and nothing is stored.
/// </summary>
public sealed class EmbeddedRecognitionCredentialProvisioner(
    IRecognitionClientParameterStore store,
    Assembly assembly)
{
    public const string PayloadResourceName = "PCSubtitle.RecognitionClientParameters.bin";

    public EmbeddedCredentialProvisioningResult ProvisionIfMissing()
    {
        if (store.IsConfigured())
        {
            return EmbeddedCredentialProvisioningResult.AlreadyConfigured;
        }

        using var payload = assembly.GetManifestResourceStream(PayloadResourceName);
        if (payload is null)
        {
            return EmbeddedCredentialProvisioningResult.PayloadUnavailable;
        }

        throw new InvalidDataException("The embedded recognition credential payload cannot be read.");
    }
}
