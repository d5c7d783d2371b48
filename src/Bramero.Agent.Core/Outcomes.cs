namespace Bramero.Agent.Core;

/// <summary>Cómo termina un ciclo del agente.</summary>
public enum StopReason
{
    /// <summary>El usuario pide parar.</summary>
    Cancelled,
    /// <summary>El servidor revocó el dispositivo.</summary>
    Revoked,
    /// <summary>El agente debe volver a enlazarse.</summary>
    Relink,
    /// <summary>Un fracaso que no depende de la red ni del usuario.</summary>
    Fatal,
}

/// <summary>Cómo termina una sesión de pantalla compartida.</summary>
public enum ShareOutcome
{
    /// <summary>
    /// Streamed is the first member and so has value 0.
    /// </summary>
    Streamed,
    Declined,
    StoppedByTechnician,
    SessionClosed,
    Failed,
}
