/*
 * Keeps a per-device map from project id to absolute folder path, loaded once from a JSON file in
 * the given directory and rewritten whole after each change. One lock guards the map, and Save is
 * only called while holding it.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Ralnelia.Core.Json;

namespace Ralnelia.Core.Storage;

/// <summary>
/// Per-user, this-device-only binding of a project to a folder.
/// Stored in its own local-folders.json.
/// </summary>
public sealed class LocalFolders
{
    private readonly string _path;
    private Dictionary<Guid, string> _map;
    private readonly object _lock = new();

    public LocalFolders(string directory)
    {
        _path = Path.Combine(directory, "local-folders.json");
        _map = Load();
    }

    public string? Get(Guid projectId) { lock (_lock) return _map.GetValueOrDefault(projectId); }

    /// <summary>
    /// False both when no binding exists and when the bound folder has since disappeared from disk.
    /// </summary>
    public bool Exists(Guid projectId)
    { var d = Get(projectId); return d != null && Directory.Exists(d); }

    public void Set(Guid projectId, string folder)
    {
        lock (_lock)
        {
            // Relative input is resolved against the current directory now, so later
            // working-directory changes don't move the binding.
            _map[projectId] = Path.GetFullPath(folder);
            Save();
        }
    }

    public void Remove(Guid projectId)
    {
        lock (_lock) { if (_map.Remove(projectId)) Save(); }
    }

    public void Prune(IEnumerable<Guid> existingProjects)
    {
        var keep = existingProjects.ToHashSet();
        lock (_lock)
        {
            var drop = _map.Keys.Where(id => !keep.Contains(id)).ToList();
            // Avoids rewriting the file when every bound project still exists.
            if (drop.Count == 0) return;
            foreach (var id in drop) _map.Remove(id);
            Save();
        }
    }

    private Dictionary<Guid, string> Load()
    {
        var map = new Dictionary<Guid, string>();
        try
        {
            // Entries whose key isn't a GUID or whose value is empty are skipped.
            if (File.Exists(_path) &&
                JsonUtil.Parse(File.ReadAllText(_path)) is JsonObject o)
                foreach (var (k, v) in o)
                    if (JsonUtil.ParseGuid(k) is { } id && JsonUtil.GetString(o, k) is { Length: > 0 } p)
                        map[id] = p;
        }
        catch (Exception)
        {
            // Kept aside, since the next save replaces the file with the bindings that could be read.
            try { File.Copy(_path, _path + ".unreadable", true); } catch (Exception) { }
        }
        return map;
    }

    private void Save()
    {
        var o = new JsonObject();
        // Sorting by id keeps the file's content identical for the same bindings.
        foreach (var kv in _map.OrderBy(kv => kv.Key))
            o[JsonUtil.FormatGuid(kv.Key)] = kv.Value;
        LibraryStore.WriteAtomic(_path, JsonUtil.Serialize(o));
    }
}
