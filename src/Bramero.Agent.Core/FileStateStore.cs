/*
 * Keeps the agent state as JSON in one file: Load returns an empty AgentState when the file is
 * missing or holds JSON null, and Save writes a sibling .tmp file first.
 */
using System.Text.Json;

namespace Bramero.Agent.Core;

public sealed class FileStateStore : IStateStore
{
    private readonly string _path;
    public FileStateStore(string path) => _path = path;

    public AgentState Load() =>
        File.Exists(_path)
            ? JsonSerializer.Deserialize<AgentState>(File.ReadAllText(_path)) ?? new AgentState()
            : new AgentState();

    public void Save(AgentState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(state));
        // The old file stays untouched until this move, so an interrupted write leaves it
        // readable.
        File.Move(tmp, _path, overwrite: true);
    }

    public void Delete()
    {
        if (File.Exists(_path)) File.Delete(_path);
    }
}
