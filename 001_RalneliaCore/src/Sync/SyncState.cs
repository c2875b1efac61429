/*
 * Keeps the sync bookkeeping that links cloud records to local types: the signed-in user, a
 * last-pulled marker, a map of record ids, per-key base numbers, pending deletions, a library
 * record id and a types base. SyncState converts itself to and from JSON. SyncStateFiles keeps
 * that JSON in sync-state.json and a map of project snapshots in sync-bases.json, both in one
 * directory. Loading falls back to an empty state or an empty map when a file is missing or can't
 * be read. Save rewrites both files, the state first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Ralnelia.Core.Json;
using Ralnelia.Core.Model;
using Ralnelia.Core.Storage;

namespace Ralnelia.Core.Sync;

/// <summary>
/// 同步账本——把云记录和本地类型对应起来。
/// </summary>
public sealed class SyncState
{
    public string? UserId { get; set; }
    public string? Username { get; set; }
    public string? LastPulled { get; set; }
    public string? LibraryRecordId { get; set; }
    public double? TypesBase { get; set; }

    public Dictionary<string, string> RecordIds { get; set; } = new();

    public Dictionary<string, double> Bases { get; set; } = new();

    public List<string> PendingDeletes { get; set; } = new();

    public JsonObject ToJson()
    {
        var o = new JsonObject();
        JsonUtil.SetString(o, "userId", UserId);
        JsonUtil.SetString(o, "username", Username);
        JsonUtil.SetString(o, "lastPulled", LastPulled);

        var ids = new JsonObject();
        foreach (var (typeId, projectId) in RecordIds)
            ids[typeId] = projectId;
        // The JSON keys "recordIDs" and "libraryRecordID" don't match the property names, and
        // FromJson reads these exact keys, so rename them in both places or saved ledgers stop
        // loading.
        o["recordIDs"] = ids;

        var bases = new JsonObject();
        foreach (var (k, v) in Bases)
            bases[k] = v;
        o["bases"] = bases;

        // The cast to JsonNode? lets the strings fill the JsonArray constructor's JsonNode?[]
        // parameter.
        o["pendingDeletes"] = new JsonArray(PendingDeletes.Select(d => (JsonNode?)JsonValue.Create(d)).ToArray());

        JsonUtil.SetString(o, "libraryRecordID", LibraryRecordId);
        JsonUtil.SetNumber(o, "typesBase", TypesBase);
        return o;
    }

    public static SyncState FromJson(JsonNode? node)
    {
        var state = new SyncState();
        // A null node, an array or a scalar all give a default state with empty collections rather
        // than an error.
        if (node is not JsonObject o) return state;

        state.UserId = JsonUtil.GetString(o, "userId");
        state.Username = JsonUtil.GetString(o, "username");
        state.LastPulled = JsonUtil.GetString(o, "lastPulled");

        // 每个解出来的值都再检查一次类型，手改坏的文件只丢掉坏的条目。
        if (JsonUtil.GetObject(o, "recordIDs") is { } ids)
            foreach (var (k, _) in ids)
                if (JsonUtil.GetString(ids, k) is { } v) state.RecordIds[k] = v;
        // Only base entries that GetDouble can read as a number are kept, so a bad value drops
        // that one key and the rest survive.
        if (JsonUtil.GetObject(o, "bases") is { } bs)
            foreach (var (k, _) in bs)
                if (JsonUtil.GetDouble(bs, k) is { } v) state.Bases[k] = v;
        // OfType drops null and nested elements, and the kind filter drops numbers and booleans,
        // so ["a", 3, null] loads as ["a"].
        if (JsonUtil.GetArray(o, "pendingDeletes") is { } dels)
            state.PendingDeletes = dels.OfType<JsonValue>()
                .Where(v => v.GetValueKind() == System.Text.Json.JsonValueKind.String)
                .Select(v => v.GetValue<string>()).ToList();

        state.LibraryRecordId = JsonUtil.GetString(o, "libraryRecordID");
        state.TypesBase = JsonUtil.GetDouble(o, "typesBase");
        return state;
    }
}

/// <summary>
/// 同步账本和项目快照的读写。
/// </summary>
internal sealed class SyncStateFiles
{
    private readonly string _directory;
    public SyncStateFiles(string directory) { _directory = directory; }

    private string StatePath => Path.Combine(_directory, "sync-state.json");
    private string SnapshotsPath => Path.Combine(_directory, "sync-bases.json");

    public SyncState LoadState()
    {
        try
        {
            // Any exception, such as a read error or malformed JSON, gives a fresh empty state
            // instead of failing startup.
            return File.Exists(StatePath) ? SyncState.FromJson(JsonUtil.Parse(File.ReadAllText(StatePath))) : new SyncState();
        }
        catch (Exception) { return new SyncState(); }
    }

    public Dictionary<string, Project> LoadSnapshots()
    {
        var result = new Dictionary<string, Project>();
        try
        {
            // Each project is added as it parses, so if a later entry throws, the entries added
            // before it are still returned.
            if (File.Exists(SnapshotsPath) && JsonUtil.Parse(File.ReadAllText(SnapshotsPath)) is JsonObject o)
                foreach (var (id, node) in o)
                    if (Project.FromJson(node) is { } p) result[id] = p;
        }
        catch (Exception) { /* 损坏的快照当没有 */ }
        return result;
    }

    public void Save(SyncState state, IReadOnlyDictionary<string, Project> snapshots)
    {
        // Both files go through WriteAtomic, but as two separate writes, so a failure after the
        // first leaves the new state beside the old snapshots.
        LibraryStore.WriteAtomic(StatePath, JsonUtil.Serialize(state.ToJson()));

        var o = new JsonObject();
        foreach (var (id, project) in snapshots)
            o[id] = project.ToJson();
        LibraryStore.WriteAtomic(SnapshotsPath, JsonUtil.Serialize(o));
    }
}
