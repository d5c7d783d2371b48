namespace Bramero.Agent.Core;

/// <summary>Lo único persistente del agente. Sin secretos: la clave privada vive aparte.</summary>
public sealed record AgentState
{
    /// <summary>
    /// A missing file or a JSON null loads as this record with every field null.
    /// </summary>
    public string? EnrollmentId { get; init; }
    public string? DeviceId { get; init; }
    public string? Fingerprint { get; init; }
    public DateTimeOffset? KeyCreatedAt { get; init; }
}
