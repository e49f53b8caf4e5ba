/*
 * Names the possible provisioning outcomes and defines a store that checks for, reads, writes and
 * deletes one string value.
 */
using System.Text.Json;

namespace PCSubtitle.Infrastructure.Backend;

public enum EmbeddedCredentialProvisioningResult
{
    Stored,
    AlreadyConfigured,
    PayloadUnavailable,
}

public interface IRecognitionClientParameterStore
{
    bool IsConfigured();
    string Read();
    void Write(string value);
    bool Delete();
}
