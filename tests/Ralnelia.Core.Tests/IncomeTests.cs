/*
 * Tests for the income page totals, where fees on items of projects using the Live preset count as
 * money earned and fees under the Course preset, or in course projects, count as money paid out. D
 * builds local 2026 dates and Fee adds an item with a fee and an optional one-day schedule.
 * IncomeSummary.Make reduces all projects to month-due, month-paid and outstanding figures for
 * each side plus per-project owing rows. SettleAll and SetPaid flip items paid; for course
 * packages SettleAll raises PackagePaid instead.
 */
using Ralnelia.Core.Model;
using Ralnelia.Core.Storage;

namespace Ralnelia.Core.Tests;

public class IncomeTests
{
    /// <summary>
    /// Builds an unspecified-kind date; hour lets a test place a time within the day.
    /// </summary>
    static DateTime D(int month, int day, double hour = 0) => new DateTime(2026, month, day).AddHours(hour);

    static Cue Fee(Project p, string title, double fee, DateTime? day = null)
    {
        var cue = TodayTests.Cue(p, title);
        cue.Fee = fee;
        // Without a day the item has no schedule, so its fee counts as outstanding but in no
        // month.
        if (day is { } d) cue.SetSchedule(d, d);
        return cue;
    }

    [Fact]
    public void IncomePage_OwedIncomeExpense_SettleAllAndPaidToggle()
    {
        using var lib = new TempLibrary();
        var repo = lib.Repo;
        var gigs = NewProject.Create(repo, "schedule", "巡演");
        repo.Update(gigs, p =>
        {
            p.SetVocabulary(Presets.Live);
            Fee(p, "北京", 3000, D(3, 10));
            Fee(p, "上海", 1500, D(3, 20)).Paid = true;
            Fee(p, "广州", 800);
            Fee(p, "上月", 500, D(2, 20));
        });
        var lessons = NewProject.Create(repo, "work", "陪练");
        repo.Update(lessons, p => { p.SetVocabulary(Presets.Course); Fee(p, "一", 200, D(3, 1)); });
        // The 28 days from 2 to 29 March contain four of each weekday, so four lessons at 150 give
        // 600 due this month; before 15 March two of them, on the 5th and 12th, have been taken.
        var course = CourseRules.CreateCourse("钢琴", repo.EnsureRoot("course"),
            new CourseSettings(CourseSettings.LocalDayToUtc(D(3, 2)), CourseSettings.LocalDayToUtc(D(3, 29)))
                { FeePerLesson = 150, Slots = [new CourseSlot { Weekday = 4 }] }, D(3, 15));
        course.ToggleColumn("fee");
        repo.Add(course);
        var hidden = NewProject.Create(repo, "work", "不计");
        // This project's fee column is never shown, so its 999 is expected to stay out of every
        // total.
        repo.Update(hidden, p => Fee(p, "没有费用列", 999));

        var all = repo.Projects;
        Assert.True(IncomeSummary.HasIncome(all) && IncomeSummary.HasExpense(all));
        var t = IncomeSummary.Make(all, D(3, 15));
        // Income worked: March due 3000 + 1500, paid 1500, outstanding 3000 + 800 + 500 across all
        // months.
        Assert.Equal((4500d, 1500d, 4300d), (t.MonthDue, t.MonthPaid, t.Outstanding));
        // Expense worked: due 200 + 600 = 800, nothing paid, outstanding 200 for the lesson plus
        // 300 for the two taken course lessons.
        Assert.Equal((800d, 0d, 500d), (t.PayMonthDue, t.PayMonthPaid, t.PayOutstanding));
        // The detail counts three unpaid items and totals every fee in the project, 5800.
        Assert.Equal([("巡演", 4300d, "3 条未收 · 演出费 ¥5,800")], t.Owing.Select(r => (r.Name, r.Owed, r.Detail)));
        Assert.Equal([("钢琴", 300d, "2 节上过未付"), ("陪练", 200d, "1 条未付 · 学费 ¥200")],
            t.Paying.Select(r => (r.Name, r.Owed, r.Detail)));

        // Settle all, then mark one back as unpaid.
        Assert.Equal(["北京", "广州", "上月"], IncomeSummary.OwedCues(repo.Get(gigs)!).Select(c => c.Title));
        // SettleAll returns true only when it changed something, so the repeat below returns
        // false.
        repo.Update(gigs, x => Assert.True(IncomeSummary.SettleAll(x)));
        Assert.Empty(IncomeSummary.Make(repo.Projects, D(3, 15)).Owing);
        repo.Update(gigs, x => Assert.False(IncomeSummary.SettleAll(x)));
        var bj = repo.Get(gigs)!.Items[0].Id;
        repo.Update(gigs, x => IncomeSummary.SetPaid(x, [bj], false));
        // Reopening from disk shows the single item marked unpaid again: 3000 outstanding.
        Assert.Equal(3000, IncomeSummary.Make(lib.Open().Projects, D(3, 15)).Outstanding);
    }

    [Fact]
    public void Package_CountsInItsStartMonth_SettleAllPaysItInFull()
    {
        var s = new CourseSettings(CourseSettings.LocalDayToUtc(D(3, 2)), CourseSettings.LocalDayToUtc(D(5, 29)))
            { IsPackage = true, PackageFee = 1000, PackagePaid = 400, Slots = [new CourseSlot()] };
        var p = CourseRules.CreateCourse("课包", ProjectType.CourseRootId, s, D(3, 15));
        p.ToggleColumn("fee");
        // A package's whole fee and paid part fall in the month the course starts; later months
        // show zero.
        Assert.Equal((1000d, 400d), IncomeSummary.MonthAmounts(p, D(3, 1), D(4, 1)));
        Assert.Equal((0d, 0d), IncomeSummary.MonthAmounts(p, D(4, 1), D(5, 1)));
        Assert.Equal("套餐 ¥1,000 · 已付 ¥400", Assert.Single(IncomeSummary.Make([p], D(3, 15)).Paying).Detail);
        // Package fees live on the settings, not on items, so there are no owed items.
        Assert.Empty(IncomeSummary.OwedCues(p));
        Assert.True(p.SettleAll());
        Assert.Equal((0d, 1000d), (IncomeSummary.Owed(p), p.CourseSettings()!.PackagePaid));
        Assert.False(p.SettleAll());
    }

    [Fact]
    public void HasIncomeOrExpense_EachSideOnlyItsOwnFees()
    {
        var pays = new Project("学琴", ProjectType.OtherId) { Vocabulary = Presets.Course };
        Assert.False(IncomeSummary.HasFees([pays]));
        Fee(pays, "一", 200);
        Assert.Equal((false, true, true), (IncomeSummary.HasIncome([pays]), IncomeSummary.HasExpense([pays]), IncomeSummary.HasFees([pays])));
        var earns = new Project("演出", ProjectType.OtherId) { Vocabulary = Presets.Live };
        Fee(earns, "一", 0);
        Assert.Equal((true, false), (IncomeSummary.HasIncome([earns]), IncomeSummary.HasExpense([earns])));
        earns.DeletedAt = DateTime.UtcNow;
        Assert.False(IncomeSummary.HasFees([earns]));
    }

    [Theory]
    [InlineData(3000, "¥3,000")]
    [InlineData(1234.5, "¥1,234.50")]
    [InlineData(0, "¥0")]
    public void Money_WholeOrTwoDecimals(double value, string text) => Assert.Equal(text, IncomeSummary.Money(value));
}
