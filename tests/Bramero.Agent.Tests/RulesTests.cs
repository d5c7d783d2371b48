/*
 * Checks rules that need no server: how RetryPolicy maps error codes to actions and bounds its
 * waits, log redaction, DeviceKey signing, protocol decoding and formatting, update manifest
 * checks, and FileStateStore persistence. Each test builds its own inputs and runs outside the
 * stub collection.
 */
using Bramero.Agent.Client;
using Bramero.Agent.Core;
using Bramero.Agent.Protocol;

namespace Bramero.Agent.Tests;

public sealed class RulesTests
{
    [Fact]
    public void RetryPolicy_ClassifiesEachCodeAndBoundsItsWaits()
    {
        Assert.Equal(FailureAction.WipeAndStop, RetryPolicy.Classify(AgentErrorCode.DeviceRevoked));
        Assert.Equal(FailureAction.Relink, RetryPolicy.Classify(AgentErrorCode.InvalidSignature));
        Assert.Equal(FailureAction.WaitRateLimit, RetryPolicy.Classify(AgentErrorCode.RateLimited));
        Assert.Equal(FailureAction.Backoff, RetryPolicy.Classify(AgentErrorCode.Transport));
        Assert.Equal(FailureAction.Stop, RetryPolicy.Classify(AgentErrorCode.UnknownDevice));
        // Attempts 0, 3 and 50 cover small, middle and very large counts; even at 50 the wait must
        // stay between Min and Max, so its growth has to be capped.
        foreach (var attempt in new[] { 0, 3, 50 })
        {
            var wait = RetryPolicy.Backoff(attempt);
            Assert.InRange(wait, RetryPolicy.Min, RetryPolicy.Max);
        }
        // Even for attempt 0 the heartbeat delay is at least five seconds.
        Assert.True(RetryPolicy.HeartbeatDelay(0) >= TimeSpan.FromSeconds(5));
    }

    [Fact]
    public void Redact_RemovesSecretsAndKeepsFingerprints()
    {
        var key = DeviceKey.Generate();
        // One line mixes a public key, signature and nonce headers in both "Name: value" and
        // "Name=value" forms, an enrollment code, a fingerprint and plain text; only the
        // fingerprint and the plain text may survive.
        var line = $"key {key.PublicKeyBase64} X-Bramero-Signature: abc X-Bramero-Nonce=xyz code K7QP-9MZ4 fp {key.Fingerprint} hola";
        var redacted = RedactingLog.Redact(line);
        Assert.DoesNotContain(key.PublicKeyBase64, redacted);
        Assert.DoesNotContain("abc", redacted);
        Assert.DoesNotContain("xyz", redacted);
        Assert.DoesNotContain("K7QP-9MZ4", redacted);
        Assert.Contains(key.Fingerprint, redacted);
        Assert.Contains("hola", redacted);
    }

    [Fact]
    public void DeviceKey_SignatureVerifiesOnlyForItsMessageAndKey()
    {
        using var key = DeviceKey.Generate();
        using var other = DeviceKey.Generate();
        var sig = key.SignBase64("mensaje");
        Assert.True(DeviceKey.Verify(key.PublicKeyBase64, sig, "mensaje"));
        Assert.False(DeviceKey.Verify(key.PublicKeyBase64, sig, "mensaje2"));
        Assert.False(DeviceKey.Verify(other.PublicKeyBase64, sig, "mensaje"));
        // Rebuilding from the exported seed gives the same public key, so the seed alone is enough
        // to restore a key.
        using var again = DeviceKey.FromSeed(key.ExportSeed());
        Assert.Equal(key.PublicKeyBase64, again.PublicKeyBase64);
    }

    [Fact]
    public void Protocol_RefusesMalformedKeysAndShapesFingerprintsAndCodes()
    {
        // A short input and a 31-byte encoding with a character appended are both refused with
        // FormatException.
        Assert.Throws<FormatException>(() => BrameroProtocol.DecodePublicKey("QUJD"));
        Assert.Throws<FormatException>(() => BrameroProtocol.DecodePublicKey(Convert.ToBase64String(new byte[31]) + "A"));
        // A fingerprint is eight groups of four uppercase hex digits joined by colons.
        Assert.Matches("^([0-9A-F]{4}:){7}[0-9A-F]{4}$", BrameroProtocol.Fingerprint(new byte[32]));
        // Normalizing trims the spaces, drops the dash and uppercases: " k7qp-9mz4 " becomes
        // K7QP9MZ4.
        Assert.Equal("K7QP9MZ4", BrameroProtocol.NormalizeEnrollmentCode(" k7qp-9mz4 "));
    }

    [Fact]
    public void UpdateService_AcceptsOnlyCredibleNewerManifests()
    {
        var baseUrl = new Uri("https://bramero.test");
        var hash = new string('a', 64);
        // Manifest builds version 1.2.0 with a 64-character hash and a size of 10 bytes unless a
        // test overrides them.
        UpdateManifest Manifest(string url, string sha = "", long size = 10) => new("1.2.0", url, sha == "" ? hash : sha, size);
        // Valid means https on the base URL's host, a well-formed hash and a size within MaxBytes;
        // plain http, another host, a malformed hash or one byte over MaxBytes each fail.
        Assert.True(UpdateService.IsValid(Manifest("https://bramero.test/setup.exe"), baseUrl));
        Assert.False(UpdateService.IsValid(Manifest("http://bramero.test/setup.exe"), baseUrl));
        Assert.False(UpdateService.IsValid(Manifest("https://other.test/setup.exe"), baseUrl));
        Assert.False(UpdateService.IsValid(Manifest("https://bramero.test/setup.exe", "xyz"), baseUrl));
        Assert.False(UpdateService.IsValid(Manifest("https://bramero.test/setup.exe", size: UpdateService.MaxBytes + 1), baseUrl));
        // Versions compare numerically part by part, so 1.10 is newer than 1.9, unlike a string
        // comparison.
        Assert.True(UpdateService.IsNewer("1.10", "1.9"));
        Assert.False(UpdateService.IsNewer("1.9", "1.10"));

        var file = Path.GetTempFileName();
        File.WriteAllText(file, "instalador");
        // The expected hash is given in uppercase, so the match ignores case.
        Assert.True(UpdateService.HashMatches(file, BrameroProtocol.Sha256Hex("instalador"u8).ToUpperInvariant()));
        Assert.False(UpdateService.HashMatches(file, hash));
        File.Delete(file);
    }

    [Fact]
    public void FileStateStore_RoundTripsAndDeletes()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "state.json");
        var store = new FileStateStore(path);
        // The loaded state must equal what was saved, the timestamp included.
        var state = new AgentState { DeviceId = "dev-1", Fingerprint = "AB", KeyCreatedAt = DateTimeOffset.UnixEpoch };
        store.Save(state);
        Assert.Equal(state, new FileStateStore(path).Load());
        store.Delete();
        // After Delete, Load gives a default AgentState instead of failing on the missing file.
        Assert.Equal(new AgentState(), store.Load());
    }
}
