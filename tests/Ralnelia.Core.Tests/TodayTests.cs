/*
 * Checks the Today page: Today.Queue sorts project rows into groups with reason texts,
 * PrimaryAction and BackAction with their texts drive pressing an item forward and stepping it
 * back, and Timeline, Upcoming, the conflict finders, DetailStatus and the small text helpers are
 * checked against times on the current local day. Projects are either created through a
 * TempLibrary repository and read back through Items, or built in memory and wrapped with Row,
 * which also sets their type. Cue and Row are shared with ScheduleTests.
 */
using Ralnelia.Core.Model;
using Ralnelia.Core.Storage;

namespace Ralnelia.Core.Tests;

public class TodayTests
{
    /// <summary>
    /// This is local midnight, read once, and every time in the class is an offset from it.
    /// </summary>
    static readonly DateTime Day = DateTime.Today;

    /// <summary>Adds an item as the grid does and hands it back for its dates.</summary>
    internal static Cue Cue(Project p, string title)
    {
        // AddCue returns only the id, so the item is looked up again to let the caller set its
        // dates.
        var id = p.AddCue(title);
        return p.Items.Single(c => c.Id == id);
    }

    [Fact]
    public void TodayPage_QueuePressUndoHabitsTimelineUpcomingRecords()
    {
        using var lib = new TempLibrary();
        var repo = lib.Repo;
        var now = Day.AddHours(10);
        var film = NewProject.Create(repo, "work", "片子", deadlineLocal: Day.AddDays(3));
        repo.Update(film, p => { p.AddCue("甲"); p.AddCue("乙"); });
        // A deadline two days back puts this project first in the queue, as overdue by 2 days.
        var late = NewProject.Create(repo, "work", "旧稿", deadlineLocal: Day.AddDays(-2));
        var show = NewProject.Create(repo, "schedule", "演出");
        repo.Update(show, p =>
        {
            // Running from 10:30 to 11:30 against a current time of 10:00, this item puts the
            // project in the Now group as starting in 30 minutes, and it is the only item on the
            // timeline.
            Cue(p, "彩排").SetTimedSchedule(Day.AddHours(10.5), Day.AddHours(11.5));
            // The date range of the 2nd to the 3rd and the single date of the 3rd share a day, so
            // Upcoming reports them as clashing, since dates overlap inclusively.
            Cue(p, "装台").SetSchedule(Day.AddDays(2), Day.AddDays(3));
            Cue(p, "走台").SetSchedule(Day.AddDays(3), Day.AddDays(3));
        });
        var habit = NewProject.Create(repo, "habit", "练琴");
        // The check-in is for yesterday only, so the habit is still unchecked today and stays in
        // the CheckIn group.
        repo.Update(habit, p => p.CheckIn(LocalDays.KeyOfLocal(Day.AddDays(-1))));

        var queue = Today.Queue(lib.Items(), now);
        // The expected order is Overdue, then Now, then Deadline, then CheckIn.
        Assert.Equal([(late, TodayGroup.Overdue, "项目已逾期 2 天"), (show, TodayGroup.Now, "30 分钟后开始"),
            (film, TodayGroup.Deadline, "项目 3 天后截止"), (habit, TodayGroup.CheckIn, "今天还没打卡")],
            queue.Select(e => (e.Item.Project.Id, e.Group, e.Reason)));

        // Press: the first open item goes one stage on; back steps it again.
        var row = lib.Items().Single(t => t.Project.Id == film);
        // The first open item of the film is the one to advance.
        var action = Today.PrimaryAction(row, now);
        Assert.Equal((TodayActionKind.Advance, "甲"), (action.Kind, action.Cue!.Title));
        Assert.Equal("甲 → 进行中", Today.ActionText(row, action, now));
        repo.Update(film, x => x.AdvanceCue(action.Cue.Id, row.Type), "推进");
        // BackAction is read from the stored project after the update, and it steps back the same
        // item that was just advanced.
        var back = Today.BackAction(repo.Get(film)!, now);
        Assert.Equal((TodayBackKind.Regress, action.Cue.Id), (back.Kind, back.Cue!.Id));
        Assert.Equal("甲 ← 未开始", Today.BackText(repo.Get(film)!, back, now));
        Assert.Equal(["甲 → 进行中"], Today.Records(repo.Projects, now).Select(r => r.Text));
        // Stepping back is done here by setting the stage index minus one, which is 1 − 1 = 0, so
        // no stage move is left from today to undo.
        repo.Update(film, x => x.SetCueStage(back.Cue.Id, x.StageIndex(x.Items[0]) - 1));
        Assert.Equal(0, repo.Get(film)!.StageIndex(repo.Get(film)!.Items[0]));
        Assert.Equal(TodayBackKind.None, Today.BackAction(repo.Get(film)!, now).Kind);

        // Habits: checked in, the row leaves the queue, shows in the records and can be unchecked.
        Assert.Equal([habit], Today.Habits(lib.Items()).Select(t => t.Project.Id));
        // CheckIn with no argument records today, which is the same day that
        // RemoveCheckIn(LocalDays.Today) clears below.
        repo.Update(habit, x => x.CheckIn());
        Assert.DoesNotContain(Today.Queue(lib.Items(), now), e => e.Item.Project.Id == habit);
        Assert.Contains(Today.Records(repo.Projects, now), r => r.Id == $"{habit}-checkin");
        Assert.Equal(TodayBackKind.Uncheck, Today.BackAction(repo.Get(habit)!, now).Kind);
        repo.Update(habit, x => x.RemoveCheckIn(LocalDays.Today));
        Assert.False(repo.Get(habit)!.CheckedToday);

        // Timeline: today's timed items of schedule projects.
        var line = Today.Timeline(lib.Items(), now);
        // Only the timed item appears on the timeline; the dated items go to Upcoming instead.
        Assert.Equal("彩排", Assert.Single(line).Cue.Title);
        Assert.Equal("30 分钟后", Today.TimelineState(line[0], now));

        // Upcoming: the two overlapping dates clash with each other.
        var upcoming = Today.Upcoming(lib.Items(), now);
        Assert.Equal(["装台", "走台"], upcoming.Select(u => u.Cue.Title));
        // Each upcoming entry lists the ids it clashes with; the test expects ConflictCount to be
        // 1 for this one clashing pair.
        Assert.Equal(upcoming[1].Cue.Id, Assert.Single(upcoming[0].ConflictIds));
        Assert.Equal(1, Today.ConflictCount(upcoming));
        Assert.StartsWith("后天 · 装台 · 日期 ", Today.UpcomingText(upcoming[0], now));
        Assert.EndsWith(" · 撞期", Today.UpcomingText(upcoming[0], now));
    }

    /// <summary>
    /// The passed project is changed: its TypeId is set to the feature's root type before the row
    /// is built.
    /// </summary>
    internal static TodayProject Row(Project p, string feature = "work")
    {
        p.TypeId = ProjectType.RootId(feature);
        var type = ProjectType.Root(feature);
        return new TodayProject(p, p.Feature(type), type);
    }

    /// <summary>
    /// Uses the Blank preset; throughout these tests, stage 2 is the stage that counts an item as
    /// done.
    /// </summary>
    static Project Blank(params string[] titles)
    {
        var p = new Project("项", ProjectType.OtherId) { Vocabulary = Presets.Blank };
        foreach (var t in titles) p.AddCue(t);
        return p;
    }

    [Fact]
    public void GroupOf_PriorityAndTexts()
    {
        var now = Day.AddHours(10);
        (TodayGroup, string)? Group(Action<Project> set)
        {
            // A fresh one-item project is built for each case, so no case carries over into the
            // next.
            var p = Blank("甲");
            set(p);
            return Today.GroupOf(Row(p), now);
        }
        // All items done comes before an overdue deadline.
        Assert.Equal((TodayGroup.Now, "所有事项都已完成 · 待标记完成"),
            Group(p => { p.Deadline = Day.AddDays(-3).ToUniversalTime(); p.SetCueStage(p.Items[0].Id, 2); }));
        Assert.Equal((TodayGroup.Overdue, "项目已逾期 3 天"), Group(p => p.Deadline = Day.AddDays(-3).ToUniversalTime()));
        // The item runs from 9:00 to 11:00 and the time is 10:00, so it is in progress until
        // 11:00.
        Assert.Equal((TodayGroup.Now, "进行中 · 到 11:00"),
            Group(p => p.Items[0].SetTimedSchedule(Day.AddHours(9), Day.AddHours(11))));
        Assert.Equal((TodayGroup.Later, "14:00 开始"),
            Group(p => p.Items[0].SetTimedSchedule(Day.AddHours(14), Day.AddHours(15))));
        Assert.Equal((TodayGroup.Deadline, "项目今天截止"), Group(p => p.Deadline = Day.ToUniversalTime()));
        Assert.Equal((TodayGroup.Now, "日期已过 2 天"), Group(p => p.Items[0].SetSchedule(Day.AddDays(-2), Day.AddDays(-2))));
        Assert.Equal((TodayGroup.Now, "有下一条"), Group(_ => { }));
        // A project marked done, or one with no items, gets no group at all.
        Assert.Null(Group(p => p.SetStatus("done")));
        Assert.Null(Group(p => p.Items.Clear()));
    }

    [Fact]
    public void Advance_ScheduleLastStepWaitsForTheEnd_CourseSkipsPastLessons()
    {
        var p = new Project("演出", ProjectType.OtherId) { Vocabulary = Presets.Schedule };
        var cue = Cue(p, "场");
        cue.SetTimedSchedule(Day.AddHours(19), Day.AddHours(21));
        p.SetCueStage(cue.Id, 1);
        var row = Row(p, "schedule");
        // The last step of a schedule item becomes possible only once its end has come: it is
        // refused at 20:00 and allowed at 21:00, the end itself.
        Assert.False(Today.CanAdvance(row, cue, Day.AddHours(20)));
        Assert.Equal(TodayAction.None, Today.PrimaryAction(row, Day.AddHours(20)));
        Assert.True(Today.CanAdvance(row, cue, Day.AddHours(21)));
        Assert.Equal(("场", "已结束 · 按下记为「已结束」"), Today.NextStep(p, Day.AddHours(22)));

        // A course lesson whose end has passed stops being current.
        p.Course = new System.Text.Json.Nodes.JsonObject();
        Cue(p, "下一节").SetTimedSchedule(Day.AddDays(1).AddHours(19), Day.AddDays(1).AddHours(20));
        Assert.Equal("下一节", Today.CurrentItem(p, Day.AddHours(22))!.Title);
        Assert.Equal("场", Today.CurrentItem(p, Day.AddHours(20))!.Title);
    }

    [Fact]
    public void BackAction_TakesTheLatestAdvancedToday_ElseTheCurrentItem()
    {
        var p = Blank("甲", "乙", "丙");
        var now = Day.AddHours(12);
        // The items are advanced at 11:00 today, 10:00 today and two days ago; the latest of
        // today's advances, 乙, is the one stepped back.
        p.SetCueStage(p.Items[1].Id, 1, Day.AddHours(11).ToUniversalTime());
        p.SetCueStage(p.Items[0].Id, 1, Day.AddHours(10).ToUniversalTime());
        p.SetCueStage(p.Items[2].Id, 1, Day.AddDays(-2).ToUniversalTime());
        Assert.Equal("乙", Today.BackAction(p, now).Cue!.Title);
        p.Items[0].StageDates.Clear();
        p.Items[1].StageDates.Clear();
        // With no stage dates from today left, BackAction falls back to the current item, the
        // first one.
        Assert.Equal("甲", Today.BackAction(p, now).Cue!.Title);
    }

    [Fact]
    public void Conflicts_DatesOverlapInclusive_TimesStrictly_SeriesNever()
    {
        var p = Blank("a", "b", "c", "d", "e");
        var series = Guid.NewGuid();
        p.Items[0].SetSchedule(Day.AddDays(1), Day.AddDays(2));
        p.Items[1].SetSchedule(Day.AddDays(2), Day.AddDays(2));
        // These two timed items only touch at 10:00, so they do not clash; times must overlap
        // strictly.
        p.Items[2].SetTimedSchedule(Day.AddDays(5).AddHours(9), Day.AddDays(5).AddHours(10));
        p.Items[3].SetTimedSchedule(Day.AddDays(5).AddHours(10), Day.AddDays(5).AddHours(11));
        p.Items[4].SetSchedule(Day.AddDays(1), Day.AddDays(1));
        // Items a and e share a day but belong to the same series, so they are not counted as a
        // clash; that leaves only a and b.
        p.Items[0].SeriesId = p.Items[4].SeriesId = series;
        var clash = Today.ScheduleConflicts(p);
        Assert.Equal(["b"], clash[p.Items[0].Id].Select(c => c.Title));
        Assert.Equal(["a"], clash[p.Items[1].Id].Select(c => c.Title));
        Assert.Equal(2, clash.Count);

        // Across projects only timed items count, and archived projects are left out.
        var q = Blank("x");
        // From 9:30 to 10:30 this item overlaps both c and d in the other project.
        q.Items[0].SetTimedSchedule(Day.AddDays(5).AddHours(9).AddMinutes(30), Day.AddDays(5).AddHours(10).AddMinutes(30));
        var cross = Today.CrossConflicts([Row(p), Row(q)]);
        Assert.Equal(["c", "d"], cross[q.Items[0].Id].Select(c => c.Title));
        q.ArchivedAt = DateTime.UtcNow;
        // With q archived, no clash across projects is left.
        Assert.Empty(Today.CrossConflicts([Row(p), Row(q)]));
    }

    [Theory]
    [InlineData(0, "今天")]
    [InlineData(1, "明天")]
    [InlineData(2, "后天")]
    public void DayName_NearDaysByName(int days, string name) =>
        Assert.Equal(name, Today.DayName(Day.AddDays(days).AddHours(23).ToUniversalTime(), Day.AddHours(1)));

    [Theory]
    [InlineData(59.9, "59 分钟")]
    [InlineData(90, "1.5 小时")]
    [InlineData(120, "2 小时")]
    public void Length_MinutesThenHours(double minutes, string text) =>
        Assert.Equal(text, Today.Length(TimeSpan.FromMinutes(minutes)));

    [Fact]
    public void DetailStatus_ArchivedDoneAllDoneAdvanceOrLesson()
    {
        var now = Day.AddHours(12);
        var p = Blank("甲");
        var status = DetailStatus.Of(Row(p), now)!;
        Assert.Equal(("下一条", "甲 · 未开始 → 进行中", DetailPrimary.Advance), (status.Label, status.Text, status.Primary));
        p.SetCueStage(p.Items[0].Id, 2);
        Assert.Equal((DetailPrimary.MarkDone, "所有事项都已完成"), (DetailStatus.Of(Row(p), now)!.Primary, DetailStatus.Of(Row(p), now)!.Text));
        p.SetStatus("done");
        // Once the project is done the offer is to archive it, and once archived the offer is to
        // restore it.
        Assert.Equal(DetailPrimary.Archive, DetailStatus.Of(Row(p), now)!.Primary);
        p.ArchivedAt = now.ToUniversalTime();
        Assert.Equal(DetailPrimary.Restore, DetailStatus.Of(Row(p), now)!.Primary);

        // The next lesson by time; one with no time at all offers to be recorded as held.
        var course = new Project("课", ProjectType.CourseRootId) { Vocabulary = Presets.Course, Course = [] };
        Cue(course, "课").SetTimedSchedule(Day.AddHours(14), Day.AddHours(15));
        Cue(course, "补");
        var lesson = DetailStatus.Of(Row(course, "course"), now)!;
        // The next lesson is at 14:00 and the time is 12:00, so no action is offered yet.
        Assert.Equal(("下一节", "今天 14:00 · 第 1 节", DetailPrimary.None), (lesson.Label, lesson.Text, lesson.Primary));
        course.SetCueStage(course.Items[0].Id, 1);
        lesson = DetailStatus.Of(Row(course, "course"), now)!;
        // With the first lesson past, the second has no time at all, so it is offered to be
        // recorded as held.
        Assert.Equal(("第 2 节", DetailPrimary.MarkDone, "记为已上课"), (lesson.Text, lesson.Primary, lesson.PrimaryTitle));
    }
}
