/*
 * Exercises the two text codes used for licensing: a device application (REQ2.) built from a fresh
 * P-256 key, and a signed activation (ACT2.) built from an entitlement. Both are Base64Url
 * payloads behind a five-character prefix. The tests decode the payload bytes to damage them, then
 * check which changes DecodeApplication and DecodeActivation refuse.
 */
using System.Security.Cryptography;
using PCSubtitle.Core.Licensing;

namespace PCSubtitle.Tests.Core;

public sealed class LicenseProtocolTests
{
    [Fact]
    public void DeviceApplicationCodeRoundTripsForBothKeyParities()
    {
        // The first byte of a compressed EC point records the parity of its Y coordinate. The loop
        // therefore makes new random keys until both values of that byte have been seen and each
        // has round-tripped.
        var prefixes = new HashSet<byte>();
        while (prefixes.Count < 2)
        {
            var application = CreateApplication(out var compressed);
            prefixes.Add(compressed[0]);

            var code = LicenseProtocol.EncodeApplication(application);
            Assert.StartsWith("REQ2.", code);
            // Pasted codes may be wrapped, spaced and lower-cased in the prefix.
            var pasted = "  req2." + code[5..20] + "\r\n " + code[20..];
            // code[5..20] holds the first 15 characters after the prefix; the rest of the code
            // follows a CRLF and a space.
            var decoded = LicenseProtocol.DecodeApplication(pasted);

            Assert.Equal(application.Version, decoded.Version);
            Assert.Equal(application.DevicePublicKeyDigest, decoded.DevicePublicKeyDigest);
            Assert.Equal(application.DeviceFingerprintDigest, decoded.DeviceFingerprintDigest);
            Assert.Equal(application.InstallationId, decoded.InstallationId);
            Assert.Equal(compressed, decoded.CompressedDevicePublicKey);
            // Equal digests show that ComputeCodeDigest works on the normalized code, not on the
            // raw pasted text.
            Assert.Equal(LicenseProtocol.ComputeCodeDigest(code, "REQ2"), LicenseProtocol.ComputeCodeDigest(pasted, "REQ2"));
        }
    }

    [Fact]
    public void DeviceApplicationCodeRejectsDamagedOrForeignCodes()
    {
        var application = CreateApplication(out _);
        var code = LicenseProtocol.EncodeApplication(application);
        var bytes = Base64Url.Decode(code[5..]);

        var flipped = (byte[])bytes.Clone();
        // One flipped bit at offset 40, a payload one byte short, the other prefix and an appended
        // padding character must each be refused.
        flipped[40] ^= 0x01;
        Assert.Throws<LicenseCodeFormatException>(() => LicenseProtocol.DecodeApplication("REQ2." + Base64Url.Encode(flipped)));
        Assert.Throws<LicenseCodeFormatException>(() => LicenseProtocol.DecodeApplication("REQ2." + Base64Url.Encode(bytes[..^1])));
        Assert.Throws<LicenseCodeFormatException>(() => LicenseProtocol.DecodeApplication("ACT2." + code[5..]));
        Assert.Throws<LicenseCodeFormatException>(() => LicenseProtocol.DecodeApplication(code + "="));
        // A well-formed code whose digest does not belong to its key is refused too.
        var foreign = LicenseProtocol.EncodeApplication(application with { DevicePublicKeyDigest = new byte[32] });
        Assert.Throws<LicenseCodeFormatException>(() => LicenseProtocol.DecodeApplication(foreign));
        // Version 1 and a 31-byte fingerprint digest are refused at encoding time, before any code
        // is produced.
        Assert.Throws<ArgumentException>(() => LicenseProtocol.EncodeApplication(application with { Version = 1 }));
        Assert.Throws<ArgumentException>(() => LicenseProtocol.EncodeApplication(application with { DeviceFingerprintDigest = new byte[31] }));
    }

    [Fact]
    public void ActivationCodeRoundTripsAndChecksOnlyTheUnsignedPart()
    {
        var entitlement = new LicenseEntitlement(
            LicenseProtocol.CurrentVersion,
            Filled(32, 0x11),
            Filled(32, 0x22),
            new DateOnly(2025, 1, 1),
            new DateOnly(2026, 1, 1),
            (LicensedFeature)0x8001,
            LicensedLanguage.ChineseEnglish | LicensedLanguage.German,
            7,
            Filled(64, 0x5A));

        var unsigned = LicenseProtocol.BuildUnsignedEntitlement(entitlement);
        // Worked bytes: 2025-01-01 is 1827 days after 2020-01-01, which is 0x0723. 2026-01-01 is
        // 2192 days, which is 0x0890. Features 0x8001 give 0x80 0x01.
        Assert.Equal(76, unsigned.Length);
        // Days since 2020-01-01 and the 16-bit features, big-endian, then the 8-bit languages.
        Assert.Equal(new byte[] { 0x07, 0x23, 0x08, 0x90, 0x80, 0x01, 0x07 }, unsigned[65..72]);

        var code = LicenseProtocol.EncodeActivation(entitlement);
        Assert.StartsWith("ACT2.", code);
        var decoded = LicenseProtocol.DecodeActivation(code);
        Assert.Equal((entitlement.EffectiveDate, entitlement.ExpiryDate, entitlement.Features, entitlement.Languages, entitlement.IssueSequence),
            (decoded.EffectiveDate, decoded.ExpiryDate, decoded.Features, decoded.Languages, decoded.IssueSequence));
        Assert.Equal(entitlement.DeviceFingerprintDigest, decoded.DeviceFingerprintDigest);
        Assert.Equal(entitlement.Signature, decoded.Signature);

        var bytes = Base64Url.Decode(code[5..]);
        var signatureChanged = (byte[])bytes.Clone();
        signatureChanged[^1] ^= 0xFF;
        // The signature is 64 bytes of 0x5A, so flipping every bit of its last byte gives 0xA5;
        // decoding still accepts the code and hands back the altered signature.
        Assert.Equal(0xA5, LicenseProtocol.DecodeActivation("ACT2." + Base64Url.Encode(signatureChanged)).Signature[^1]);
        var unsignedChanged = (byte[])bytes.Clone();
        // A bit changed at offset 70, unlike the signature change above, makes decoding throw.
        unsignedChanged[70] ^= 0x02;
        Assert.Throws<LicenseCodeFormatException>(() => LicenseProtocol.DecodeActivation("ACT2." + Base64Url.Encode(unsignedChanged)));
        Assert.Throws<LicenseCodeFormatException>(() => LicenseProtocol.DecodeActivation("REQ2." + code[5..]));
        Assert.Throws<ArgumentException>(() => LicenseProtocol.EncodeActivation(entitlement with { Signature = new byte[63] }));
        // 2019-12-31 is one day before the 2020-01-01 base, so its day count is negative and does
        // not fit the field.
        Assert.Throws<OverflowException>(() => LicenseProtocol.BuildUnsignedEntitlement(entitlement with { EffectiveDate = new DateOnly(2019, 12, 31) }));
    }

    /// <summary>
    /// Builds an application from a fresh P-256 key. The digest covers the exported
    /// SubjectPublicKeyInfo, while the compressed form is handed back so the caller can compare it
    /// after decoding.
    /// </summary>
    private static DeviceApplication CreateApplication(out byte[] compressed)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var publicKey = key.ExportSubjectPublicKeyInfo();
        compressed = LicenseProtocol.CompressPublicKey(publicKey);
        return new DeviceApplication(
            LicenseProtocol.CurrentVersion,
            LicenseProtocol.ComputeDigest(publicKey),
            Filled(32, 0x33),
            Guid.NewGuid(),
            compressed);
    }

    private static byte[] Filled(int length, byte value) => Enumerable.Repeat(value, length).ToArray();
}
