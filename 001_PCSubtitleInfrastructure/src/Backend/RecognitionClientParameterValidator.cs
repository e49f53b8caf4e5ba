using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using PCSubtitle.Core.Models;

namespace PCSubtitle.Infrastructure.Backend;

/// <summary>
/// Why client parameters cannot be used.
/// </summary>
public enum RecognitionParameterValidationFailure
{
    Missing,
    Invalid,
    CredentialStoreUnavailable,
}

/// <summary>
/// The signing key must be base64 of at least 16 bytes.
/// </summary>
public sealed class RecognitionClientParameterValidator
{
    private const int MinimumKeyBytes = 16;

    public bool TryValidate(
        RecognitionClientParameters? parameters,
        out RecognitionParameterValidationFailure? failure)
    {
        failure = parameters switch
        {
            null => RecognitionParameterValidationFailure.Missing,
            { StoreAvailable: false } => RecognitionParameterValidationFailure.CredentialStoreUnavailable,
            _ when string.IsNullOrWhiteSpace(parameters.SigningKey) => RecognitionParameterValidationFailure.Missing,
            _ when DecodeKey(parameters.SigningKey) is null => RecognitionParameterValidationFailure.Invalid,
            _ => null,
        };
        return failure is null;
    }

    /// <summary>
    /// Throws ArgumentException for parameters that TryValidate refuses.
    /// </summary>
    public RecognitionAuthenticationProvider CreateValidatedProvider(RecognitionClientParameters parameters)
    {
        if (!TryValidate(parameters, out var failure))
        {
            throw new ArgumentException($"Recognition client parameters are not usable. Failure={failure}.",
                nameof(parameters));
        }

        return new RecognitionAuthenticationProvider(DecodeKey(parameters.SigningKey)!);
    }

    private static byte[]? DecodeKey(string signingKey)
    {
        var buffer = new byte[signingKey.Length];
        return Convert.TryFromBase64String(signingKey.Trim(), buffer, out var written) && written >= MinimumKeyBytes
            ? buffer[..written]
            : null;
    }
}

/// <summary>
/// Signs the current Unix time in milliseconds with the validated key: lowercase hex HMAC-SHA256.
/// </summary>
public sealed class RecognitionAuthenticationProvider
{
    private readonly byte[] _key;

    internal RecognitionAuthenticationProvider(byte[] key) => _key = key;

    public RecognitionAuthentication Create()
    {
        var time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var signature = HMACSHA256.HashData(_key,
            Encoding.UTF8.GetBytes(time.ToString(CultureInfo.InvariantCulture)));
        return new RecognitionAuthentication(time, Convert.ToHexStringLower(signature));
    }
}
