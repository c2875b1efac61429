/*
 * Tests for check-ins: days checked in, minutes logged per day, streaks, the month calendar and
 * detail text, and joining or leaving check-in mode. They also cover how a start date and deadline
 * set the target, and the check-in timer. The timer's state is saved to a file in the library
 * directory and reloaded between steps, the same way a restarted app would find it.
 */
using Ralnelia.Core.Model;
using Ralnelia.Core.Storage;

namespace Ralnelia.Core.Tests;

public class CheckInTests
{
    /// <summary>
    /// Builds the local day key for the day this many days before today.
    /// </summary>
    static string Ago(int days) => LocalDays.KeyOfLocal(DateTime.Today.AddDays(-days));

    [Fact]
    public void CheckInPage_CheckInMinutesStreakCalendarDetailAndTimer()
    {
        using var lib = new TempLibrary();
        var repo = lib.Repo;
        var habit = NewProject.Create(repo, "habit", "练琴", goalDays: 30);
        repo.Update(habit, p => p.CheckIn());
        repo.Update(habit, p => p.SetCheckIn(Ago(1), 30, " 音阶 "));
        repo.Update(habit, p => p.CheckIn(Ago(2)));
        repo.Update(habit, p => p.CheckIn(Ago(4)));
        repo.Update(habit, p => p.SetCheckIn("2020-02-29", 10, ""));
        var p = repo.Get(habit)!;
        // The days checked in are today, 1, 2 and 4 days ago, and 2020-02-29. The gap at 3 days
        // ago ends the streak at 3; the count is 5.
        Assert.Equal((3, 5, "inProgress"), (p.CheckInStreak, p.CheckInCount, p.Status));
        // The note " 音阶 " is stored trimmed.
        Assert.Equal("打卡：音阶 · 30 分钟", p.Log[0].Text);
        // With a 30-day goal, five days give a progress of 5/30.
        Assert.Equal(5 / 30.0, p.Progress, 6);

        // Minutes add up on the day; the same day checked in again stays one day.
        repo.Update(habit, x => x.AddCheckInMinutes(LocalDays.Today, 25));
        repo.Update(habit, x => x.AddCheckInMinutes(LocalDays.Today, 20));
        repo.Update(habit, x => x.CheckIn());
        p = lib.Open().Get(habit)!;
        // 25 + 20 gives 45 minutes, and the later CheckIn() neither adds a day nor resets the
        // minutes.
        Assert.Equal(45, p.CheckIns.Single(c => c.Day == LocalDays.Today).Minutes);
        // For February 2020 this month has one day, 2020-02-29. The minutes total 30 + 10 + 45 =
        // 85, shown as 1 hour 25 minutes.
        Assert.Equal("本月 1 天 · 连续 3 天 · 一共 5 天 · 累计 1 小时 25 分", CheckInBook.Detail(p, new DateTime(2020, 2, 1)));
        // MonthCount adds per project, so the same project passed twice counts 2.
        Assert.Equal(2, CheckInBook.MonthCount([p, p], new DateTime(2020, 2, 1)));

        var grid = CheckInBook.MonthGrid(new DateTime(2026, 3, 15));
        // The grid is six Monday-first weeks, 42 days. For March 2026 it starts on Monday 23
        // February and ends on Sunday 5 April.
        Assert.Equal((42, new DateTime(2026, 2, 23), new DateTime(2026, 4, 5)), (grid.Count, grid[0], grid[^1]));
        Assert.Equal([habit], CheckInBook.Projects(lib.Items()).Select(t => t.Project.Id));

        // The timer: start, pause, save, load, resume, finish into the day it started.
        var start = new DateTime(2026, 3, 9, 8, 0, 0, DateTimeKind.Utc);
        CheckInTimerState.Save(lib.Directory, CheckInTimerState.Started(habit, start).Paused(start.AddMinutes(20)));
        var loaded = CheckInTimerState.Load(lib.Directory)!;
        // Pausing after 20 minutes stores 1200 accumulated seconds, with the timer stopped.
        Assert.Equal((habit, false, 1200d), (loaded.ProjectId, loaded.IsRunning, loaded.Accumulated));
        CheckInTimerState.Save(lib.Directory, loaded.Resumed(start.AddHours(1)));
        loaded = CheckInTimerState.Load(lib.Directory)!;
        Assert.Equal(start.AddHours(1), loaded.RunningSince);
        // The hour spent paused is not counted: 20 minutes before the pause plus 25 after the
        // resume shows as "45:00".
        Assert.Equal("45:00", CheckInTimerState.Text(loaded.Elapsed(start.AddHours(1).AddMinutes(25))));
        var finish = loaded.Finished(start.AddHours(1).AddMinutes(25));
        // The minutes go to the local day the timer started. At 45 minutes, no confirmation is
        // needed.
        Assert.Equal((LocalDays.KeyOfLocal(start.ToLocalTime()), 45, false), (finish.Day, finish.Minutes, finish.NeedsConfirm));
        repo.Update(finish.ProjectId, x => x.AddCheckInMinutes(finish.Day, finish.Minutes));
        Assert.Equal(45, repo.Get(habit)!.CheckIns.Single(c => c.Day == finish.Day).Minutes);
        CheckInTimerState.Save(lib.Directory, null);
        // Saving null clears the timer, so nothing loads.
        Assert.Null(CheckInTimerState.Load(lib.Directory));
    }

    [Fact]
    public void JoinAndLeaveCheckIn_FillsToYesterday_AdvanceChecksIn_HabitsCannotLeave()
    {
        using var lib = new TempLibrary();
        var repo = lib.Repo;
        var id = NewProject.Create(repo, "work", "写歌");
        repo.Update(id, p => { p.AddCue("一"); p.JoinCheckIn(DateTime.Today.AddDays(-3), "total", 10, true, true); });
        var p = repo.Get(id)!;
        // Joining from three days ago fills auto days up to yesterday, not today.
        Assert.Equal([Ago(3), Ago(2), Ago(1)], p.CheckIns.Select(c => c.Day));
        Assert.All(p.CheckIns, c => Assert.True(c.Auto));
        // Three days against a target of 10 give a progress of 0.3.
        Assert.Equal((Project.ProgressSource.CheckIn, 0.3), (p.Source, p.Progress));
        var row = lib.Items().Single();
        Assert.True(p.IsInCheckIn(row.Type));
        Assert.Equal(TodayAction.CheckIn, Today.PrimaryAction(row, DateTime.Now));

        // Advancing an item checks in today when the project follows its items.
        repo.Update(id, x => x.AdvanceCue(x.Items[0].Id, row.Type));
        Assert.True(repo.Get(id)!.CheckedToday);

        repo.Update(id, x => x.LeaveCheckIn(row.Type));
        p = repo.Get(id)!;
        // Leaving keeps all four days (three filled plus the one from advancing) and puts the
        // progress mode back to "auto".
        Assert.Equal((false, "auto", 4), (p.IsInCheckIn(row.Type), p.ProgressMode, p.CheckIns.Count));

        var habit = NewProject.Create(repo, "habit", "跑步");
        var type = ProjectType.Root("habit");
        repo.Update(habit, x => { x.LeaveCheckIn(type); x.AddCue("十公里"); x.AdvanceCue(x.Items[0].Id, type); });
        Assert.True(repo.Get(habit)!.CheckInSettings.Enabled);
        // A habit stays in check-in after LeaveCheckIn. Advancing its item adds no day.
        Assert.Empty(repo.Get(habit)!.CheckIns);
    }

    [Fact]
    public void StartDate_DropsAutoDaysBefore_KeepsManualOnes_FillsThroughToday()
    {
        var p = new Project("日记", ProjectType.OtherId);
        p.JoinCheckIn(DateTime.Today.AddDays(-5), "daily", 21, false, false);
        p.SetCheckIn(Ago(6), null, "早一天");
        p.SetStartDate(DateTime.Today.AddDays(-2));
        // Auto days before the new start date are dropped, and the manual day six days back stays.
        // Auto days are filled from the start date through today.
        Assert.Equal([Ago(6), Ago(2), Ago(1), Ago(0)], p.CheckIns.Select(c => c.Day));
        Assert.Equal([false, true, true, true], p.CheckIns.Select(c => c.Auto));
    }

    [Fact]
    public void Target_DailyRunsStartToDeadline_ProgressCapsAtOne()
    {
        var p = new Project("练字", ProjectType.OtherId) { ProgressMode = "checkIn" };
        // Without a deadline there is no target, and the text asks for one.
        Assert.Null(p.CheckInTarget);
        Assert.Equal("已打卡 0 天 · 设截止日期后算进度", p.ProgressText);
        p.StartDate = DateTime.Today.AddDays(-1).ToUniversalTime();
        p.Deadline = DateTime.Today.AddDays(2).ToUniversalTime();
        // A daily target counts both ends: yesterday through two days ahead is 4 days.
        Assert.Equal(4, p.CheckInTarget);
        for (var i = 0; i < 6; i++) p.CheckIn(Ago(i));
        // Six days against a target of 4 caps progress at 1.
        Assert.Equal(1, p.Progress);
        p.CheckInSettings.Enabled = false;
        Assert.Equal(Project.ProgressSource.None, p.Source);
    }

    [Fact]
    public void Timer_UnderAMinuteGivesNoMinutes_LongRunsAsk_BadFileIsNoTimer()
    {
        var t = CheckInTimerState.Started(Guid.NewGuid(), new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        // Under a minute gives no minutes at all.
        Assert.Null(t.Finished(t.StartedAt.AddSeconds(59)).Minutes);
        // A run just over three hours asks for confirmation.
        Assert.True(t.Finished(t.StartedAt.AddHours(3).AddSeconds(1)).NeedsConfirm);
        // 90000 seconds is 25 hours: hours do not wrap at 24.
        Assert.Equal("25:00:00", CheckInTimerState.Text(90000));
        using var lib = new TempLibrary();
        File.WriteAllText(Path.Combine(lib.Directory, CheckInTimerState.FileName), "{\"projectID\": 5");
        // The timer file is truncated JSON, so it loads as no timer.
        Assert.Null(CheckInTimerState.Load(lib.Directory));
    }

    [Fact]
    public void EditorTitle_TodayBackfillOrEdit()
    {
        // The titles cover today, backfilling a past day not yet checked in, and editing a day
        // that has one. 2026-03-09 is a Monday.
        Assert.Equal("今天打卡", CheckInBook.EditorTitle(LocalDays.Today, false));
        Assert.Equal("补打卡 · 3月9日 周一", CheckInBook.EditorTitle("2026-03-09", false));
        Assert.Equal("3月9日 周一 的打卡", CheckInBook.EditorTitle("2026-03-09", true));
    }
}
