/*
 * Encodes and decodes the two text codes of a device-licensing exchange: a request code carrying a
 * device's key digests, installation ID and compressed public key, and an activation code carrying
 * entitlement fields plus a 64-byte signature. Each code is a fixed prefix, a dot, and base64url
 * of a fixed-length big-endian binary layout whose 4-byte checksum is taken from the SHA-256 of
 * the bytes before it. Encoders validate field sizes and throw ArgumentException. Decoders run
 * through DecodeChecked for length and checksum and wrap format, stream and, for requests, crypto
 * failures in LicenseCodeFormatException.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Numerics;

namespace PCSubtitle.Core.Licensing;

public sealed record LicenseEntitlement(
    byte Version,
    byte[] DevicePublicKeyDigest,
    byte[] DeviceFingerprintDigest,
    DateOnly EffectiveDate,
    DateOnly ExpiryDate,
    LicensedFeature Features,
    LicensedLanguage Languages,
    uint IssueSequence,
    byte[] Signature);

public sealed class LicenseCodeFormatException(string message, Exception? innerException = null) : Exception(message, innerException);

public static class LicenseProtocol
{
    public const byte CurrentVersion = 2;
    public const string ProductCode = "PC-SUBTITLE";
    public const string RequestPrefix = "REQ2";
    public const string ActivationPrefix = "ACT2";
    /// <summary>
    /// Dates are stored as a ushort day count from this epoch, so encodable dates span 65,535 days
    /// after it.
    /// </summary>
    private static readonly DateOnly Epoch = new(2020, 1, 1);
    /// <summary>
    /// Request layout: version 1 + public key digest 32 + fingerprint digest 32 + installation GUID
    /// 16 + compressed key 33 = 114 bytes, then a 4-byte checksum.
    /// </summary>
    private const int RequestPayloadLength = 114;
    /// <summary>
    /// Entitlement layout: version 1 + two digests 64 + two dates 4 + features 2 + languages 1 +
    /// issue sequence 4 = 76 bytes; an activation code adds the 4-byte checksum and 64-byte
    /// signature for 144.
    /// </summary>
    private const int ActivationUnsignedLength = 76;

    public static string EncodeApplication(DeviceApplication application)
    {
        if (application.Version != CurrentVersion) throw new ArgumentException("Unsupported application version.");
        using var stream = new MemoryStream(RequestPayloadLength + 4);
        stream.WriteByte(application.Version);
        WriteFixed(stream, application.DevicePublicKeyDigest, 32);
        WriteFixed(stream, application.DeviceFingerprintDigest, 32);
        // Guid.ToByteArray gives 16 bytes, which DecodeApplication reads back with the Guid
        // byte-array constructor.
        stream.Write(application.InstallationId.ToByteArray());
        WriteFixed(stream, application.CompressedDevicePublicKey, 33);
        AppendChecksum(stream);
        return RequestPrefix + "." + Base64Url.Encode(stream.ToArray());
    }

    public static DeviceApplication DecodeApplication(string code)
    {
        try
        {
            using var stream = new MemoryStream(DecodeChecked(code, RequestPrefix, RequestPayloadLength + 4), false);
            var version = ReadByte(stream);
            var publicKeyDigest = ReadFixed(stream, 32);
            var fingerprintDigest = ReadFixed(stream, 32);
            var installationId = new Guid(ReadFixed(stream, 16));
            var compressed = ReadFixed(stream, 33);
            // The compressed key is expanded and re-exported, and its SHA-256 must equal the
            // transmitted digest, so a code whose digest and key disagree is rejected.
            using var publicKey = ImportCompressedPublicKey(compressed);
            if (!CryptographicOperations.FixedTimeEquals(publicKeyDigest, ComputeDigest(publicKey.ExportSubjectPublicKeyInfo())))
                throw new InvalidDataException("Public key digest does not match.");
            return new DeviceApplication(version, publicKeyDigest, fingerprintDigest, installationId, compressed);
        }
        catch (Exception exception) when (exception is FormatException or InvalidDataException or EndOfStreamException or CryptographicException)
        {
            throw new LicenseCodeFormatException("Device application code is invalid.", exception);
        }
    }

    public static byte[] BuildUnsignedEntitlement(LicenseEntitlement entitlement)
    {
        if (entitlement.Version != CurrentVersion) throw new ArgumentException("Unsupported entitlement version.");
        using var stream = new MemoryStream(ActivationUnsignedLength);
        stream.WriteByte(entitlement.Version);
        WriteFixed(stream, entitlement.DevicePublicKeyDigest, 32);
        WriteFixed(stream, entitlement.DeviceFingerprintDigest, 32);
        WriteUInt16(stream, ToEpochDays(entitlement.EffectiveDate));
        WriteUInt16(stream, ToEpochDays(entitlement.ExpiryDate));
        // Features are cast to 16 bits and Languages to 8 bits; flag bits above those widths are
        // not encoded.
        WriteUInt16(stream, (ushort)entitlement.Features);
        stream.WriteByte((byte)entitlement.Languages);
        WriteUInt32(stream, entitlement.IssueSequence);
        return stream.ToArray();
    }

    public static string EncodeActivation(LicenseEntitlement entitlement)
    {
        if (entitlement.Signature.Length != 64) throw new ArgumentException("P-256 P1363 signature must be 64 bytes.");
        using var stream = new MemoryStream(ActivationUnsignedLength + 4 + 64);
        // The checksum covers only the unsigned entitlement; the signature is written after it,
        // outside the checksum.
        stream.Write(BuildUnsignedEntitlement(entitlement));
        AppendChecksum(stream);
        stream.Write(entitlement.Signature);
        return ActivationPrefix + "." + Base64Url.Encode(stream.ToArray());
    }

    public static LicenseEntitlement DecodeActivation(string code)
    {
        try
        {
            // Passing 64 trailing bytes makes DecodeChecked checksum bytes 0 to 75 and compare
            // them against bytes 76 to 79, leaving the signature at 80 to 143.
            using var stream = new MemoryStream(DecodeChecked(code, ActivationPrefix, ActivationUnsignedLength + 4 + 64, 64), false);
            var version = ReadByte(stream);
            var publicKeyDigest = ReadFixed(stream, 32);
            var fingerprintDigest = ReadFixed(stream, 32);
            var effective = FromEpochDays(ReadUInt16(stream));
            var expiry = FromEpochDays(ReadUInt16(stream));
            var features = (LicensedFeature)ReadUInt16(stream);
            var languages = (LicensedLanguage)ReadByte(stream);
            var issueSequence = ReadUInt32(stream);
            // Skips the 4 checksum bytes already verified in DecodeChecked.
            _ = ReadFixed(stream, 4);
            var signature = ReadFixed(stream, 64);
            return new LicenseEntitlement(version, publicKeyDigest, fingerprintDigest, effective, expiry, features, languages, issueSequence, signature);
        }
        catch (Exception exception) when (exception is FormatException or InvalidDataException or EndOfStreamException)
        {
            throw new LicenseCodeFormatException("Activation code is invalid.", exception);
        }
    }

    public static string Normalize(string code, string prefix)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        // All whitespace, including line breaks inside a pasted code, is removed before the prefix
        // check.
        var filtered = new string(code.Where(character => !char.IsWhiteSpace(character)).ToArray());
        // The prefix is matched case-insensitively and rewritten in canonical case, so "act2. Ab
        // c" normalizes to "ACT2.Abc".
        if (!filtered.StartsWith(prefix + ".", StringComparison.OrdinalIgnoreCase)) throw new FormatException("Code prefix is invalid.");
        return prefix + "." + filtered[(prefix.Length + 1)..];
    }

    /// <summary>
    /// Hashes the normalized text, so whitespace and prefix case don't change the digest;
    /// Convert.ToHexString yields uppercase hex.
    /// </summary>
    public static string ComputeCodeDigest(string code, string prefix) => Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(Normalize(code, prefix))));
    public static byte[] ComputeDigest(ReadOnlySpan<byte> value) => SHA256.HashData(value);

    public static byte[] CompressPublicKey(ReadOnlySpan<byte> subjectPublicKeyInfo)
    {
        using var ec = ECDsa.Create();
        ec.ImportSubjectPublicKeyInfo(subjectPublicKeyInfo, out _);
        var parameters = ec.ExportParameters(false);
        var result = new byte[33];
        // The leading byte records Y's parity, 2 for even and 3 for odd, followed by the X
        // coordinate.
        result[0] = (byte)((parameters.Q.Y[^1] & 1) == 0 ? 2 : 3);
        parameters.Q.X.CopyTo(result, 1);
        return result;
    }

    private static ECDsa ImportCompressedPublicKey(byte[] compressed)
    {
        // Only a 33-byte value with a 2 or 3 prefix byte is accepted.
        if (compressed.Length != 33 || compressed[0] is not (2 or 3)) throw new InvalidDataException("Compressed key is invalid.");
        var p = BigInteger.Parse("00FFFFFFFF00000001000000000000000000000000FFFFFFFFFFFFFFFFFFFFFFFF", System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
        var xNumber = new BigInteger(compressed.AsSpan(1), true, true);
        // Computes the right side of the curve equation x³ − 3x + b modulo p, with b the second
        // parsed constant.
        var y2 = (BigInteger.ModPow(xNumber, 3, p) - 3 * xNumber + p + BigInteger.Parse("05AC635D8AA3A93E7B3EBBD55769886BC651D06B0CC53B0F63BCE3C3E27D2604B", System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture)) % p;
        // Raising to (p + 1) / 4 gives a square root modulo p when p is congruent to 3 mod 4; the
        // other root is p minus it.
        var yNumber = BigInteger.ModPow(y2, (p + 1) / 4, p);
        var expectedParity = compressed[0] == 2 ? 0 : 1;
        // Keeps the root whose parity matches the prefix byte, otherwise switches to the other
        // root.
        if ((yNumber.IsEven ? 0 : 1) != expectedParity) yNumber = p - yNumber;
        var xBytes = xNumber.ToByteArray(true, true);
        var yBytes = yNumber.ToByteArray(true, true);
        var x = new byte[32];
        var y = new byte[32];
        // ToByteArray drops leading zeros, so short values are right-aligned into 32 bytes; a
        // 31-byte X lands at offset 1.
        xBytes.CopyTo(x.AsSpan(32 - xBytes.Length));
        yBytes.CopyTo(y.AsSpan(32 - yBytes.Length));
        return ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new() { X = x, Y = y } });
    }

    private static byte[] DecodeChecked(string code, string prefix, int totalLength, int trailingUnsignedBytes = 0)
    {
        var bytes = Base64Url.Decode(Normalize(code, prefix)[(prefix.Length + 1)..]);
        if (bytes.Length != totalLength) throw new InvalidDataException("Code length is invalid.");
        // Example: a 144-byte activation with 64 trailing bytes gives unsignedLength 76; a
        // 118-byte request gives 114.
        var unsignedLength = bytes.Length - 4 - trailingUnsignedBytes;
        var hash = SHA256.HashData(bytes.AsSpan(0, unsignedLength));
        // Compares the stored 4 bytes with the first 4 bytes of the SHA-256, in fixed time.
        if (!CryptographicOperations.FixedTimeEquals(bytes.AsSpan(unsignedLength, 4), hash.AsSpan(0, 4))) throw new InvalidDataException("Code checksum is invalid.");
        return bytes;
    }

    /// <summary>
    /// The checked cast throws OverflowException for dates before the epoch or more than 65,535
    /// days after it.
    /// </summary>
    private static ushort ToEpochDays(DateOnly date) => checked((ushort)(date.DayNumber - Epoch.DayNumber));
    private static DateOnly FromEpochDays(ushort days) => Epoch.AddDays(days);
    private static void AppendChecksum(MemoryStream stream)
    {
        // GetBuffer can be longer than the written data, so only the first Length bytes are
        // hashed.
        var hash = SHA256.HashData(stream.GetBuffer().AsSpan(0, checked((int)stream.Length)));
        stream.Write(hash, 0, 4);
    }
    /// <summary>
    /// Stream.ReadByte returns -1 at end of stream, which becomes EndOfStreamException for the
    /// decoders to wrap.
    /// </summary>
    private static byte ReadByte(Stream stream) => stream.ReadByte() is >= 0 and var value ? (byte)value : throw new EndOfStreamException();
    private static void WriteFixed(Stream stream, byte[] value, int size) { if (value.Length != size) throw new ArgumentException($"Value must be {size} bytes."); stream.Write(value); }
    /// <summary>
    /// ReadExactly throws EndOfStreamException when fewer bytes remain.
    /// </summary>
    private static byte[] ReadFixed(Stream stream, int size) { var value = new byte[size]; stream.ReadExactly(value); return value; }
    private static void WriteUInt16(Stream stream, ushort value) { Span<byte> bytes = stackalloc byte[2]; BinaryPrimitives.WriteUInt16BigEndian(bytes, value); stream.Write(bytes); }
    private static ushort ReadUInt16(Stream stream) => BinaryPrimitives.ReadUInt16BigEndian(ReadFixed(stream, 2));
    private static void WriteUInt32(Stream stream, uint value) { Span<byte> bytes = stackalloc byte[4]; BinaryPrimitives.WriteUInt32BigEndian(bytes, value); stream.Write(bytes); }
    private static uint ReadUInt32(Stream stream) => BinaryPrimitives.ReadUInt32BigEndian(ReadFixed(stream, 4));
}

public static class Base64Url
{
    /// <summary>
    /// Standard base64 with padding removed and '+' and '/' replaced by '-' and '_'.
    /// </summary>
    public static string Encode(ReadOnlySpan<byte> data) => Convert.ToBase64String(data, Base64FormattingOptions.None).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    public static byte[] Decode(string text)
    {
        // Rejects anything other than ASCII letters, digits, '-' and '_', including '=' padding.
        if (text.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not ('-' or '_'))) throw new FormatException("Code contains an invalid character.");
        var base64 = text.Replace('-', '+').Replace('_', '/');
        // Restores padding: a 6-character input gets two '=', an 8-character one none; a length
        // with remainder 1 gets three and is rejected by Convert.FromBase64String with
        // FormatException.
        base64 += new string('=', (4 - base64.Length % 4) % 4);
        return Convert.FromBase64String(base64);
    }
}
