using Bramero.Agent.Client;

namespace Bramero.Agent.Core;

/// <summary>
/// Política única de esfuerzos fallidos del agente. No se repite un fallo cada
/// latido con distinto mensaje: se clasifica y cada acción sabe cuándo reintentar,
/// parar o destruir la credencial.
/// </summary>
public static class RetryPolicy
{
    public static readonly TimeSpan Min = TimeSpan.FromSeconds(1);

    /// <summary>Un equipo sometido a reintento nunca espera más de su cap.</summary>
    public static readonly TimeSpan Max = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan RateLimitWait = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Unlisted codes stop the loop, including Unknown, InvalidRequest and ServiceUnavailable.
    /// </summary>
    public static FailureAction Classify(AgentErrorCode code) => code switch
    {
        AgentErrorCode.DeviceRevoked => FailureAction.WipeAndStop,
        AgentErrorCode.InvalidSignature or AgentErrorCode.StaleTimestamp or AgentErrorCode.KeyChangePending
            => FailureAction.Relink,
        AgentErrorCode.RateLimited => FailureAction.WaitRateLimit,
        AgentErrorCode.Transport or AgentErrorCode.Timeout or AgentErrorCode.ServerError
            or AgentErrorCode.DownloadFailed or AgentErrorCode.NoSuchVersion
            => FailureAction.Backoff,
        _ => FailureAction.Stop,
    };

    /// <summary>Espera exponencial: Min*2^intentos con jitter pleno, nunca superior a <see cref="Max"/>.</summary>
    public static TimeSpan Backoff(int attempt, Random? rng = null)
    {
        // The exponent is clamped at 20 before Pow. Attempt 3 gives a cap of 8000 ms, and attempt
        // 9 or more is capped at 300000 ms.
        double cap = Math.Min(Max.TotalMilliseconds, Min.TotalMilliseconds * Math.Pow(2, Math.Min(attempt, 20)));
        // The wait is uniform below the cap but floored at Min, so it is never under 1 s.
        double ms = Math.Max(Min.TotalMilliseconds, (rng ?? Random.Shared).NextDouble() * cap);
        return TimeSpan.FromMilliseconds(ms);
    }

    /// <summary>
    /// The interval gets ±3 s of jitter with a 5 s floor. 60 gives 57–63 s, and 0 gives 5 s.
    /// </summary>
    public static TimeSpan HeartbeatDelay(int intervalSeconds, Random? rng = null) =>
        TimeSpan.FromSeconds(Math.Max(5, intervalSeconds + ((rng ?? Random.Shared).NextDouble() * 6 - 3)));
}
