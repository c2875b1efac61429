using System.Text.Json.Nodes;
using Ralnelia.Core.Json;

namespace Ralnelia.Core.Model;

/// <summary>
/// 项目的种类：一个方向（work / schedule / course / habit）的根，或用户在根下建的文件夹。
/// 存在 projects.json 的 "types" 和云端 libraries 记录的 "types" 里；未知字段原样保留。
/// </summary>
public sealed class ProjectType
{
    /// <summary>所有方向，顺序就是侧栏的顺序。</summary>
    public static readonly string[] Features = ["work", "schedule", "course", "habit"];

    /// <summary>Folder colours, hex without a leading '#'.</summary>
    public static readonly string[] Palette =
        ["FF7A3D", "81CAC4", "0B3289", "008C8D", "FEBF9C", "4A010A", "8E6CC9", "5A9E4B"];

    public Guid Id { get; set; } = JsonUtil.NewId();
    public string Title { get; set; } = "";
    /// <summary>"folder" 是文件夹；根的符号是空的。</summary>
    public string Symbol { get; set; } = "";
    public string Feature { get; set; } = "work";
    public string ColorHex { get; set; } = Palette[0];

    private JsonObject _raw = new();

    /// <summary>Feature normalised to one of <see cref="Features"/>; anything unknown is work.</summary>
    public string Direction => Features.Contains(Feature) ? Feature : "work";

    public bool IsRoot => RootIds.Contains(Id);

    /// <summary>每个方向的根的固定 Id。</summary>
    public static Guid RootId(string feature) => feature switch
    {
        "schedule" => Guid.Parse("5747A6E0-0000-0001-0000-000000000002"),
        "course" => Guid.Parse("5747A6E0-0000-0001-0000-000000000003"),
        "habit" => Guid.Parse("5747A6E0-0000-0001-0000-000000000004"),
        _ => Guid.Parse("5747A6E0-0000-0001-0000-000000000001"),
    };

    public static IReadOnlyList<Guid> RootIds => [.. Features.Select(RootId)];
    public static Guid CourseRootId => RootId("course");

    /// <summary>新项目默认落在项目（work）的根里。</summary>
    public static Guid OtherId => RootId("work");

    public static string FeatureTitle(string feature) => feature switch
    {
        "schedule" => "日程",
        "course" => "课程",
        "habit" => "打卡",
        _ => "项目",
    };

    public static ProjectType Root(string feature) => new()
    {
        Id = RootId(feature),
        Title = FeatureTitle(feature),
        Feature = feature,
        ColorHex = Palette[Math.Max(Array.IndexOf(Features, feature), 0)],
    };

    /// <summary>每次都是新列表：四个方向的根。</summary>
    public static List<ProjectType> Defaults() => [.. Features.Select(Root)];

    /// <summary>没有 typeID 的老存档用 kind 字符串猜方向；认不出的落到 <see cref="OtherId"/>。</summary>
    public static Guid LegacyId(string kind) => kind switch
    {
        "schedule" or "live" or "venue" => RootId("schedule"),
        "course" => RootId("course"),
        "habit" or "study" or "daily" => RootId("habit"),
        _ => OtherId,
    };

    /// <summary>存档里没有词表的项目，按它的方向给一个预设词表。</summary>
    public static StageVocabulary BuiltinVocabulary(Guid typeId) =>
        typeId == RootId("schedule") ? Presets.Schedule
        : typeId == RootId("course") ? Presets.Course
        : typeId == RootId("habit") ? Presets.Study
        : Presets.Generic;

    /// <summary>Never null: anything that isn't an object gives a fresh work folder.</summary>
    public static ProjectType FromJson(JsonNode? node)
    {
        if (node is not JsonObject o) return new ProjectType();
        var type = new ProjectType { _raw = JsonUtil.CloneObject(o) };
        type.Id = JsonUtil.GetGuid(o, "id") ?? type.Id;
        type.Title = JsonUtil.GetString(o, "title") ?? "";
        type.Symbol = JsonUtil.GetString(o, "symbol") ?? "";
        type.Feature = JsonUtil.GetString(o, "feature") ?? "work";
        type.ColorHex = JsonUtil.GetString(o, "colorHex") ?? type.ColorHex;
        return type;
    }

    public JsonObject ToJson()
    {
        var o = JsonUtil.CloneObject(_raw);
        JsonUtil.SetGuid(o, "id", Id);
        o["title"] = Title;
        o["symbol"] = Symbol;
        o["feature"] = Feature;
        o["colorHex"] = ColorHex;
        return o;
    }

    /// <summary>A missing or non-array node gives an empty list.</summary>
    public static List<ProjectType> ListFromJson(JsonNode? node) =>
        node is JsonArray array ? [.. array.OfType<JsonObject>().Select(FromJson)] : [];

    public static JsonArray ListToJson(IEnumerable<ProjectType> types) =>
        new([.. types.Select(t => (JsonNode?)t.ToJson())]);
}
