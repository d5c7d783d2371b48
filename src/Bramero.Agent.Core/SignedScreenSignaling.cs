/*
 * Carries the screen signaling calls over the signed agent client. Each operation loads the
 * current key from the key store, reads the device id from the state store, calls the matching
 * client method and disposes the key. If the device is not linked, an InvalidOperationException is
 * thrown before any request is sent.
 */
using Bramero.Agent.Client;

namespace Bramero.Agent.Core;

public sealed class SignedScreenSignaling : IScreenSignaling
{
    private readonly BrameroAgentClient _client;
    private readonly IKeyStore _keys;
    private readonly IStateStore _state;

    public SignedScreenSignaling(BrameroAgentClient client, IKeyStore keys, IStateStore state)
    {
        _client = client;
        _keys = keys;
        _state = state;
    }

    /// <summary>
    /// The state is loaded again on each access. A missing device id throws with the link hint.
    /// </summary>
    private string DeviceId => _state.Load().DeviceId ?? throw new InvalidOperationException(
        "Este equipo no está vinculado. Ejecuta «bramero-agent link».");

    // La clave vigente se carga en cada operación y se destruye al finalizarla.
    public async Task<IReadOnlyList<ScreenSession>> SessionsAsync(CancellationToken ct)
    {
        // The key is loaded before DeviceId is read, and the using statement disposes it even when
        // that read throws.
        using var key = _keys.Load(KeySlot.Current);
        return await _client.ScreenSessionsAsync(DeviceId, key, ct);
    }

    public async Task<IReadOnlyList<ScreenSignal>> PollAsync(string sessionId, long after, CancellationToken ct)
    {
        using var key = _keys.Load(KeySlot.Current);
        return await _client.ScreenPollAsync(DeviceId, key, sessionId, after, ct);
    }

    public async Task SendAsync(string sessionId, string kind, IReadOnlyDictionary<string, string> payload, CancellationToken ct)
    {
        using var key = _keys.Load(KeySlot.Current);
        await _client.ScreenSignalAsync(DeviceId, key, sessionId, kind, payload, ct);
    }
}
