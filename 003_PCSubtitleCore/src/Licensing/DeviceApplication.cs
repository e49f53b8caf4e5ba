/*
 * Record bundling a device's version, key and fingerprint digests, installation ID and compressed
 * public key.
 */
namespace PCSubtitle.Core.Licensing;

public sealed record DeviceApplication(
    byte Version,
    byte[] DevicePublicKeyDigest,
    byte[] DeviceFingerprintDigest,
    Guid InstallationId,
    byte[] CompressedDevicePublicKey);
