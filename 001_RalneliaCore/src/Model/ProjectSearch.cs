namespace Ralnelia.Core.Model;

/// <summary>
/// 搜索（Ctrl+K）：项目名、人员（条目上的联系人）、条目标题。结果按「项目 · 人员 · 条目」分段，
/// 每段里进行中的在前、最近动过的在前；已完成、归档和删掉的标成不活跃。
/// </summary>
public static class ProjectSearch
{
    public const string ProjectsSection = "项目", PeopleSection = "人员", ItemsSection = "条目";

    /// <summary>
    /// One hit. CueId is the item for item hits and the first item naming the person for people
    /// hits; a project hit has none.
    /// </summary>
    public sealed record Result(Guid ProjectId, Guid? CueId, string Section, bool Inactive);

    /// <summary>空白的查询什么都不找；其余不分大小写、按包含来比。</summary>
    public static List<Result> Search(string query, List<TodayProject> items)
    {
        var q = query.Trim();
        if (q.Length == 0) return [];
        bool Hit(string text) => text.Contains(q, StringComparison.CurrentCultureIgnoreCase);

        var projects = new List<Result>();
        var people = new List<Result>();
        var cues = new List<Result>();
        var ordered = items.Select(t => t.Project).OrderBy(p => !p.IsActive).ThenByDescending(p => p.UpdatedAt);
        foreach (var p in ordered)
        {
            var inactive = !p.IsActive;
            if (Hit(p.Name)) projects.Add(new(p.Id, null, ProjectsSection, inactive));
            // Cancelled items are left out: the grid doesn't show them, so there is nothing to open.
            var seen = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            foreach (var cue in p.CountedItems)
            {
                var person = cue.Person.Trim();
                if (person.Length > 0 && Hit(person) && seen.Add(person)) people.Add(new(p.Id, cue.Id, PeopleSection, inactive));
                if (Hit(cue.Title)) cues.Add(new(p.Id, cue.Id, ItemsSection, inactive));
            }
        }
        return [.. projects, .. people, .. cues];
    }

    /// <summary>结果的一行字：项目是名字和所在的类型（不活跃的加状态），人员和条目是那条的字和所属项目。</summary>
    public static (string Title, string Subtitle) Texts(Result r, Project? project, ProjectType? type)
    {
        if (project is null) return ("", "");
        var name = project.Name.Length == 0 ? "未命名项目" : project.Name;
        var cue = project.Items.FirstOrDefault(c => c.Id == r.CueId);
        if (r.Section == ProjectsSection || cue is null)
        {
            var kind = type is null ? "" : type.IsRoot ? ProjectType.FeatureTitle(project.Feature(type)) : type.Title;
            var state = project.IsDeleted ? "已删除" : project.IsArchived ? "已归档" : project.Status == "done" ? "已完成" : "";
            return (name, string.Join(" · ", new[] { kind, state }.Where(s => s.Length > 0)));
        }
        if (r.Section == PeopleSection) return (cue.Person.Trim(), name);
        return (cue.Title, name + " · " + Today.StageTitle(project, cue));
    }
}
