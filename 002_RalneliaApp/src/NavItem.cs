using Ralnelia.Core.Model;

namespace Ralnelia.App;

/// <summary>
/// 侧栏的一项：今天、某个模块、模块下的文件夹（type）、星标、已完成、已归档、收支。
/// Kind 是 today / feature / type / starred / done / archived / income。
/// </summary>
public record NavItem(string Kind, string? Feature, Guid? TypeId, string Label)
{
    public static NavItem Today { get; } = new("today", null, null, "今天");
    public static NavItem Done { get; } = new("done", null, null, "已完成");
    public static NavItem Archived { get; } = new("archived", null, null, "已归档");
    public static NavItem Starred { get; } = new("starred", "work", null, "星标");
    public static NavItem Income { get; } = new("income", null, null, "收支");

    public static NavItem ForFeature(string feature) => new("feature", feature, null, ProjectType.FeatureTitle(feature));

    public static NavItem Folder(ProjectType type) => new("type", type.Direction, type.Id, type.Title);

    /// <summary>今天、收支和打卡 / 日程 / 课程模块有自己的页；其余是项目架。</summary>
    public bool IsPage => Kind is "today" or "income" || (Kind == "feature" && Feature is "habit" or "schedule" or "course");

    /// <summary>指向同一处（不管是哪种子类、标题是不是旧的）。</summary>
    public bool Same(NavItem other) => Kind == other.Kind && Feature == other.Feature && TypeId == other.TypeId;
}

/// <summary>窗口刚打开时的导航：今天（今天被隐藏时 InitShell 换成第一个可见模块）。</summary>
public sealed record Everything() : NavItem("today", null, null, "今天");
