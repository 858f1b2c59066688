using System.Text.Json;
using PelviTro.Application.Abstractions;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// Per-machine secrets as a JSON key/value file in the data directory. Values are stored as
/// given; callers that need them encrypted pass them through <see cref="ISecretProtector"/>.
/// </summary>
public sealed class FileSecretStore(string dataDirectory) : ISecretStore
{
    public const string FileName = "secrets.json";

    private readonly string _path = Path.Combine(dataDirectory, FileName);
    private readonly object _gate = new();

    public string BackendName => "file";

    public string? Get(string key)
    {
        lock (_gate)
            return Load().TryGetValue(key, out var value) ? value : null;
    }

    public void Set(string key, string value)
    {
        lock (_gate)
        {
            var all = Load();
            all[key] = value;
            Save(all);
        }
    }

    public void Delete(string key)
    {
        lock (_gate)
        {
            var all = Load();
            if (all.Remove(key)) Save(all);
        }
    }

    private Dictionary<string, string> Load() =>
        File.Exists(_path)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_path)) ?? new()
            : new();

    /// <summary>Written to a temporary file first, so a crash never leaves half a file.</summary>
    private void Save(Dictionary<string, string> all)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(all));
        File.Move(tmp, _path, overwrite: true);
    }
}
