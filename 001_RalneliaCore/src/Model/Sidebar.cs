/*
 * Chooses and orders projects for the sidebar and builds each one's short time label. Drop yields
 * a new id sequence after a drag, and Ordered applies such a sequence, putting projects missing
 * from it first in ActiveSorted order. When picks a label from check-in state, the current item's
 * schedule start, or the deadline, counting days with Today.Days.
 */
namespace Ralnelia.Core.Model;

/// <summary>侧边栏的纯逻辑：挑哪几个项目上去、怎么排。UI 那边只管渲染。</summary>
public static class Sidebar
{
    public const int Limit = 8;

    /// <summary>焦点的项目钉在前面，其余按最后动过的时间倒序。</summary>
    public static IEnumerable<Project> ActiveSorted(IEnumerable<Project> projects) =>
        projects.OrderByDescending(p => p.IsFocused).ThenByDescending(p => p.UpdatedAt);

    /// <summary>
    /// 没排过的项目先按活跃度放在前面，再接上按自定义顺序排好的项目；
    /// order 里指向已经没有的项目也安静地丢掉。
    /// </summary>
    public static List<Project> Ordered(IEnumerable<Project> projects, IReadOnlyList<Guid> order)
    {
        var index = new Dictionary<Guid, int>();
        // TryAdd keeps the first position of a repeated id: for [A, B, A], A gets 0.
        for (var i = 0; i < order.Count; i++) index.TryAdd(order[i], i);

        var all = projects.ToList();
        var rest = ActiveSorted(all.Where(p => !index.ContainsKey(p.Id)));
        // Ids in order with no matching project produce nothing here.
        var ordered = all.Where(p => index.ContainsKey(p.Id)).OrderBy(p => index[p.Id]);
        return rest.Concat(ordered).ToList();
    }

    /// <summary>
    /// 把拖着的项目放到 target 前面，返回整组的新顺序；拖到自己身上不动，target 不在组里就接到最后。
    /// </summary>
    public static List<Guid> Drop(IReadOnlyList<Guid> group, IReadOnlyCollection<Guid> moving, Guid target)
    {
        if (moving.Contains(target)) return [.. group];
        var order = group.Where(id => !moving.Contains(id)).ToList();
        var at = order.IndexOf(target);
        // Group [A, B, C, D], moving [D], target B: order is [A, B, C], at is 1, result [A, D, B,
        // C].
        order.InsertRange(at < 0 ? order.Count : at, moving);
        return order;
    }

    /// <summary>
    /// 次级的时间小字：签到型看今天打没打，其余看「当前 item 的安排日 → 截止」。没东西就返回 null。
    /// 天数相对于 now 计算。
    /// </summary>
    public static (string Text, bool Overdue)? When(Project p, DateTime now)
    {
        if (p.Source == Project.ProgressSource.CheckIn)
            return p.CheckedToday ? null : ("没打卡", false);

        // A scheduled start is never flagged overdue; the deadline is used only when there is no
        // start.
        if (Today.CurrentItem(p, now)?.ScheduleStart is { } start) return (Tag(start, now).Text, false);
        if (p.Deadline is { } deadline)
        {
            var tag = Tag(deadline, now);
            return ("截止 " + tag.Text, tag.Overdue);
        }

        return null;
    }

    private static (string Text, bool Overdue) Tag(DateTime date, DateTime now)
    {
        var n = Today.Days(now, date);
        // n = -3 gives "过了 3 天" with Overdue true; n = 5 gives "5 天后".
        return (n switch { 0 => "今天", 1 => "明天", < 0 => $"过了 {-n} 天", _ => $"{n} 天后" }, n < 0);
    }
}
