/*
 * Builds the status line for a project's detail page and a countdown to its deadline. Of checks
 * cases in a fixed order: archived, done, awaiting completion, non-default source (no line), no
 * current item, course, then advance or the plain next item. The first case that matches decides
 * the label, the text and the primary action.
 */
using Ralnelia.Core.Model;

namespace Ralnelia.Core.Model;

/// <summary>详情页的状态行。</summary>
public sealed record DetailStatus(string Label, string Text, string? Detail,
    bool Urgent, DetailPrimary Primary, string? PrimaryTitle, string? PrimaryHelp, Guid? CueId)
{
    /// <summary>详情页的状态行。返回 null 表示这个项目不显示状态行。</summary>
    public static DetailStatus? Of(TodayProject t, DateTime now)
    {
        var p = t.Project;
        // The archive date falls back to now when ArchivedAt is missing.
        if (p.IsArchived) return new("", $"已于 {Today.Local(p.ArchivedAt ?? now):M.d} 归档", null, false,
            DetailPrimary.Restore, "恢复", "放回进行中的项目", null);
        if (p.Status == "done") return new("", p.CompletedAt is { } c ? $"{Today.Local(c):M.d} 完成" : "已完成", null, false,
            DetailPrimary.Archive, "归档…", "收进已归档，可以随时恢复", null);
        if (Today.AwaitingDone(p)) return new("", p.Vocabulary.AllDoneText, null, false,
            DetailPrimary.MarkDone, "标记完成", "标为完成，可以撤销（Ctrl+Z）", null);
        if (p.Source != default) return null;
        if (Today.CurrentItem(p, now) is not { } current)  // 全部做完，或者还没有清单
            return new("", p.Items.Count == 0 ? "还没有" + p.Vocabulary.ItemName : "没有要做的了",
                null, false, DetailPrimary.None, null, null, null);

        // The next stage index is capped at the vocabulary's last index, so a cue at the final
        // stage shows that stage again.
        var nextStage = p.Vocabulary.Title(Math.Min(p.StageIndex(current) + 1, p.Vocabulary.LastIndex));
        if (p.Course != null)                              // 课程：这一节什么时候上，要不要记上
        {
            // FindIndex is zero-based, so adding one gives the lesson's number among the counted
            // items.
            var n = p.CountedItems.ToList().FindIndex(c => c.Id == current.Id) + 1;
            var when = (current.ScheduleStart is { } s ? Today.DayName(s, now) + " " + Today.Clock(s) : "")
                + $" · 第 {n} 节";
            var overdue = Today.Timed(current) is not ({ Start: { } st, End: { } end })
                || end <= now;                             // 没有准点时间就当作已经结束
            var last = p.Vocabulary.Title(p.Vocabulary.LastIndex);
            // With no scheduled start, when begins with " · 第 n 节", and TrimStart strips the
            // leading space and dot.
            return new("下一节", when.TrimStart(' ', '·'), null, false,
                overdue ? DetailPrimary.MarkDone : DetailPrimary.None,
                overdue ? "记为" + last : null,
                overdue ? "这一节记为" + last : null, current.Id);
        }
        var label = Today.ItemLabel(p, current, now);
        if (Today.CanAdvance(t, current, now))             // 能推进时显示推进
            return new("下一条", $"{label} · {Today.StageTitle(p, current)} → {nextStage}",
                null, Today.IsOverdue(p, now), DetailPrimary.Advance, "推进",
                label + " → " + nextStage, current.Id);
        // Only the first " · " segment of the next step's text is kept as the detail; with no next
        // step it stays null.
        var navStep = Today.NextStep(p, now, countdown: true)?.Item2;
        var detail = navStep?.Split(" · ").FirstOrDefault();
        return new("下一条", label, detail, false, DetailPrimary.None, null, null, current.Id);
    }

    /// <summary>截止时间离现在还有多久，写作"今天 / 明天 / N 天后 / 已逾期 N 天"，同时返回天数。<br/>
    /// 返回 null 表示不适用，或者还没有填截止时间。</summary>
    public static (string When, int Days)? DeadlineLeft(Project p, DateTime now)
    {
        if (!p.IsActive || Today.AwaitingDone(p) || p.Deadline is not { } dl) return null;
        var days = Today.Days(now, dl);
        // A deadline two days back gives days = -2 and "已逾期 2 天"; one three days ahead gives "3
        // 天后".
        var when = days < 0 ? $"已逾期 {-days} 天" : days switch
        {
            0 => "今天",
            1 => "明天",
            _ => $"{days} 天后"
        };
        return (when, days);
    }
}
