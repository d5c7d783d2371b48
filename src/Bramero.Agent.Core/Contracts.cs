using Bramero.Agent.Client;

namespace Bramero.Agent.Core;

public interface IAgentLog
{
    void Info(string message);
    void Warn(string message);
    void Error(string message);
}

/// <summary>Una ejecución del pipeline de pantalla: el SDP de respuesta y la salida del
/// proceso.</summary>
public interface IScreenRun : IDisposable
{
    /// <summary>El SDP de respuesta: null si el pipeline terminó sin llegar a emitirlo.</summary>
    Task<string?> Answer { get; }

    /// <summary>El código de salida del proceso.</summary>
    Task<int> Exited { get; }

    /// <summary>Pide al proceso que cierre. El desenlace llega por <see cref="Exited"/>.</summary>
    void Stop();
}

/// <summary>La señalización que el pipeline necesita del servidor: las sesiones activas y
/// las señales nuevas de una sesión a partir de un contador.</summary>
public interface IScreenSignaling
{
    Task<IReadOnlyList<ScreenSession>> SessionsAsync(CancellationToken ct);
    /// <summary>
    /// Returns only the signals past the given counter; the caller advances the counter to avoid
    /// seeing a signal twice.
    /// </summary>
    Task<IReadOnlyList<ScreenSignal>> PollAsync(string sessionId, long after, CancellationToken ct);
    Task SendAsync(string sessionId, string kind, IReadOnlyDictionary<string, string> payload, CancellationToken ct);
}

/// <summary>Arranca el pipeline de captura a partir de la oferta SDP del navegador.</summary>
public interface IScreenPipeline
{
    /// <summary>
    /// File transfer and the first monitor are the defaults; control and clipboard must always be
    /// chosen by the caller.
    /// </summary>
    IScreenRun Start(string offerSdp, string technicianName, int maxSeconds,
        bool allowControl, bool allowClipboard, bool allowFiles = false, int monitor = 0);
}

public interface IStateStore
{
    AgentState Load();
    void Save(AgentState state);
    void Delete();
}

public interface IKeyStore
{
    bool Exists(KeySlot slot);
    Bramero.Agent.Protocol.DeviceKey Load(KeySlot slot);
    void Save(KeySlot slot, Bramero.Agent.Protocol.DeviceKey key);
    /// <summary>Promueve la clave siguiente a la actual y borra la siguiente.</summary>
    void Promote();
    void Delete(KeySlot slot);
}

public enum KeySlot { Current, Next }
