/*
 * Keeps key seeds and agent state in process memory behind IKeyStore and IStateStore. Keys are
 * stored as exported seeds and rebuilt through DeviceKey.FromSeed on every Load. Promote moves the
 * Next seed into Current and zeroes the replaced Current seed.
 */
using System.Security.Cryptography;
using Bramero.Agent.Protocol;

namespace Bramero.Agent.Core;

/// <summary>Almacén en memoria: pruebas y entorno de desarrollo. No persiste nada.</summary>
public sealed class InMemoryKeyStore : IKeyStore
{
    private readonly Dictionary<KeySlot, byte[]> _seeds = new();

    public bool Exists(KeySlot slot) => _seeds.ContainsKey(slot);

    public DeviceKey Load(KeySlot slot)
    {
        if (!_seeds.TryGetValue(slot, out var seed)) throw new InvalidOperationException("No key in slot " + slot);
        return DeviceKey.FromSeed(seed);
    }

    public void Save(KeySlot slot, DeviceKey key) => _seeds[slot] = key.ExportSeed();

    public void Promote()
    {
        // This throws before Current is touched, so a missing Next key leaves the existing key in
        // place.
        if (!_seeds.Remove(KeySlot.Next, out var pending)) throw new InvalidOperationException("No pending key.");
        Delete(KeySlot.Current);
        _seeds[KeySlot.Current] = pending;
    }

    public void Delete(KeySlot slot)
    {
        if (_seeds.Remove(slot, out var seed)) CryptographicOperations.ZeroMemory(seed);
    }
}

public sealed class InMemoryStateStore : IStateStore
{
    private AgentState _state = new();
    public AgentState Load() => _state;
    public void Save(AgentState state) => _state = state;
    public void Delete() => _state = new AgentState();
}
