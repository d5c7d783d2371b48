/*
 * Sends each agent action to the server as a signed JSON POST and turns the reply into typed
 * results. Every public method is a thin wrapper over PostAsync and differs only in the action
 * name, the body it builds and how it reads the reply. PostAsync serializes the body once, signs a
 * canonical form of method, path, timestamp, nonce and body bytes with the device key it is given,
 * and sends it. Non-success replies, transport failures and timeouts all come back as
 * AgentApiException. The only state is the shared HttpClient and the base URL, so the caller
 * chooses which key signs each call.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using Bramero.Agent.Protocol;

namespace Bramero.Agent.Client;

/// <summary>
/// The agent's signed HTTP client: every call is a POST to <see cref="BrameroProtocol.PathPrefix"/> + action,
/// signed by the given device key. A refusal is an <see cref="AgentApiException"/>.
/// </summary>
public sealed class BrameroAgentClient
{
    /// <summary>
    /// Web defaults plus snake_case names, so an anonymous property such as PublicKey is sent as
    /// public_key and enums travel as snake_case strings. The same options read the replies, so
    /// result records must map to the server's names the same way.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) },
    };

    private readonly HttpClient _http;
    private readonly Uri _baseUrl;

    public BrameroAgentClient(HttpClient http, Uri baseUrl)
    {
        _http = http;
        _baseUrl = baseUrl;
    }

    /// <summary>
    /// The code is normalized before it is sent, and the request is signed by the key whose public
    /// half travels in the body.
    /// </summary>
    public async Task<EnrollResult> EnrollAsync(string code, DeviceKey key, string hostname, string agentVersion,
                                                CancellationToken ct = default) =>
        (await PostAsync("enroll", key, new
        {
            Code = BrameroProtocol.NormalizeEnrollmentCode(code),
            PublicKey = key.PublicKeyBase64,
            Hostname = hostname,
            AgentVersion = agentVersion,
        }, ct)).Deserialize<EnrollResult>(Json)!;

    public async Task<(string DeviceId, string Fingerprint)> RegisterAsync(DeviceKey key, string hostname,
                                                                           string agentVersion, CancellationToken ct = default)
    {
        var r = await PostAsync("register", key,
            new { PublicKey = key.PublicKeyBase64, Hostname = hostname, AgentVersion = agentVersion }, ct);
        // These two fields are read by name from the raw reply. GetProperty throws
        // KeyNotFoundException, not AgentApiException, if either one is missing.
        return (r.GetProperty("device_id").GetString()!, r.GetProperty("fingerprint").GetString()!);
    }

    public async Task<EnrollStatus> EnrollStatusAsync(string enrollmentId, DeviceKey key, CancellationToken ct = default) =>
        (await PostAsync("enroll-status", key, new { EnrollmentId = enrollmentId }, ct)).Deserialize<EnrollStatus>(Json)!;

    public async Task<HeartbeatResult> HeartbeatAsync(string deviceId, DeviceKey key, string agentVersion,
                                                      CancellationToken ct = default) =>
        (await PostAsync("heartbeat", key, new { DeviceId = deviceId, AgentVersion = agentVersion }, ct))
            .Deserialize<HeartbeatResult>(Json)!;

    /// <summary>Key-over-key rotation: the current key signs the rotation statement, the new key signs the request.
    /// Returns the new fingerprint.</summary>
    public async Task<string> RotateKeyAsync(string deviceId, DeviceKey current, DeviceKey next, CancellationToken ct = default)
    {
        // Two signatures are needed. The new key signs the request itself, and the current key
        // signs the rotation statement that binds the device id to the new public key.
        var r = await PostAsync("rotate-key", next, new
        {
            DeviceId = deviceId,
            NewPublicKey = next.PublicKeyBase64,
            RotationSignature = current.SignBase64(BrameroProtocol.RotationStatement(deviceId, next.PublicKeyBase64)),
        }, ct);
        return r.GetProperty("fingerprint").GetString()!;
    }

    /// <summary>
    /// The list is unwrapped from the reply's "sessions" property.
    /// </summary>
    public async Task<IReadOnlyList<ScreenSession>> ScreenSessionsAsync(string deviceId, DeviceKey key,
                                                                        CancellationToken ct = default) =>
        (await PostAsync("screen/sessions", key, new { DeviceId = deviceId }, ct))
            .GetProperty("sessions").Deserialize<List<ScreenSession>>(Json)!;

    /// <summary>
    /// The reply's "signals" property is returned, and after is sent unchanged.
    /// </summary>
    public async Task<IReadOnlyList<ScreenSignal>> ScreenPollAsync(string deviceId, DeviceKey key, string sessionId,
                                                                   long after, CancellationToken ct = default) =>
        (await PostAsync("screen/poll", key, new { DeviceId = deviceId, SessionId = sessionId, After = after }, ct))
            .GetProperty("signals").Deserialize<List<ScreenSignal>>(Json)!;

    /// <summary>
    /// Only success or failure matters here, because the reply body is discarded.
    /// </summary>
    public Task ScreenSignalAsync(string deviceId, DeviceKey key, string sessionId, string kind,
                                  IReadOnlyDictionary<string, string> payload, CancellationToken ct = default) =>
        PostAsync("screen/signal", key,
            new { DeviceId = deviceId, SessionId = sessionId, Kind = kind, Payload = payload }, ct);

    private async Task<JsonElement> PostAsync(string action, DeviceKey key, object body, CancellationToken ct)
    {
        // The same path string is used for the URL and for the signed canonical request, so the
        // server's check relies on the URL resolving to this path.
        var path = BrameroProtocol.PathPrefix + action;
        // The body is serialized once, and these exact bytes are both signed and sent. Serializing
        // again could change the bytes and break the signature.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(body, Json);
        // Each call takes a fresh millisecond UTC timestamp and a new nonce, so a repeated call
        // never reuses them.
        var timestamp = BrameroProtocol.Timestamp(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        var nonce = BrameroProtocol.NewNonce();
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, path))
        {
            Content = new ByteArrayContent(bytes) { Headers = { ContentType = new MediaTypeHeaderValue("application/json") } },
        };
        request.Headers.Add("X-Bramero-Timestamp", timestamp);
        request.Headers.Add("X-Bramero-Nonce", nonce);
        request.Headers.Add("X-Bramero-Signature",
            key.SignBase64(BrameroProtocol.CanonicalRequest("POST", path, timestamp, nonce, bytes)));
        try
        {
            using var response = await _http.SendAsync(request, ct);
            var text = await response.Content.ReadAsStringAsync(ct);
            if (response.IsSuccessStatusCode)
                return JsonDocument.Parse(text).RootElement.Clone();
            // The status code is kept alongside the error code parsed from the body.
            throw new AgentApiException(ErrorCode(text), (int)response.StatusCode, action);
        }
        catch (HttpRequestException)
        {
            // A status of 0 marks a failure with no HTTP response.
            throw new AgentApiException(AgentErrorCode.Transport, 0, action);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // A TaskCanceledException the caller did not ask for is taken as an HttpClient
            // timeout. A cancellation by the caller passes through unchanged.
            throw new AgentApiException(AgentErrorCode.Timeout, 0, action);
        }
    }

    private static AgentErrorCode ErrorCode(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // An empty or non-JSON body, or a missing or non-string "error" field, gives Unknown.
            return doc.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String
                ? AgentErrorCodes.Parse(e.GetString()!)
                : AgentErrorCode.Unknown;
        }
        catch (JsonException)
        {
            return AgentErrorCode.Unknown;
        }
    }
}
