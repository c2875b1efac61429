/*
 * Merges two copies of a project three ways using their JSON forms. Scalar keys go through Pick,
 * the items, checkIns and log arrays go through MergeList, and unknown keys are copied from both
 * sides. The result is then parsed back into a Project. Both Pick and MergeOne prefer the side
 * that differs from base and otherwise fall back to the newer side, with ties going to local.
 * CarryOver is a separate step that copies local-only data onto a freshly fetched remote project
 * in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Ralnelia.Core.Json;
using Ralnelia.Core.Model;

namespace Ralnelia.Core.Sync;

/// <summary>
/// 两端项目合并（三方：base / local / remote）。
///
/// 三条规则：
/// 1. 标量与对象（course / vocabulary）：两端一致直接采用；有 base 时与 base 相同的一端让位，
///    仍分不出时采用较新端，不产生 .conflict。
/// 2. 有序列表（items / checkIns / log）：一端相对 base 顺序未变而另一端变了时，
///    遵从另一端的顺序；否则以较新端的顺序为主。元素按键合并，各取较新版本；
///    一端删除而另一端未改动时删除。
/// 3. 未知键：两端出现的都原样保留，两端都有就取较新的。
/// </summary>
public static class ProjectMerge
{
    private static readonly string[] PickedKeys =
    [
        "name", "typeID", "status", "deadline", "folderPath", "notes",
        "progressMode", "manualProgress", "completedAt", "archivedAt",
        "isFocused", "startDate", "checkInSettings", "deletedAt", "colorPreset", "colorHex",
        "vocabulary", "hiddenFromCalendar", "plannedCount",
    ];

    public static Project Merge(Project? @base, Project local, Project remote)
    {
        // Equal timestamps count as local being newer, so every later tie-break favours local.
        var localNewer = local.UpdatedAt >= remote.UpdatedAt;
        var l = local.ToJson();
        var r = remote.ToJson();
        var b = @base?.ToJson();

        // Starting from a clone of the newer side means known keys not rewritten below keep that
        // side's values.
        var o = JsonUtil.CloneObject(localNewer ? l : r);

        // — 标量 —
        foreach (var key in PickedKeys) Set(o, key, Pick(key));

        // course：两端都没有时沿用 base 的值
        Set(o, "course", Pick("course") ?? l["course"] ?? b?["course"]);

        // 未知键：先清一遍本地（别端删除要能生效），再保留两端出现的
        foreach (var unknown in o.Select(kv => kv.Key).Where(k => !Project.KnownKeys.Contains(k)).ToList())
            o.Remove(unknown);

        // Remote's unknown keys are written first, then local's overwrite them when local is newer
        // or remote lacks the key.
        foreach (var (k, v) in r)
            if (!Project.KnownKeys.Contains(k)) o[k] = v?.DeepClone();
        foreach (var (k, v) in l)
            if (!Project.KnownKeys.Contains(k) && (localNewer || !r.ContainsKey(k))) o[k] = v?.DeepClone();

        // 数组
        o["schemaVersion"] = Math.Max(local.SchemaVersion, remote.SchemaVersion);
        // Items are keyed by id, and MergeList decides their order.
        o["items"] = ToArray(MergeList(Objects(b, "items"), Objects(l, "items"), Objects(r, "items"), IdKey, localNewer));
        // Check-ins are re-sorted by day with ordinal comparison after merging, so the leader's
        // order does not survive here.
        o["checkIns"] = ToArray(MergeList(Objects(b, "checkIns"), Objects(l, "checkIns"), Objects(r, "checkIns"), DayKey, localNewer).OrderBy(DayKey, StringComparer.Ordinal));
        // Log entries are ordered newest first, and entries without a date sort last as
        // DateTime.MinValue.
        o["log"] = ToArray(MergeList(Objects(b, "log"), Objects(l, "log"), Objects(r, "log"), IdKey, localNewer)
            .OrderByDescending(e => JsonUtil.GetDate(e, "date") ?? DateTime.MinValue));

        // A JSON object that Project.FromJson cannot read aborts the merge rather than returning
        // partial data.
        var merged = Project.FromJson(o) ?? throw new InvalidOperationException("合并结果读不出来");

        // 悬链安全：两端并发各删一个 Stage 时可能有 Cue 指向消失的 Stage，清掉它的 stageId。
        var stageIds = merged.Vocabulary.Stages.Select(s => s.Id).ToHashSet();
        // Only items whose stage id is missing from the merged vocabulary are touched.
        foreach (var c in merged.Items)
            if (c.StageId is { } sid && !stageIds.Contains(sid)) c.StageId = null;

        // The merged project carries the later of the two timestamps, so a second merge of the
        // same pair still sees it as current.
        merged.UpdatedAt = local.UpdatedAt > remote.UpdatedAt ? local.UpdatedAt : remote.UpdatedAt;
        return merged;

        // 标量：两端相同直接采用；与 base 相同的一端让位；无法判断才取较新端。
        JsonNode? Pick(string key)
        {
            var lv = l[key];
            var rv = r[key];
            // Example: base "a", local "a", remote "b" gives remote "b", because the side equal to
            // base yields. Two null values count as equal.
            if (JsonUtil.DeepEquals(lv, rv)) return lv;
            if (b is not null)
            {
                var bv = b[key];
                if (JsonUtil.DeepEquals(lv, bv)) return rv;
                if (JsonUtil.DeepEquals(rv, bv)) return lv;
            }
            // This is reached when there is no base, or when all three values differ.
            return localNewer ? lv : rv;
        }
    }

    /// <summary>
    /// 把本地版本独有的数据转寄到刚取回的云端版本上：
    /// 云端没有的 course、云端没有的项目与条目未知键，以及云端为空的条目 slotDate。
    /// </summary>
    public static void CarryOver(Project? local, Project remote)
    {
        // A missing local copy leaves remote unchanged.
        if (local is null) return;

        if (remote.Course is null && local.Course is not null)
            remote.Course = JsonUtil.CloneObject(local.Course);

        // This copies only keys absent from the target, so remote values always win over local
        // ones.
        void carry(JsonObject? from, JsonObject to)
        {
            if (from is null) return;
            foreach (var (k, v) in from)
                if (!to.ContainsKey(k)) to[k] = v?.DeepClone();
        }

        carry(local.Extra, remote.Extra);

        var byId = new Dictionary<Guid, Cue>();
        // TryAdd keeps the first local item for a repeated id.
        foreach (var c in local.Items) byId.TryAdd(c.Id, c);

        foreach (var c in remote.Items)
        {
            if (!byId.TryGetValue(c.Id, out var o)) continue;
            // The slot date is filled only where remote's is null.
            c.SlotDate ??= o.SlotDate;
            carry(o.Extra, c.Extra);
        }
    }

    internal static List<JsonObject> MergeList(
        List<JsonObject>? @base, List<JsonObject> local, List<JsonObject> remote,
        Func<JsonObject, string> key, bool localNewer)
    {
        var baseByKey = new Dictionary<string, JsonObject>();
        // Repeated keys keep their first element. Elements without an id or day all share the
        // empty key, so only the first of them survives.
        foreach (var o in @base ?? []) baseByKey.TryAdd(key(o), o);

        var localByKey = new Dictionary<string, JsonObject>();
        foreach (var o in local) localByKey.TryAdd(key(o), o);

        var remoteByKey = new Dictionary<string, JsonObject>();
        foreach (var o in remote) remoteByKey.TryAdd(key(o), o);

        // A null base yields an empty order, and every "no base" branch below checks @base itself.
        var baseOrder = (@base ?? []).Select(key).ToList();

        // 顺序未变的一端让位：整体遵从另一端拖拽后的顺序
        List<JsonObject> leader, follower;
        // Example: base [A,B], local [A,B,C], remote [B,A]. Local keeps base order and remote does
        // not, so remote leads and C is appended after B and A.
        if (@base is not null && KeepsBaseOrder(local) && !KeepsBaseOrder(remote)) { leader = remote; follower = local; }
        else if (@base is not null && KeepsBaseOrder(remote) && !KeepsBaseOrder(local)) { leader = local; follower = remote; }
        else if (!localNewer) { leader = remote; follower = local; }
        else { leader = local; follower = remote; }

        // 顺序：先按 leader，再补 follower 独有
        var seen = new HashSet<string>();
        // Keys come first in the leader's order, then any follower-only keys, with each key kept
        // once.
        var orderedKeys = leader.Concat(follower).Select(key).Where(k => seen.Add(k)).ToList();

        var result = new List<JsonObject>();
        foreach (var k in orderedKeys)
        {
            var o = MergeOne(k);
            if (o is not null) result.Add(o);
        }
        return result;

        // 两端共有的元素在 list 中的相对顺序与 base 一致
        bool KeepsBaseOrder(List<JsonObject> list)
        {
            var keys = list.Select(key).ToList();
            var inBase = baseOrder.ToHashSet();
            var inList = keys.ToHashSet();
            // Example: base [A,B,C], list [C,A,D]. The shared keys read [C,A] in the list and
            // [A,C] in base, so the order has changed.
            return keys.Where(inBase.Contains).SequenceEqual(baseOrder.Where(inList.Contains));
        }

        JsonObject? MergeOne(string k)
        {
            baseByKey.TryGetValue(k, out var b);
            localByKey.TryGetValue(k, out var l);
            remoteByKey.TryGetValue(k, out var r);
            switch (l, r)
            {
                case (null, null): return null;
                case (null, var x):
                    // An element on one side only is kept if base lacked it, and dropped if it
                    // equals the base copy, meaning the other side deleted it unedited.
                    if (@base is null || b is null) return x;       // base 中没有 → 新增
                    return JsonUtil.DeepEquals(x, b) ? null : x;    // 与 base 相同 → 对端删除
                case (var x, null):
                    if (@base is null || b is null) return x;       // base 中没有 → 新增
                    return JsonUtil.DeepEquals(x, b) ? null : x;    // 与 base 相同 → 对端删除
            }

            // The element-level rule is the same as Pick's, applied to whole objects.
            if (JsonUtil.DeepEquals(l, r)) return l;
            if (b is not null)
            {
                if (JsonUtil.DeepEquals(l, b)) return r;
                if (JsonUtil.DeepEquals(r, b)) return l;
            }
            return localNewer ? l : r;
        }
    }

    private static string IdKey(JsonObject o) => JsonUtil.GetString(o, "id") ?? "";
    private static string DayKey(JsonObject o) => JsonUtil.GetString(o, "day") ?? "";

    /// <summary>
    /// A null project gives null, meaning no base. A missing array gives an empty list, and
    /// non-object entries are skipped.
    /// </summary>
    private static List<JsonObject>? Objects(JsonObject? project, string key)
        => project is null ? null : (JsonUtil.GetArray(project, key)?.OfType<JsonObject>().ToList() ?? []);

    /// <summary>
    /// Deep cloning is needed because a JsonNode can belong to only one parent, and these nodes are
    /// still attached to their source arrays.
    /// </summary>
    private static JsonArray ToArray(IEnumerable<JsonObject> list)
        => new([.. list.Select(o => (JsonNode?)o.DeepClone())]);

    /// <summary>
    /// A null value removes the key instead of storing a JSON null.
    /// </summary>
    private static void Set(JsonObject o, string key, JsonNode? value)
    {
        if (value is null) o.Remove(key);
        else o[key] = value.DeepClone();
    }
}
