using System.Text;
using System.Text.Json.Nodes;
using Ralnelia.Core.Json;
using Ralnelia.Core.Storage;

namespace Ralnelia.Core.Model;

/// <summary>
/// 没关窗口就被中断的一次专注计时。
///
/// 记在 <c>checkin-timer.json</c> 里；写入是原子的。
/// </summary>
public sealed partial record CheckInTimerState(
    Guid ProjectId,
    DateTime StartedAt,            // UTC；今天的打卡记到它开始的那天
    double Accumulated,            // 已经走过的时间（秒）
    DateTime? RunningSince)        // 正在走（UTC）；null 表示暂停
{
    public const string FileName = "checkin-timer.json";

    public bool IsRunning => RunningSince is not null;

    /// <summary>超过这么久再停，就要先问一句——多半是忘了点停，把一整夜算进去没有意义。</summary>
    public static readonly TimeSpan ConfirmAfter = TimeSpan.FromHours(3);

    public double Elapsed(DateTime nowUtc) =>
        Accumulated + (RunningSince is DateTime start ? Math.Max((nowUtc - start).TotalSeconds, 0) : 0);

    public static CheckInTimerState Started(Guid projectId, DateTime nowUtc) => new(projectId, nowUtc, 0, nowUtc);

    public CheckInTimerState Paused(DateTime nowUtc) =>
        RunningSince is not DateTime start ? this
        : this with { Accumulated = Accumulated + Math.Max((nowUtc - start).TotalSeconds, 0), RunningSince = null };

    public CheckInTimerState Resumed(DateTime nowUtc) =>
        RunningSince is not null ? this : this with { RunningSince = nowUtc };

    public CheckInFinish Finished(DateTime nowUtc)
    {
        double seconds = Elapsed(nowUtc);
        // The minute count is truncated, so 59 seconds gives null minutes. The seconds are still
        // reported so that the caller can decide what to do.
        if ((int)(seconds / 60) is >= 1 and int minutes)
            return new CheckInFinish(ProjectId, LocalDays.Key(StartedAt), minutes, seconds);
        return new CheckInFinish(ProjectId, LocalDays.Key(StartedAt), null, seconds);
    }

    public static string Text(double seconds)
    {
        int whole = (int)seconds;
        // Hours are not wrapped, so 90000 seconds shows as "25:00:00".
        int hours = whole / 3600, minutes = whole / 60 % 60, secs = whole % 60;
        return hours > 0 ? $"{hours}:{minutes:00}:{secs:00}" : $"{minutes:00}:{secs:00}";
    }

    // ── 读写 ──

    public static CheckInTimerState? Load(string directory)
    {
        try
        {
            string file = Path.Combine(directory, FileName);
            if (!File.Exists(file)) return null;
            // A missing, malformed or unreadable file is treated as no pending timer, so startup
            // is never blocked.
            if (JsonNode.Parse(File.ReadAllText(file)) is not JsonObject json) return null;
            if (!Guid.TryParse(JsonUtil.GetString(json, "projectID"), out Guid id)) return null;
            if (JsonUtil.ParseDate(JsonUtil.GetString(json, "startedAt")) is not DateTime started) return null;
            return new CheckInTimerState(
                id, started,
                json["accumulated"] is JsonValue elapsed ? JsonUtil.NumberOf(elapsed) : 0,
                JsonUtil.ParseDate(JsonUtil.GetString(json, "runningSince")));
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException) { return null; }
    }

    public static void Save(string directory, CheckInTimerState? state)
    {
        string file = Path.Combine(directory, FileName);
        // Null means no timer, so the file is deleted. A file that is already gone is ignored by
        // File.Delete.
        if (state is null) { try { File.Delete(file); } catch (IOException) { } return; }
        var json = new JsonObject { ["projectID"] = state.ProjectId.ToString().ToUpperInvariant(),
            ["startedAt"] = JsonUtil.FormatDate(state.StartedAt), ["accumulated"] = state.Accumulated };
        // The key is left out while paused, and Load turns a missing key into null.
        if (state.RunningSince is DateTime paused) json["runningSince"] = JsonUtil.FormatDate(paused);
        Directory.CreateDirectory(directory);
        LibraryStore.WriteAtomic(file, json.ToJsonString());
    }
}

/// <summary>一次结束: 几分钟·总时长·那次打卡记到哪天。</summary>
public sealed record CheckInFinish(Guid ProjectId, string Day, int? Minutes, double Seconds)
{
    public bool NeedsConfirm => Seconds > CheckInTimerState.ConfirmAfter.TotalSeconds;
}

/// <summary>
/// 打卡本这一面（打卡页）：在打卡范围内的工程、月度统计、日历格子。
/// </summary>
public static class CheckInBook
{
    /// <summary>
    /// 进行中的在上，其余在下；每段里置顶的在前，再按更新时间从新到旧。
    /// </summary>
    public static List<TodayProject> Projects(IEnumerable<TodayProject> items)
    {
        var list = items.Where(t => !t.Project.IsArchived && !t.Project.IsDeleted
                                    && t.Project.IsInCheckIn(t.Type)).ToList();

        static IEnumerable<TodayProject> Sorted(IEnumerable<TodayProject> x) =>
            x.OrderByDescending(t => t.Project.IsFocused).ThenByDescending(t => t.Project.UpdatedAt);
        return Sorted(list.Where(t => t.Project.IsActive))
            .Concat(Sorted(list.Where(t => !t.Project.IsActive))).ToList();
    }

    /// <summary>
    /// 日历格子：本月的日期，前后补齐到整周，周一起。
    /// </summary>
    public static List<DateTime> MonthGrid(DateTime month)
    {
        var first = new DateTime(month.Year, month.Month, 1);
        // DayOfWeek has Sunday as 0, so (x+6)%7 makes Monday 0. The first of a month falling on a
        // Sunday moves back 6 days.
        var start = first.AddDays(-(((int)first.DayOfWeek + 6) % 7)); // 周一起
        var end = first.AddMonths(1).AddDays(-1);
        // The grid is padded forward to Sunday, so the count is always a multiple of 7.
        var last = end.AddDays(6 - ((int)end.DayOfWeek + 6) % 7);
        var days = new List<DateTime>();
        for (var d = start; d <= last; d = d.AddDays(1)) days.Add(d);
        return days;
    }

    private static bool InMonth(string day, DateTime month) =>
        DateTime.TryParseExact(day, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out DateTime d)
        && d.Year == month.Year && d.Month == month.Month;

    public static int MonthDays(Project p, DateTime month) => p.CheckIns.Count(c => InMonth(c.Day, month));
    public static int MonthCount(IEnumerable<Project> projects, DateTime month) => projects.Sum(p => MonthDays(p, month));

    public static string Detail(Project p, DateTime month)
    {
        var parts = new List<string> { $"本月 {MonthDays(p, month)} 天", $"连续 {p.CheckInStreak} 天", $"一共 {p.CheckInCount} 天" };
        int total = p.TotalCheckInMinutes;
        if (total > 0)
            parts.Add("累计 " + (total < 60 ? $"{total} 分钟" : $"{total / 60} 小时{(total % 60 > 0 ? $" {total % 60} 分" : "")}"));
        return string.Join(" · ", parts);
    }

    public static readonly string[] WeekdayNames = { "周一", "周二", "周三", "周四", "周五", "周六", "周日" };

    /// <summary>编辑板的标题；exists 区分补打卡与修改已有的打卡。</summary>
    public static string EditorTitle(string day, bool exists)
    {
        // Today is checked first, so it never shows the "补打卡" catch-up title.
        if (day == LocalDays.Today) return exists ? "今天的打卡" : "今天打卡";
        string label = DateTime.TryParseExact(day, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out DateTime d)
            ? $"{d.Month}月{d.Day}日 {WeekdayNames[((int)d.DayOfWeek + 6) % 7]}" : day;
        return !exists ? "补打卡 · " + label : label + " 的打卡";
    }
}
