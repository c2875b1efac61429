/*
 * StageVocabulary holds an ordered list of stages plus optional label overrides, and derives its
 * wording from Name (through Kind) and from Item. It round-trips through JSON and keeps keys it
 * does not model. Presets builds fixed vocabularies whose stage ids are GUIDs made from a preset
 * number and a position, so the same preset always yields the same ids. FromJson accepts stage
 * objects or, in an older form, plain name strings. When it ends with fewer than two stages, it
 * substitutes the stages of Presets.Generic.
 */
using System.Text.Json.Nodes;
using Ralnelia.Core.Json;

namespace Ralnelia.Core.Model;

public sealed class StageVocabulary
{
    public const int MinStages = 2, MaxStages = 8;

    public string Name { get; set; } = "";
    public string Item { get; set; } = "";
    public List<Stage> Stages { get; set; } = new();
    public Guid? RevisionStageId { get; set; }
    public List<string>? Columns { get; set; } // null = 自动
    public string DateName { get; set; } = "";   // 空 = 用日期
    public string PersonName { get; set; } = ""; // 联系人 / 乐队 / 老师 / 客户
    public string FeeName { get; set; } = "";    // 费用名
    public bool? FeeIncoming { get; set; }       // 已收 / 已付

    /// <summary>
    /// FromJson stores a copy of the source object here. ToJson starts from a copy of it and
    /// overwrites only the known keys, so unrecognised fields survive a load and save.
    /// </summary>
    private JsonObject _raw = new();              // 未知字段原样保留

    public int LastIndex => Stages.Count - 1;
    /// <summary>
    /// On an empty Stages list this throws. FromJson never returns fewer than two stages, but a
    /// direct assignment to Stages can produce an empty list.
    /// </summary>
    public Stage DoneStage => Stages[LastIndex];
    /// <summary>
    /// A null or unknown id maps to 0, the first stage, rather than to -1.
    /// </summary>
    public int IndexOf(Guid? id) { if (id is null) return 0; int i = Stages.FindIndex(s => s.Id == id); return i >= 0 ? i : 0; }

    /// <summary>
    /// A stored revision stage counts only if it lies strictly between the first and last stage.
    /// Otherwise the stage before the last is used: five stages give 3, and two stages give 0.
    /// </summary>
    public int RevisionIndex
    {
        get
        {
            if (RevisionStageId is { } rid)
            {
                int i = Stages.FindIndex(s => s.Id == rid);
                if (i > 0 && i < LastIndex) return i;
            }
            return Math.Max(LastIndex - 1, 0);
        }
    }

    /// <summary>
    /// Copying through JSON also applies FromJson's normalisation, so a vocabulary with under two
    /// stages comes back with Generic's stages.
    /// </summary>
    public StageVocabulary Clone() => FromJson(ToJson());

    /// <summary>
    /// The match is on the exact Name, so a renamed vocabulary falls to "other". Kind drives the
    /// default columns, the labels and the fee direction below.
    /// </summary>
    public string Kind => Name switch
    {
        "作品制作" or "影视制作" or "声音后期" => "work",
        "现场演出" or "演出" => "live",
        "场地档期" => "venue",
        "课程" or "课程表" => "course",
        "学习练习" or "个人日常" => "study",
        _ => "other"
    };

    /// <summary>
    /// The comparison uses ItemName and each stage Title, not ids or Name, and the first preset in
    /// All order wins. Study, Blank and Daily share item "事项" and the same three titles, so any of
    /// them matches Study.
    /// </summary>
    public StageVocabulary? MatchingPreset => Presets.All.FirstOrDefault(preset =>
        preset.ItemName == ItemName && preset.Stages.Count == Stages.Count &&
        Enumerable.Range(0, Stages.Count).All(i => preset.Title(i) == Title(i)));

    /// <summary>
    /// Only the first problem found is reported: the count is checked before blank names.
    /// </summary>
    public bool IsValid(out string? problem)
    {
        problem = null;
        if (Stages.Count < MinStages) problem = $"至少要 {MinStages} 个阶段";
        else if (Stages.Count > MaxStages) problem = $"最多 {MaxStages} 个阶段";
        else if (Stages.Any(s => s.Name.Trim().Length == 0)) problem = "阶段名不能空着";
        return problem is null;
    }

    public List<string> DefaultColumns => Kind switch
    {
        "work" => Name == Presets.AudioPost.Name ? ["schedule", "duration", "version"] : ["schedule", "version"],
        "live" => ["schedule", "place", "fee", "paid"],
        "venue" => ["schedule", "person", "fee", "paid"],
        "course" => ["schedule", "fee", "paid"],
        _ => ["schedule"]
    };

    /// <summary>
    /// Null means the defaults are used, while an empty list is kept and shows no columns. ToJson
    /// drops the key when this is null.
    /// </summary>
    public List<string> ShownColumns => Columns ?? DefaultColumns;

    // --- 阶段名的各种说法 ---
    public string Short(int index)
    {
        string raw = Title(index);
        // A leading '已' is dropped, so "已交付" becomes "交付". A lone "已" is kept, because nothing
        // would remain.
        return raw.Length > 1 && raw.StartsWith('已') ? raw.Substring(1) : raw;
    }

    public string DoneShort => Short(LastIndex);
    public string DateLabel => string.IsNullOrWhiteSpace(DateName) ? "日期" : DateName.Trim();

    public string PersonLabel => string.IsNullOrWhiteSpace(PersonName) ? (Kind switch { "work" => "客户", "live" => "联系人", "venue" => "乐队", "course" => "老师", _ => "人员" }) : PersonName.Trim();

    public string FeeLabel => string.IsNullOrWhiteSpace(FeeName) ? (Kind switch { "work" => "报价", "live" => "演出费", "venue" => "场地费", "course" => "学费", _ => "费用" }) : FeeName.Trim();

    /// <summary>
    /// When unset, fees count as received except for the course and study kinds, where they count
    /// as paid out.
    /// </summary>
    public bool IsFeeIncoming => FeeIncoming ?? (Kind != "course" && Kind != "study");

    public string PaidLabel => IsFeeIncoming ? "已收" : "已付";
    public string UnpaidLabel => IsFeeIncoming ? "未收" : "未付";

    /// <summary>
    /// The result is never empty, which Phrase relies on when it indexes the first and last
    /// characters.
    /// </summary>
    public string ItemName => string.IsNullOrWhiteSpace(Item) ? "任务" : Item.Trim();

    /// <summary>把「条目」嵌进一句话：中英之间自动补空格（「work out」而不是「workout」；「条目了」而不是「条目 了」）。</summary>
    public string Phrase(string before, string after = "")
    {
        string word = ItemName;
        // A character code below 128 marks an ASCII edge, so item "cue" with Phrase("所有", "都已交付")
        // gives "所有 cue 都已交付", while "条目" gives "所有条目都已交付".
        bool spaceBefore = word[0] < 128 && before.Length > 0;
        bool spaceAfter = word[^1] < 128 && after.Length > 0;
        return before + (spaceBefore ? " " : "") + word + (spaceAfter ? " " : "") + after;
    }

    /// <summary>
    /// The counter word keys on ItemName and carries its own leading space. Unknown items get none.
    /// </summary>
    public string CountWord => ItemName switch
    {
        "条目" or "片段" or "曲目" or "cue" => " 条",
        "场" => " 场",
        "预约" => " 个",
        "课" => " 节",
        "事项" or "任务" => " 项",
        _ => ""
    };

    public string FirstStep => Kind switch
    {
        "work" => "添加第一条",
        "live" => "添加第一场演出",
        "venue" => "添加第一个预约",
        "course" => "排好每周上课的时间",
        "study" => "今天先打个卡",
        _ => Phrase("添加第一个")
    };

    public string AllDoneText => Phrase("所有", "都已" + DoneShort);

    /// <summary>
    /// An index out of range yields "". A blank name falls back by position: first, last, or "阶段 n"
    /// with n counted from 1.
    /// </summary>
    public string Title(int index)
    {
        if (index < 0 || index >= Stages.Count) return "";
        string name = Stages[index].Name.Trim();
        if (name.Length > 0) return name;
        if (index == 0) return "未开始";
        if (index == LastIndex) return "已完成";
        return $"阶段 {index + 1}";
    }

    public static StageVocabulary? FromJson(JsonNode node)
    {
        // Any node that is not an object gives null, not a default vocabulary.
        if (node is not JsonObject o) return null;
        var v = new StageVocabulary
        {
            _raw = JsonUtil.CloneObject(o),
            Name = JsonUtil.GetString(o, "name") ?? "",
            Item = JsonUtil.GetString(o, "item") ?? Presets.Generic.Item,
            RevisionStageId = JsonUtil.GetGuid(o, "revisionStageID"),
            DateName = JsonUtil.GetString(o, "dateName") ?? "",
            PersonName = JsonUtil.GetString(o, "personName") ?? "",
            FeeName = JsonUtil.GetString(o, "feeName") ?? "",
            FeeIncoming = JsonUtil.GetBool(o, "feeIncoming")
        };
        // Columns are taken only when every element is a JSON string. Otherwise Columns stays null
        // and the defaults apply.
        if (JsonUtil.GetArray(o, "columns") is JsonArray cols && cols.All(c => c is JsonValue j && j.GetValueKind() == System.Text.Json.JsonValueKind.String))
            v.Columns = cols.Select(c => c!.GetValue<string>()).ToList();
        // Object stages are used only when every element parses. A single failure moves on to the
        // string form.
        var stages = JsonUtil.GetArray(o, "stages")?.Select(Stage.FromJson).ToList();
        if (stages is not null && stages.All(s => s is not null)) v.Stages = stages!;
        else if (JsonUtil.GetArray(o, "stages")?.Select(n => (n as JsonValue)?.GetValueKind() == System.Text.Json.JsonValueKind.String ? (n as JsonValue)?.GetValue<string>() : null).ToList() is { } names && names.All(n => n is not null))
        {
            // In the string form the ids come from position alone, so reloading the same list
            // gives the same ids.
            v.Stages = names.Select((n, i) => new Stage(LegacyStageId(i), n!)).ToList();
            // A five-stage list in this form treats its third stage as the revision stage.
            if (v.Stages.Count == 5) v.RevisionStageId = v.Stages[2].Id;
        }
        else v.Stages = new();
        // Under MinStages, including the empty case, the vocabulary takes Generic's five stages
        // but keeps its own names and labels.
        if (v.Stages.Count < MinStages) v.Stages = Presets.Generic.Clone().Stages;
        return v;
    }

    public JsonObject ToJson()
    {
        var o = JsonUtil.CloneObject(_raw);
        o["name"] = Name;
        o["item"] = Item;
        o["stages"] = new JsonArray(Stages.Select(s => s.ToJson()).ToArray());
        JsonUtil.SetGuid(o, "revisionStageID", RevisionStageId);
        o["dateName"] = DateName;
        if (Columns is null) o.Remove("columns");
        else o["columns"] = new JsonArray(Columns.Select(c => (JsonNode)JsonValue.Create(c)!).ToArray());
        o["personName"] = PersonName;
        o["feeName"] = FeeName;
        JsonUtil.SetBool(o, "feeIncoming", FeeIncoming);
        return o;
    }

    /// <summary>
    /// These ids share the preset prefix, with FFFF as the fourth group, so they stay apart from
    /// Presets.StageId for preset numbers 1 to 20.
    /// </summary>
    public static Guid LegacyStageId(int index) => Guid.Parse($"5747A6E0-0000-0000-FFFF-{index:X12}");
}

public static class Presets
{
    /// <summary>
    /// The preset number fills the fourth group and the stage index the last, so each preset stage
    /// has a fixed, distinct id.
    /// </summary>
    public static Guid StageId(int preset, int index) => Guid.Parse($"5747A6E0-0000-0000-{preset:X4}-{index:X12}");

    /// <summary>
    /// The revision argument is an index into names and is turned into that stage's id.
    /// </summary>
    private static StageVocabulary Make(int number, string name, string item, string[] names, int? revision = null, string dateName = "")
    {
        List<Stage> stages = names.Select((n, i) => new Stage(StageId(number, i), n)).ToList();
        return new StageVocabulary { Name = name, Item = item, Stages = stages, RevisionStageId = revision is { } r ? stages[r].Id : null, DateName = dateName };
    }

    /// <summary>
    /// Each access builds a new instance, so callers may change the result without affecting other
    /// callers.
    /// </summary>
    public static StageVocabulary Blank => Make(14, "空白", "事项", ["未开始", "进行中", "已完成"], null);
    public static StageVocabulary Work => Make(15, "作品制作", "条目", ["未开始", "制作中", "修改中", "已交付"], 2, "交付期");
    public static StageVocabulary Live => Make(16, "演出", "场", ["洽谈中", "已确认", "已演出"], null, "演出日期");
    public static StageVocabulary Venue => Make(17, "场地档期", "预约", ["意向", "已确认", "已结算"], null, "档期");
    public static StageVocabulary Course => Make(18, "课程", "课", ["待上课", "已上课"], null, "上课时间");
    public static StageVocabulary Study => Make(19, "学习练习", "事项", ["未开始", "进行中", "已完成"], null, "计划时间");
    public static StageVocabulary Schedule => Make(20, "日程", "日程", ["待定", "已确定", "已结束"], null, "日期");

    public static StageVocabulary Film => Make(8, "影视制作", "片段", ["未开始", "制作中", "修改中", "待确认", "已交付"], 2, "交付期");
    public static StageVocabulary AudioPost => Make(9, "声音后期", "段落", ["未开始", "制作中", "混音中", "修改中", "已交付"], 3, "档期");
    public static StageVocabulary OldLive => Make(10, "现场演出", "场", ["洽谈中", "已确认", "排练中", "已演出", "已结算"], null, "演出日期");
    public static StageVocabulary Daily => Make(11, "个人日常", "事项", ["未开始", "进行中", "已完成"], null, "计划时间");
    public static StageVocabulary OldVenue => Make(12, "场地档期", "预约", ["意向", "已确认", "已付定金", "已演出", "已结算"], null, "档期");
    public static StageVocabulary OldCourse => Make(13, "课程表", "课", ["已约", "请假", "已上课"], null, "上课时间");

    public static StageVocabulary Generic => Make(1, "通用", "任务", ["未开始", "进行中", "修改中", "待确认", "已完成"], 2);

    // 菜单就按这个顺序
    public static IReadOnlyList<StageVocabulary> MenuOrder => [Work, Schedule, Live, Venue, Course, Study];

    /// <summary>
    /// The order here decides which preset MatchingPreset returns when several have equal items and
    /// titles.
    /// </summary>
    public static IReadOnlyList<StageVocabulary> All => [.. MenuOrder, Blank, Film, AudioPost, OldLive, OldVenue, Daily, OldCourse, Generic, Music, Editing, Sfx, Mixing, Arranging, Practice];

    public static StageVocabulary Music => Make(2, "配乐", "cue", ["未开始", "作曲中", "修改中", "已录混", "已交付"], 2);
    public static StageVocabulary Editing => Make(3, "剪辑", "片段", ["未开始", "粗剪", "精剪", "调色混音", "已交付"], 2);
    public static StageVocabulary Sfx => Make(4, "音效", "音效", ["未开始", "制作中", "修改中", "已混音", "已交付"], 2);
    public static StageVocabulary Mixing => Make(5, "混音", "曲目", ["未开始", "混音中", "修改中", "母带完成", "已交付"], 2);
    public static StageVocabulary Arranging => Make(6, "编曲", "曲目", ["未开始", "编写中", "修改中", "已录制", "已交付"], 2);
    public static StageVocabulary Practice => Make(7, "练琴", "曲目", ["未开始", "识谱", "练习中", "熟练", "能演奏"], 2);
}
