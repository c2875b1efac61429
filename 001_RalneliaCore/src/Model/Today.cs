/*
 * Works out everything the "today" page shows for projects and their cues: which item to push next
 * and whether it may be pushed yet, the button labels, queue groups with reasons, the day's
 * timeline, today's progress records, and the next week's items with clashes. Stored cue and
 * deadline times pass through Local before comparison, while now is used as given. CurrentItem
 * picks the item that PrimaryAction, NextStep, GroupOf, HasWorkToday and BackAction all work on.
 * PrimaryAction in turn drives ActionText, PressText and the queue's check-in group. Clash
 * detection sweeps items sorted by start and keeps only ranges that are still open.
 */
namespace Ralnelia.Core.Model;

/// <summary>「今天」页的所有判断,跟界面无关。</summary>
public static class Today
{
    /// <summary>
    /// Utc and Unspecified values both go through ToLocalTime, and .NET treats Unspecified as UTC
    /// here. Values already marked Local pass unchanged.
    /// </summary>
    public static DateTime Local(DateTime d) =>
        d.Kind != DateTimeKind.Local ? d.ToLocalTime() : d;

    /// <summary>
    /// Counts calendar days from a to b after both are moved to local dates, so the time of day is
    /// ignored. For example, 23:50 on one day to 00:10 the next gives 1, and a later a gives a
    /// negative result.
    /// </summary>
    public static int Days(DateTime a, DateTime b) =>
        (int)(Local(b).Date - Local(a).Date).TotalDays;

    /// <summary>
    /// Uses the 24-hour local clock.
    /// </summary>
    public static string Clock(DateTime d) => Local(d).ToString("HH:mm");

    /// <summary>条目占的日期范围(本地日期,含首尾);没有排期就是 null。</summary>
    public static (DateTime Start, DateTime End)? DayRange(Cue cue)
    {
        // A cue without a start has no range. A missing end falls back to the start, and an end
        // before the start is clamped to the start, so the range is never inverted.
        if (cue.ScheduleStart is not { } start) return null;
        var first = Local(start).Date;
        var last = Local(cue.ScheduleEnd ?? start).Date;
        return (first, last < first ? first : last);
    }

    /// <summary>带具体时刻的条目的起止时间;不是定时条目就是 null。</summary>
    public static (DateTime Start, DateTime End)? Timed(Cue cue)
    {
        // Untimed or unscheduled cues give null. The times of day are kept, and an end before the
        // start collapses to a zero-length span at the start.
        if (!cue.ScheduleTimed || cue.ScheduleStart is not { } start) return null;
        var first = Local(start);
        var last = Local(cue.ScheduleEnd ?? start);
        return (first, last < first ? first : last);
    }

    public static bool Overlaps(Cue a, Cue b)
    {
        // With two timed cues the intervals are half-open, so one ending at 10:00 and another
        // starting at 10:00 do not overlap.
        if (Timed(a) is { } x && Timed(b) is { } y)
            return x.Start < y.End && y.Start < x.End;
        // If either cue is date-only, whole local days are compared inclusively, so a timed cue
        // and a date-only cue on the same day overlap.
        if (DayRange(a) is { } p && DayRange(b) is { } q)
            return p.Start <= q.End && q.Start <= p.End;
        // A cue without a schedule never overlaps anything.
        return false;
    }

    public static string DayName(DateTime date, DateTime now)
    {
        // Offsets of 0, 1 and 2 get relative names. Every other offset, past days included, shows
        // the weekday plus MM.dd.
        var diff = Days(now, date);
        if (diff == 0) return "今天";
        if (diff == 1) return "明天";
        if (diff == 2) return "后天";
        var local = Local(date);
        // Indexed by DayOfWeek, where Sunday is 0.
        string[] names = ["周日", "周一", "周二", "周三", "周四", "周五", "周六"];
        return $"{names[(int)local.DayOfWeek]} {local.Month:00}.{local.Day:00}";
    }

    public static string Length(TimeSpan span)
    {
        // Minutes are truncated. For example, 90 minutes gives "1.5 小时", 120 gives "2 小时" and 100
        // gives "1.7 小时". Anything under 60, negative spans included, stays in minutes.
        var minutes = (int)span.TotalMinutes;
        if (minutes < 60) return $"{minutes} 分钟";
        var hours = minutes / 60d;
        if (hours != Math.Round(hours)) return $"{hours:0.0} 小时";
        return $"{(int)hours} 小时";
    }

    /// <summary>
    /// Needs at least one counted item, so an empty project never counts as all done.
    /// </summary>
    public static bool AllItemsDone(Project p) =>
        p.CountedItems.Any() && p.DoneCount == p.TotalCount;

    /// <summary>条目都做完了,项目还没标记完成。</summary>
    public static bool AwaitingDone(Project p) =>
        p.IsActive && p.Source == Project.ProgressSource.PressDone && AllItemsDone(p);

    /// <summary>
    /// The deadline is compared with the start of today, so a deadline any time today is not yet
    /// overdue. Projects only waiting to be marked done are left out.
    /// </summary>
    public static bool IsOverdue(Project p, DateTime now) =>
        p.Deadline is { } deadline && p.IsActive && !AwaitingDone(p) && Local(deadline) < now.Date;

    /// <summary>
    /// Covers deadlines from today up to, but not including, the seventh day after today. Overdue
    /// and awaiting-done projects are excluded, so the two alerts never coincide.
    /// </summary>
    public static bool DueThisWeek(Project p, DateTime now) =>
        p.IsActive && p.Deadline is { } deadline && !IsOverdue(p, now) && !AwaitingDone(p)
            && Local(deadline) < now.Date.AddDays(7);

    public static bool NeedsCheckInToday(Project p) =>
        p.IsActive && p.UsesCheckIn && !p.CheckedToday;

    public static string StageTitle(Project p, Cue cue) =>
        p.Vocabulary.Title(p.StageIndex(cue));

    private static bool IsLiveOrVenue(Project p) =>
        p.Vocabulary.Kind is "live" or "venue";

    /// <summary>
    /// 现在能不能往前走。日程和直播、现场类的最后一挡要等条目结束之后才能推。
    /// </summary>
    public static bool CanAdvance(TodayProject t, Cue cue, DateTime now)
    {
        var project = t.Project;
        // Only the step into the last stage is gated. Course projects, non-schedule features that
        // are not live or venue, and cues whose next stage is not the last always return true.
        if (project.Course != null || (t.Feature != "schedule" && !IsLiveOrVenue(project))
            || project.StageIndex(cue) + 1 < project.Vocabulary.LastIndex)
            return true;

        // A timed cue may finish once its end time has passed.
        if (Timed(cue) is { } timed) return timed.End <= now;
        // A date-only cue may finish from midnight after its last day.
        if (DayRange(cue) is { } range) return range.End.AddDays(1) <= now;
        // Unscheduled cues are never held back.
        return true;
    }

    /// <summary>当前要推的那一条:没做完、没取消的第一条。</summary>
    public static Cue? CurrentItem(Project p, DateTime now)
    {
        // Unscheduled cues sort after every scheduled one.
        static DateTime StartKey(Cue c) => c.ScheduleStart ?? DateTime.MaxValue;

        // For live and venue projects the earliest remaining start wins, regardless of list order.
        // The stable OrderBy keeps list order for ties.
        if (IsLiveOrVenue(p))
            return p.Items.Where(c => !p.IsDone(c) && !c.Cancelled).OrderBy(StartKey).FirstOrDefault();
        // For non-course projects the first open item in list order wins.
        if (p.Course == null)
            return p.Items.FirstOrDefault(c => !p.IsDone(c) && !c.Cancelled);
        // For courses, sessions already over (see EndOf) are skipped, so a missed past session
        // does not block later ones.
        return p.Items.Where(c => !p.IsDone(c) && !c.Cancelled && EndOf(c) > now)
            .OrderBy(StartKey).FirstOrDefault();
    }

    public static bool HasWorkToday(Project p, DateTime now)
    {
        // Only press-done projects with an open item can have work.
        if (p.Source != Project.ProgressSource.PressDone || CurrentItem(p, now) is not { } cue) return false;
        // An unscheduled current item counts as work right away.
        if (cue.ScheduleStart is not { } start) return true;
        // A course session counts only on its start day. Other items count once they start before
        // the seventh day ahead, past starts included.
        if (p.Course != null) return Local(start).Date == now.Date;
        return Local(start) < now.Date.AddDays(7);
    }

    /// <summary>右边的主按钮推什么。</summary>
    public static TodayAction PrimaryAction(TodayProject t, DateTime now)
    {
        var project = t.Project;
        if (project.Source == Project.ProgressSource.PressDone)
        {
            // If the current item cannot advance yet, control falls through to the check-in test
            // below.
            if (CurrentItem(project, now) is { } cue && CanAdvance(t, cue, now))
                return new TodayAction(TodayActionKind.Advance, cue);
        }
        else if (project.Source == Project.ProgressSource.CheckIn)
        {
            // Pure check-in projects return here and never reach the fallback.
            return project.CheckedToday ? TodayAction.None : TodayAction.CheckIn;
        }
        // Projects of other sources may still offer check-in as their button.
        return NeedsCheckInToday(project) ? TodayAction.CheckIn : TodayAction.None;
    }

    /// <summary>主按钮标的是什么。</summary>
    public static string ActionText(TodayProject t, TodayAction action, DateTime now)
    {
        var project = t.Project;
        switch (action.Kind)
        {
            case TodayActionKind.Advance:
                var cue = action.Cue!;
                // The stage index is clamped to LastIndex, so an item already at the last stage
                // shows the last stage's title.
                var next = project.Vocabulary.Title(
                    Math.Min(project.StageIndex(cue) + 1, project.Vocabulary.LastIndex));
                // Prefers the NextStep title without countdown. The fallback shows the item number
                // when the title is empty.
                var name = NextStep(project, now, false)?.Title
                    ?? (cue.Title.Length == 0 ? "第 " + cue.Number + " 条" : cue.Title);
                // Courses read as "record as", others as "name → next stage".
                return project.Course == null ? name + " → " + next : name + " · 记为" + next;
            case TodayActionKind.CheckIn:
                return "今天打卡";
            default:
                return "";
        }
    }

    /// <summary>按钮上的提示文字。</summary>
    public static string? PressText(TodayProject t, TodayAction action)
    {
        var project = t.Project;
        switch (action.Kind)
        {
            case TodayActionKind.Advance:
                var next = project.Vocabulary.Title(
                    Math.Min(project.StageIndex(action.Cue!) + 1, project.Vocabulary.LastIndex));
                return project.Course == null ? "按下 → " + next : "按下记为" + next;
            case TodayActionKind.CheckIn:
                return "今天打卡";
            default:
                // With no action, the button hints at marking the project done only while all
                // items are done and it is unmarked.
                return AwaitingDone(project) ? "条目都做完了，按下标记完成" : null;
        }
    }

    /// <summary>
    /// True when Advance occupies the button but a check-in is still due, so check-in has to appear
    /// elsewhere.
    /// </summary>
    public static bool AlsoNeedsCheckIn(TodayProject t, DateTime now) =>
        PrimaryAction(t, now).Kind == TodayActionKind.Advance && NeedsCheckInToday(t.Project);

    // -------------------------------------------------------------------
    // 上一步。左边的按钮:推进挡位往回退,或者取消今天已经打过的卡。

    /// <summary>这个项目还退得了谁,没有就不显示左边的按钮。</summary>
    public static TodayBack BackAction(Project p, DateTime now)
    {
        // Check-in projects can only undo today's check-in.
        if (p.Source == Project.ProgressSource.CheckIn)
            return p.CheckedToday ? TodayBack.Uncheck : TodayBack.None;

        // 今天推进过的条目里,挡位记录时间最晚的那一条。
        Cue? regress = null;
        // The strict greater-than below means that among equal times the first item in order is
        // kept.
        var latest = DateTime.MinValue;
        foreach (var cue in p.CountedItems)
        {
            var index = p.StageIndex(cue);
            // An item at stage 0 has nothing to step back to.
            if (index <= 0) continue;
            // Uses the time the item entered its current stage. Items without that record are
            // skipped.
            if (cue.DateOf(p.Vocabulary.Stages[index].Id) is not { } raw) continue;
            var at = Local(raw);
            // Only stage changes recorded today count.
            if (at.Date != now.Date || at <= latest) continue;
            regress = cue;
            latest = at;
        }
        if (regress is not null) return new TodayBack(TodayBackKind.Regress, regress);

        // If nothing moved today, the current item can still step back once it is past the first
        // stage.
        if (CurrentItem(p, now) is { } current && p.StageIndex(current) > 0)
            return new TodayBack(TodayBackKind.Regress, current);
        return TodayBack.None;
    }

    /// <summary>左边按钮的标题;没有就空。</summary>
    public static string BackText(Project p, TodayBack back, DateTime now) =>
        back.Kind switch
        {
            TodayBackKind.Regress => ItemLabel(p, back.Cue!, now) + " ← "
                + p.Vocabulary.Title(Math.Max(p.StageIndex(back.Cue!) - 1, 0)),
            TodayBackKind.Uncheck => "取消今天的打卡",
            _ => "",
        };

    /// <summary>
    /// A title equal to the project name is treated as no title. The fallbacks are day and time for
    /// timed cues, then the item number.
    /// </summary>
    public static string ItemLabel(Project p, Cue cue, DateTime now) =>
        cue.Title.Length > 0 && cue.Title != p.Name ? cue.Title
        : Timed(cue) is { } timed
            ? DayName(timed.Start, now) + " " + Clock(timed.Start)
            : "第 " + cue.Number + " 条";

    // -------------------------------------------------------------------
    // 队列的分组和说明。

    public static (TodayGroup Group, string Text)? GroupOf(TodayProject t, DateTime now)
    {
        // The order of the checks sets priority: awaiting done, overdue, a timed item today, due
        // this week, check-in button, pending work, then a secondary check-in.
        var project = t.Project;
        if (!project.IsActive) return null;

        if (AwaitingDone(project))
            return (TodayGroup.Now, project.Vocabulary.AllDoneText + " · 待标记完成");
        if (IsOverdue(project, now))
            return (TodayGroup.Overdue, $"项目已逾期 {Math.Max(Days(project.Deadline!.Value, now), 1)} 天");

        // Applies only when the current item is timed and starts today by local date.
        if (project.Source == Project.ProgressSource.PressDone && CurrentItem(project, now) is { } cue
            && Timed(cue) is { } timed && timed.Start.Date == now.Date)
        {
            // Already started: either still running or finished but not yet advanced.
            if (timed.Start <= now)
                return (TodayGroup.Now, now < timed.End ? "进行中 · 到 " + Clock(timed.End) : "已结束");
            // Within an hour the text counts minutes, truncated and floored at 1, for example 30.5
            // minutes gives "30 分钟后开始". Later starts go into the Later group.
            if ((timed.Start - now).TotalSeconds <= 3600)
                return (TodayGroup.Now, $"{Math.Max((int)(timed.Start - now).TotalMinutes, 1)} 分钟后开始");
            return (TodayGroup.Later, Clock(timed.Start) + " 开始");
        }

        if (DueThisWeek(project, now))
        {
            // A due value of 0 or less reads as due today.
            var due = Days(now, project.Deadline!.Value);
            return (TodayGroup.Deadline,
                due <= 0 ? "项目今天截止" : due == 1 ? "项目明天截止" : $"项目 {due} 天后截止");
        }
        // Depends on PrimaryAction, so this group appears only when check-in is the main button.
        if (PrimaryAction(t, now).Kind == TodayActionKind.CheckIn)
            return (TodayGroup.CheckIn, "今天还没打卡");

        if (HasWorkToday(project, now) && CurrentItem(project, now) is { } item)
        {
            // diff is negative once the start day has passed, giving "已过 N 天".
            if (DayRange(item) is { } period)
            {
                var diff = Days(now, period.Start);
                var label = project.Vocabulary.DateLabel;
                return (TodayGroup.Now,
                    diff < 0 ? $"{label}已过 {-diff} 天"
                    : diff == 0 ? label + "是今天" : $"{label}还有 {diff} 天");
            }
            // The current item has no schedule.
            return (TodayGroup.Now, "有下一条");
        }
        // Covers check-ins still due while Advance holds the button.
        if (NeedsCheckInToday(project)) return (TodayGroup.CheckIn, "今天还没打卡");
        return null;
    }

    /// <summary>只留进行中的项目,置顶的在前,最近改动的在前。</summary>
    public static IEnumerable<TodayProject> ActiveSorted(IEnumerable<TodayProject> items) =>
        items.Where(t => t.Project.IsActive)
            .OrderByDescending(t => t.Project.IsFocused)
            .ThenByDescending(t => t.Project.UpdatedAt);

    /// <summary>
    /// Projects without a group are dropped. The rest sort by the TodayGroup enum order, then
    /// focused first, then SortKey, then their ActiveSorted position.
    /// </summary>
    public static List<TodayQueueEntry> Queue(IEnumerable<TodayProject> items, DateTime now)
    {
        DateTime SortKey(Project p)
        {
            // The key is the current item's timed start, else the deadline, else last.
            if (CurrentItem(p, now) is { } cue && Timed(cue) is { } timed) return timed.Start;
            return p.Deadline is { } deadline ? Local(deadline) : DateTime.MaxValue;
        }

        return ActiveSorted(items)
            .Select((item, index) => (Item: item, Index: index, Group: GroupOf(item, now)))
            .Where(x => x.Group is not null)
            .OrderBy(x => x.Group!.Value.Group)
            .ThenByDescending(x => x.Item.Project.IsFocused)
            .ThenBy(x => SortKey(x.Item.Project))
            .ThenBy(x => x.Index)
            .Select(x => new TodayQueueEntry(x.Item, x.Group!.Value.Group, x.Group!.Value.Text))
            .ToList();
    }

    // -------------------------------------------------------------------
    // 「下一个」那一行

    /// <summary>「下一个」那一行:标题加一句说明。</summary>
    public static (string Title, string Sub)? NextStep(Project p, DateTime now, bool countdown = true)
    {
        // Check-in projects always get a row. The streak is mentioned only once it exceeds one
        // day.
        if (p.Source == Project.ProgressSource.CheckIn)
        {
            var streak = p.CheckInStreak;
            return ("今天打卡", p.CheckedToday
                ? streak > 1 ? $"已打卡 · 连续 {streak} 天" : "已打卡"
                : CheckInSummary(p));
        }

        if (CurrentItem(p, now) is not { } cue) return null;
        // The stage index is clamped to LastIndex so finished items still produce a title.
        var nextTitle = p.Vocabulary.Title(Math.Min(p.StageIndex(cue) + 1, p.Vocabulary.LastIndex));
        var fallback = StageTitle(p, cue) + " → " + nextTitle;
        // A title equal to the project name counts as no title.
        var name = cue.Title.Length == 0 || cue.Title == p.Name ? null : cue.Title;

        if (Timed(cue) is { } timed)
        {
            var title = name ?? DayName(timed.Start, now) + " " + Clock(timed.Start);
            // Before the start, whole days are shown if 1 or more. Otherwise the text is "今天开始"
            // without countdown, or minutes and hours with it, for example 150 minutes gives "2
            // 小时后开始". The cue's length is appended.
            if (now < timed.Start)
            {
                var minutes = (int)(timed.Start - now).TotalMinutes;
                var diff = Days(now, timed.Start);
                var sub = diff >= 2 ? $"{diff} 天后开始"
                    : diff == 1 ? "明天开始"
                    : !countdown ? "今天开始"
                    : minutes < 60 ? $"{Math.Max(minutes, 1)} 分钟后开始"
                    : $"{minutes / 60} 小时后开始";
                return (title, sub + " · " + Length(timed.End - timed.Start));
            }
            // While running, the countdown form gives the remaining minutes floored at 1, and the
            // other form gives the end clock time.
            if (now < timed.End)
                return (title, countdown
                    ? $"进行中 · 还剩 {Math.Max((int)(timed.End - now).TotalMinutes, 1)} 分钟"
                    : "进行中 · 到 " + Clock(timed.End));
            // The cue has ended but has not been advanced, so the row prompts for the next stage.
            return (title, "已结束 · 按下记为「" + nextTitle + "」");
        }

        var fallbackTitle = name ?? "第 " + cue.Number + " 条";
        if (DayRange(cue) is { } period)
        {
            var diff = Days(now, period.Start);
            var label = p.Vocabulary.DateLabel;
            // diff goes from future days, through tomorrow and today, to days already passed when
            // negative.
            var summary = diff > 1 ? $"{label}还有 {diff} 天"
                : diff == 1 ? label + "是明天"
                : diff == 0 ? label + "是今天" : $"{label}已过 {-diff} 天";
            return (fallbackTitle, summary + " · " + fallback);
        }
        // An unscheduled item shows only the stage transition.
        return (fallbackTitle, fallback);
    }

    /// <summary>打卡型项目的那行副标题。</summary>
    public static string CheckInSummary(Project p)
    {
        // For example, not checked in with a streak of 3, a target of 10 and a count of 5 gives
        // "今天还没打卡 · 连续 3 天 · 5/10". Without a target, the total is shown only when the streak is 0
        // or today is checked.
        List<string> pieces = [];
        if (!p.CheckedToday && p.IsActive) pieces.Add("今天还没打卡");
        var streak = p.CheckInStreak;
        if (streak > 0) pieces.Add($"连续 {streak} 天");
        if (p.CheckInTarget is { } goal) pieces.Add($"{p.CheckInCount}/{goal}");
        else if (streak == 0 || p.CheckedToday) pieces.Add($"已打卡 {p.CheckInCount} 天");
        return string.Join(" · ", pieces);
    }

    public static string CueSummary(Project p)
    {
        // A project with no items gets the vocabulary's "none" phrase.
        if (p.Items.Count == 0) return p.Vocabulary.Phrase("暂无", "");
        List<string> pieces = [$"{p.Vocabulary.DoneShort} {p.DoneCount}/{p.TotalCount}"];
        // The total duration is added only when positive.
        if (p.TotalDuration > 0) pieces.Add(CueTime.Total(p.TotalDuration));
        return string.Join(" · ", pieces);
    }

    public static string RowText(Project p, DateTime now)
    {
        if (p.Source == Project.ProgressSource.CheckIn)
            return (p.CheckInStreak > 0 ? $"连续 {p.CheckInStreak} 天 · " : "") + p.ProgressText;
        // Falls back to the item counts when NextStep has no current item.
        return NextStep(p, now, false) is var (title, sub) ? title + " · " + sub : CueSummary(p);
    }

    /// <summary>逾期或本周截止的提示;第二项表示是否已逾期。</summary>
    public static (string Text, bool Overdue)? Alert(Project p, DateTime now)
    {
        // Unlike GroupOf, this day count is not floored at 1.
        if (IsOverdue(p, now))
            return ($"项目已逾期 {Days(p.Deadline!.Value, now)} 天", true);
        if (DueThisWeek(p, now))
        {
            var diff = Days(now, p.Deadline!.Value);
            return (diff <= 0 ? "项目今天截止" : diff == 1 ? "项目明天截止" : $"项目 {diff} 天后截止", false);
        }
        return null;
    }

    /// <summary>截止日是今天或明天。</summary>
    public static bool DueSoon(Project p, DateTime now) =>
        p.Deadline is { } deadline && Days(now, deadline) is >= 0 and <= 1;

    // -------------------------------------------------------------------
    // 今天发生的推进

    /// <summary>今天发生的推进:只数当天打过推进记录的。</summary>
    public static List<Cue> CuesAdvancedToday(Project p, DateTime now) =>
        p.Items.Where(c => c.StageDates.Values.Any(d => Local(d).Date == now.Date)).ToList();

    public static int AdvancedCount(IEnumerable<Project> projects, DateTime now)
    {
        // Materialised once because the sequence is enumerated twice.
        var list = projects.ToList();
        // Each item moved today counts once, plus one for each active check-in project checked
        // today.
        return list.Sum(p => CuesAdvancedToday(p, now).Count)
            + list.Count(p => p.IsActive && p.UsesCheckIn && p.CheckedToday);
    }

    public static List<TodayRecord> Records(IEnumerable<Project> projects, DateTime now)
    {
        return projects.SelectMany<Project, TodayRecord>(p =>
        {
            var list = CuesAdvancedToday(p, now).Select(cue =>
            {
                // Untitled items fall back to the local M.d date and time of their start, then to
                // the item number.
                var title = cue.Title.Length != 0 && cue.Title != p.Name
                    ? cue.Title
                    : cue.ScheduleStart is { } start
                        ? $"{Local(start):M.d} {Clock(start)}"
                        : "第 " + cue.Number + " 条";
                // The title shows the stage the item now stands at.
                return new TodayRecord(cue.Id.ToString(), p, title + " → " + StageTitle(p, cue));
            }).ToList();
            if (p.UsesCheckIn && p.CheckedToday)
                list.Add(new TodayRecord($"{p.Id}-checkin", p, "今天打卡 ✓"));
            return list;
        }).ToList();
    }

    // -------------------------------------------------------------------
    // 「今天」页的时间线

    public static List<TodayTimelineEntry> Timeline(IEnumerable<TodayProject> items, DateTime now) =>
        ActiveSorted(items)
            .Where(t => t.Feature is "schedule" or "course")
            .SelectMany(t => t.Project.CountedItems
                .Select(c => (Cue: c, Range: Timed(c)))
                .Where(x => x.Range is { } range && range.Start.Date == now.Date)
                .Select(x => new TodayTimelineEntry(t, x.Cue, x.Range!.Value.Start, x.Range.Value.End)))
            .OrderBy(e => e.StartLocal)
            .ToList();

    public static string Until(DateTime start, DateTime now)
    {
        // Minutes are truncated, and under an hour they are floored at 1. For example, 125 minutes
        // gives "2 小时后".
        var minutes = (int)(start - now).TotalMinutes;
        return minutes < 60
            ? $"{Math.Max(minutes, 1)} 分钟后"
            : $"{minutes / 60} 小时后";
    }

    /// <summary>时间线那一行右边的短句:进度、时段、倒数。</summary>
    public static string TimelineState(TodayTimelineEntry e, DateTime now)
    {
        var project = e.Item.Project;
        // A done item shows its stage title, even while its time is running. The running check
        // that follows is inclusive at both ends.
        if (project.IsDone(e.Cue)) return StageTitle(project, e.Cue);
        if (e.StartLocal <= now && now <= e.EndLocal) return "进行中";
        if (e.EndLocal < now) return "已结束";
        return Until(e.StartLocal, now);
    }

    public static List<TodayProject> Habits(IEnumerable<TodayProject> items) =>
        ActiveSorted(items).Where(t => t.Project.IsInCheckIn(t.Type)).ToList();

    // -------------------------------------------------------------------
    // 撞期

    public static Dictionary<Guid, List<Cue>> ScheduleConflicts(Project p)
    {
        var ranged = p.CountedItems
            .Select(c => (Cue: c, Range: DayRange(c)))
            .Where(x => x.Range is not null)
            .Select(x => (Cue: x.Cue, Start: x.Range!.Value.Start, End: x.Range.Value.End.AddDays(1)))
            .OrderBy(x => x.Start).ToList();

        var result = new Dictionary<Guid, List<Cue>>();
        var previous = new List<(Cue Cue, DateTime Start, DateTime End)>();
        foreach (var current in ranged)
        {
            // Drops earlier items already finished, so only open ranges are compared.
            previous.RemoveAll(x => x.End <= current.Start);
            foreach (var earlier in previous)
            {
                // Items sharing a series never clash with each other.
                if (earlier.Cue.SeriesId is { } seriesId && seriesId == current.Cue.SeriesId) continue;
                // Overlaps refines timed pairs, so two timed items on the same day with separate
                // hours are not a clash.
                if (!Overlaps(earlier.Cue, current.Cue)) continue;
                // Both directions are recorded.
                Add(result, earlier.Cue.Id, current.Cue);
                Add(result, current.Cue.Id, earlier.Cue);
            }
            previous.Add(current);
        }
        return result;
    }

    public static Dictionary<Guid, List<Cue>> CrossConflicts(IEnumerable<TodayProject> items)
    {
        // Uses timed items only, from every schedule project not archived or deleted, including
        // pairs within one project. Ends are half-open, so back-to-back items do not clash.
        var timed = items
            .Where(t => t.Project.IsInSchedule(t.Type) && !t.Project.IsArchived && !t.Project.IsDeleted)
            .SelectMany(t => t.Project.CountedItems.Select(c => (Cue: c, Range: Timed(c))))
            .Where(x => x.Range is not null)
            .Select(x => (Cue: x.Cue, Start: x.Range!.Value.Start, End: x.Range.Value.End))
            .OrderBy(x => x.Start).ToList();

        var result = new Dictionary<Guid, List<Cue>>();
        var previous = new List<(Cue Cue, DateTime Start, DateTime End)>();
        foreach (var current in timed)
        {
            previous.RemoveAll(x => x.End <= current.Start);
            foreach (var earlier in previous)
            {
                if (earlier.End <= current.Start) continue;
                if (earlier.Cue.SeriesId is { } seriesId && seriesId == current.Cue.SeriesId) continue;
                Add(result, earlier.Cue.Id, current.Cue);
                Add(result, current.Cue.Id, earlier.Cue);
            }
            previous.Add(current);
        }
        return result;
    }

    private static void Add(Dictionary<Guid, List<Cue>> map, Guid key, Cue value)
    {
        // Creates the list when a key is first seen.
        if (!map.TryGetValue(key, out var list)) map[key] = list = [];
        list.Add(value);
    }

    // -------------------------------------------------------------------
    // 接下来一周

    public static List<TodayUpcoming> Upcoming(IEnumerable<TodayProject> items, DateTime now)
    {
        var list = items.ToList();
        // The window runs from tomorrow for seven days, with the start inclusive and the end
        // exclusive.
        var from = now.Date.AddDays(1);
        var until = from.AddDays(7);
        // Clashes across projects are computed from every item passed in, not only active ones.
        var cross = CrossConflicts(list);

        return ActiveSorted(list).SelectMany(t =>
        {
            var project = t.Project;
            var conflicts = ScheduleConflicts(project);
            return project.CountedItems.Select(cue =>
            {
                // Skips items with no dates, items outside the window, and items already at the
                // last stage.
                if (DayRange(cue) is not { } period
                    || period.Start < from || period.Start >= until
                    || project.StageIndex(cue) >= project.Vocabulary.LastIndex) return null;

                // The HashSet merges within-project and cross-project clashes, so an id found by
                // both counts once.
                var hits = new HashSet<Guid>();
                if (conflicts.TryGetValue(cue.Id, out var same))
                    hits.UnionWith(same.Select(c => c.Id));
                if (cross.TryGetValue(cue.Id, out var between))
                    hits.UnionWith(between.Select(c => c.Id));
                return new TodayUpcoming(project, cue, period.Start, period.End, hits);
            }).OfType<TodayUpcoming>();
        }).OrderBy(u => u.StartDay).ToList();
    }

    /// <summary>撞期的对数,同一对只算一次。</summary>
    public static int ConflictCount(IEnumerable<TodayUpcoming> list)
    {
        // Each pair is stored with the smaller id first, so rows A→B and B→A count once. For
        // example, rows A{B} and B{A} give 1.
        var pairs = new HashSet<(Guid, Guid)>();
        foreach (var row in list)
            foreach (var id in row.ConflictIds)
                pairs.Add(row.Cue.Id.CompareTo(id) < 0
                    ? (row.Cue.Id, id) : (id, row.Cue.Id));
        return pairs.Count;
    }

    public static string UpcomingText(TodayUpcoming u, DateTime now)
    {
        var diff = Days(now, u.StartDay);
        string name;
        // On or after the start day, a span over several days shows its position. For example, a
        // start 2 days ago in a 5-day span gives "第 3/5 天".
        if (diff <= 0)
        {
            var span = Days(u.StartDay, u.EndDay) + 1;
            name = span > 1 ? $"进行中 · 第 {-diff + 1}/{span} 天" : "今天";
        }
        else
        {
            // A diff of 1 or 2 gets a name, larger ones show the day count.
            name = diff switch { 2 => "后天", 1 => "明天", _ => $"{diff} 天后" };
        }
        var title = u.Cue.Title.Length == 0 ? "第 " + u.Cue.Number + " 条" : u.Cue.Title;
        return $"{name} · {title} · {u.Project.Vocabulary.DateLabel} {u.Cue.ScheduleText}"
            + (u.Conflict ? " · 撞期" : "");
    }

    // -------------------------------------------------------------------

    /// <summary>条目结束的时刻;只有日期的算到最后一天结束,没有排期就是最大值。</summary>
    internal static DateTime EndOf(Cue c)
    {
        // Timed items end at their end time, date-only items at midnight after their last day.
        // Unscheduled items end at MaxValue, so they never count as over.
        if (Timed(c) is { } timed) return timed.End;
        if (DayRange(c) is { } range) return range.End.AddDays(1);
        return DateTime.MaxValue;
    }
}
