using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PCSubtitle.Core.Licensing;
using PCSubtitle.Core.Models;
using PCSubtitle.Infrastructure.Storage;

namespace PCSubtitle.Infrastructure.Licensing;

/// <summary>
/// The activation code kept after it passed verification, and whether it came from a licence file.
/// </summary>
internal sealed record KeptActivation(string Code, bool IsOffline);

/// <summary>
/// Offline licence built on <see cref="LicenseProtocol"/>: the device applies with a REQ2 code and
/// is activated by an ACT2 code signed by the issuer. Nothing here contacts a server; "online"
/// activation is the code the user typed, offline activation the code in license.lic in the data
/// folder. The kept code is verified again on every status request, never taken from settings.
/// </summary>
public sealed class OfflineLicenseService
{
    /// <summary>
    /// The issuer's P-256 public key (SubjectPublicKeyInfo) is not part of the source. While this
    /// slot is empty no signature verifies, so every activation code is refused.
    /// </summary>
    private static readonly byte[] IssuerPublicKey = [];

    private readonly Guid _installationId;
    private readonly Func<long> _acceptedIssueSequence;
    private readonly Func<LicenseStatus, Task> _save;
    private readonly string _deviceKeyPath;
    private readonly string _keptActivationPath;
    private readonly string _licenseFilePath;
    private readonly Lazy<DeviceIdentity> _device;

    public OfflineLicenseService(Guid installationId, Func<long> acceptedIssueSequence, Func<LicenseStatus, Task> save)
        : this(installationId, acceptedIssueSequence, save, AppDataFolder.Path)
    {
    }

    internal OfflineLicenseService(Guid installationId, Func<long> acceptedIssueSequence, Func<LicenseStatus, Task> save, string dataFolder)
    {
        _installationId = installationId;
        _acceptedIssueSequence = acceptedIssueSequence;
        _save = save;
        _deviceKeyPath = Path.Combine(dataFolder, "device-key.p8");
        _keptActivationPath = Path.Combine(dataFolder, "activation.json");
        _licenseFilePath = Path.Combine(dataFolder, "license.lic");
        _device = new Lazy<DeviceIdentity>(LoadOrCreateDevice);
    }

    /// <summary>
    /// The REQ2 code the user sends to the issuer: the device key, this machine's fingerprint
    /// digest and the installation id.
    /// </summary>
    public string DeviceApplicationCode => _device.Value.ApplicationCode;

    public async Task<LicenseStatus> GetStatusAsync()
    {
        if (!File.Exists(_keptActivationPath))
            return Status(MockLicenseState.NotActivated, false, "LicenseStatusNotActivated");
        KeptActivation? kept;
        try
        {
            kept = JsonSerializer.Deserialize<KeptActivation>(await File.ReadAllTextAsync(_keptActivationPath));
        }
        catch (JsonException)
        {
            kept = null;
        }
        return kept is null
            ? Status(MockLicenseState.Failed, false, "LicenseStatusFailed")
            : Verify(kept.Code, kept.IsOffline).Status;
    }

    public Task<LicenseStatus> ActivateOnlineAsync(string code, string installationId)
        => ActivateAsync(code, installationId, false);

    /// <summary>
    /// A missing licence file reads as a blank code and is answered as Failed.
    /// </summary>
    public async Task<LicenseStatus> ActivateOfflineAsync(string installationId)
    {
        var code = File.Exists(_licenseFilePath) ? await File.ReadAllTextAsync(_licenseFilePath) : string.Empty;
        return await ActivateAsync(code, installationId, true);
    }

    /// <summary>
    /// The gate in front of recognition: the licence is verified again, a session language it does
    /// not grant is refused after the status is saved, and translation is turned off when the
    /// licence does not grant it.
    /// </summary>
    public async Task<BackendSessionOptions> CreateSignedSessionOptionsAsync(BackendSessionOptions options, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var status = await GetStatusAsync();
        var license = new MockLicenseSettings
        {
            State = status.State,
            IsOffline = status.IsOffline,
            ExpiresAt = status.ExpiresAt,
            AcceptedIssueSequence = _acceptedIssueSequence(),
            Features = status.Features,
            Languages = status.Languages
        };
        if (!LicenseAccessPolicy.CanUseRecognition(license, options.SourceLanguage))
        {
            await _save(status);
            throw new UnauthorizedAccessException($"The licence does not allow recognition. State={status.State}.");
        }
        return LicenseAccessPolicy.CanUseTranslation(license, options.SourceLanguage)
            ? options
            : options with { TranslationEnabled = false };
    }

    private async Task<LicenseStatus> ActivateAsync(string code, string installationId, bool isOffline)
    {
        // The code answers the application made for this installation; another id is refused.
        if (!Guid.TryParse(installationId, out var id) || id != _installationId)
            return Status(MockLicenseState.Failed, isOffline, "LicenseStatusFailed");
        var (status, normalized) = Verify(code, isOffline);
        if (status.State == MockLicenseState.Activated)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_keptActivationPath)!);
            await File.WriteAllTextAsync(_keptActivationPath, JsonSerializer.Serialize(new KeptActivation(normalized!, isOffline)));
        }
        return status;
    }

    /// <summary>
    /// The signature is checked before any field is trusted; then the version, the device, the
    /// issue sequence and the dates. A blank or malformed code is Failed.
    /// </summary>
    private (LicenseStatus Status, string? Normalized) Verify(string code, bool isOffline)
    {
        var failed = Status(MockLicenseState.Failed, isOffline, "LicenseStatusFailed");
        string normalized;
        LicenseEntitlement entitlement;
        try
        {
            normalized = LicenseProtocol.Normalize(code, LicenseProtocol.ActivationPrefix);
            entitlement = LicenseProtocol.DecodeActivation(normalized);
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException or LicenseCodeFormatException)
        {
            return (failed, null);
        }
        if (entitlement.Version != LicenseProtocol.CurrentVersion || !IsSignedByIssuer(entitlement))
            return (failed, null);
        var device = _device.Value;
        if (!CryptographicOperations.FixedTimeEquals(entitlement.DevicePublicKeyDigest, device.PublicKeyDigest)
            || !CryptographicOperations.FixedTimeEquals(entitlement.DeviceFingerprintDigest, device.FingerprintDigest))
            return (Status(MockLicenseState.WrongDevice, isOffline, "LicenseStatusWrongDevice"), null);
        var today = DateOnly.FromDateTime(DateTime.Now);
        if (entitlement.IssueSequence < _acceptedIssueSequence() || today < entitlement.EffectiveDate)
            return (failed, null);
        var expiresAt = new DateTimeOffset(entitlement.ExpiryDate.ToDateTime(TimeOnly.MinValue));
        if (today > entitlement.ExpiryDate)
            return (new LicenseStatus(MockLicenseState.Expired, isOffline, expiresAt, "LicenseStatusExpired"), null);
        var messageKey = isOffline ? "LicenseStatusOfflineActivated" : "LicenseStatusActivated";
        return (new LicenseStatus(MockLicenseState.Activated, isOffline, expiresAt, messageKey)
        {
            Features = entitlement.Features,
            Languages = entitlement.Languages,
            IssueSequence = entitlement.IssueSequence
        }, normalized);
    }

    private static bool IsSignedByIssuer(LicenseEntitlement entitlement)
    {
        if (IssuerPublicKey.Length == 0)
            return false;
        using var issuer = ECDsa.Create();
        issuer.ImportSubjectPublicKeyInfo(IssuerPublicKey, out _);
        return issuer.VerifyData(LicenseProtocol.BuildUnsignedEntitlement(entitlement), entitlement.Signature,
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }

    private static LicenseStatus Status(MockLicenseState state, bool isOffline, string messageKey)
        => new(state, isOffline, null, messageKey);

    /// <summary>
    /// The device key pair is made once and kept as PKCS#8 in the data folder; the fingerprint is
    /// a digest of this machine's name and architecture, so no readable machine data leaves it.
    /// </summary>
    private DeviceIdentity LoadOrCreateDevice()
    {
        using var key = ECDsa.Create();
        if (File.Exists(_deviceKeyPath))
        {
            key.ImportPkcs8PrivateKey(File.ReadAllBytes(_deviceKeyPath), out _);
        }
        else
        {
            key.GenerateKey(ECCurve.NamedCurves.nistP256);
            Directory.CreateDirectory(Path.GetDirectoryName(_deviceKeyPath)!);
            File.WriteAllBytes(_deviceKeyPath, key.ExportPkcs8PrivateKey());
        }
        var publicKey = key.ExportSubjectPublicKeyInfo();
        var publicKeyDigest = LicenseProtocol.ComputeDigest(publicKey);
        var fingerprintDigest = LicenseProtocol.ComputeDigest(Encoding.UTF8.GetBytes(
            $"{LicenseProtocol.ProductCode}|{Environment.MachineName}|{RuntimeInformation.OSArchitecture}"));
        var code = LicenseProtocol.EncodeApplication(new DeviceApplication(LicenseProtocol.CurrentVersion,
            publicKeyDigest, fingerprintDigest, _installationId, LicenseProtocol.CompressPublicKey(publicKey)));
        return new DeviceIdentity(publicKeyDigest, fingerprintDigest, code);
    }

    private sealed record DeviceIdentity(byte[] PublicKeyDigest, byte[] FingerprintDigest, string ApplicationCode);
}
