/*
 * Models one tracked project and holds both its stored data and the figures derived from it. Items
 * move through the stages of the project's own Vocabulary. Stage progress, daily check-ins or a
 * manual value feed Progress, and Source decides which of them applies. Nearly every mutator ends
 * in Touch, which stamps UpdatedAt and lifts a notStarted project to inProgress once Progress is
 * above zero. Links, custom columns and column names live inside Extra. FromJson copies every
 * unrecognised key into Extra so that ToJson writes it back unchanged, and Clone is a round trip
 * through both.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Ralnelia.Core.Json;

namespace Ralnelia.Core.Model;

/// <summary>
/// 一个项目：视频、音乐专辑、编程、任意任务。
///
/// 阶段只用数据描述（见 StageVocabulary），代码里不写死任何具体阶段名。
/// - Vocabulary 是这个项目的阶段词表。
/// - Status 是用户声明的项目状态；标 done 时进度一律按 100% 算。
/// - ManualProgress 只在 ProgressMode == "manual" 时有意义。
/// - ColorHex 可以偏离类型的默认色。
/// - Links / CustomColumns / ColumnNames 都存在 Extra 里。
///
/// 反序列化时未知字段会被原样留在 Extra 里再写回去，不丢数据。
/// </summary>
public sealed partial class Project
{
    /// <summary>项目所有可用的状态，顺序有意义（界面上从左到右）。</summary>
    public static readonly string[] Statuses = ["notStarted", "inProgress", "review", "done"];

    /// <summary>进度计算方式。</summary>
    public static readonly string[] ProgressModes = ["auto", "manual", "checkIn"];

    /// <summary>
    /// Schema number stamped on new projects. ToJson writes the larger of this and SchemaVersion,
    /// so a file with no schemaVersion key (read as 1) is saved back as 2.
    /// </summary>
    public const int CurrentSchema = 2;

    public Guid Id { get; set; } = JsonUtil.NewId();
    /// <summary>
    /// The setter is private; names change through Rename so that course items can follow the
    /// project name.
    /// </summary>
    public string Name { get; private set; }
    /// <summary>
    /// The constructor always overwrites this default; FromJson passes either the stored typeID or
    /// a type guessed from the legacy kind string.
    /// </summary>
    public Guid TypeId { get; set; } = ProjectType.OtherId;
    /// <summary>
    /// FromJson only accepts values listed in Statuses, but this setter does not check.
    /// </summary>
    public string Status { get; set; } = "notStarted";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? Deadline { get; set; }
    public string? FolderPath { get; private set; }
    public string Notes { get; set; } = "";
    /// <summary>
    /// List order is the display order. MoveCues rewrites it, and AddCue numbers a new item from
    /// the last entry.
    /// </summary>
    public List<Cue> Items { get; set; } = [];
    /// <summary>
    /// Newest first, because AddLog inserts at index 0.
    /// </summary>
    public List<LogEntry> Log { get; set; } = [];
    public string ProgressMode { get; set; } = "auto";

    /// <summary>0 到 1。只有 ProgressMode == "manual" 时参与计算。</summary>
    public double ManualProgress { get; set; }
    public DateTime? CompletedAt { get; set; }
    public DateTime? ArchivedAt { get; set; }
    public bool IsFocused { get; set; }

    /// <summary>项目级的数据词表：这个项目用哪些阶段、阶段叫什么。</summary>
    public StageVocabulary Vocabulary { get; set; } = Presets.Generic;

    /// <summary>开始日期：打卡把这天当作第一天（早于它的打卡不算）；留空时退回建立日期。</summary>
    public DateTime? StartDate { get; set; }

    /// <summary>打卡：每天点一下，把一天过完。见 CheckInSettings。</summary>
    public CheckInSettings CheckInSettings { get; set; } = new();
    /// <summary>
    /// Kept sorted by Day with ordinal string comparison after SetCheckIn and FillCheckIns add
    /// records.
    /// </summary>
    public List<CheckIn> CheckIns { get; set; } = [];
    public DateTime? DeletedAt { get; set; }
    /// <summary>
    /// When it names a known preset, ColorHexFor uses it ahead of ColorHex.
    /// </summary>
    public string? ColorPreset { get; set; }
    public string? ColorHex { get; set; }
    public bool HiddenFromCalendar { get; set; }
    /// <summary>
    /// Raises TotalCount above the number of counted items; it never lowers it.
    /// </summary>
    public int? PlannedCount { get; set; }
    /// <summary>
    /// A non-null course object switches Feature to "course" and makes Rename carry the new name
    /// into item titles.
    /// </summary>
    public JsonObject? Course { get; set; }
    public int SchemaVersion { get; set; } = CurrentSchema;

    /// <summary>
    /// 反序列化时未识别的字段，原样保留。包括外部工具塞进来的任何键。
    /// </summary>
    public JsonObject Extra { get; private set; } = new(options: null);

    /// <summary>
    /// Only the name and type are set here; everything else keeps its default, including the
    /// Generic vocabulary. FromJson instead falls back to the type's built-in vocabulary.
    /// </summary>
    public Project(string name, Guid typeId)
    {
        Name = name;
        TypeId = typeId;
    }

    public void Rename(string name)
    {
        // For course projects, items whose Title equals the old name take the new name. An
        // unchanged name or a project without Course stops after the assignment. Rename does not
        // call Touch, so UpdatedAt is left alone.
        var old = Name;
        Name = name;
        if (Course is null || old == name) return;
        foreach (var c in Items)
            if (c.Title == old) c.Title = name;
    }

    public bool IsDeleted => DeletedAt is not null;
    public bool IsArchived => ArchivedAt is not null;

    /// <summary>
    /// Deleted, archived and done are independent flags, and any one of them makes the project
    /// inactive.
    /// </summary>
    public bool IsActive => !IsDeleted && !IsArchived && Status != "done";

    /// <summary>项目的链接（存在 Extra 里；本地文件夹走 FolderPath）。</summary>
    public List<ProjectLink> Links
    {
        // Rebuilt from Extra on every read, so the list is a fresh copy and editing it changes
        // nothing until it is assigned back. OfType drops entries for which FromJson returned
        // null.
        get => (JsonUtil.GetArray(Extra, "links")?.Select(ProjectLink.FromJson).OfType<ProjectLink>()
                ?? []).ToList();
        set
        {
            // An empty list deletes the key instead of storing an empty array, so a project
            // without links writes no "links" key.
            if (value.Count == 0) { Extra.Remove("links"); return; }
            Extra["links"] = new JsonArray(value.Select(l => (JsonNode?)l.ToJson()).ToArray());
        }
    }

    public bool AddLink(string address, string title = "")
    {
        // An address that fails normalisation returns false and leaves the project untouched. This
        // method does not check for duplicates; AddLinkIfNew does.
        var url = ProjectLink.Normalize(address);
        if (url is null) return false;
        Links = [.. Links, new(JsonUtil.NewId(), url, title.Trim())];
        Touch();
        return true;
    }

    /// <summary>按规范化后的地址去重。</summary>
    public bool AddLinkIfNew(string address)
    {
        var url = ProjectLink.Normalize(address);
        // The comparison uses the normalised form, so two spellings that normalise to the same
        // string count as one link. AddLink runs only when both checks pass.
        return url is not null && !Links.Any(l => l.Url == url) && AddLink(url);
    }

    public bool UpdateLink(Guid id, string address, string title)
    {
        var url = ProjectLink.Normalize(address);
        // An unknown id or an invalid address returns false without calling Touch.
        if (url is null || !Links.Any(l => l.Id == id)) return false;
        // The with-expression replaces only the matching link, so the order of the others is kept.
        Links = [.. Links.Select(l => l.Id == id ? l with { Url = url, Title = title.Trim() } : l)];
        Touch();
        return true;
    }

    public void RemoveLink(Guid id)
    {
        // Touches even when no link matched. Removing the last link deletes the key through the
        // setter.
        Links = [.. Links.Where(l => l.Id != id)];
        Touch();
    }

    /// <summary>自定义进度列：密集表里用户自己加的列。</summary>
    public List<CustomColumn> CustomColumns
    {
        // Same pattern as Links: a fresh copy on each read, with unreadable entries dropped.
        get => (JsonUtil.GetArray(Extra, "customColumns")?.Select(CustomColumn.FromJson).OfType<CustomColumn>()
                ?? []).ToList();
        set
        {
            // Unlike Links, this always writes the key, even for an empty list.
            Extra["customColumns"] = new JsonArray(value.Select(c => (JsonNode?)c.ToJson()).ToArray());
        }
    }

    /// <summary>词表列的表头换成用户自己取的名（键是列键）。</summary>
    public Dictionary<string, string> ColumnNames
    {
        get
        {
            // Only entries whose value reads as a string are kept. The dictionary is new on each
            // read, so callers must assign it back, as RenameColumn does.
            var result = new Dictionary<string, string>();
            if (JsonUtil.GetObject(Extra, "columnNames") is { } obj)
                foreach (var (key, _) in obj)
                    if (JsonUtil.GetString(obj, key) is { } name)
                        result[key] = name;
            return result;
        }
        set
        {
            // The object is rebuilt from scratch, so any key missing from value is dropped from
            // storage.
            var obj = new JsonObject();
            foreach (var (key, name) in value) obj[key] = name;
            Extra["columnNames"] = obj;
        }
    }

    public CustomColumn AddCustomColumn(string name, string kind)
    {
        // The name is trimmed, and a kind outside CustomColumn.Kinds falls back to "text".
        var c = new CustomColumn(
            JsonUtil.NewId(),
            name.Trim(),
            CustomColumn.Kinds.Contains(kind) ? kind : "text"
        );
        CustomColumns = [.. CustomColumns, c];
        // The new column's key is appended after the currently shown columns, so it appears
        // immediately at the end.
        Vocabulary.Columns = [.. Vocabulary.ShownColumns, c.Key];
        Touch();
        return c;
    }

    /// <summary>删列同时清掉每一项上掛的数值。</summary>
    public void DeleteCustomColumn(Guid id)
    {
        CustomColumns = [.. CustomColumns.Where(c => c.Id != id)];
        // Rebuilds the column key as "custom:" plus the formatted id so it can be filtered out of
        // the shown columns.
        var key = "custom:" + JsonUtil.FormatGuid(id);
        Vocabulary.Columns = [.. Vocabulary.ShownColumns.Where(k => k != key)];
        // Clears the stored value on every item that has one, so no orphan values remain.
        foreach (var cue in Items)
            if (cue.CustomValue(id) is not null) cue.SetCustomValue(id, null);
        Touch();
    }

    /// <summary>表头双击改名：词表列写回词表自己的名，自定义列写回定义，其余写到 Extra。</summary>
    public void RenameColumn(string key, string name)
    {
        // Example: a custom-column key with an empty name returns early without Touch; "schedule"
        // stores even an empty name in the vocabulary; any other key with an empty name drops its
        // override from ColumnNames.
        name = name.Trim();
        if (CustomColumn.IdFromKey(key) is { } id)
        {
            if (name.Length == 0) return;
            CustomColumns = [.. CustomColumns.Select(c => c.Id == id ? c with { Name = name } : c)];
        }
        else switch (key)
        {
            case "paid": break; // 复选框没有字面量
            case "schedule": Vocabulary.DateName = name; break;
            case "person": Vocabulary.PersonName = name; break;
            case "fee": Vocabulary.FeeName = name; break;
            default:
                // ColumnNames is a copy, so it is edited here and then written back as a whole.
                var names = ColumnNames;
                if (name.Length == 0) names.Remove(key);
                else names[key] = name;
                ColumnNames = names;
                break;
        }

        Touch();
    }

    /// <summary>一项在词表里的阶段下标。</summary>
    public int StageIndex(Cue cue) => Vocabulary.IndexOf(cue.StageId);

    /// <summary>是否走完了项目词表里的最后一个阶段。</summary>
    public bool IsDone(Cue cue) => StageIndex(cue) == Vocabulary.LastIndex;

    /// <summary>计入进度的项：取消的不算。</summary>
    public IEnumerable<Cue> CountedItems => Items.Where(c => !c.Cancelled);

    /// <summary>走完最后一个阶段的项数（取消的不算）。</summary>
    public int DoneCount => CountedItems.Count(IsDone);

    /// <summary>
    /// 总集数 = 录入的项数 + 计划集数，取大者。
    /// 用户录入项之外还想跟踪「计划要录 N 个」时（比如要录 12 个但只录了 2 个），
    /// 把那个数填到计划集数里就行了。
    /// </summary>
    public int TotalCount => Math.Max(PlannedCount ?? 0, CountedItems.Count());

    /// <summary>按阶段算的进度：走完的项 / 总数；没有计入的项就是 0。</summary>
    public double AutoProgress => CountedItems.Any() ? (double)DoneCount / TotalCount : 0;

    /// <summary>开始日期没填就退回建立日期——它本来就是进度条的起点。</summary>
    public DateTime EffectiveStartDate => StartDate ?? CreatedAt;

    /// <summary>打卡过的天数（同一天点多次只算一次）。</summary>
    public int CheckInCount => CheckIns.Select(c => c.Day).Distinct().Count();

    /// <summary>要打卡多少天：总共 N 天 / 从开始日算到截止日；都没有就是 null。</summary>
    public int? CheckInTarget => CheckInSettings.Goal switch
    {
        "total" => Math.Max(CheckInSettings.TotalDays, 1),
        _ => Deadline is { } d ? Math.Max(LocalDays.DaysBetween(EffectiveStartDate, d) + 1, 1) : null,
    };

    /// <summary>
    /// The number of distinct check-in days divided by the target, capped at 1; with no target the
    /// result is 0. Example: 5 days against a target of 10 gives 0.5, and 15 days against 10 gives
    /// 1.
    /// </summary>
    public double CheckInProgress
    {
        get => CheckInTarget is { } t ? Math.Min(CheckInCount / (double)t, 1) : 0;
    }

    /// <summary>这个项目的进度算法。优先级：手动 → 打卡（记录先声明，那就算）→ 作品 → 没有。</summary>
    public enum ProgressSource { Items, CheckIn, Manual, None, PressDone = Items }

    /// <summary>
    /// Manual mode wins outright. checkIn mode counts only while check-ins are enabled. Otherwise
    /// any item, cancelled ones included, selects Items, and enabled check-ins with records or a
    /// target come next. Example: checkIn mode with Enabled false and 3 items gives Items.
    /// </summary>
    public ProgressSource Source
    {
        get
        {
            if (ProgressMode == "manual") return ProgressSource.Manual;
            if (ProgressMode == "checkIn" && CheckInSettings.Enabled) return ProgressSource.CheckIn;
            if (Items.Count > 0) return ProgressSource.Items;
            if (CheckInSettings.Enabled && (CheckIns.Count > 0 || CheckInTarget is not null))
                return ProgressSource.CheckIn;
            return ProgressSource.None;
        }
    }

    /// <summary>综合进度，0 到 1。被标记为「已完成」的项目一律 1.0。</summary>
    public double Progress
    {
        get
        {
            // A done status short-circuits every source, so marking a project done always shows 1.
            if (Status == "done") return 1;
            return Source switch
            {
                ProgressSource.Items => AutoProgress,
                ProgressSource.CheckIn => CheckInProgress,
                ProgressSource.Manual => ManualProgress,
                _ => 0,
            };
        }
    }

    /// <summary>
    /// 刷新「修改时间」，并在项目尚未开始时把状态顺延为「进行中」。
    /// </summary>
    public void Touch(DateTime? now = null)
    {
        // Callers may pass a fixed time. Without one, the current UTC time is used.
        UpdatedAt = now ?? DateTime.UtcNow;
        // Status is only ever promoted here, never demoted. A manual progress of 0 leaves a
        // notStarted project as it is.
        if (Status == "notStarted" && Progress > 0) Status = "inProgress";
    }

    /// <summary>
    /// 把一项跳到词表里指定下标的阶段，目标阶段记一个日期（已有日期的保留原样），
    /// 之后的阶段清掉日期。跳过的阶段不补日期：那一步根本没发生过。
    /// </summary>
    private static void Move(Cue cue, int target, DateTime date, StageVocabulary v)
    {
        // Out-of-range targets are clamped, so -1 lands on stage 0 and too large an index lands on
        // the last stage.
        target = Math.Clamp(target, 0, v.LastIndex);
        // Index 0 is stored as a null StageId rather than as the first stage's id.
        cue.StageId = target == 0 ? null : v.Stages[target].Id;
        // The item's StartDate is set on the first move past stage 0 and kept after that.
        if (target > 0) cue.StartDate ??= date;

        // Example with stages 0–4, moving from 1 to 3: stage 1 keeps its date, skipped stage 2
        // stays empty, stage 3 gets the date unless it already has one, and stage 4 loses its
        // date. Stage 0 never keeps a date.
        for (var i = 0; i < v.Stages.Count; i++)
        {
            var key = JsonUtil.FormatGuid(v.Stages[i].Id);
            if (i == 0 || i > target) cue.StageDates.Remove(key);
            else if (i == target && !cue.StageDates.ContainsKey(key)) cue.StageDates[key] = date;
        }
    }

    /// <summary>直接把一项跳到词表里指定下标的阶段（表格里手改阶段时用）。</summary>
    public void SetCueStage(Guid cueId, int index, DateTime? at = null)
    {
        var date = at ?? DateTime.UtcNow;
        if (Status == "notStarted" && index > 0) Status = "inProgress";
        // An unknown item id ends here without Touch.
        if (Items.FirstOrDefault(c => c.Id == cueId) is not { } cue) return;
        Move(cue, index, date, Vocabulary);
        Touch();
    }

    /// <summary>
    /// 做完一个版本：版本号 +1，日期记给「修订」阶段，
    /// 并跳到那一步——等反馈、待修订都算「做到修订那一步」的进度。
    /// </summary>
    public void AddVersion(Guid cueId, string note, DateTime? at = null)
    {
        var date = at ?? DateTime.UtcNow;
        if (Items.FirstOrDefault(c => c.Id == cueId) is not { } cue) return;

        // The new version is numbered one past cue.Version and records the given date.
        cue.Versions.Add(new CueVersion { Number = cue.Version + 1, Date = date, Note = note });
        // Jumps to the revision stage whether that is forward or backward. Moving backward clears
        // the dates of the later stages.
        Move(cue, Vocabulary.RevisionIndex, date, Vocabulary);
        Touch();
    }

    /// <summary>修改某一版的备注。这是留痕里唯一允许改的东西，而且只改备注。</summary>
    public bool SetVersionNote(Guid cueId, Guid versionId, string note)
    {
        // A missing item or version returns false.
        if (Items.FirstOrDefault(c => c.Id == cueId)?.Versions.FirstOrDefault(v => v.Id == versionId)
            is not { } version) return false;
        // A note that is unchanged after trimming returns false, so callers can skip saving.
        if (version.Note == note.Trim()) return false;
        version.Note = note.Trim();
        Touch();
        return true;
    }

    /// <summary>
    /// 把这些项目移到 target 前面（after 为 true 则移到它后面）。顺序是数据本身；
    /// 返回是否真的动过，没动就别写盘。target 在这些
    /// 项目里就拒绝移动，别让一次乱拖把某一项「移到自己后面」。
    /// </summary>
    public bool MoveCues(IReadOnlyCollection<Guid> ids, Guid target, bool after)
    {
        // Rejects an empty id set, a target that is itself being moved, and a target not found in
        // Items.
        if (ids.Count == 0 || ids.Contains(target) || Items.All(c => c.Id != target)) return false;
        // Moved items keep their current relative order in Items, not the order of ids.
        var moving = Items.Where(c => ids.Contains(c.Id)).ToList();
        if (moving.Count == 0) return false;
        var rest = Items.Where(c => !ids.Contains(c.Id)).ToList();
        // Example: Items A B C D, moving {D} before B. rest is A B C and index is 1, so the result
        // is A D B C. With after set, index is 2 and the result is A B D C.
        var index = rest.FindIndex(c => c.Id == target) + (after ? 1 : 0);
        rest.InsertRange(index, moving);
        // Detects drops that leave the order unchanged, such as moving B before C in A B C.
        if (rest.Select(c => c.Id).SequenceEqual(Items.Select(c => c.Id))) return false; // 落点没变
        Items = rest;
        Touch();
        return true;
    }

    /// <summary>批量改阶段：一次把 ids 都跳到同一下标。</summary>
    public void SetCuesStage(IEnumerable<Guid> ids, int index)
    {
        // The ids are copied first. Items already at the index are skipped, so their dates are
        // left intact. Every other item goes through SetCueStage, which touches the project once
        // per item.
        foreach (var id in ids.ToList())
        {
            var cue = Items.FirstOrDefault(c => c.Id == id);
            if (cue is not null && StageIndex(cue) != index) SetCueStage(id, index);
        }
    }

    /// <summary>
    /// 按列头上的顺序重排「这个项目自己看见的列」。order 里不属于它的键一律丢掉，
    /// 没写到 order 里的列留在原位。返回是否真的动过。
    /// </summary>
    public bool ReorderColumns(IReadOnlyList<string> order)
    {
        // Example: old a,b,c,d with order d,x,b gives moved d,b, because x is not shown. The slots
        // of b and d are refilled in queue order, so the result is a,d,c,b.
        var old = Vocabulary.ShownColumns.ToList();
        var moved = order.Where(old.Contains).Distinct().ToList();
        // Hashset + Queue：moved 按原顺序填回 old 的那些位置，避免 List.IndexOf 的 O(n²)。
        var set = moved.ToHashSet();
        var queue = new Queue<string>(moved);
        var reordered = old.Select(k => set.Contains(k) ? queue.Dequeue() : k).ToList();
        // Reports false when the result equals the old list, for example when order holds no shown
        // keys.
        if (reordered.SequenceEqual(old)) return false;
        Vocabulary.Columns = reordered;
        Touch();
        return true;
    }

    public bool RemoveLog(Guid id)
    {
        // Returns false and skips Touch when no entry has that id.
        if (Log.RemoveAll(l => l.Id == id) == 0) return false;
        Touch();
        return true;
    }

    /// <summary>
    /// 这个项目叫什么形态：课程外壳就是 course，其余退回类型的主轴。
    /// </summary>
    public string Feature(ProjectType type) => Course is not null ? "course" : type.Direction;

    /// <summary>形态是日程或课程的项目总在日程里。</summary>
    public bool JoinsScheduleAlways(ProjectType type) => Feature(type) is "schedule" or "course";

    /// <summary>
    /// A project hidden from the calendar still appears when it always joins the schedule or has
    /// any date.
    /// </summary>
    public bool IsInSchedule(ProjectType type) =>
        JoinsScheduleAlways(type) || !HiddenFromCalendar || HasScheduleDates;

    /// <summary>有没有日期：截止日期，或任何一项排了日期。</summary>
    public bool HasScheduleDates => Deadline is not null || Items.Any(c => c.HasScheduleDates);

    public void JoinSchedule(DateTime? deadline)
    {
        HiddenFromCalendar = false;
        // 顺手参与时让词表列出日期那列，否则进了日历里却对不上表格
        if (Vocabulary.Columns is { } cols && !cols.Contains("schedule")) cols.Insert(0, "schedule");
        // The deadline is always replaced, so passing null clears an existing one.
        Deadline = deadline;
        Touch();
    }

    public void LeaveSchedule(ProjectType type)
    {
        // Projects whose form always joins the schedule cannot leave, and nothing changes for
        // them.
        if (JoinsScheduleAlways(type)) return;
        HiddenFromCalendar = true;
        Deadline = null;
        // StartDate is kept while check-ins are enabled, because check-in filling and targets
        // measure from it.
        if (!CheckInSettings.Enabled) StartDate = null;
        // Clears every item's schedule fields, so HasScheduleDates no longer sees them.
        foreach (var c in Items)
        {
            c.ScheduleStart = null;
            c.ScheduleEnd = null;
            c.ScheduleTimed = false;
        }

        Touch();
    }

    /// <summary>走完了最后一个阶段的那天——做完的日期。没做完就是 null。</summary>
    public DateTime? DoneDate(Cue cue) => cue.DateOf(Vocabulary.DoneStage.Id);

    /// <summary>所有项的时长合计。</summary>
    public int TotalDuration => Items.Sum(c => c.Duration ?? 0);

    /// <summary>「费用」这列的合计：(费用, 已结费用)。没填过的项目与取消的项都不算。</summary>
    public (double Fee, double Paid)? FeeTotals
    {
        get
        {
            // Only uncancelled items with a fee count. With none, the result is null rather than
            // (0, 0). Example: fees of 100 (paid) and 50 gives (150, 100).
            var counted = CountedItems.Where(c => c.Fee is not null).ToList();
            return counted.Count == 0 ? null : (counted.Sum(c => c.Fee!.Value),
                counted.Where(c => c.Paid).Sum(c => c.Fee!.Value));
        }
    }

    /// <summary>显示或隐藏词表里的一列。</summary>
    public void ToggleColumn(string key)
    {
        var cols = Vocabulary.ShownColumns.ToList();
        // Remove returns false when the key is absent, and the key is then appended at the end. A
        // visible column is hidden, and a hidden one is shown last.
        if (!cols.Remove(key)) cols.Add(key);
        Vocabulary.Columns = cols;
        Touch();
    }

    /// <summary>打卡开着，并且按打卡算进度、打过卡或参与了打卡。</summary>
    public bool UsesCheckIn => CheckInSettings.Enabled &&
        (ProgressMode == "checkIn" || CheckIns.Count > 0 || CheckInSettings.Joined);

    /// <summary>是否显示在打卡页（习惯一直在；其他项目参与打卡才在）。</summary>
    public bool IsInCheckIn(ProjectType type) => Feature(type) == "habit" || UsesCheckIn;

    /// <summary>
    /// 标一项完成了（过到下一阶段——进度和总览的单位）；打卡开着且勾了「跟随作品进度」
    /// 就顺手打一次卡。两件事各算各的：打卡算今天有没有继续，项目算做成了几个。
    /// </summary>
    public void AdvanceCue(Guid cueId, ProjectType type)
    {
        if (Items.FirstOrDefault(c => c.Id == cueId) is not { } cue) return;
        var index = StageIndex(cue);
        // An item already at the last stage, or past it, stays put and no check-in is made.
        if (index >= Vocabulary.LastIndex) return;

        SetCueStage(cueId, index + 1);
        // Habit projects never check in from here. CheckIn itself does nothing if the day already
        // has a record.
        if (Feature(type) != "habit" && IsInCheckIn(type) && CheckInSettings.FromItems)
            CheckIn();
    }

    /// <summary>记一条留痕（时间线，从新到旧）。纪实粒度由用户自己挑。</summary>
    public void AddLog(string text)
    {
        // Stores the Progress value at the moment of logging, before Touch may change Status.
        Log.Insert(0, new LogEntry { Text = text, Progress = Progress });
        Touch();
    }

    /// <summary>
    /// 今天有没有打过卡（按本地日期）。
    /// </summary>
    public bool CheckedToday => CheckIns.Any(c => c.Day == LocalDays.Today);

    /// <summary>
    /// 连续打卡天数（习惯）。从今天往回数；今天还没打卡时从昨天起算
    /// （否则一直到今天结束前，streak 都显示 0——看了像刚打了卡就断了）。
    /// </summary>
    public int CheckInStreak
    {
        get
        {
            // Example: with no record today and records for yesterday and the day before, counting
            // starts yesterday and yields 2. The first day without a record ends the count.
            var days = CheckIns.Select(c => c.Day).ToHashSet();
            var day = DateTime.Today;
            if (!days.Contains(LocalDays.KeyOfLocal(day))) day = day.AddDays(-1);
            var streak = 0;
            while (days.Contains(LocalDays.KeyOfLocal(day)))
            {
                streak++;
                day = day.AddDays(-1);
            }

            return streak;
        }
    }

    /// <summary>
    /// 设开始日期：早于它的自动补卡删掉；打卡开着时从这天补卡到今天。
    /// </summary>
    public void SetStartDate(DateTime localDay)
    {
        var day = localDay.Date;
        // Stores the start as local midnight converted to UTC.
        StartDate = DateTime.SpecifyKind(day, DateTimeKind.Local).ToUniversalTime();
        var startKey = LocalDays.KeyOfLocal(day);
        // Only auto-filled records before the start are removed; manual ones stay. Day keys are
        // compared ordinally, so this depends on them sorting in date order.
        CheckIns.RemoveAll(c => c.Auto && string.CompareOrdinal(c.Day, startKey) < 0);
        // Fills through today inclusive, unlike JoinCheckIn, which stops at yesterday.
        if (CheckInSettings.Enabled) FillCheckIns(day, DateTime.Today);
        Touch();
    }

    /// <summary>删掉开始日期（回到从建立那天起算）。</summary>
    public void ClearStartDate()
    {
        // Existing check-ins are neither added nor removed.
        StartDate = null;
        Touch();
    }

    /// <summary>
    /// 参与打卡：定好目标和开始日期，从开始日期起漏掉的天自动补上（标注「自动」），
    /// 只补到昨天。
    /// </summary>
    public void JoinCheckIn(DateTime localStart, string goal, int totalDays,
        bool progressByCheckIn, bool fromItems)
    {
        // Any goal other than "total" becomes "daily".
        CheckInSettings.Goal = goal == "total" ? "total" : "daily";
        // At least 1, so a total goal never divides by zero.
        CheckInSettings.TotalDays = Math.Max(totalDays, 1);
        CheckInSettings.Joined = true;
        CheckInSettings.FromItems = fromItems;
        if (progressByCheckIn) ProgressMode = "checkIn";
        CheckInSettings.Enabled = true;
        // 先把起点定好，再补卡到昨天。
        var day = localStart.Date;
        StartDate = DateTime.SpecifyKind(day, DateTimeKind.Local).ToUniversalTime();
        var startKey = LocalDays.KeyOfLocal(day);
        CheckIns.RemoveAll(c => c.Auto && string.CompareOrdinal(c.Day, startKey) < 0);
        // Days that already have a record are left as they are. Today is not filled.
        FillCheckIns(day, DateTime.Today.AddDays(-1));
        Touch();
    }

    /// <summary>退出打卡（打卡记录保留；习惯不能退）。</summary>
    public void LeaveCheckIn(ProjectType type)
    {
        // Habit projects keep check-in on and stay unchanged.
        if (Feature(type) == "habit") return;
        CheckInSettings.Enabled = false;
        CheckInSettings.Joined = false;
        // Check-in records are kept, and a project measured by check-ins falls back to automatic
        // mode.
        if (ProgressMode == "checkIn") ProgressMode = "auto";
        Touch();
    }

    /// <summary>删掉某天的打卡。</summary>
    public void RemoveCheckIn(string day)
    {
        // Removes every record for that day, auto-filled or not.
        CheckIns.RemoveAll(c => c.Day == day);
        Touch();
    }

    public void CheckIn(string? day = null)
    {
        // Defaults to today's local day key.
        day ??= LocalDays.Today;
        // An existing record for the day, auto-filled included, blocks a second check-in.
        if (CheckIns.Any(c => c.Day == day)) return;

        SetCheckIn(day, null, "");
    }

    /// <summary>改某天的打卡：补记时长、写备注（编辑点进去就能改，迟了补比不补强）。</summary>
    public void SetCheckIn(string day, int? minutes, string note)
    {
        note = note.Trim();
        // Captured before the record is removed, so a changed note can be detected.
        var oldNote = CheckIns.FirstOrDefault(c => c.Day == day)?.Note ?? "";
        CheckIns.RemoveAll(c => c.Day == day);
        // The record is replaced whole; the new one carries only Day, Minutes and Note.
        CheckIns.Add(new CheckIn { Day = day, Minutes = minutes, Note = note });
        CheckIns.Sort((a, b) => string.CompareOrdinal(a.Day, b.Day));
        // Any check-in starts a project that has not started, whatever Progress says.
        if (Status == "notStarted") Status = "inProgress";
        // 留痕只在备注第一次写或改过时进时间线（纪实粒度由用户自己挑）
        if (note.Length > 0 && note != oldNote)
            AddLog("打卡：" + note + (minutes is { } m ? $" · {m} 分钟" : ""));
        else Touch();
    }

    /// <summary>设置项目状态；标为完成时记下完成时间并留一条痕。</summary>
    public void SetStatus(string status)
    {
        // Setting the current status changes nothing.
        if (status == Status) return;
        Status = status;
        // Leaving done clears CompletedAt.
        CompletedAt = status == "done" ? DateTime.UtcNow : null;
        if (status == "done")
        {
            // The log entry records Progress 1, because Status is already done; AddLog also
            // touches the project.
            AddLog("完成");
            return;
        }

        Touch();
    }

    /// <summary>所有打卡的总分钟数。</summary>
    public int TotalCheckInMinutes => CheckIns.Sum(c => c.Minutes ?? 0);

    /// <summary>
    /// 给某天加 minutes 分钟。同一天再点只加时间，不重复记卡。返回这天的总时长。
    /// </summary>
    public int? AddCheckInMinutes(string day, int? minutes)
    {
        // Example: an existing 20 minutes plus 15 gives 35. Null minutes keep the existing value,
        // which is null when the day has no record. A missing day gets a new record.
        var existing = CheckIns.FirstOrDefault(c => c.Day == day);
        var next = minutes is { } m ? m + (existing?.Minutes ?? 0) : existing?.Minutes;
        // Passes the existing note back, so SetCheckIn writes no log entry.
        SetCheckIn(day, next, existing?.Note ?? "");
        return next;
    }

    /// <summary>
    /// Covers start through last inclusive. A start later than last adds nothing, and days with any
    /// record are skipped.
    /// </summary>
    private void FillCheckIns(DateTime start, DateTime last)
    {
        var existing = CheckIns.Select(c => c.Day).ToHashSet();
        for (var day = start.Date; day <= last.Date; day = day.AddDays(1))
        {
            var key = LocalDays.KeyOfLocal(day);
            if (!existing.Contains(key)) CheckIns.Add(new CheckIn { Day = key, Auto = true });
        }

        CheckIns.Sort((a, b) => string.CompareOrdinal(a.Day, b.Day));
        // Auto-filled days also count as starting the project.
        if (Status == "notStarted" && CheckIns.Count > 0) Status = "inProgress";
    }

    /// <summary>
    /// 项目的颜色：选了预设就用预设的色，否则用自定义色号，否则用类型的默认色。
    /// </summary>
    public string ColorHexFor(ProjectType type) =>
        ColorPresets.Find(ColorPreset)?.Accent ?? ColorHex ?? type.ColorHex;

    /// <summary>用预设改颜色（调色板单选）；null 退到类型默认色。</summary>
    public void SetColorPreset(string? presetId)
    {
        // An unknown preset id is treated as null.
        ColorPreset = presetId is not null && ColorPresets.Find(presetId) is not null ? presetId : null;
        // Clearing the preset also clears the custom color, so the type's color applies.
        if (ColorPreset is null) ColorHex = null;
        Touch();
    }

    /// <summary>
    /// Follows the same order of cases as Progress. Items whose entries are all cancelled show the
    /// "no items" text. Example: 3 of 12 done gives the last stage title, "3/12", the count word
    /// and 25%.
    /// </summary>
    public string ProgressText =>
        Status == "done" ? "已标记完成 · 100%" : Source switch
        {
            ProgressSource.Items when !CountedItems.Any() => "还没有" + Vocabulary.ItemName,
            ProgressSource.Items =>
                $"{Vocabulary.Title(Vocabulary.LastIndex)} {DoneCount}/{TotalCount}{Vocabulary.CountWord} · {Percent(AutoProgress)}%",
            ProgressSource.CheckIn when CheckInTarget is null =>
                $"已打卡 {CheckInCount} 天 · 设截止日期后算进度",
            ProgressSource.CheckIn =>
                $"打卡 {CheckInCount}/{CheckInTarget} 天 · {Percent(CheckInProgress)}%",
            ProgressSource.Manual => $"手动进度 · {Percent(ManualProgress)}%",
            _ => "添加" + Vocabulary.ItemName + "或打卡后显示进度",
        };

    /// <summary>
    /// Rounds half away from zero: 0.125 gives 12.5 and then 13.
    /// </summary>
    private static int Percent(double value) => (int)Math.Round(value * 100, MidpointRounding.AwayFromZero);

    /// <summary>换词表时顺手把词表里已经有的每一条进度都搬过去。</summary>
    public void SetVocabulary(StageVocabulary vocabulary)
    {
        // Works on a clone, so the caller's vocabulary object is not shared with this project.
        var new2 = vocabulary.Clone();
        // 换了词表、可能不是预设了；别把一个没人认得的名字写进字段里
        new2.Name = new2.MatchingPreset?.Name ?? "";
        var old = Vocabulary;
        var newIds = new2.Stages.Select(s => s.Id).ToHashSet();
        // Any shared stage id switches mapping from position to id.
        var overlaps = old.Stages.Any(s => newIds.Contains(s.Id));

        // Without shared ids, mapping is by position: the old last stage goes to the new last
        // stage, and other stages are clamped. Example: old stages 0–4 and new 0–2 map 4→2, 3→2
        // and 1→1.
        int mapToNew(int index) => overlaps
            ? FirstKept(index)
            : index == old.LastIndex ? new2.LastIndex : Math.Min(index, new2.LastIndex);

        // 在旧词表里过到的阶段按 id 映射到新词表；没有同 id 的就退到前面最后一个还在的阶段；
        // 全没了就是还没开始。
        int FirstKept(int index)
        {
            // Walks back to the nearest earlier stage that still exists. If even stage 0 is gone,
            // the result is 0.
            var i = index;
            while (i > 0 && !newIds.Contains(old.Stages[i].Id)) i--;
            return newIds.Contains(old.Stages[i].Id) ? new2.IndexOf(old.Stages[i].Id) : 0;
        }

        foreach (var c in Items)
        {
            // Each item's stage is mapped first, and its dates are then kept only up to that
            // stage.
            var target = mapToNew(old.IndexOf(c.StageId));
            var preserved = new Dictionary<string, DateTime>();
            for (var i = 0; i < old.Stages.Count; i++)
            {
                if (!c.StageDates.TryGetValue(JsonUtil.FormatGuid(old.Stages[i].Id), out var d)) continue;
                // Only dates whose mapped stage lies in 1..target survive, re-keyed to the new
                // stage ids. When two old stages map to one new stage, the later one's date wins
                // because the loop ascends.
                var n = mapToNew(i);
                if (n > 0 && n <= target)
                    preserved[JsonUtil.FormatGuid(new2.Stages[n].Id)] = d;
            }

            // Mapped index 0 is stored as null, matching Move.
            c.StageId = target == 0 ? null : new2.Stages[target].Id;
            c.StageDates = preserved;
        }

        // Assigned only after every item is remapped, because the mapping reads the old stages.
        Vocabulary = new2;
        Touch();
    }

    // ===== 作品 =====

    public Guid AddCue(string title = "")
    {
        // Continues the last item's number; with no items, or a last number without digits, it
        // uses the count plus one.
        var cue = new Cue
        {
            Number = NextCueNumber(Items.Count is 0 ? null : Items[^1].Number, Items.Count + 1),
            Title = title,
        };
        Items.Add(cue);
        Touch();
        return cue.Id;
    }

    /// <summary>
    /// 追加一项时自动填的编号：延续末条末尾那段数字（「第 03 集」→「第 04 集」），
    /// 末条没数字/没条目就退到条数。
    /// </summary>
    public static string NextCueNumber(string? last, int fallback)
    {
        // Example: "Ep9b" matches "9" at index 2 and becomes "Ep10b". "09" becomes "10" because
        // the D width only sets a minimum length.
        if (last is null) return fallback.ToString(CultureInfo.InvariantCulture);
        // Matches the last run of digits that is followed only by non-digits up to the end.
        var match = Regex.Match(last, @"\d+(?=[^\d]*$)");
        // Falls back when there are no digits or the digits overflow a long.
        if (!match.Success || !long.TryParse(match.Value, out var value))
            return fallback.ToString(CultureInfo.InvariantCulture);
        var width = match.Length;
        var next = (value + 1).ToString($"D{width}", CultureInfo.InvariantCulture);
        return last[..match.Index] + next + last[(match.Index + match.Length)..];
    }

    public static Project? FromJson(JsonNode? node)
    {
        // A non-object, a missing name or a missing or invalid id yields null.
        if (node is not JsonObject o) return null;
        if (JsonUtil.GetString(o, "name") is not { } name ||
            JsonUtil.GetGuid(o, "id") is not { } id) return null;

        // 没有 typeID 的老存档：从旧的 kind 字符串猜类型
        var typeId = JsonUtil.GetGuid(o, "typeID") ??
            ProjectType.LegacyId(JsonUtil.GetString(o, "kind") ?? "");

        var p = new Project(name, typeId) { Id = id };
        // An unknown status is ignored, and the constructor's notStarted stays.
        if (JsonUtil.GetString(o, "status") is { } status && Statuses.Contains(status))
            p.Status = status;

        // Missing timestamps keep the values taken at construction, which is the load time.
        p.CreatedAt = JsonUtil.GetDate(o, "createdAt") ?? p.CreatedAt;
        p.UpdatedAt = JsonUtil.GetDate(o, "updatedAt") ?? p.UpdatedAt;
        p.Deadline = JsonUtil.GetDate(o, "deadline");
        p.FolderPath = JsonUtil.GetString(o, "folderPath");
        p.Notes = JsonUtil.GetString(o, "notes") ?? "";

        // A missing or unreadable vocabulary falls back to the built-in vocabulary for the type.
        p.Vocabulary = StageVocabulary.FromJson(JsonUtil.GetObject(o, "vocabulary"))
            ?? ProjectType.BuiltinVocabulary(typeId);

        // Array entries that are not objects are skipped.
        p.Items = JsonUtil.GetArray(o, "items")?.OfType<JsonObject>().Select(Cue.FromJson).ToList() ?? [];
        for (var i = 0; i < p.Items.Count; i++)
        {
            // An empty item number gets the item's 1-based position.
            if (p.Items[i].Number.Length == 0)
                p.Items[i].Number = (i + 1).ToString(CultureInfo.InvariantCulture);
            // Runs after the vocabulary is set, because migration is given it.
            p.Items[i].MigrateLegacy(p.Vocabulary);
        }

        p.Log = JsonUtil.GetArray(o, "log")?.Select(LogEntry.FromJson).OfType<LogEntry>().ToList() ?? [];
        // An unknown mode falls back to "auto".
        p.ProgressMode = JsonUtil.GetString(o, "progressMode") is { } mode && ProgressModes.Contains(mode)
            ? mode : "auto";
        p.ManualProgress = JsonUtil.GetDouble(o, "manualProgress") ?? 0;
        p.CompletedAt = JsonUtil.GetDate(o, "completedAt");
        p.ArchivedAt = JsonUtil.GetDate(o, "archivedAt");
        p.IsFocused = JsonUtil.GetBool(o, "isFocused") ?? false;
        p.StartDate = JsonUtil.GetDate(o, "startDate");
        p.CheckInSettings = Model.CheckInSettings.FromJson(JsonUtil.GetObject(o, "checkInSettings"));
        p.CheckIns = JsonUtil.GetArray(o, "checkIns")?.Select(Model.CheckIn.FromJson).OfType<CheckIn>().ToList() ?? [];
        p.DeletedAt = JsonUtil.GetDate(o, "deletedAt");
        p.ColorPreset = JsonUtil.GetString(o, "colorPreset");
        p.ColorHex = JsonUtil.GetString(o, "colorHex");
        p.HiddenFromCalendar = JsonUtil.GetBool(o, "hiddenFromCalendar") ?? false;
        p.PlannedCount = JsonUtil.GetInt(o, "plannedCount");
        // Cloned so that the project does not share JSON nodes with the source document.
        p.Course = JsonUtil.GetObject(o, "course") is { } c ? JsonUtil.CloneObject(c) : null;
        // A file without the key is treated as schema 1.
        p.SchemaVersion = JsonUtil.GetInt(o, "schemaVersion") ?? 1;

        // Extra gets every input key that is not in KnownKeys, external tools' keys included.
        var extra = JsonUtil.CloneObject(o);
        foreach (var key in KnownKeys) extra.Remove(key);
        p.Extra = extra;

        return p;
    }

    public JsonObject ToJson()
    {
        var o = new JsonObject
        {
            ["id"] = JsonUtil.FormatGuid(Id),
            ["name"] = Name,
            ["typeID"] = JsonUtil.FormatGuid(TypeId),
            ["status"] = Status,
        };

        JsonUtil.SetDate(o, "createdAt", CreatedAt);
        JsonUtil.SetDate(o, "updatedAt", UpdatedAt);
        JsonUtil.SetDate(o, "deadline", Deadline);
        JsonUtil.SetString(o, "folderPath", FolderPath);
        o["notes"] = Notes;
        o["items"] = new JsonArray(Items.Select(c => (JsonNode?)c.ToJson()).ToArray());
        o["log"] = new JsonArray(Log.Select(l => (JsonNode?)l.ToJson()).ToArray());
        o["progressMode"] = ProgressMode;
        JsonUtil.SetNumber(o, "manualProgress", ManualProgress);
        JsonUtil.SetDate(o, "completedAt", CompletedAt);
        JsonUtil.SetDate(o, "archivedAt", ArchivedAt);
        o["isFocused"] = IsFocused;
        o["vocabulary"] = Vocabulary.ToJson();
        JsonUtil.SetDate(o, "startDate", StartDate);
        o["checkInSettings"] = CheckInSettings.ToJson();
        o["checkIns"] = new JsonArray(CheckIns.Select(c => (JsonNode?)c.ToJson()).ToArray());
        JsonUtil.SetDate(o, "deletedAt", DeletedAt);
        JsonUtil.SetString(o, "colorPreset", ColorPreset);
        JsonUtil.SetString(o, "colorHex", ColorHex);
        o["hiddenFromCalendar"] = HiddenFromCalendar;
        if (PlannedCount is { } planned) o["plannedCount"] = planned;
        // A JsonNode can have only one parent, so the stored object is deep-cloned before being
        // attached.
        if (Course is not null) o["course"] = Course.DeepClone();
        o["schemaVersion"] = Math.Max(SchemaVersion, CurrentSchema);

        // Extra keys that collide with known fields are skipped, so they can never override the
        // fields written above.
        foreach (var (key, value) in Extra)
            if (!KnownKeys.Contains(key)) o[key] = value?.DeepClone();

        return o;
    }

    /// <summary>
    /// A deep copy, Extra included, made through the serialised form.
    /// </summary>
    public Project Clone() => FromJson(ToJson())!;

    /// <summary>
    /// Keys owned by fields, and kept out of Extra. "kind" is listed so the legacy key is consumed
    /// on load and not written back.
    /// </summary>
    internal static readonly HashSet<string> KnownKeys =
    [
        "id", "name", "typeID", "status", "createdAt", "updatedAt", "deadline", "folderPath",
        "notes", "items", "log", "progressMode", "manualProgress", "completedAt", "archivedAt", "isFocused",
        "vocabulary", "startDate", "checkInSettings", "checkIns", "deletedAt", "colorPreset", "colorHex",
        "hiddenFromCalendar", "plannedCount", "course", "schemaVersion",
        "kind", // 老名字
    ];
}
