using System.Globalization;

namespace Ralnelia.Core.Model;

/// <summary>Calendar surfaces derived from today's data: the month view's per-day
/// events, the time blocks for the week grid, and the Planner panel summaries.</summary>
public static class ScheduleCalendar
{
    public const int MaxLanes = 3;

    /// <summary>Which projects have something on the Planner schedule: in the lane, and
    /// its work or schedule feature on.</summary>
    public static bool ShowsOnCalendar(TodayProject t) =>
        t.Project.IsInSchedule(t.Type) && t.Feature is "work" or "schedule";

    static IEnumerable<TodayProject> Shown(IEnumerable<TodayProject> items) =>
        items.Where(t => !t.Project.IsDeleted && ShowsOnCalendar(t));

    static string Hex(TodayProject t) => t.Project.ColorHexFor(t.Type);

    /// <summary>Every shown project's events by local day: its deadline, each dated item on
    /// every day of its range (ordered by its planned time when it has one), and each done
    /// item on its done date.</summary>
    public static Dictionary<DateTime, List<CalendarEvent>> Collect(IEnumerable<TodayProject> items, DateTime now)
    {
        var result = new Dictionary<DateTime, List<CalendarEvent>>();
        void add(DateTime day, CalendarEvent e)
        {
            if (!result.TryGetValue(day, out var l)) result[day] = l = [];
            l.Add(e);
        }
        foreach (var t in Shown(items))
        {
            var project = t.Project;
            var v = project.Vocabulary;
            if (!project.IsArchived)
            {
                if (project.Deadline is { } deadline)
                {
                    // An overdue deadline is drawn in the fixed red hex instead of the project
                    // colour.
                    var overdue = Today.IsOverdue(project, now);
                    add(deadline.ToLocalTime().Date, new CalendarEvent(CalendarEventKind.Deadline, "截止", 0,
                        project.Id, project.Name, overdue ? "FF3B30" : Hex(t), null, overdue));
                }
                foreach (var cue in project.CountedItems)
                {
                    if (Today.DayRange(cue) is not (var start, var end)) continue;
                    var days = (int)(end - start).TotalDays + 1;
                    // The sort key is minutes past midnight plus one, so a timed item at 00:00
                    // gets 1 and still sorts after untimed items, which get 0.
                    var at = Today.Timed(cue) is (var s, _) ? s.Hour * 60 + s.Minute + 1 : 0;
                    // Long ranges are capped at 366 days of events. The "day n/m" label still
                    // shows the full length.
                    for (var i = 0; i < Math.Min(days, 366); i++)
                    {
                        var part = days > 1 ? $" · 第 {i + 1}/{days} 天" : "";
                        add(start.AddDays(i), new CalendarEvent(CalendarEventKind.Schedule, v.DateLabel, at,
                            project.Id, project.Name, Hex(t), cue.Title + "  " + cue.ScheduleText + part, false));
                    }
                }
            }
            // Done items are added even for archived projects, so finished work stays on the
            // calendar after archiving.
            foreach (var cue in project.Items)
                if (cue.DateOf(v.DoneStage.Id) is { } done)
                    add(done.ToLocalTime().Date, new CalendarEvent(CalendarEventKind.Done, v.Title(v.LastIndex),
                        v.LastIndex, project.Id, project.Name, Hex(t), (cue.Number + "  " + cue.Title).Trim(), false));
        }
        return result;
    }

    /// <summary>One calendar day's events grouped by title, in kind then time order.</summary>
    public static List<(string Title, CalendarEventKind Kind, List<CalendarEvent> Events)> Groups(IEnumerable<CalendarEvent> events)
    {
        var order = new List<string>();
        var map = new Dictionary<string, List<CalendarEvent>>();
        // Events are sorted first, so each title's group keeps the kind of its lowest-kind event
        // and the groups appear in that order.
        foreach (var e in events.OrderBy(static e => e.Kind).ThenBy(static e => e.Order))
        {
            if (!map.TryGetValue(e.Title, out var list)) { order.Add(e.Title); map[e.Title] = list = []; }
            list.Add(e);
        }
        return order.Select(title => (title, map[title][0].Kind, map[title])).ToList();
    }

    /// <summary>How many dots the day's busy-dot ladder carries.</summary>
    public static int Busy(IEnumerable<CalendarEvent> events)
    {
        var list = events.ToList();
        // Schedule events count once per distinct label, so a multi-day item or repeated entries
        // add one dot. Every deadline adds one dot.
        return list.Where(e => e.Kind == CalendarEventKind.Schedule).Select(static e => e.CueLabel).Distinct().Count()
             + list.Count(static e => e.Kind == CalendarEventKind.Deadline);
    }

    /// <summary>The Planner's schedule bands for a days grid. Each dated item becomes a track
    /// over the days it covers; within each week the tracks, earliest first, take the first
    /// lane that is free on all their days. Lanes line up across a week's cells by index.</summary>
    public static Dictionary<DateTime, List<ScheduleLane>> Lanes(IEnumerable<TodayProject> items, List<DateTime> days)
    {
        var lanes = new Dictionary<DateTime, List<ScheduleLane>>();
        if (days.Count == 0) return lanes;
        var first = days[0];
        var last = days[^1];
        // One track per dated item: its start, timed-first label, and the days it covers.
        var tracks = new List<(DateTime Start, string Label, string Hex, HashSet<DateTime> Days, string Date, string Project)>();
        foreach (var t in Shown(items).Where(static t => !t.Project.IsArchived))
            foreach (var cue in t.Project.CountedItems)
            {
                if (Today.DayRange(cue) is not (var start, var end)) continue;
                if (end < first || start > last) continue;
                var span = new HashSet<DateTime>();
                // The span is clipped to the grid's first and last day, so the loop never walks
                // days outside the shown range.
                for (var day = start < first ? first : start; day <= (end < last ? end : last); day = day.AddDays(1)) span.Add(day);
                var time = Today.Timed(cue) is (var at, _) ? Today.Clock(at) + " " + cue.Title : cue.Title;
                tracks.Add((Today.Timed(cue)?.Start ?? start, time, Hex(t), span, t.Project.Vocabulary.DateLabel, t.Project.Name));
            }
        // Sorting by start (the timed start when there is one) is what makes the earliest tracks
        // claim the lowest lanes.
        tracks = tracks.OrderBy(static x => x.Start).ToList();
        for (var i = 0; i < days.Count; i += 7)
        {
            var week = days.Skip(i).Take(7).ToList();
            var grid = new List<int?[]>();
            for (var i2 = 0; i2 < tracks.Count; i2++)
            {
                var track = tracks[i2];
                var columns = week.Select(d => track.Days.Contains(d)).ToArray();
                if (!columns.Contains(true)) continue;
                // Take the first existing row that is free on every column this track covers. A
                // new row is added only when none fits, so a row index holds steady for a track
                // across the whole week.
                var row = grid.FirstOrDefault(r =>
                    columns.Select((on, c) => !on || !r[c].HasValue).All(static x => x));
                if (row is null) { row = new int?[week.Count]; grid.Add(row); }
                // A row stores the track's index in the start-sorted list, not the track itself,
                // so the cells can later look up its label and neighbours.
                for (var c = 0; c < week.Count; c++) if (columns[c]) row[c] = i2;
            }
            for (var c = 0; c < week.Count; c++)
                lanes[week[c]] = grid.Select(r => r[c] is not { } i
                    ? null
                    : new ScheduleLane(tracks[i].Label, tracks[i].Hex, c > 0 && tracks[i].Days.Contains(week[c - 1]),
                        c < week.Count - 1 && tracks[i].Days.Contains(week[c + 1]), tracks[i].Date, tracks[i].Project)).ToList();
        }
        return lanes;
    }

    /// <summary>Every timed plan of the scheduled, live projects: (project, cue, start..end).</summary>
    public static List<TimedItem> TimedItems(IEnumerable<TodayProject> items) =>
        items
            .Where(static t => t.Project.IsInSchedule(t.Type) && !t.Project.IsArchived && !t.Project.IsDeleted)
            .SelectMany(t => t.Project.CountedItems.Select(c =>
                (Project: t.Project, Cue: c, T: Today.Timed(c))))
            .Where(static x => x.T is not null)
            .Select(x => new TimedItem(x.Project, x.Cue, x.T!.Value.Start, x.T.Value.End))
            .ToList();

    /// <summary>Lessons that clash with the visible projects' timed items, listed once per
    /// day of the clashing item.</summary>
    public static Dictionary<DateTime, List<TimedItem>> LessonClashes(IEnumerable<TodayProject> items)
    {
        var list = items.ToList();
        var timed = TimedItems(list);
        // ToDictionary throws if two timed items share a cue id.
        var byCue = timed.ToDictionary(x => x.Cue.Id);
        var clash = Today.CrossConflicts(list);
        var shownIds = Shown(list).Select(t => t.Project.Id).ToHashSet();
        var result = new Dictionary<DateTime, List<TimedItem>>();
        foreach (var x in timed.Where(x => shownIds.Contains(x.Project.Id)))
        {
            if (!clash.TryGetValue(x.Cue.Id, out var cs)) continue;
            // The day is the date part of the item's start, so a clash is filed under its starting
            // day only.
            var day = x.Start.Date;
            // A clashing cue that is not among the timed items is dropped. So are ones that are
            // not lessons.
            foreach (var lesson in cs.Select(c => byCue.GetValueOrDefault(c.Id)).OfType<TimedItem>()
                                     .Where(static y => y.IsLesson))
            {
                if (!result.TryGetValue(day, out var list2)) result[day] = list2 = [];
                // A lesson that clashes with several items on the same day is listed once.
                if (!list2.Any(y => y.Cue.Id == lesson.Cue.Id)) list2.Add(lesson);
            }
        }
        return result;
    }

    /// <summary>The left rail's schedule summary: progress and upcoming work, no raw metrics.</summary>
    public static string TodaySummary(IEnumerable<TodayProject> items, DateTime now)
    {
        var list = items.ToList();
        var active = list.Where(t => t.Project.IsActive).Select(t => t.Project).ToList();
        var due = active.Count(p => p.Deadline is { } d && d.ToLocalTime().Date == now.Date);
        var overdue = active.Count(p => Today.IsOverdue(p, now));
        var parts = new List<string> { due > 0 ? $"今天 {due} 个截止" : "今天没有截止" };
        if (overdue > 0) parts.Add($"{overdue} 个已逾期");
        if (Today.Queue(list, now).FirstOrDefault() is { } head && Today.NextStep(head.Item.Project, now) is (var title, _))
            parts.Add("下一项：" + head.Item.Project.Name + " · " + title);
        return string.Join(" · ", parts);
    }

    /// <summary>The Monday of the week containing <paramref name="day"/>.</summary>
    public static DateTime WeekStart(DateTime day) => day.Date.AddDays(-(((int)day.DayOfWeek + 6) % 7));

    /// <summary>The week's Chinese title.</summary>
    public static string WeekTitle(DateTime weekStart)
    {
        var end = weekStart.AddDays(6);
        // The end month is written only when the week crosses into another month.
        return weekStart.Month == end.Month
            ? $"{weekStart.Month}月{weekStart.Day}日–{end.Day}日"
            : $"{weekStart.Month}月{weekStart.Day}日–{end.Month}月{end.Day}日";
    }

    /// <summary>Timed blocks for the week <paramref name="weekStart"/>, one per day they touch.</summary>
    public static Dictionary<DateTime, List<WeekBlock>> Blocks(IEnumerable<TodayProject> items, DateTime weekStart)
    {
        var weekEnd = weekStart.AddDays(7);
        var result = new Dictionary<DateTime, List<WeekBlock>>();
        foreach (var t in Shown(items).Where(static t => !t.Project.IsArchived))
        {
            var project = t.Project;
            var clash = Today.ScheduleConflicts(project);
            foreach (var cue in project.CountedItems)
            {
                if (Today.Timed(cue) is not (var start, var end)) continue;
                // Items that only touch the week's edges are skipped, because the bounds are
                // half-open.
                if (end <= weekStart || start >= weekEnd) continue;
                var where = string.Join(" · ", new[] { cue.Place, cue.Person, project.Name }.Where(static s => s.Length > 0));
                // One block is made per calendar day the item touches inside the week, and each is
                // clipped to that day's midnight bounds. An item ending exactly at midnight adds
                // no block for the following day.
                for (var day = (start > weekStart ? start : weekStart).Date; day < (end < weekEnd ? end : weekEnd); day = day.AddDays(1))
                {
                    if (!result.TryGetValue(day, out var l)) result[day] = l = [];
                    var last = day.AddDays(1);
                    l.Add(new WeekBlock(project.Id, cue.Title.Length == 0 ? project.Vocabulary.ItemName : cue.Title, where, Hex(t),
                        start > day ? start : day, end < last ? end : last, clash.ContainsKey(cue.Id)));
                }
            }
        }
        return result.ToDictionary(static kv => kv.Key, static kv => Packed(kv.Value));
    }

    /// <summary>Pack a day's blocks into side-by-side lanes (interval partition): an
    /// overlap shares the day's width instead of covering it.</summary>
    public static List<WeekBlock> Packed(List<WeekBlock> blocks)
    {
        var result = new List<WeekBlock>();
        var group = new List<WeekBlock>();
        var ends = new List<DateTime>();
        // Columns is the lane count of the whole cluster, so every block in one overlap group is
        // drawn at the same width.
        void flush() { result.AddRange(group.Select(b => b with { Columns = ends.Count })); group.Clear(); ends.Clear(); }
        foreach (var b in blocks.OrderBy(static b => b.Start))
        {
            // A block that starts at or after every open lane's end opens a new cluster. The
            // finished cluster is flushed so that its blocks share their own column count and do
            // not take the width of later, unrelated overlaps.
            if (ends.Count > 0 && b.Start >= ends.Max()) flush();
            // Reuse the first lane whose last block ended by this start. Back-to-back blocks (an
            // end equal to the next start) share a lane.
            var c = ends.FindIndex(e => e <= b.Start);
            if (c >= 0) { ends[c] = b.End; group.Add(b with { Column = c }); }
            else { group.Add(b with { Column = ends.Count }); ends.Add(b.End); }
        }
        flush();
        return result;
    }

    /// <summary>The grid's visible hour span: from the earliest block up/down to even hours,
    /// no narrower than 8–22.</summary>
    public static (int From, int To) HourRange(Dictionary<DateTime, List<WeekBlock>> blocks)
    {
        var all = blocks.SelectMany(kv => kv.Value.Select(b => (Day: kv.Key, B: b))).ToList();
        if (all.Count == 0) return (8, 22);
        // The earliest start in hours from the day's midnight, floored to an even hour by integer
        // division, then capped at 8 so the grid never starts later than 8. Example: a block at
        // 7:30 gives 7.5, then 3 * 2 = 6.
        var from = Math.Min((int)(all.Min(x => (x.B.Start - x.Day).TotalHours) / 2) * 2, 8);
        // The latest end, rounded up to an even hour and never earlier than 22. A block clipped at
        // the next midnight gives 24, which the final clamp keeps in range.
        var to = Math.Max((int)Math.Ceiling(all.Max(x => (x.B.End - x.Day).TotalHours) / 2d) * 2, 22);
        return (Math.Max(from, 0), Math.Min(to, 24));
    }

    /// <summary>Date-only items overlapping <paramref name="day"/>, for the day cells' all-day row.</summary>
    public static List<(string Title, string Hex)> AllDayItems(IEnumerable<TodayProject> items,
        Dictionary<DateTime, List<CalendarEvent>> events, DateTime day)
    {
        var result = new List<(string, string)>();
        foreach (var t in Shown(items).Where(static t => !t.Project.IsArchived))
            foreach (var cue in t.Project.CountedItems.Where(static c => !c.ScheduleTimed))
                if (Today.DayRange(cue) is (var start, var end) && start <= day && day <= end)
                    result.Add((cue.Title, Hex(t)));
        foreach (var e in events.GetValueOrDefault(day) ?? [])
            if (e.Kind == CalendarEventKind.Deadline) result.Add(("⚑ " + e.ProjectName, e.ColorHex));
        return result;
    }

    /// <summary>The Planner editor's targets: projects with their calendar switched on, in
    /// the active projects' sort order.</summary>
    public static List<TodayProject> Targets(IEnumerable<TodayProject> items) =>
        Today.ActiveSorted(items).Where(t => t.Feature == "schedule" || (t.Feature == "work" && t.Project.IsInSchedule(t.Type))).ToList();

    /// <summary>The joinable set's active projects, nearest delivery first.</summary>
    public static List<TodayProject> JoinedProjects(IEnumerable<TodayProject> items) =>
        items.Where(t => t.Project.IsActive && t.Project.IsInSchedule(t.Type) && !t.Project.JoinsScheduleAlways(t.Type))
            .OrderBy(static t => t.Project.Deadline ?? DateTime.MaxValue).ToList();

    /// <summary>Projects the Planner shows, in the active projects' sort order.</summary>
    public static List<TodayProject> Books(IEnumerable<TodayProject> items) =>
        Today.ActiveSorted(items).Where(t => t.Feature == "schedule").ToList();

    /// <summary>A book's panel detail line: its next planned occasion.</summary>
    public static string BookDetail(Project p, DateTime now)
    {
        // This takes the earliest open item whose local start falls on or after today's date, so
        // an item from earlier today still counts.
        if (p.CountedItems.Where(c => !p.IsDone(c) && c.ScheduleStart is DateTime s && s.ToLocalTime() >= now.Date)
            .OrderBy(static c => c.ScheduleStart).FirstOrDefault() is not { } cue || cue.ScheduleStart is not { } when)
            return "没有接下来的日程";
        var local = when.ToLocalTime();
        var weekday = new[] { "星期日", "星期一", "星期二", "星期三", "星期四", "星期五", "星期六" }[(int)local.DayOfWeek];
        return $"{local:M.d} {weekday} {cue.Title}";
    }

    /// <summary>A planner project's panel detail line: side-panel progress and deadline.</summary>
    public static string ProjectDetail(Project p, DateTime now)
    {
        // Progress is rounded half away from zero. Example: 0.125 gives 12.5, which becomes 13%.
        var parts = new List<string> { $"进度 {(int)Math.Round(p.Progress * 100, MidpointRounding.AwayFromZero)}%" };
        if (p.Deadline is { } deadline)
        {
            var days = Today.Days(now, deadline);
            // A positive count means days left, a negative count means days past, and zero means
            // due today.
            parts.Add(days == 0 ? "今天交付" : days > 0 ? $"还有 {days} 天" : $"过了 {-days} 天");
        }
        return string.Join(" · ", parts);
    }
}
