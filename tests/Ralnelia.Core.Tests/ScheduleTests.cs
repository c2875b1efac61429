/*
 * Checks the schedule calendar: ScheduleCalendar.Collect turns project rows into events keyed by
 * local day, Lanes and Blocks lay the same rows out for the month and week views, and
 * LessonClashes sets course lessons against timed items. Each test builds projects in a
 * TempLibrary repository or in memory, turns them into TodayProject rows with TempLibrary.Items or
 * TodayTests.Row, and then checks the layouts. Every date comes from D, so days and hours are
 * fixed local times in March 2026.
 */
using Ralnelia.Core.Model;
using Ralnelia.Core.Storage;

namespace Ralnelia.Core.Tests;

public class ScheduleTests
{
    /// <summary>
    /// D(10, 19.5) is 10 March 2026 at 19:30 local time, and the tests use the same values as keys
    /// into the day dictionaries that the calendar returns.
    /// </summary>
    static DateTime D(int day, double hour = 0) => new DateTime(2026, 3, day).AddHours(hour);

    [Fact]
    public void SchedulePage_MonthEventsLanesWeekBlocksAndLessonClashes()
    {
        using var lib = new TempLibrary();
        var repo = lib.Repo;
        // The deadline on the 20th should be that day's only event, of kind Deadline.
        var film = NewProject.Create(repo, "work", "片子", deadlineLocal: D(20));
        repo.Update(film, p =>
        {
            // This dated item runs three days, so its first and last days are labelled day 1/3 and
            // 3/3, and in the month lanes it is joined across the 3rd to the 5th.
            TodayTests.Cue(p, "混音").SetSchedule(D(3), D(5));
            var done = TodayTests.Cue(p, "粗剪");
            // Moving the item to the vocabulary's last stage, stamped at noon on the 6th, makes it
            // show on the 6th as a done event.
            p.SetCueStage(done.Id, p.Vocabulary.LastIndex, D(6, 12).ToUniversalTime());
        });
        var show = NewProject.Create(repo, "schedule", "演出");
        repo.Update(show, p =>
        {
            // The two timed shows overlap from 20:00 to 21:00 on the 10th, so the day counts as
            // busy with 2, each gets its own lane, and both week blocks are marked as a conflict.
            TodayTests.Cue(p, "首演").SetTimedSchedule(D(10, 19), D(10, 21));
            TodayTests.Cue(p, "加场").SetTimedSchedule(D(10, 20), D(10, 22));
        });
        // Runs from the 9th to the 15th with one weekly slot at 19 * 60 + 30 = 1170 minutes, which
        // is 19:30; the test expects that lesson to fall on the 10th, in the middle of the shows.
        var settings = new CourseSettings(CourseSettings.LocalDayToUtc(D(9)), CourseSettings.LocalDayToUtc(D(15)))
            { Slots = [new CourseSlot { Weekday = 3, StartMinute = 19 * 60 + 30 }] };
        var course = repo.Add(CourseRules.CreateCourse("钢琴", repo.EnsureRoot("course"), settings, D(1)));
        // A work project with no dates stays out of the events until it joins the schedule.
        var hidden = NewProject.Create(repo, "work", "私事");

        var items = lib.Items();
        // D(1) serves as the current time for Collect.
        var events = ScheduleCalendar.Collect(items, D(1));
        Assert.Equal(("截止", CalendarEventKind.Deadline), (events[D(20)].Single().Title, events[D(20)].Single().Kind));
        Assert.Equal(["混音  3.3–3.5 · 第 1/3 天", "混音  3.3–3.5 · 第 3/3 天"],
            new[] { D(3), D(5) }.Select(d => events[d].Single().CueLabel));
        Assert.Equal(("已完成", "2  粗剪"), (events[D(6)].Single().Title, events[D(6)].Single().CueLabel));
        Assert.Equal(2, ScheduleCalendar.Busy(events[D(10)]));
        Assert.Equal(["日期"], ScheduleCalendar.Groups(events[D(10)]).Select(g => g.Title));
        // Course projects give no month events, but they still feed LessonClashes.
        Assert.DoesNotContain(events.Values.SelectMany(l => l), e => e.ProjectId == course);

        // Lanes: the three-day item holds the first lane, joined across its days.
        var lanes = ScheduleCalendar.Lanes(items, CheckInBook.MonthGrid(D(1)));
        // The first day joins only to the right, the middle day joins both ways, and the last day
        // joins only to the left.
        Assert.Equal([(false, true), (true, true), (true, false)],
            new[] { D(3), D(4), D(5) }.Select(d => (lanes[d][0].JoinLeft, lanes[d][0].JoinRight)));
        Assert.Equal("混音", lanes[D(4)][0].Name);
        // Timed items carry their start time in front of the name and take lanes in start order.
        Assert.Equal(["19:00 首演", "20:00 加场"], lanes[D(10)].Select(l => l!.Name));

        // Week: the two shows overlap, so they share the day's width and both clash.
        var blocks = ScheduleCalendar.Blocks(items, ScheduleCalendar.WeekStart(D(12)))[D(10)];
        Assert.Equal([(0, 2, true), (1, 2, true)], blocks.Select(b => (b.Column, b.Columns, b.Conflict)));
        // WeekStart of the 12th gives Monday the 9th, so the week runs to Sunday the 15th.
        Assert.Equal("3月9日–15日", ScheduleCalendar.WeekTitle(ScheduleCalendar.WeekStart(D(12))));

        // The lesson at 19:30 clashes with the shows that evening.
        var clash = ScheduleCalendar.LessonClashes(items);
        Assert.Equal(course, Assert.Single(clash[D(10)]).Project.Id);

        // Join and leave the schedule: a hidden project shows once it joins; leaving clears its dates.
        Assert.DoesNotContain(events.Values.SelectMany(l => l), e => e.ProjectId == hidden);
        // Joining on the 11th makes the project visible, and the item dated the 10th then shows up
        // as well.
        repo.Update(hidden, p => { p.JoinSchedule(D(11).ToUniversalTime()); TodayTests.Cue(p, "看牙").SetSchedule(D(10), D(10)); });
        // The events must be collected again, because the earlier dictionary was built before the
        // join.
        events = ScheduleCalendar.Collect(lib.Items(), D(1));
        Assert.Equal([hidden, hidden], new[] { D(10), D(11) }.Select(d => events[d].Last().ProjectId));
        var type = ProjectType.Root("work");
        repo.Update(hidden, p => p.LeaveSchedule(type));
        var left = repo.Get(hidden)!;
        // LeaveSchedule on a work project hides it again and clears both its deadline and its item
        // dates.
        Assert.Equal((true, null, null), (left.HiddenFromCalendar, left.Deadline, left.Items[0].ScheduleStart));
        repo.Update(show, p => p.LeaveSchedule(ProjectType.Root("schedule")));
        // For a project of the schedule type, leaving does not hide it.
        Assert.False(repo.Get(show)!.HiddenFromCalendar);
    }

    /// <summary>
    /// The block has an empty id and empty texts; these tests use only its times on the 10th.
    /// </summary>
    static WeekBlock Block(double from, double to) => new(Guid.Empty, "", "", "", D(10, from), D(10, to), false);

    [Fact]
    public void Packed_BackToBackShareALane_EachClusterHasItsOwnWidth()
    {
        var packed = ScheduleCalendar.Packed([Block(13, 14), Block(9, 12), Block(9, 10), Block(10, 11)]);
        // The expected pairs fit a start order with the longer 9:00 block first: 9–12 takes lane
        // 0, 9–10 takes lane 1, 10–11 reuses lane 1 because it starts as 9–10 ends, and 13–14
        // stands alone with width 1.
        Assert.Equal([(0, 2), (1, 2), (1, 2), (0, 1)], packed.Select(b => (b.Column, b.Columns)));
        // Blocks from 7:30 to 23:00 widen the range to 6–24, and with no blocks the range falls
        // back to 8–22.
        Assert.Equal((6, 24), ScheduleCalendar.HourRange(new() { [D(10)] = [Block(7.5, 9), Block(20, 23)] }));
        Assert.Equal((8, 22), ScheduleCalendar.HourRange([]));
    }

    [Fact]
    public void Blocks_SplitAtMidnight_WeekBoundsHalfOpen()
    {
        var p = new Project("夜班", ProjectType.OtherId);
        // Crossing midnight splits the item into a block from 22:00 to midnight on the 10th and
        // another from midnight to 02:00 on the 11th.
        TodayTests.Cue(p, "跨夜").SetTimedSchedule(D(10, 22), D(11, 2));
        // This item ends exactly at midnight on the 9th, the week start, so it gives no block: the
        // bounds are half-open.
        TodayTests.Cue(p, "上周").SetTimedSchedule(D(8, 22), D(9));
        var blocks = ScheduleCalendar.Blocks([TodayTests.Row(p)], D(9));
        Assert.Equal([D(10), D(11)], blocks.Keys.Order());
        Assert.Equal((D(10, 22), D(11)), (blocks[D(10)][0].Start, blocks[D(10)][0].End));
        Assert.Equal((D(11), D(11, 2)), (blocks[D(11)][0].Start, blocks[D(11)][0].End));
    }

    [Fact]
    public void Collect_OverdueDeadlineRed_ArchivedKeepsOnlyDoneItems_DeletedNothing()
    {
        var p = new Project("旧片", ProjectType.OtherId) { Vocabulary = Presets.Blank };
        // The joined date, the 5th, is before the current time of the 8th, so the deadline event
        // is marked overdue and coloured red.
        p.JoinSchedule(D(5).ToUniversalTime());
        var cue = TodayTests.Cue(p, "甲");
        cue.SetSchedule(D(4), D(4));
        p.SetCueStage(cue.Id, 2, D(6, 9).ToUniversalTime());
        TodayTests.Cue(p, "乙").SetSchedule(D(4), D(4));
        var events = ScheduleCalendar.Collect([TodayTests.Row(p)], D(8));
        Assert.Equal(("FF3B30", true), (events[D(5)][0].ColorHex, events[D(5)][0].Overdue));
        Assert.Equal(2, ScheduleCalendar.Busy(events[D(4)].Concat(events[D(4)])));
        p.ArchivedAt = DateTime.UtcNow;
        // Once the project is archived, only the done item's date, the 6th, remains; the deadline
        // and the open item drop out.
        Assert.Equal([D(6)], ScheduleCalendar.Collect([TodayTests.Row(p)], D(8)).Keys);
        p.DeletedAt = DateTime.UtcNow;
        // Once the project is deleted, nothing is collected at all.
        Assert.Empty(ScheduleCalendar.Collect([TodayTests.Row(p)], D(8)));
    }
}
