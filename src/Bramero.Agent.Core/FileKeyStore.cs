/*
 * Keeps the device keys as raw seed files in one folder: device.key for the Current slot and
 * device.next.key for Next. Save writes to a .tmp file and then renames it into place, so a slot
 * file is replaced as a whole. Promote renames Next over Current to finish a rotation. Seed bytes
 * are zeroed once they have been written or turned into a key.
 */
using System.Security.Cryptography;
using Bramero.Agent.Protocol;

namespace Bramero.Agent.Core;

/// <summary>Claves en la carpeta de datos: la semilla de 32 bytes de cada hueco es un fichero;
/// promover es renombrar.</summary>
public sealed class FileKeyStore : IKeyStore
{
    private readonly string _dir;
    public FileKeyStore(string dir) => _dir = dir;

    private string PathOf(KeySlot slot) => Path.Combine(_dir, slot == KeySlot.Current ? "device.key" : "device.next.key");

    public bool Exists(KeySlot slot) => File.Exists(PathOf(slot));

    public DeviceKey Load(KeySlot slot)
    {
        if (!Exists(slot)) throw new InvalidOperationException("No key in slot " + slot);
        var seed = File.ReadAllBytes(PathOf(slot));
        // The seed is wiped in the finally block, so it is cleared even when FromSeed throws.
        try { return DeviceKey.FromSeed(seed); }
        finally { CryptographicOperations.ZeroMemory(seed); }
    }

    public void Save(KeySlot slot, DeviceKey key)
    {
        Directory.CreateDirectory(_dir);
        var seed = key.ExportSeed();
        var tmp = PathOf(slot) + ".tmp";
        File.WriteAllBytes(tmp, seed);
        CryptographicOperations.ZeroMemory(seed);
        // The rename with overwrite replaces any existing key in that slot.
        File.Move(tmp, PathOf(slot), overwrite: true);
    }

    public void Promote()
    {
        if (!Exists(KeySlot.Next)) throw new InvalidOperationException("No pending key.");
        // After this call only the Current slot exists, and the old current key is gone.
        File.Move(PathOf(KeySlot.Next), PathOf(KeySlot.Current), overwrite: true);
    }

    public void Delete(KeySlot slot)
    {
        if (Exists(slot)) File.Delete(PathOf(slot));
    }
}
