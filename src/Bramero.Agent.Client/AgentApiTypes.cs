using Bramero.Agent.Protocol;

namespace Bramero.Agent.Client;

/// <summary>
/// Maps the agent's server codes onto <see cref="AgentErrorCode"/>. Unknown codes collapse to
/// <see cref="AgentErrorCode.Unknown"/>.
/// </summary>
public static class AgentErrorCodes
{
    /// <summary>Parses a server error code; unknown codes collapse to <see cref="AgentErrorCode.Unknown"/>.</summary>
    public static AgentErrorCode Parse(string s) => s switch
    {
        "invalid_request" => AgentErrorCode.InvalidRequest,
        "invalid_or_expired_code" => AgentErrorCode.InvalidOrExpiredCode,
        "invalid_signature" => AgentErrorCode.InvalidSignature,
        "stale_timestamp" => AgentErrorCode.StaleTimestamp,
        "replayed_nonce" => AgentErrorCode.ReplayedNonce,
        "unknown_device" => AgentErrorCode.UnknownDevice,
        "device_revoked" => AgentErrorCode.DeviceRevoked,
        "unknown_enrollment" => AgentErrorCode.UnknownEnrollment,
        "not_found" => AgentErrorCode.NotFound,
        "rate_limited" => AgentErrorCode.RateLimited,
        "server_error" => AgentErrorCode.ServerError,
        "key_change_pending" => AgentErrorCode.KeyChangePending,
        "download_failed" => AgentErrorCode.DownloadFailed,
        "no_such_version" => AgentErrorCode.NoSuchVersion,
        "service_unavailable" => AgentErrorCode.ServiceUnavailable,
        "session_closed" => AgentErrorCode.SessionClosed,
        _ => AgentErrorCode.Unknown,
    };
}

/// <summary>A failed response from the agent endpoint. <c>Code</c> is the machine code (may be unknown).</summary>
public sealed class AgentApiException : Exception
{
    /// <summary>
    /// The message reads e.g. "heartbeat: DeviceRevoked (HTTP 403)". A null action falls back to
    /// "agent". Only the code and status matter to callers. The text is for logs.
    /// </summary>
    public AgentApiException(AgentErrorCode code, int httpStatus, string? action)
        : base($"{action ?? "agent"}: {code} (HTTP {httpStatus})")
    {
        // Callers branch on this value, mostly through RetryPolicy.Classify, and never on the
        // message. Transport and Timeout are set locally by the client, never parsed from a
        // response.
        Code = code;
        // This is 0 when no HTTP response arrived, which covers the Transport and Timeout failures
        // raised by BrameroAgentClient.
        HttpStatus = httpStatus;
        // This is the path suffix that failed, e.g. "screen/poll", and ScreenShareService includes
        // it in its retry warnings.
        Action = action;
    }

    /// <summary>The machine code the server returned.</summary>
    public AgentErrorCode Code { get; }
    /// <summary>The HTTP status code of the failed response.</summary>
    public int HttpStatus { get; }
    /// <summary>The agent action that failed, when known.</summary>
    public string? Action { get; }
}

/// <summary>The server's acknowledgement of an enroll request.</summary>
/// <param name="EnrollmentId">The id of the enrollment.</param>
/// <param name="Fingerprint">The device fingerprint.</param>
/// <param name="ExpiresAt">When the pending enrollment lapses.</param>
public sealed record EnrollResult(string EnrollmentId, string Fingerprint, DateTimeOffset ExpiresAt);

/// <summary>State of a pending enrollment the agent is polling.</summary>
/// <param name="State">The current <see cref="EnrollmentState"/>.</param>
/// <param name="DeviceId">The issued device id once approved; otherwise <c>null</c>.</param>
/// <param name="HeartbeatIntervalSeconds">How often the agent should heartbeat (seconds).</param>
public sealed record EnrollStatus(EnrollmentState State, string? DeviceId, int HeartbeatIntervalSeconds);

/// <summary>The server's acknowledgement of a heartbeat.</summary>
/// <param name="ServerTimeMs">The server's clock (ms).</param>
/// <param name="HeartbeatIntervalSeconds">How often the agent should keep heartbeating (seconds).</param>
public sealed record HeartbeatResult(long ServerTimeMs, int HeartbeatIntervalSeconds);

/// <summary>A request for a technician's screen-control session.</summary>
/// <param name="SessionId">The session id.</param>
/// <param name="TechnicianName">Label for the technician initiating the session.</param>
/// <param name="RemoteControl">Whether the technician may send keyboard/mouse input.</param>
/// <param name="Clipboard">Whether the clipboard may be shared.</param>
/// <param name="Files">Whether file transfer is requested.</param>
/// <param name="Unattended">Whether the session is unattended.</param>
public sealed record ScreenSession(
    string SessionId,
    string TechnicianName,
    bool RemoteControl = false,
    bool Clipboard = false,
    bool Files = false,
    bool Unattended = false);

/// <summary>A host code together with the session request it belongs to.</summary>
/// <param name="Code">The code.</param>
/// <param name="Request">The session request the code opens.</param>
public sealed record HostCode(string Code, ScreenSession Request);

/// <summary>One in-session signal.</summary>
/// <param name="Id">The signal id.</param>
/// <param name="Kind">The signal kind.</param>
/// <param name="Sdp">The SDP body, if any.</param>
/// <param name="Reason">The termination reason, if any.</param>
/// <param name="Monitor">The monitor index.</param>
public sealed record ScreenSignal(long Id, string Kind, string? Sdp, string? Reason, int Monitor = 0);
