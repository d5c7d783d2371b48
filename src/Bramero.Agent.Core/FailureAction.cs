using Bramero.Agent.Protocol;

namespace Bramero.Agent.Core;

/// <summary>Acción del agente ante una respuesta de fracaso del servidor.</summary>
public enum FailureAction
{
    /// <summary>Se reintenta más tarde.</summary>
    Backoff,
    /// <summary>Esperar el tiempo que el servidor indique.</summary>
    WaitRateLimit,
    /// <summary>Soltar secretos y parar.</summary>
    WipeAndStop,
    /// <summary>Repetir el enlace del dispositivo.</summary>
    Relink,
    /// <summary>Parar sin más.</summary>
    Stop,
}
