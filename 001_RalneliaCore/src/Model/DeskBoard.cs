/*
 * Chooses which of the four desk board modules to show and builds each module's rows from the
 * given projects. Module and Parse map modules to and from their saved names. Available and
 * Current apply a caller-given hidden test to those names, so a remembered module that is hidden
 * or unknown falls back to Today. The row builders keep active, unfinished cues that are still
 * relevant and sort them by start time. PageIndex, CheckInCurrent and StillSame let a caller
 * restore a remembered selection after a list is rebuilt.
 */
using Ralnelia.Core.Model;

namespace Ralnelia.Core.Model;

/// <summary>桌面板列表里的一行。它带着条目、节、开始时间、时间文字和标题。</summary>
public sealed record DeskListRow(TodayProject Item, Cue Cue, DateTime Start, string When, string Title);

/// <summary>桌面板有四个模块：今天、打卡、日程、课程。这里决定显示哪个模块，并给出各模块的行。</summary>
public static class DeskBoard
{
    /// <summary>模块在设置里保存的名字。</summary>
    public static string Module(DeskContent c) => c switch
    {
        DeskContent.CheckIn  => "habit",
        DeskContent.Schedule => "schedule",
        DeskContent.Course   => "course",
        _                    => "today",
    };

    /// <summary>Module 的逆运算。认不出的名字返回 null。</summary>
    public static DeskContent? Parse(string module) => module switch
    {
        "today"    => DeskContent.Today,
        "habit"    => DeskContent.CheckIn,
        "schedule" => DeskContent.Schedule,
        "course"   => DeskContent.Course,
        _          => null,
    };

    /// <summary>模块的标题。</summary>
    public static string Title(DeskContent c) => c switch
    {
        DeskContent.CheckIn  => "打卡",
        DeskContent.Schedule => "日程",
        DeskContent.Course   => "课程",
        _                    => "今天",
    };

    /// <summary>可以选的模块。今天总在，别的模块按设置隐藏。</summary>
    public static List<DeskContent> Available(Func<string, bool> hidden) =>
        [.. Enum.GetValues<DeskContent>().Where(c => c == DeskContent.Today || !hidden(Module(c)))];

    /// <summary>记着的模块如果还能选就用它，否则退回今天。</summary>
    public static DeskContent Current(string? remembered, Func<string, bool> hidden)
    {
        // A null remembered name is read as empty, which Parse maps to null and so to Today.
        var c = Parse(remembered ?? "");
        return c is { } keep && Available(hidden).Contains(keep) ? keep : DeskContent.Today;
    }

    /// <summary>没有删除、所属功能也没有隐藏的条目。</summary>
    public static List<TodayProject> InUse(IEnumerable<TodayProject> items, Func<string, bool> hidden) =>
        [.. items.Where(t => !t.Project.IsDeleted && !hidden(t.Feature))];

    /// <summary>今天模块的行：取今天的队列，去掉打卡组和打卡条目。</summary>
    public static List<TodayQueueEntry> TodayRows(IEnumerable<TodayProject> items, DateTime now) =>
        [.. Today.Queue(items, now).Where(e => e.Group != TodayGroup.CheckIn && e.Item.Feature != "habit")];

    /// <summary>记着的条目还在列表里，就回到它那一页；不在了就从头开始。</summary>
    public static int PageIndex<T>(IReadOnlyList<T> list, Func<T, Guid> id, Guid? remembered)
    {
        // Returns the first index whose id matches. With no remembered id, or no match, index 0 is
        // used, even for an empty list.
        if (remembered is { } id0)
            for (var i = 0; i < list.Count; i++)
                if (id(list[i]) == id0) return i;
        return 0;
    }

    /// <summary>判断行上的动作是否还指着同一条。推进看节和阶段，打卡看今天是否已经打过，其余看有没有节。</summary>
    public static bool StillSame(TodayAction action, Project p, Guid? cueId, int stage) => action.Kind switch
    {
        TodayActionKind.Advance => action.Cue is { } c && c.Id == cueId && p.StageIndex(c) == stage,
        TodayActionKind.CheckIn => !p.CheckedToday,
        _ => cueId == null,
    };

    /// <summary>打卡列表：只含进行中的项目，今天还没打卡的排在前面。</summary>
    public static List<TodayProject> CheckInList(IEnumerable<TodayProject> items)
    {
        // Unchecked projects stay ahead of checked ones, and both halves keep their relative order
        // because each is filtered from the same list.
        var list = CheckInBook.Projects(items).Where(t => t.Project.IsActive).ToList();
        return [.. list.Where(t => !t.Project.CheckedToday), .. list.Where(t => t.Project.CheckedToday)];
    }

    /// <summary>当前的打卡项：先找正在计时的，再找记着的，都没有就取第一条。</summary>
    public static TodayProject? CheckInCurrent(IReadOnlyList<TodayProject> list, Guid? timing, Guid? remembered)
        => (timing is { } t ? list.FirstOrDefault(x => x.Project.Id == t) : null)
        ?? (remembered is { } r ? list.FirstOrDefault(x => x.Project.Id == r) : null)
        ?? list.FirstOrDefault();

    /// <summary>本周七天（周一到周日）的日期键，按本地时间计算。</summary>
    public static List<string> ThisWeek(DateTime now)
    {
        var t = Today.Local(now).Date;
        // A Wednesday has DayOfWeek 3, and (3+6)%7 = 3, so going three days back lands on Monday;
        // a Sunday gives (0+6)%7 = 6.
        var monday = t.AddDays(-(((int)t.DayOfWeek + 6) % 7));   // DayOfWeek 以周日为 0，这里换成以周一为 0
        return [.. Enumerable.Range(0, 7).Select(i => LocalDays.KeyOfLocal(monday.AddDays(i)))];
    }

    /// <summary>先写日名，有准点时间时再加上钟点。</summary>
    public static string When(DateTime start, bool timed, DateTime now)
    {
        var name = Today.DayName(start, now);
        return timed ? name + " " + Today.Clock(start) : name;
    }

    /// <summary>日程模块：在日历上显示的进行中项目里，每个没做完、还没过期的节各成一行，按开始时间排序。</summary>
    public static List<DeskListRow> ScheduleRows(IEnumerable<TodayProject> items, DateTime now)
    {
        var today = now.Date;
        return items.Where(t => t.Project.IsActive && ScheduleCalendar.ShowsOnCalendar(t))
            .SelectMany(t => t.Project.CountedItems.Select(cue =>
            {
                // Cues that are done, have no day range, or whose range ended before today yield
                // null, and OfType removes them.
                if (t.Project.IsDone(cue) || Today.DayRange(cue) is not { } range || range.End < today) return null;
                var tm = Today.Timed(cue);
                // A timed cue uses its exact start, otherwise the start of its day range; the same
                // test decides whether When adds a clock.
                var start = tm?.Start ?? range.Start;
                // An empty cue title falls back to the project name.
                return new DeskListRow(t, cue, start, When(start, tm != null, now),
                    cue.Title.Length == 0 ? t.Project.Name : cue.Title);
            }).OfType<DeskListRow>())
            .OrderBy(r => r.Start).ToList();
    }

    /// <summary>课程模块：有课程的进行中项目里，没做完、有准点时间的节各成一行，按开始时间排序。</summary>
    public static List<DeskListRow> CourseRows(IEnumerable<TodayProject> items, DateTime now) =>
        items.Where(t => t.Project.IsActive && t.Project.Course != null)
            .SelectMany(t => t.Project.CountedItems.Select(cue =>
            {
                // Untimed cues are skipped, so a lesson needs an exact time to appear.
                if (t.Project.IsDone(cue) || Today.Timed(cue) is not { } tm) return null;
                // 已经结束的课只在当天还保留
                bool past = tm.End <= now && tm.Start.Date != now.Date;
                // A lesson that ended this morning still shows today, but one from an earlier day
                // is dropped; a lesson still running is never past.
                return past ? null : new DeskListRow(t, cue, tm.Start, When(tm.Start, true, now), t.Project.Name);
            }).OfType<DeskListRow>())
            .OrderBy(r => r.Start).ToList();
}
