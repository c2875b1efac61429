/*
 * Keeps interface preferences as string key/value pairs in one JSON file in the app data
 * directory. The file is loaded lazily into a static dictionary that then serves as the cache for
 * the rest of the process. Every typed member reads through Get and writes through Set, which
 * updates the cache and rewrites the whole file at once. Values are encoded as strings: booleans
 * as "1"/"0", sets as sorted comma-joined lists, enums by name, positions in invariant culture,
 * and per-group orders as nested JSON. The older pipe-separated file is read only when the JSON
 * file does not exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using Ralnelia.Core.Model;
using Point = System.Windows.Point;

namespace Ralnelia.App;

/// <summary>面板偏好：界面设定，不属于哪个项目，不进 db、不跟随整理/归档/清理。</summary>
internal static class ViewPrefs
{
    /// <summary>
    /// Null only until the first access of Values; after that it is never reset, so changes made to
    /// the file on disk while the app runs are not picked up.
    /// </summary>
    private static Dictionary<string, string>? _values;

    private static string FilePath => Path.Combine(AppFlavor.DataDirectory, "view-prefs.json");
    private static string LegacyPath => Path.Combine(AppFlavor.DataDirectory, "view-prefs");

    private static Dictionary<string, string> Values
    {
        get
        {
            if (_values is not null) return _values;
            // The empty dictionary is assigned before the try so that a failed read still leaves a
            // usable cache full of defaults, and the file is not read again.
            _values = new Dictionary<string, string>();
            try
            {
                if (File.Exists(FilePath))
                {
                    // A file whose whole content is the JSON literal null deserializes to null and
                    // is replaced by an empty dictionary.
                    _values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new();
                }
                else if (File.Exists(LegacyPath))
                {
                    // 旧版文件：shelf|sort
                    string[] legacy = File.ReadAllText(LegacyPath).Trim().Split('|');
                    // For example, legacy text "shelf|deadline" yields shelf "1" and sort
                    // "deadline", while "grid" yields shelf "0" and no sort key. These values
                    // reach the JSON file only on the next Set.
                    _values["shelf"] = legacy.ElementAtOrDefault(0) == "shelf" ? "1" : "0";
                    if (legacy.ElementAtOrDefault(1) is { } legacySort) _values["sort"] = legacySort;
                }
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
            return _values;
        }
    }

    /// <summary>
    /// A missing key returns null, and each property maps null to its own default.
    /// </summary>
    private static string? Get(string key) => Values.GetValueOrDefault(key);

    // 只落这一个小文件；成功与否都当外观偏好处理，绝不为它拖死主流程。
    private static void Set(string key, string? value)
    {
        // Passing null removes the key, so the matching getter falls back to its default instead
        // of reading an empty string.
        if (value is null) Values.Remove(key);
        else Values[key] = value;
        try
        {
            Directory.CreateDirectory(AppFlavor.DataDirectory);
            // The entire cache is serialized on every write. If the write fails, the in-memory
            // value still applies for this session.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Values));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// A missing key gives an empty set, and empty entries are dropped, so "a,,b" becomes {a, b}. A
    /// value that contains a comma would be split.
    /// </summary>
    private static HashSet<string> GetSet(string key) =>
        (Get(key) ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet();

    /// <summary>
    /// Sorting makes the stored string independent of HashSet order. An empty set is stored as ""
    /// and the key is not removed.
    /// </summary>
    private static void SetSet(string key, IEnumerable<string> values) =>
        Set(key, string.Join(",", values.Order()));

    public static bool Shelf { get => Get("shelf") == "1"; set => Set("shelf", value ? "1" : "0"); }

    /// <summary>主界面排序。<c>updated</c> 按最近更新，<c>deadline</c> 按截止时间，<c>name</c> 按标题。</summary>
    public static string Sort
    {
        // Any stored value other than "deadline" or "name", including a missing key, reads as
        // "updated". The setter stores whatever it is given.
        get => Get("sort") is "deadline" or "name" ? Get("sort")! : "updated";
        set => Set("sort", value);
    }

/// <summary>侧边栏显式塌缩偏好。<c>null</c> 表示按当前页面宽度自动决定。</summary>
    public static bool? SidebarCollapsed
    {
        // Maps the three states to strings: "collapsed" is true, "expanded" is false, and anything
        // else means null (automatic). Assigning null removes the key.
        get => Get("sidebar") switch { "collapsed" => true, "expanded" => false, _ => null };
        set => Set("sidebar", value is null ? null : value.Value ? "collapsed" : "expanded");
    }

    /// <summary>模块列表折叠偏好（每个模块各自一份）。</summary>
    public static bool IsFolded(string feature) => GetSet("folded").Contains(feature);
    public static void SetFolded(string feature, bool folded)
    {
        var set = GetSet("folded");
        if (folded) set.Add(feature);
        else set.Remove(feature);
        SetSet("folded", set);
    }

    public static bool LibraryFolded { get => Get("libraryFolded") == "1"; set => Set("libraryFolded", value ? "1" : "0"); }

    /// <summary>文件夹看板是否只显示带协作会话的目录。</summary>
    public static bool FolderOnlySessions { get => Get("folder.onlySessions") == "1"; set => Set("folder.onlySessions", value ? "1" : "0"); }

    /// <summary>类型分组是否展开。它有自己的一份偏好，不和模块折叠（IsFolded）混在一起。</summary>
    public static bool IsOpen(Guid folder) => GetSet("openTypes").Contains(folder.ToString());
    /// <summary>
    /// Uses the same read-modify-write pattern as SetFolded, with the folder Guid in its string
    /// form as the set member.
    /// </summary>
    public static void SetOpen(Guid folder, bool open) { var set = GetSet("openTypes"); if (open) set.Add(folder.ToString()); else set.Remove(folder.ToString()); SetSet("openTypes", set); }

    public static HashSet<string> ListColumns { get => GetSet("listColumns"); set => SetSet("listColumns", value); }

    // 显示名只有一份实现，在 Core 里；today 在这里单独处理。
    public static string ModuleTitle(string module) => module == "today" ? "今天" : ProjectType.FeatureTitle(module);

    // —— 模块显隐（v0.38）。默认全部可见（不存键）——

    public static readonly string[] Modules = ["today", "work", "schedule", "course", "habit"];

    public static bool IsModuleHidden(string module) => GetSet("hiddenModules").Contains(module);

    public static void SetModuleHidden(string module, bool hidden)
    {
        var set = GetSet("hiddenModules");
        if (hidden) set.Add(module);
        else set.Remove(module);
        // 不把全部模块都收起来 —— 全空会让用户彻底找不到切换入口
        if (Modules.All(set.Contains)) return;
        // This line is reached only while at least one listed module stays visible. The early
        // return above drops the change entirely, so the stored set keeps its previous value.
        SetSet("hiddenModules", set);
    }

    // —— 设置窗口：记住上次开到哪一页 ——

    public static string SettingsTab { get => Get("settings.tab") ?? "general"; set => Set("settings.tab", value); }

    // —— 建卡中心（目录规则）——

    /// <summary>工作盘。未设置时由建卡中心现算——这里不猜盘符。</summary>
    public static string? WorkDrive { get => Get("workDrive") is { Length: > 0 } v ? v : null; set => Set("workDrive", value); }

    /// <summary>上次导入的父路径。空 = 没选过，新建项目走项目类型建议的默认根目录。</summary>
    public static string? FolderLastParent { get => Get("folderLastParent"); set => Set("folderLastParent", value); }

    /// <summary>目录规则。记住最近一次使用；只影响之后导入的项目，不改已有 path。</summary>
    public static FolderPathRule PathRule
    {
        // A missing key or an unrecognised name falls back to the enum's default value.
        get => Enum.TryParse<FolderPathRule>(Get("folderPathRule"), out var r) ? r : default;
        set => Set("folderPathRule", value.ToString());
    }

    // —— 归档（v0.32）+ v0.35.1 位置/文件夹 ——

    public static ArchiveDestination ArchiveDestination
    {
        get => Enum.TryParse<ArchiveDestination>(Get("archive.destination"), out var d) ? d : default;
        set => Set("archive.destination", value.ToString());
    }

    public static ArchiveSubfolder ArchiveSubfolder
    {
        get => Enum.TryParse<ArchiveSubfolder>(Get("archive.subfolder"), out var s) ? s : default;
        set => Set("archive.subfolder", value.ToString());
    }

    /// <summary>原处归档时给目录加的名字；留空就跟原来的名字一样，原地改名。</summary>
    public static string ArchiveInPlaceName { get => Get("archive.inPlaceName") ?? ""; set => Set("archive.inPlaceName", value); }

    /// <summary>最近一次归档去的父文件夹，下次弹窗从这里起。</summary>
    public static string? ArchiveDirectory { get => Get("archive.directory") is { Length: > 0 } v ? v : null; set => Set("archive.directory", value); }

    /// <summary>默认关——归档经常只是"收掉"，搬走反而是另一层意思。</summary>
    public static bool ArchiveMoveFolders { get => Get("archive.moveFolders") == "1"; set => Set("archive.moveFolders", value ? "1" : "0"); }

    public static bool ArchiveWriteSummary { get => Get("archive.writeSummary") == "1"; set => Set("archive.writeSummary", value ? "1" : "0"); }

    /// <summary>最近用过的父文件夹（最多 5 个）。</summary>
    public static List<string> ArchiveRecent
    {
        get => (Get("archive.recent") ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries).ToList();
        // Duplicates are removed case-insensitively, keeping the first occurrence of each path,
        // and then only the first five are kept. The caller's order therefore decides which paths
        // survive.
        set => Set("archive.recent", string.Join("|", value.Distinct(StringComparer.OrdinalIgnoreCase).Take(5)));
    }

    // 解归档要知道回哪，但 UnarchiveAsync 签名固定为 (id, db)、不能多参。放偏好里，随归档键走。
    public static string? ArchivedFrom(Guid project) => Get("archive.from." + project);
    /// <summary>
    /// Each project gets its own key. A null path removes that key.
    /// </summary>
    public static void SetArchivedFrom(Guid project, string? path) => ViewPrefs.Set("archive.from." + project, path);

    // —— 桌面小窗（v0.33）。常驻桌面——

    public static bool DeskShown { get => Get("desk.shown") == "1"; set => Set("desk.shown", value ? "1" : "0"); }
    public static bool DeskIconsHidden { get => Get("boxes.iconsHidden") == "1"; set => Set("boxes.iconsHidden", value ? "1" : "0"); }
    public static bool DeskBoxesOn { get => Get("boxes.enabled") == "1"; set => Set("boxes.enabled", value ? "1" : "0"); }
    /// <summary>
    /// Any stored value other than "small" or "large" reads as "medium".
    /// </summary>
    public static string DeskSize { get => Get("desk.size") is "small" or "large" ? Get("desk.size")! : "medium"; set => Set("desk.size", value); }
    /// <summary>内容优先：<c>schedule</c>（24h 日程）/ <c>deadline</c>（截止线）/ 空（只看时钟）。</summary>
    public static string? DeskContent { get => Get("desk.content"); set => Set("desk.content", value); }
    public static bool DeskTopmost { get => Get("desk.topmost") == "1"; set => Set("desk.topmost", value ? "1" : "0"); }

    /// <summary>窗口位置（屏幕坐标）。没记过返回 null——别在这里算默认角落。</summary>
    public static Point? DeskPosition
    {
        get
        {
            var parts = Get("desk.position")?.Split(',');
            // The value must split into exactly two parts, and both must parse in invariant
            // culture. Otherwise the position counts as never saved.
            return parts is { Length: 2 } && double.TryParse(parts[0], System.Globalization.CultureInfo.InvariantCulture, out var x)
                && double.TryParse(parts[1], System.Globalization.CultureInfo.InvariantCulture, out var y) ? new Point(x, y) : null;
        }
        // Coordinates are rounded to whole numbers, so (120.6, 40.2) is stored as "121,40".
        // Invariant formatting keeps the comma as the only separator in any locale.
        set => Set("desk.position", value is { } p ? FormattableString.Invariant($"{p.X:0},{p.Y:0}") : null);
    }

    /// <summary>各箱内分页位置。分页集存项目引用，记住上次点到哪页是最说得清的小默认。</summary>
    public static Guid? DeskPage(string page) => Guid.TryParse(Get("desk.page." + page), out var id) ? id : null;
    /// <summary>
    /// Each page has its own key, holding the Guid of the last project shown on that page.
    /// </summary>
    public static void SetDeskPage(string page, Guid id) => Set("desk.page." + page, id.ToString());

    // —— 用户自定义顺序（v0.34）——

    /// <summary>卡片/列表的拖动顺序，按分组存。没拖过 = 空。</summary>
    public static List<Guid> ProjectOrder(string group)
    {
        // The "projectOrder" value is itself a JSON object mapping group to a list of Guids.
        // Malformed JSON or a missing group both give an empty list.
        try { return JsonSerializer.Deserialize<Dictionary<string, List<Guid>>>(Get("projectOrder") ?? "{}")?.GetValueOrDefault(group) ?? new(); }
        catch (JsonException) { return new(); }
    }

    public static void SetProjectOrder(string group, IEnumerable<Guid> ids)
    {
        Dictionary<string, List<Guid>> orders;
        // The whole map is re-read so that only this group is replaced and the other groups are
        // kept. If the stored JSON is malformed, all groups are discarded and the map starts
        // empty.
        try { orders = JsonSerializer.Deserialize<Dictionary<string, List<Guid>>>(Get("projectOrder") ?? "{}") ?? new(); }
        catch (JsonException) { orders = new(); }
        orders[group] = [.. ids];
        Set("projectOrder", JsonSerializer.Serialize(orders));
    }
}
