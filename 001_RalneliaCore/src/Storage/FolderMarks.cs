using System.Text.Json.Nodes;
using Ralnelia.Core.Json;

namespace Ralnelia.Core.Storage;

/// <summary>
/// Marks on a project folder's contents — hidden, done and expanded — kept in one file
/// beside the library rather than in every folder: a folder a user only glances into
/// should not grow hidden files and a desktop.ini of its own.
/// </summary>
/// <remarks>
/// Kept apart from <see cref="Library"/> on purpose: marking a file must not rewrite the
/// whole library. Keyed by project id then project-relative path.
/// </remarks>
public sealed class FolderMarks
{
    private readonly string _path;
    private readonly object _lock = new();
    private readonly Dictionary<Guid, Marks> _map;

    public FolderMarks(string directory)
    {
        _path = Path.Combine(directory, "folder-marks.json");
        _map = Load();
    }

    /// <summary>Raised when a project's marks change.</summary>
    public event Action<Guid>? Changed;

    /// <summary>
    /// The sets returned are copies, so callers may hold them while other threads change the marks.
    /// </summary>
    public IReadOnlySet<string> Hidden(Guid project) => Get(project, m => m.Hidden);
    public IReadOnlySet<string> Done(Guid project) => Get(project, m => m.Done);

    /// <summary>
    /// Folders the user has expanded in the project's tree.
    /// </summary>
    public IReadOnlySet<string> Expanded(Guid project) => Get(project, m => m.Expanded);

    public void SetHidden(Guid project, IEnumerable<string> relative, bool hidden)
        => Change(project, m => m.Hidden, relative, hidden);

    public void SetDone(Guid project, IEnumerable<string> relative, bool done)
        => Change(project, m => m.Done, relative, done);

    /// <summary>Expanding is not reported through <see cref="Changed"/>.</summary>
    public void SetExpanded(Guid project, string relative, bool expanded)
        => Change(project, m => m.Expanded, [relative], expanded, notify: false);

    /// <summary>All of one project's marks, gone — for a project deleted outright.</summary>
    public void Clear(Guid project)
    {
        // Nothing to remove means no save and no Changed event.
        lock (_lock) { if (!_map.Remove(project)) return; Save(); }
        // Raised outside the lock so a handler that calls back into the marks does not run under
        // it.
        Changed?.Invoke(project);
    }

    /// <summary>
    /// Paths that no longer exist, dropped. A mark on a deleted file would otherwise sit
    /// there forever with nothing to show for it.
    /// </summary>
    public void Prune(Guid project, string root)
    {
        lock (_lock)
        {
            if (!_map.TryGetValue(project, out var m)) return;
            var dead = false;
            // The three sets are pruned together and the file is written once at most.
            foreach (var set in new[] { m.Hidden, m.Done, m.Expanded })
                dead |= set.RemoveWhere(r => !File.Exists(Path.Combine(root, r))
                                          && !Directory.Exists(Path.Combine(root, r))) > 0;
            // Pruning does not raise Changed.
            if (dead) Save();
        }
    }

    private IReadOnlySet<string> Get(Guid project, Func<Marks, HashSet<string>> pick)
    {
        lock (_lock) return _map.TryGetValue(project, out var m)
            ? new HashSet<string>(pick(m), StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>();
    }

    /// <param name="notify"><c>false</c> keeps <see cref="Changed"/> quiet, for a change
    /// the tree itself already shows.</param>
    private void Change(Guid project, Func<Marks, HashSet<string>> pick,
        IEnumerable<string> relative, bool on, bool notify = true)
    {
        bool changed = false;
        lock (_lock)
        {
            // An entry is created for every change, then removed at once if it is still empty, so
            // the map never keeps empty projects.
            if (!_map.TryGetValue(project, out var m)) _map[project] = m = new();
            var set = pick(m);
            foreach (var r in relative) changed |= on ? set.Add(r) : set.Remove(r);
            if (m.IsEmpty) _map.Remove(project);
            // Saved only on an actual change, so re-setting a mark that is already on does not
            // rewrite the file.
            if (changed) Save();
        }
        if (changed && notify) Changed?.Invoke(project);
    }

    private Dictionary<Guid, Marks> Load()
    {
        var map = new Dictionary<Guid, Marks>();
        try
        {
            if (!File.Exists(_path)) return map;
            if (JsonUtil.Parse(File.ReadAllText(_path)) is not JsonObject root) return map;

            foreach (var (key, node) in root)
            {
                // Keys that are not ids and values that are not objects are skipped, not fatal.
                if (JsonUtil.ParseGuid(key) is not { } id) continue;
                if (node is not JsonObject entry) continue;

                static void Read(JsonObject entry, string name, HashSet<string> into)
                {
                    foreach (var n in JsonUtil.GetArray(entry, name) ?? new JsonArray())
                    {
                        var s = n?.GetValue<string>();
                        // Empty paths are dropped: combined with a root they would name the root
                        // itself.
                        if (s is { Length: > 0 }) into.Add(s);
                    }
                }

                var m = new Marks();
                Read(entry, "hidden", m.Hidden);
                Read(entry, "done", m.Done);
                Read(entry, "expanded", m.Expanded);
                if (!m.IsEmpty) map[id] = m;
            }
        }
        catch (Exception) { /* marks are a convenience — a bad file costs them, not the organiser */ }
        return map;
    }

    private void Save()
    {
        var root = new JsonObject();
        // Keys and paths are ordered so the same marks always produce the same file.
        foreach (var (id, m) in _map.OrderBy(kv => kv.Key))
            root[JsonUtil.FormatGuid(id)] = new JsonObject
            {
                ["hidden"] = new JsonArray([.. m.Hidden.Order().Select(s => (JsonNode?)s)]),
                ["done"] = new JsonArray([.. m.Done.Order().Select(s => (JsonNode?)s)]),
                ["expanded"] = new JsonArray([.. m.Expanded.Order().Select(s => (JsonNode?)s)]),
            };
        // Save runs under the caller's lock; a write error propagates to the caller after the
        // in-memory change was made.
        LibraryStore.WriteAtomic(_path, JsonUtil.Serialize(root));
    }

    private sealed class Marks
    {
        public bool IsEmpty => Hidden.Count == 0 && Done.Count == 0 && Expanded.Count == 0;

        /// <summary>Case-insensitive, so a path that re-cases the same folder still matches.</summary>
        public HashSet<string> Hidden { get; } = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> Done { get; } = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> Expanded { get; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
