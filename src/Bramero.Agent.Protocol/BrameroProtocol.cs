namespace Bramero.Agent.Protocol;

using System;
using System.Linq;
using System.Text;
using NSec.Cryptography;

/// <summary>Shared Bramero transport primitives: signing/verification and framing.</summary>
public static class BrameroProtocol
{
    public const string Version = "BRAMERO1";
    public const string PathPrefix = "/api/public/agent/";
    public const int MaxBodyBytes = 4096;
    public const int MaxScreenSignalBodyBytes = 20000;
    public const int DefaultHeartbeatIntervalSeconds = 30;
    public static readonly TimeSpan MaxClockSkew = TimeSpan.FromSeconds(60);

    /// Lowercase SHA-256 hex of <paramref name="data"/>.
    public static string Sha256Hex(ReadOnlySpan<byte> data) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data)).ToLowerInvariant();

    /// Device fingerprint: SHA-256 of the raw key, first 16 bytes, colon groups.
    public static string Fingerprint(ReadOnlySpan<byte> rawPublicKey)
    {
        // 32 bytes is the raw Ed25519 public key size.
        if (rawPublicKey.Length != 32)
        {
            throw new ArgumentException("Ed25519 public key must be 32 bytes.", nameof(rawPublicKey));
        }
        var hash = System.Security.Cryptography.SHA256.HashData(rawPublicKey);
        var hex = Convert.ToHexString(hash[..16]);
        // 16 hash bytes give 32 uppercase hex characters, split into 8 groups of 4:
        // "XXXX:XXXX:…:XXXX".
        return string.Join(':', Enumerable.Range(0, 8).Select(i => hex.Substring(i * 4, 4)));
    }

    /// <summary>Fingerprint of a base64 public key; throws FormatException if not a valid key.</summary>
    public static string Fingerprint(string publicKeyBase64) => Fingerprint(DecodePublicKey(publicKeyBase64));

    /// Canonical request string for per-request signing.
    public static string CanonicalRequest(
        string method, string path, string timestamp, string nonce, ReadOnlySpan<byte> body) =>
        string.Join('\n', Version, method.ToUpperInvariant(), path, timestamp, nonce, Sha256Hex(body));

    /// Statement signed by the OLD key for zero-touch rotation.
    public static string RotationStatement(string deviceId, string newPublicKeyBase64) =>
        $"{Version}-ROTATE\n{deviceId}\n{newPublicKeyBase64}";

    /// <summary>
    /// Encoding throws on lone surrogates instead of substituting, so signer and verifier never
    /// hash a silently altered text.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, throwOnInvalidBytes: true);

    public static byte[] Utf8Bytes(string s) => Utf8.GetBytes(s);

    /// 13-digit unix-ms string.
    public static string Timestamp(long unixMs) =>
        unixMs.ToString(System.Globalization.CultureInfo.InvariantCulture).Length == 13
            ? unixMs.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : throw new ArgumentOutOfRangeException(nameof(unixMs), "Timestamp must have 13 digits.");

    /// Fresh 144-bit nonce, base64url without padding.
    public static string NewNonce()
    {
        // 18 bytes is 144 bits. That gives 24 base64 characters with no '=' padding, because 18 is
        // a multiple of 3.
        Span<byte> b = stackalloc byte[18];
        System.Security.Cryptography.RandomNumberGenerator.Fill(b);
        // Mapping '+' and '/' to '-' and '_' yields base64url. A 24-character nonce is inside the
        // 16–64 range that IsValidNonce accepts.
        return Convert.ToBase64String(b)
            .Replace('+', '-').Replace('/', '_');
    }

    public static bool IsValidNonce(string n) =>
        n.Length is >= 16 and <= 64 && n.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    public static string EncodePublicKey(ReadOnlySpan<byte> raw)
    {
        if (raw.Length != 32)
        {
            throw new ArgumentException("Ed25519 public key must be 32 bytes.", nameof(raw));
        }
        return Convert.ToBase64String(raw);
    }

    /// Standard base64 of exactly 32 bytes; rejects anything else.
    public static byte[] DecodePublicKey(string b64)
    {
        // 32 bytes encode to 44 characters ending in exactly one '='. A second '=' before it means
        // fewer bytes.
        if (b64.Length != 44 || b64[^1] != '=' || b64[^2] == '=')
        {
            throw new FormatException("Public key must be 44-char standard base64.");
        }
        var raw = Convert.FromBase64String(b64);
        if (raw.Length != 32)
        {
            throw new FormatException("Public key must decode to 32 bytes.");
        }
        return raw;
    }

    /// Canonical form of a user-typed enrollment code: A-Z/0-9 only, uppercased.
    public static string NormalizeEnrollmentCode(string code) =>
        new(code.Where(char.IsAsciiLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
}

/// <summary>Ed25519 device keypair backed by an extractable NSec key.</summary>
public sealed class DeviceKey : IDisposable
{
    private readonly Key _key;
    private static readonly SignatureAlgorithm Alg = SignatureAlgorithm.Ed25519;

    private DeviceKey(Key key)
    {
        _key = key;
        RawPublicKey = key.PublicKey.Export(KeyBlobFormat.RawPublicKey);
        PublicKeyBase64 = BrameroProtocol.EncodePublicKey(RawPublicKey);
        Fingerprint = BrameroProtocol.Fingerprint(RawPublicKey);
    }

    /// <summary>
    /// Plaintext export must be allowed, or ExportSeed could not export the private key.
    /// </summary>
    private static KeyCreationParameters Exportable =>
        new() { ExportPolicy = KeyExportPolicies.AllowPlaintextExport };

    public static DeviceKey Generate() => new(Key.Create(Alg, Exportable));

    /// Import a 32-byte RFC 8032 seed.
    public static DeviceKey FromSeed(ReadOnlySpan<byte> seed)
    {
        if (seed.Length != 32)
        {
            throw new ArgumentException("Ed25519 seed must be 32 bytes.", nameof(seed));
        }
        return new(Key.Import(Alg, seed, KeyBlobFormat.RawPrivateKey, Exportable));
    }

    public byte[] RawPublicKey { get; }
    public string PublicKeyBase64 { get; }
    public string Fingerprint { get; }

    /// <summary>RFC 8032 seed for durable storage.</summary>
    public byte[] ExportSeed() => _key.Export(KeyBlobFormat.RawPrivateKey);

    public byte[] Sign(ReadOnlySpan<byte> message) => Alg.Sign(_key, message);

    public string SignBase64(string message) =>
        Convert.ToBase64String(Sign(BrameroProtocol.Utf8Bytes(message)));

    /// <summary>Verify a base64 signature over a UTF-8 message; false on malformed input or a bad signature.</summary>
    public static bool Verify(string publicKeyBase64, string signatureBase64, string message)
    {
        // Both key decoding and signature decoding throw FormatException, which turns malformed
        // input into false.
        try
        {
            var pub = NSec.Cryptography.PublicKey.Import(
                Alg, BrameroProtocol.DecodePublicKey(publicKeyBase64), KeyBlobFormat.RawPublicKey);
            return Alg.Verify(pub, BrameroProtocol.Utf8Bytes(message), Convert.FromBase64String(signatureBase64));
        }
        catch (FormatException)
        {
            return false;
        }
    }

    public void Dispose() => _key.Dispose();
}
