/*
 * Defines enrollment states and agent error codes as enums numbered from zero.
 */
namespace Bramero.Agent.Client;

/// <summary>
/// Claimed is 0, so an unset EnrollmentState reads as Claimed.
/// </summary>
public enum EnrollmentState { Claimed, Approved, Rejected, Expired }

// Closed set of error codes.
public enum AgentErrorCode
{
    /// <summary>
    /// Unknown is 0, so an unset code reads as Unknown.
    /// </summary>
    Unknown, InvalidRequest, InvalidOrExpiredCode, InvalidSignature, StaleTimestamp, ReplayedNonce,
    UnknownDevice, DeviceRevoked, UnknownEnrollment, NotFound, RateLimited, ServerError, Transport,
    KeyChangePending, Timeout, DownloadFailed, NoSuchVersion, ServiceUnavailable, SessionClosed,
}
