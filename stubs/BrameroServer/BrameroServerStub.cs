// STAND-IN of the Bramero server, for development and tests on this machine only; not the product's server.
// It keeps everything in memory and follows the agent's wire contract (README, "The Bramero server stand-in"):
// the agent side under /api/public/agent/ checks signatures, timestamps and nonces for real; the operator side
// under /stub/ (loopback only, unsigned) does what the web app and the technicians would do.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using Bramero.Agent.Protocol;

namespace Bramero.Stubs;

public sealed class BrameroServerStub
{
    private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(15);
    private const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    private readonly object _lock = new();
    private readonly Dictionary<string, DateTimeOffset> _codes = new();
    private readonly Dictionary<string, Enrollment> _enrollments = new();
    private readonly Dictionary<string, Device> _devices = new();
    private readonly Dictionary<string, Session> _sessions = new();
    private readonly Dictionary<string, DateTimeOffset> _nonces = new();
    private readonly Dictionary<string, Fault> _faults = new();
    private Update? _update;
    private long _signalIds;

    /// <summary>Builds the stand-in on the framework's own server; <c>--cert PATH</c> is where the PEM of its
    /// self-signed localhost certificate is written (default: the temp folder's bramero-stub/localhost.pem).</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var cert = MakeCertificate(builder.Configuration["cert"]
                                   ?? Path.Combine(Path.GetTempPath(), "bramero-stub", "localhost.pem"));
        builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = cert));
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        var app = builder.Build();
        new BrameroServerStub().Map(app);
        return app;
    }

    private static X509Certificate2 MakeCertificate(string pemPath)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        request.CertificateExtensions.Add(san.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(
            new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(30));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(pemPath))!);
        File.WriteAllText(pemPath, cert.ExportCertificatePem());
        return cert;
    }

    private void Map(WebApplication app)
    {
        app.MapPost(BrameroProtocol.PathPrefix + "{**action}", AgentAsync);
        app.MapGet("/api/public/windows-update", (HttpRequest req) =>
        {
            lock (_lock)
            {
                return _update is null
                    ? Results.Text("null", "application/json")
                    : Results.Json(new
                    {
                        _update.Version,
                        Url = $"https://{req.Host}/updates/{_update.Version}",
                        _update.Sha256,
                        _update.Size,
                    });
            }
        });
        app.MapGet("/updates/{version}", (string version) =>
        {
            lock (_lock)
                return _update?.Version == version ? Results.File(_update.Path, "application/octet-stream") : Results.NotFound();
        });

        var op = app.MapGroup("/stub").AddEndpointFilter(async (ctx, next) =>
            ctx.HttpContext.Connection.RemoteIpAddress is { } ip && IPAddress.IsLoopback(ip)
                ? await next(ctx) : Results.StatusCode(403));
        op.MapPost("/codes", () => Locked(() =>
        {
            var code = new string(RandomNumberGenerator.GetItems<char>(CodeAlphabet, 8)).Insert(4, "-");
            var expiresAt = DateTimeOffset.UtcNow + CodeLifetime;
            _codes[BrameroProtocol.NormalizeEnrollmentCode(code)] = expiresAt;
            return Results.Json(new { Code = code, ExpiresAt = expiresAt });
        }));
        op.MapGet("/enrollments", () => Locked(() => Results.Json(_enrollments.Values.ToList())));
        op.MapPost("/enrollments/{id}/approve", (string id) => Decide(id, approve: true));
        op.MapPost("/enrollments/{id}/reject", (string id) => Decide(id, approve: false));
        op.MapGet("/devices", () => Locked(() => Results.Json(_devices.Values.ToList())));
        op.MapPost("/devices/{id}/revoke", (string id) => Locked(() =>
        {
            if (!_devices.TryGetValue(id, out var device)) return Error("unknown_device");
            device.Revoked = true;
            return Results.Json(device);
        }));
        op.MapPost("/sessions", (Session s) => Locked(() =>
        {
            if (!_devices.ContainsKey(s.DeviceId)) return Error("unknown_device");
            s.SessionId = NewId("ses");
            _sessions[s.SessionId] = s;
            return Results.Json(s);
        }));
        op.MapPost("/sessions/{id}/signals", (string id, Signal signal) => Locked(() =>
        {
            if (!_sessions.TryGetValue(id, out var s)) return Error("not_found");
            if (signal.Kind is not ("offer" or "bye")) return Error("invalid_request");
            var added = signal with { Id = ++_signalIds, From = "technician" };
            s.Signals.Add(added);
            return Results.Json(added);
        }));
        op.MapGet("/sessions/{id}/signals", (string id) => Locked(() =>
            _sessions.TryGetValue(id, out var s) ? Results.Json(s.Signals) : Error("not_found")));
        op.MapPost("/sessions/{id}/close", (string id) => Locked(() =>
        {
            if (!_sessions.TryGetValue(id, out var s)) return Error("not_found");
            s.Closed = true;
            return Results.Json(s);
        }));
        op.MapPost("/faults", (Fault fault) => Locked(() =>
        {
            _faults[fault.Action] = fault;
            return Results.Json(fault);
        }));
        op.MapPost("/update", (UpdateRequest u) => Locked(() =>
        {
            if (!File.Exists(u.Path)) return Error("not_found");
            var bytes = File.ReadAllBytes(u.Path);
            _update = new Update(u.Version, Path.GetFullPath(u.Path), BrameroProtocol.Sha256Hex(bytes), bytes.Length);
            return Results.Json(_update);
        }));
    }

    private IResult Locked(Func<IResult> f)
    {
        lock (_lock) return f();
    }

    private IResult Decide(string id, bool approve) => Locked(() =>
    {
        if (!_enrollments.TryGetValue(id, out var e)) return Error("unknown_enrollment");
        Expire(e);
        if (e.State != "claimed") return Error("invalid_request");
        if (approve)
        {
            var device = new Device { Id = NewId("dev"), PublicKey = e.PublicKey, Hostname = e.Hostname, AgentVersion = e.AgentVersion };
            _devices[device.Id] = device;
            e.DeviceId = device.Id;
        }
        e.State = approve ? "approved" : "rejected";
        return Results.Json(e);
    });

    private async Task<IResult> AgentAsync(string action, HttpRequest req)
    {
        var limit = action == "screen/signal" ? BrameroProtocol.MaxScreenSignalBodyBytes : BrameroProtocol.MaxBodyBytes;
        var body = new byte[limit + 1];
        int length = 0, read;
        while (length < body.Length && (read = await req.Body.ReadAsync(body.AsMemory(length))) > 0) length += read;
        if (length > limit) return Error("invalid_request");
        body = body[..length];

        var now = DateTimeOffset.UtcNow;
        string timestamp = req.Headers["X-Bramero-Timestamp"].ToString(), nonce = req.Headers["X-Bramero-Nonce"].ToString();
        var signature = req.Headers["X-Bramero-Signature"].ToString();
        if (!long.TryParse(timestamp, out var ms)
            || Math.Abs(now.ToUnixTimeMilliseconds() - ms) > BrameroProtocol.MaxClockSkew.TotalMilliseconds)
            return Error("stale_timestamp");
        var canonical = BrameroProtocol.CanonicalRequest("POST", req.Path, timestamp, nonce, body);
        try
        {
            using var json = JsonDocument.Parse(body);
            lock (_lock)
            {
                foreach (var old in _nonces.Where(n => now - n.Value > 2 * BrameroProtocol.MaxClockSkew).ToList())
                    _nonces.Remove(old.Key);
                if (!BrameroProtocol.IsValidNonce(nonce) || !_nonces.TryAdd(nonce, now)) return Error("replayed_nonce");
                var request = new AgentRequest(json.RootElement, key =>
                {
                    if (!DeviceKey.Verify(key, signature, canonical)) throw new Refusal("invalid_signature");
                });
                _faults.Remove(action, out var fault);
                if (fault is { After: false }) return Error(fault.Error);
                var result = Act(action, request, now);
                return fault is null ? result : Error(fault.Error);
            }
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or KeyNotFoundException)
        {
            return Error("invalid_request");
        }
        catch (Refusal r) { return Error(r.Message); }
    }

    private IResult Act(string action, AgentRequest r, DateTimeOffset now)
    {
        switch (action)
        {
            case "enroll":
            {
                var key = r.PublicKey("public_key");
                r.SignedBy(key);
                var code = BrameroProtocol.NormalizeEnrollmentCode(r.Str("code"));
                if (!_codes.Remove(code, out var expiresAt) || expiresAt < now) throw new Refusal("invalid_or_expired_code");
                var e = new Enrollment
                {
                    Id = NewId("enr"), PublicKey = key, Hostname = r.Str("hostname"),
                    AgentVersion = r.Str("agent_version"), ExpiresAt = now + CodeLifetime,
                };
                _enrollments[e.Id] = e;
                return Results.Json(new { EnrollmentId = e.Id, e.Fingerprint, e.ExpiresAt });
            }
            case "register":
            {
                var key = r.PublicKey("public_key");
                r.SignedBy(key);
                var device = new Device { Id = NewId("dev"), PublicKey = key, Hostname = r.Str("hostname"), AgentVersion = r.Str("agent_version") };
                _devices[device.Id] = device;
                return Results.Json(new { DeviceId = device.Id, device.Fingerprint });
            }
            case "enroll-status":
            {
                if (!_enrollments.TryGetValue(r.Str("enrollment_id"), out var e)) throw new Refusal("unknown_enrollment");
                r.SignedBy(e.PublicKey);
                Expire(e);
                return Results.Json(new { e.State, e.DeviceId, HeartbeatIntervalSeconds = BrameroProtocol.DefaultHeartbeatIntervalSeconds });
            }
        }

        if (!_devices.TryGetValue(r.Str("device_id"), out var d)) throw new Refusal("unknown_device");
        if (d.Revoked) throw new Refusal("device_revoked");
        if (action == "rotate-key")
        {
            var next = r.PublicKey("new_public_key");
            if (!DeviceKey.Verify(d.PublicKey, r.Str("rotation_signature"), BrameroProtocol.RotationStatement(d.Id, next)))
                throw new Refusal("invalid_signature");
            r.SignedBy(next);
            d.PublicKey = next;
            return Results.Json(new { d.Fingerprint });
        }
        r.SignedBy(d.PublicKey);
        switch (action)
        {
            case "heartbeat":
                d.AgentVersion = r.Str("agent_version");
                d.LastSeen = now;
                return Results.Json(new
                {
                    ServerTimeMs = now.ToUnixTimeMilliseconds(),
                    HeartbeatIntervalSeconds = BrameroProtocol.DefaultHeartbeatIntervalSeconds,
                });
            case "screen/sessions":
                return Results.Json(new { Sessions = _sessions.Values.Where(s => s.DeviceId == d.Id && !s.Closed).ToList() });
            case "screen/poll":
            {
                var after = r.Json.GetProperty("after").GetInt64();
                return Results.Json(new { Signals = SessionOf(d, r).Signals.Where(m => m.From == "technician" && m.Id > after).ToList() });
            }
            case "screen/signal":
            {
                var payload = r.Json.GetProperty("payload").Deserialize<Dictionary<string, string>>() ?? new();
                SessionOf(d, r).Signals.Add(new Signal(++_signalIds, r.Str("kind"), payload.GetValueOrDefault("sdp"),
                    payload.GetValueOrDefault("reason"), From: "agent"));
                return Results.Json(new { });
            }
            default:
                throw new Refusal("not_found");
        }
    }

    private Session SessionOf(Device d, AgentRequest r)
    {
        if (!_sessions.TryGetValue(r.Str("session_id"), out var s) || s.DeviceId != d.Id) throw new Refusal("not_found");
        if (s.Closed) throw new Refusal("session_closed");
        return s;
    }

    private static void Expire(Enrollment e)
    {
        if (e.State == "claimed" && DateTimeOffset.UtcNow > e.ExpiresAt) e.State = "expired";
    }

    private static string NewId(string prefix) => prefix + "_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();

    private static IResult Error(string code) => Results.Json(new { Error = code }, statusCode: code switch
    {
        "invalid_signature" or "stale_timestamp" or "replayed_nonce" => 401,
        "device_revoked" => 403,
        "unknown_device" or "unknown_enrollment" or "not_found" => 404,
        "session_closed" => 410,
        "rate_limited" => 429,
        "server_error" => 500,
        "service_unavailable" => 503,
        _ => 400,
    });

    private sealed class Refusal(string code) : Exception(code);

    private sealed record AgentRequest(JsonElement Json, Action<string> SignedBy)
    {
        public string Str(string name) =>
            Json.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

        public string PublicKey(string name)
        {
            try { return BrameroProtocol.EncodePublicKey(BrameroProtocol.DecodePublicKey(Str(name))); }
            catch (FormatException) { throw new Refusal("invalid_request"); }
        }
    }

    private sealed class Enrollment
    {
        public required string Id { get; init; }
        public required string PublicKey { get; init; }
        public string Fingerprint => BrameroProtocol.Fingerprint(PublicKey);
        public required string Hostname { get; init; }
        public required string AgentVersion { get; init; }
        public required DateTimeOffset ExpiresAt { get; init; }
        public string State { get; set; } = "claimed";
        public string? DeviceId { get; set; }
    }

    private sealed class Device
    {
        public required string Id { get; init; }
        public required string PublicKey { get; set; }
        public string Fingerprint => BrameroProtocol.Fingerprint(PublicKey);
        public required string Hostname { get; init; }
        public required string AgentVersion { get; set; }
        public DateTimeOffset? LastSeen { get; set; }
        public bool Revoked { get; set; }
    }

    /// <summary>A screen session that a technician opened for a device.</summary>
    private sealed class Session
    {
        public string SessionId { get; set; } = "";
        public required string DeviceId { get; init; }
        public string TechnicianName { get; init; } = "";
        public bool RemoteControl { get; init; }
        public bool Clipboard { get; init; }
        public bool Files { get; init; }
        public bool Unattended { get; init; }
        public bool Closed { get; set; }
        [JsonIgnore] public List<Signal> Signals { get; } = new();
    }

    private sealed record Signal(long Id, string Kind, string? Sdp, string? Reason, int Monitor = 0, string From = "");

    private sealed record Fault(string Action, string Error, bool After = false);

    private sealed record UpdateRequest(string Version, string Path);

    private sealed record Update(string Version, [property: JsonIgnore] string Path, string Sha256, long Size);
}
