/*
 * Tests for course projects, built by CourseRules.CreateCourse from CourseSettings. They cover the
 * lessons generated from weekly slots and how lessons are settled once held. They check renaming,
 * fees and what is owed, cancelling and ending a course, and reapplying changed settings.
 * Splitting a slot and starting settings from lessons already dated are covered too. The D helper
 * gives local times, and Starts turns each lesson's UTC start back into local time for comparison.
 */
using Ralnelia.Core.Model;
using Ralnelia.Core.Storage;

namespace Ralnelia.Core.Tests;

public class CourseTests
{
    /// <summary>
    /// The hour may be fractional, for example D(3, 4, 18.5) is 18:30 on March 4.
    /// </summary>
    static DateTime D(int month, int day, double hour = 0) => new DateTime(2026, month, day).AddHours(hour);

    /// <summary>Wednesdays 18:00–19:00 from Monday 2 March, 100 a lesson, with the teacher's name.</summary>
    static CourseSettings Weekly(string span = "ongoing") =>
        new(CourseSettings.LocalDayToUtc(D(3, 2)), CourseSettings.LocalDayToUtc(D(3, 29)))
        {
            // Weekday counts Sunday as 1, so 4 is Wednesday, as "周三" confirms further down.
            Span = span, Person = "王老师", FeePerLesson = 100,
            Slots = [new CourseSlot { Weekday = 4, StartMinute = 18 * 60 }],
        };

    static List<DateTime> Starts(Project p) => [.. p.Items.Select(c => c.ScheduleStart!.Value.ToLocalTime())];

    [Fact]
    public void Course_SettingsToLessons_AddUpkeepCancelEndAndFees()
    {
        using var lib = new TempLibrary();
        var repo = lib.Repo;
        // The name is trimmed. The course is created at noon on March 12, after two lessons have
        // already passed.
        var id = repo.Add(CourseRules.CreateCourse(" 钢琴 ", repo.EnsureRoot("course"), Weekly(), D(3, 12, 12)));
        var p = repo.Get(id)!;
        Assert.Equal(("钢琴", "inProgress", null), (p.Name, p.Status, p.Deadline));
        // The ongoing course gets 14 Wednesday lessons, March 4 through June 3, which runs past
        // the term end.
        Assert.Equal(14, p.Items.Count);
        Assert.Equal([D(3, 4, 18), D(3, 11, 18), D(3, 18, 18)], Starts(p)[..3]);
        // The lessons before creation, March 4 and 11, start out done; March 18 does not.
        Assert.Equal([true, true, false], p.Items.Take(3).Select(p.IsDone));
        Assert.All(p.Items, c => Assert.Equal(("王老师", 100d), (c.Person, c.Fee!.Value)));
        Assert.Equal("course", p.Feature(repo.Types.Single(t => t.Id == p.TypeId)));
        repo.Update(id, x => { x.Items[1].Title = "公开课"; x.Rename("钢琴课"); });
        // Renaming the project retitles the lessons with the default title. The lesson renamed by
        // hand keeps "公开课".
        Assert.Equal(["钢琴课", "公开课", "钢琴课"], repo.Get(id)!.Items.Take(3).Select(c => c.Title));

        // The lesson popup: paid, and the fee column shown, then a one-off lesson added.
        repo.Update(id, x => { x.ToggleColumn("fee"); x.ToggleColumn("paid"); x.SetPaid([x.Items[0].Id], true); });
        // Two done lessons at 100 each, one of them paid, leave 100 owed.
        Assert.Equal(100, repo.Get(id)!.CourseOwedNow());
        Guid? extra = null;
        repo.Update(id, x => extra = x.AddLesson(D(3, 14, 10), D(3, 14, 11), D(3, 19, 12)));
        p = repo.Get(id)!;
        var added = p.Items.Single(c => c.Id == extra);
        // The extra lesson on March 14 sorts between March 11 and 18, so it is numbered "3". It is
        // already past, so it is done, and it takes the usual fee.
        Assert.Equal(("3", true, 100d), (added.Number, p.IsDone(added), added.Fee!.Value));

        // Upkeep a week on: the lesson just held is settled, the horizon grows by a week.
        repo.Update(id, x => Assert.True(x.UpkeepCourse(D(3, 19, 12))));
        p = repo.Get(id)!;
        var held = p.Items.Single(c => c.ScheduleStart!.Value.ToLocalTime() == D(3, 18, 18));
        Assert.Equal((true, true), (p.IsDone(held), held.AutoSettled));
        // The last lesson moves from June 3 to June 10.
        Assert.Equal(D(6, 10, 18), Starts(p)[^1]);
        // Running upkeep again at the same time finds nothing to do.
        Assert.False(p.Clone().UpkeepCourse(D(3, 19, 12)));
        // The done lessons are March 4 (paid), 11, 14 and 18, so three unpaid at 100 make 300.
        Assert.Equal(300, p.CourseOwedNow());

        // Cancel the next lesson, then end the course from the one after the next.
        var next = p.Items.Single(c => c.ScheduleStart!.Value.ToLocalTime() == D(3, 25, 18));
        repo.Update(id, x => x.SetLessonCancelled(next.Id, true));
        var end = repo.Get(id)!.Items.Single(c => c.ScheduleStart!.Value.ToLocalTime() == D(4, 8, 18));
        repo.Update(id, x => x.EndCourse(end.Id, D(3, 19, 12)));
        p = lib.Open().Get(id)!;
        // Ending from April 8 removes that lesson and all later ones, and the rest are renumbered
        // 1 to 6 by date.
        Assert.Equal([D(3, 4, 18), D(3, 11, 18), D(3, 14, 10), D(3, 18, 18), D(3, 25, 18), D(4, 1, 18)], Starts(p));
        Assert.Equal(["1", "2", "3", "4", "5", "6"], p.Items.Select(c => c.Number));
        // The cancelled March 25 lesson is kept but not counted, so five of six count.
        Assert.Equal((false, 5), (p.CourseSettings()!.IsOngoing, p.CountedItems.Count()));
        // The deadline becomes April 7, the day before the lesson the course ended from.
        Assert.Equal(D(4, 7), p.Deadline!.Value.ToLocalTime());
        Assert.True(p.UpkeepCourse(D(4, 20, 12)));
        // Upkeep after April 1 settles the last remaining lesson.
        Assert.Equal((6, true), (p.Items.Count, p.IsDone(p.Items[^1])));
    }

    static Cue At(Project p, int month, int day) =>
        p.Items.Single(c => c.ScheduleStart!.Value.ToLocalTime().Date == D(month, day));

    [Fact]
    public void Settle_TimedAtItsEnd_DateOnlyOnceItsDayIsOver_NotBeforeSettledUntil()
    {
        var p = CourseRules.CreateCourse("课", ProjectType.CourseRootId, Weekly("term"), D(3, 2, 9));
        var dateOnly = TodayTests.Cue(p, "补课");
        dateOnly.SetSchedule(D(3, 10), D(3, 10));
        // At 18:30 the 18:00–19:00 lesson has not ended, so nothing is settled.
        Assert.False(p.SettlePastLessons(D(3, 4, 18.5).ToUniversalTime()));
        Assert.True(p.SettlePastLessons(D(3, 10, 12).ToUniversalTime()));
        // At noon on March 10 the timed lesson of March 4 is settled. The date-only lesson of
        // March 10 waits until its day is over.
        Assert.Equal((true, false), (p.IsDone(At(p, 3, 4)), p.IsDone(dateOnly)));
        Assert.True(p.SettlePastLessons(D(3, 11, 1).ToUniversalTime()));
        // It is settled just after midnight, and its done date is the start of March 11.
        Assert.Equal(D(3, 11).ToUniversalTime(), dateOnly.DateOf(p.Vocabulary.DoneStage.Id));

        // A settled lesson put back by hand stays back.
        p.SetCueStage(At(p, 3, 4).Id, 0);
        Assert.False(p.SettlePastLessons(D(3, 11, 2).ToUniversalTime()));

        // Lessons up to the course's creation are decided then, not settled later.
        var q = CourseRules.CreateCourse("课", ProjectType.CourseRootId, Weekly("term"), D(3, 12, 12));
        q.SetCueStage(At(q, 3, 11).Id, 0);
        // This course was created on March 12, so the March 11 lesson was decided at creation.
        // Reset by hand, it is not settled again.
        Assert.False(q.SettlePastLessons(D(3, 12, 13).ToUniversalTime()));
    }

    [Fact]
    public void ApplyCourse_UpcomingFollowTheSlot_PastAndMovedKeepTheirTime_PaidKeepTheirTerms()
    {
        var p = CourseRules.CreateCourse("课", ProjectType.CourseRootId, Weekly("term"), D(3, 12, 12));
        p.SetPaid([At(p, 3, 4).Id], true);
        At(p, 3, 18).SetTimedSchedule(D(3, 18, 19), D(3, 18, 20));
        var s = p.CourseSettings()!;
        s.Slots[0].StartMinute = 17 * 60;
        s.Person = "李老师";
        s.FeePerLesson = 120;
        s.IsTeacher = true;
        p.ApplyCourse(s, nowLocal: D(3, 12, 12));
        // Upcoming March 25 follows the new 17:00 slot. Past lessons keep their time, and so does
        // March 18, which was moved by hand.
        Assert.Equal([D(3, 4, 18), D(3, 11, 18), D(3, 18, 19), D(3, 25, 17)], Starts(p));
        Assert.Equal([("王老师", 100d), ("李老师", 120d), ("李老师", 120d), ("李老师", 120d)],
            p.Items.Select(c => (c.Person, c.Fee!.Value)));
        // With IsTeacher set, the vocabulary switches to a student, a lesson fee and money coming
        // in.
        Assert.Equal(("学生", "课时费", true), (p.Vocabulary.PersonName, p.Vocabulary.FeeName, p.Vocabulary.IsFeeIncoming));

        // A slot dropped takes its upcoming lessons with it, except the one moved to its own time.
        s.Slots = [new CourseSlot { Weekday = 6, StartMinute = 9 * 60 }];
        p.ApplyCourse(s, nowLocal: D(3, 12, 12));
        // Replacing the Wednesday slot with Friday 9:00 drops the upcoming Wednesday, March 25,
        // and adds Fridays March 13, 20 and 27. The past lessons and the hand-moved March 18 stay.
        Assert.Equal([D(3, 4, 18), D(3, 11, 18), D(3, 13, 9), D(3, 18, 19), D(3, 20, 9), D(3, 27, 9)], Starts(p));
        // The moved lesson is detached from any series.
        Assert.Null(At(p, 3, 18).SeriesId);
    }

    [Fact]
    public void SplitSlot_FromThisLessonOnEveryWeekAtItsNewTime_EarlierOnesStay()
    {
        var p = CourseRules.CreateCourse("课", ProjectType.CourseRootId, Weekly("term"), D(3, 2, 9));
        var moved = At(p, 3, 18);
        moved.SetTimedSchedule(D(3, 19, 19), D(3, 19, 20));
        Assert.True(p.IsCourseLesson(moved));
        p.SplitSlot(moved.Id, D(3, 2, 9));
        // The lesson moved to Thursday 19:00 becomes the first of a new Thursday series; the term
        // ends on March 29, so the last is March 26.
        Assert.Equal([D(3, 4, 18), D(3, 11, 18), D(3, 19, 19), D(3, 26, 19)], Starts(p));
        var slots = p.CourseSettings()!.Slots;
        // The old Wednesday slot now runs until March 17, and the new Thursday slot runs from
        // March 18, the moved lesson's original date.
        Assert.Equal([(4, null, "2026-03-17"), (5, "2026-03-18", null)], slots.Select(x => (x.Weekday, x.From, x.Until)));
        Assert.Equal(slots[1].Id, p.Items[2].SeriesId);
    }

    [Fact]
    public void Occurrences_SkipBreaksAndDaysOutsideTheSlot_WeeksCountFromMonday()
    {
        var s = Weekly("term");
        s.Slots[0].From = "2026-03-10";
        s.Breaks = [new CourseBreak { Start = CourseSettings.LocalDayToUtc(D(3, 18)), End = CourseSettings.LocalDayToUtc(D(3, 18)) }];
        // The slot's From date drops March 4, and the one-day break drops March 18.
        Assert.Equal([D(3, 11, 18), D(3, 25, 18)], s.Occurrences(s.Slots[0], D(3, 1)));
        // The term March 2–29 spans 4 Monday-started weeks; March 18 falls in week 3 and March 1,
        // before the term, has none.
        Assert.Equal((4, 3, null), (s.WeekCount, s.Week(D(3, 18)), s.Week(D(3, 1))));
        Assert.Equal(("周三", "18:00–19:00", "3.10 起"), (s.Slots[0].WeekdayName, s.Slots[0].TimeText, s.Slots[0].SpanText));
    }

    [Fact]
    public void StartCourseByTerm_TermFromTheLessonsAlreadyDated()
    {
        var p = new Project("网课", ProjectType.CourseRootId) { Vocabulary = Presets.Course };
        TodayTests.Cue(p, "一").SetTimedSchedule(D(3, 3, 20), D(3, 3, 21));
        TodayTests.Cue(p, "二").SetTimedSchedule(D(4, 7, 20), D(4, 7, 21));
        Assert.True(p.CanStartCourseSettings());
        p.StartCourseSettings(D(3, 20));
        var s = p.CourseSettings()!;
        // The term is taken from the first and last dated lessons, and settings cannot be started
        // twice.
        Assert.Equal((D(3, 3), D(4, 7), false), (s.TermStart.ToLocalTime(), s.TermEnd.ToLocalTime(), p.CanStartCourseSettings()));
        // Starting settings adds no lessons.
        Assert.Equal(2, p.Items.Count);
    }

    [Theory]
    [InlineData(300, 700, 300)]
    [InlineData(1200, 0, 1000)]
    public void Package_OwesTheRest_PaidCappedAtTheFee(double paid, double owed, double shownPaid)
    {
        var s = Weekly("term");
        s.IsPackage = true;
        s.PackageFee = 1000;
        s.PackagePaid = paid;
        var p = CourseRules.CreateCourse("课", ProjectType.CourseRootId, s, D(3, 20));
        // A package of 1000 with 300 paid owes 700. Paid 1200 owes nothing, and the paid total
        // shown is capped at 1000.
        Assert.Equal(owed, p.CourseOwedNow());
        Assert.Equal((1000, shownPaid), p.CourseFeeTotals());
        // In a package no lesson has its own fee.
        Assert.All(p.Items, c => Assert.Null(c.Fee));
    }
}
