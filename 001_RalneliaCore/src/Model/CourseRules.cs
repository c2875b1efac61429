using System.Text.Json.Nodes;
using Ralnelia.Core.Json;

namespace Ralnelia.Core.Model;

/// <summary>Course-kind rules, plus project upkeep.</summary>
public static class CourseRules
{
    public static CourseSettings? CourseSettings(this Project p) => Model.CourseSettings.FromJson(p.Course);

    private static (DateTime Start, DateTime End)? Timed(Cue c) => Today.Timed(c);

    /// <summary>First scheduling: derive the term from existing lessons and
    /// skeleton-fill it in one pass.</summary>
    public static void StartCourseSettings(this Project p, DateTime? nowLocal = null)
    {
        var now = nowLocal ?? DateTime.Now;
        // A scheduled lesson in the past still counts — fill from the first one.
        var starts = p.Items.Select(c => c.ScheduleStart).OfType<DateTime>()
            .Select(d => d.ToLocalTime()).ToList();
        // With no scheduled lessons, the term starts today.
        var termStart = (starts.Count > 0 ? starts.Min() : now).Date;
        var termEnd = p.Deadline is { } d ? d.ToLocalTime().Date :
            starts.Count > 0 ? starts.Max().Date : termStart.AddDays(111);
        // A deadline that falls before the first lesson is clamped to a single-day term.
        if (termEnd < termStart) termEnd = termStart;
        var s = new CourseSettings(
            Model.CourseSettings.LocalDayToUtc(termStart),
            Model.CourseSettings.LocalDayToUtc(termEnd)) { IsTeacher = p.Vocabulary.IsFeeIncoming };
        // The first generation only fills from today on; past days are not generated.
        ApplyCourse(p, s, fillPast: false, nowLocal: now);
    }

    /// <summary>Starting a new course setup must not erase an already-created
    /// timetable when the generic vocabulary UI asks for one.</summary>
    public static bool CanStartCourseSettings(this Project p) =>
        p.Vocabulary.Kind == "course" && p.Course == null;

    /// <summary>Role renames the words the course reads: student ⇄ teacher.</summary>
    public static void ApplyCourseRole(StageVocabulary v, bool isTeacher)
    {
        v.PersonName = isTeacher ? "学生" : "老师";
        v.FeeName = isTeacher ? "课时费" : "学费";
        v.FeeIncoming = isTeacher;
    }

    /// <summary>Save timetable settings and regenerate the lessons from the slots.
    /// Done or past lessons keep their time; upcoming lessons follow the slots unless
    /// their time was edited away from the old slot. Unpaid lessons follow the
    /// course's person, place and fee. Upcoming lessons whose day fell out of every
    /// slot are removed, unless their time was edited.</summary>
    public static void ApplyCourse(this Project p, CourseSettings settings,
        bool fillPast = false, DateTime? nowLocal = null)
    {
        var now = nowLocal ?? DateTime.Now;
        var old = p.CourseSettings();
        var @new = settings.Clone();
        // Edits may only change the future — everything before today reads as the
        // results the student once got, whatever days the new slots mark as lessons.
        if (fillPast) @new.SettledUntil = now.ToUniversalTime();
        p.Course = @new.ToJson();
        // Switching roles rewrites the vocabulary — but not the stages (which lesson
        // "completed" is belongs to the class itself, not to its reading).
        if (old != null && old.IsTeacher != @new.IsTeacher)
            ApplyCourseRole(p.Vocabulary, @new.IsTeacher);

        var oldSlots = new Dictionary<Guid, CourseSlot>();
        foreach (var slot in old?.Slots ?? []) oldSlots.TryAdd(slot.Id, slot);
        var newSlots = new Dictionary<Guid, CourseSlot>();
        foreach (var slot in @new.Slots) newSlots.TryAdd(slot.Id, slot);
        var lessons = new List<Cue>();
        foreach (var cue in p.Items)
        {
            // Only cues tied to a slot id from the old or new settings are regenerated. Any other
            // cue, including one pointing at a slot that no longer exists anywhere, is kept as it
            // is.
            if (cue.SeriesId is not { } sid || (!oldSlots.ContainsKey(sid) && !newSlots.ContainsKey(sid)))
            {
                lessons.Add(cue); // unscheduled extras pass through untouched
                continue;
            }
            // A lesson with no readable day at all is kept where it is, like a past one.
            if (PastOrDone(cue) || SlotDay(cue) is not { } day)
            {
                // Past or done lessons keep their time; unpaid ones still follow the course.
                if (old != null && !cue.Cancelled) FollowCourse(cue);
                lessons.Add(cue);
                continue;
            }
            // A lesson counts as moved when its current time differs from what its old slot gives
            // for that day. A cue whose slot is only in the new settings is never treated as
            // moved, so it snaps to the new slot time.
            bool moved = oldSlots.TryGetValue(sid, out var os) &&
                !(Timed(cue) is { } t && t == os.Range(day));
            // The lesson's day no longer belongs to its slot, either because the slot is gone or
            // because the new term or slot dates exclude that day.
            if (!newSlots.TryGetValue(sid, out var ns) || !@new.IsLessonDay(day, ns))
            {
                // A lesson moved to its own time stays: on the slot that now runs at
                // that time, else released. The rest are removed.
                if (moved)
                {
                    var own = Timed(cue);
                    // The lesson is re-homed only onto a slot whose range on that day matches its
                    // edited time exactly and which runs on that day.
                    var home = own is { } o
                        ? @new.Slots.FirstOrDefault(x => x.Range(o.Start) == o && @new.IsLessonDay(o.Start, x))
                        : null;
                    if (home != null)
                    {
                        cue.SeriesId = home.Id;
                        cue.SlotDate = Model.CourseSettings.DayKey(own.Value.Start);
                    }
                    else { cue.SeriesId = null; cue.SlotDate = null; } // released, keeps its time
                    lessons.Add(cue);
                }
                continue;
            }
            cue.SlotDate = Model.CourseSettings.DayKey(day);
            if (!moved)
            {
                (DateTime a, DateTime b) = ns.Range(day);
                cue.SetTimedSchedule(a, b);
            }
            FollowCourse(cue);
            lessons.Add(cue);
        }

        // Skeleton: one instance per lesson day for days not already covered by
        // a slot lesson. Instances that have already ended are created as done.
        var existing = lessons.Select(c => Timed(c))
            .OfType<(DateTime Start, DateTime End)>().ToHashSet();
        foreach (var slot in @new.Slots)
        {
            var covered = lessons.Where(c => c.SeriesId == slot.Id)
                .Select(SlotDay).OfType<DateTime>().ToHashSet();
            foreach (var day in @new.Occurrences(slot, now))
            {
                // This day is already represented by a kept or moved lesson of this slot.
                if (covered.Contains(day.Date)) continue;
                var range = slot.Range(day);
                // Without fillPast only days from now on are filled.
                if (day < now && !fillPast) continue;
                if (existing.Contains(range)) continue; // a coincident non-slot lesson
                var cue = new Cue
                {
                    Title = p.Name, SeriesId = slot.Id,
                    SlotDate = Model.CourseSettings.DayKey(day),
                    Person = @new.Person, Place = @new.Place, Fee = @new.LessonFee, StartDate = null,
                };
                cue.SetTimedSchedule(range.From, range.To);
                // An instance generated after it has ended is created in the done stage. Its stage
                // date is the day it was held, not the current time.
                if (range.To <= now)
                {
                    cue.StageId = p.Vocabulary.DoneStage.Id;
                    cue.StageDates[JsonUtil.FormatGuid(p.Vocabulary.DoneStage.Id)] = day.ToUniversalTime();
                }
                lessons.Add(cue);
            }
        }
        p.Items = lessons.ToList();

        SortLessons(p);
        p.PlannedCount = null; p.Touch();

        // SlotDate takes precedence over the start time. A lesson moved to another day therefore
        // still covers its original slot day, and no second instance is generated for that day.
        static DateTime? SlotDay(Cue cue) =>
            (cue.SlotDate is { } key ? Model.CourseSettings.DayFromKey(key) : null)
            ?? cue.ScheduleStart?.ToLocalTime().Date;

        bool PastOrDone(Cue cue) =>
            p.IsDone(cue) || (cue.ScheduleStart is { } start && start.ToLocalTime() < now);

        void FollowCourse(Cue cue)
        {
            // Paid lessons keep the person, place and fee they were paid under.
            if (cue.Paid) return;
            // Only values still equal to the old course defaults are replaced, so per-lesson edits
            // survive. With no old settings, an empty person or place is filled in, and a fee of
            // null is replaced.
            if (cue.Person == (old?.Person ?? "")) cue.Person = @new.Person;
            if (cue.Place == (old?.Place ?? "")) cue.Place = @new.Place;
            if (cue.Fee == old?.LessonFee) cue.Fee = @new.LessonFee;
        }
    }

    /// <summary>Order by start time (unscheduled last) and number the lessons 1, 2, ….</summary>
    public static void SortLessons(Project p)
    {
        // Pairing each item with its index makes the sort stable. Lessons with equal start times
        // keep their previous order, and unscheduled ones go last.
        p.Items = p.Items.Select((c, i) => (c, i)).OrderBy(x => x.c.ScheduleStart ?? DateTime.MaxValue)
            .ThenBy(x => x.i).Select(x => x.c).ToList();
        // Only empty or purely numeric numbers are renumbered. A custom label such as "A3" is
        // kept.
        for (var i = 0; i < p.Items.Count; i++)
            if (p.Items[i].Number.Length == 0 || p.Items[i].Number.All(char.IsAsciiDigit))
                p.Items[i].Number = (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Appends one lesson (goes done when its end is in the past) and
    /// re-sorts by time so it lands in the right place.</summary>
    public static Guid? AddLesson(this Project p, DateTime startLocal, DateTime endLocal,
        DateTime? nowLocal = null)
    {
        var s = p.CourseSettings();
        if (s == null) return null;
        var now = nowLocal ?? DateTime.Now;
        var cue = new Cue
        {
            Title = p.Name, Person = s.Person, Place = s.Place,
            StartDate = null,
        };
        cue.SetTimedSchedule(startLocal, endLocal);
        // The fee is filled in only when the fee column is shown.
        if (p.Vocabulary.ShownColumns.Contains("fee")) cue.Fee = s.LessonFee;
        if (endLocal <= now)
        {
            cue.StageId = p.Vocabulary.DoneStage.Id;
            // A late-added done lesson is dated at its start, while generated instances use their
            // slot day.
            cue.StageDates[JsonUtil.FormatGuid(p.Vocabulary.DoneStage.Id)] = startLocal.ToUniversalTime();
            if (p.Status == "notStarted") p.Status = "inProgress";
        }
        p.Items.Add(cue);
        SortLessons(p);
        p.Touch();
        return cue.Id;
    }

    /// <summary>Next free slot for an added lesson — the next day a slot runs on,
    /// with no lesson yet — at that slot's time; the first slot (or a Monday 19:00
    /// slot) from tomorrow when no day ahead fits.</summary>
    public static (DateTime Start, DateTime End) SuggestedLessonRange(
        this Project p, DateTime? nowLocal = null)
    {
        var now = nowLocal ?? DateTime.Now;
        var key = Model.CourseSettings.DayKey(now);
        var slots = (p.CourseSettings()?.Slots ?? [])
            .Where(s => string.CompareOrdinal(s.Until ?? key, key) >= 0).ToList();
        // Any day that already has a counted lesson is skipped, whatever its time.
        var used = p.CountedItems.Where(c => c.ScheduleStart != null)
            .Select(c => c.ScheduleStart!.Value.ToLocalTime().Date).ToHashSet();
        // The search covers the 120 days starting tomorrow and never includes today.
        for (var i = 1; i <= 120; i++)
        {
            var day = now.Date.AddDays(i);
            if (used.Contains(day)) continue;
            if (slots.FirstOrDefault(s => s.Weekday == CourseSlot.WeekdayOf(day)) is { } slot)
                return slot.Range(day);
        }
        var fallback = slots.FirstOrDefault()
            ?? new CourseSlot { Weekday = 1, StartMinute = 19 * 60 };
        return fallback.Range(now.Date.AddDays(1)); // never sooner than tomorrow
    }

    /// <summary>Bank past lessons as finished: a timed lesson at its end time, an
    /// un-timed one at the end of its day.</summary>
    public static bool SettlePastLessons(this Project p, DateTime? nowUtc = null)
    {
        var s = p.CourseSettings();
        if (s == null) return false;
        var now = nowUtc ?? DateTime.UtcNow;
        var after = s.SettledUntil ?? DateTime.MinValue;
        var done = JsonUtil.FormatGuid(p.Vocabulary.DoneStage.Id);
        var changed = false;
        foreach (var cue in p.Items)
        {
            // Only lessons still in the first stage are settled. Cancelled lessons, and lessons
            // that were auto-settled before and then moved back by hand, are left alone.
            if (p.StageIndex(cue) != 0 || cue.Cancelled || cue.AutoSettled) continue;
            DateTime? at;
            if (!cue.ScheduleTimed)
                at = Today.DayRange(cue) is { } day
                    ? DateTime.SpecifyKind(day.Item2.AddDays(1), DateTimeKind.Local).ToUniversalTime()
                    : null;
            else
                at = cue.ScheduleEnd ?? cue.ScheduleStart;
            // A lesson is settled only if its end falls in the window (SettledUntil, now].
            // Anything at or before SettledUntil was already decided when the course was created.
            if (at is not { } u || u <= after || u > now) continue;
            cue.StageId = p.Vocabulary.DoneStage.Id;
            cue.StageDates[done] = u;
            cue.AutoSettled = true;
            changed = true;
        }
        if (!changed) return false;
        if (p.Status == "notStarted") p.Status = "inProgress";
        p.Touch();
        return true;
    }

    /// <summary>Daily keeper: bank past lessons as done (always) and repaint a
    /// still-running course's horizon, with nothing to press all day. Returns
    /// whether anything persistent changed.</summary>
    public static bool UpkeepCourse(this Project p, DateTime? nowLocal = null)
    {
        var s = p.CourseSettings();
        if (s == null || p.IsDeleted) return false;
        var now = nowLocal ?? DateTime.Now;
        // The items are serialized before and after so that a run which changes nothing reports
        // false and does not touch the project.
        var before = JsonUtil.Serialize(new JsonArray([.. p.Items.Select(c => (JsonNode)c.ToJson())]));
        // Reconcile what was already cut with the current settings first, then
        // settle the past.
        var project = p.Clone();
        // Ended courses are not regenerated. Only their past lessons are settled.
        if (s.IsOngoing) ApplyCourse(project, s, nowLocal: now);
        SettlePastLessons(project, now.ToUniversalTime());
        var after = JsonUtil.Serialize(new JsonArray([.. project.Items.Select(c => (JsonNode)c.ToJson())]));
        if (before == after) return false;
        p.Items = project.Items;
        p.Course = project.Course;
        p.Status = project.Status;
        p.PlannedCount = project.PlannedCount;
        p.Touch();
        return true;
    }

    // -------- course timetable editing (one-off lessons, end for good) --------

    /// <summary>Is this cue one of the course's current slot lessons? Editing one
    /// of those must not silently turn it into a one-off — the caller asks first.</summary>
    public static bool IsCourseLesson(this Project p, Cue cue)
    {
        if (p.CourseSettings() is not { } s || cue.SeriesId is not { } sid) return false;
        return s.Slots.Any(x => x.Id == sid);
    }

    /// <summary>One-off: a cancelled lesson stops counting and goes back to the
    /// first stage.</summary>
    public static void SetLessonCancelled(this Project p, Guid cueId, bool cancelled)
    {
        if (p.Items.FirstOrDefault(c => c.Id == cueId) is not { } cue) return;
        // The stage is reset while the lesson is still uncancelled.
        if (cancelled && p.StageIndex(cue) > 0) p.SetCueStage(cueId, 0);
        cue.Cancelled = cancelled;
        p.Touch();
    }

    /// <summary>End the course from this lesson on: the last valid day is the
    /// day before it, the weekly setup is frozen for bookkeeping, and nothing
    /// is regenerated afterwards.</summary>
    public static void EndCourse(this Project p, Guid cueId, DateTime? nowLocal = null)
    {
        if (p.CourseSettings() is not { } s) return;
        if (p.Items.FirstOrDefault(c => c.Id == cueId) is not { } cue) return;
        var day = (cue.SlotDate is { } key ? Model.CourseSettings.DayFromKey(key) : null)
            ?? cue.ScheduleStart?.ToLocalTime().Date;
        if (day is not { } d) return;
        // For example, ending from a lesson on the 10th gives a term end on the 9th. That value is
        // clamped so it never falls before the term start.
        var end = Model.CourseSettings.LocalDayToUtc(d.AddDays(-1)); // last valid day
        s.TermEnd = end > s.TermStart ? end : s.TermStart;
        // With a fixed span, the term no longer extends itself in upkeep.
        s.Span = "term"; // frozen at the term end
        ApplyCourse(p, s, nowLocal: nowLocal);
        // The deadline is set after regeneration, which has already removed upcoming lessons past
        // the new term end.
        p.Deadline = s.TermEnd;
    }

    /// <summary>Split this lesson's weekday slot in two at its day: a new slot
    /// takes this day and onward (same weekday and time, fresh id), the old one
    /// stops the day before, and the lesson itself is released onto the new slot
    /// — so a later time or weekday edit only touches this day and up, letting
    /// past lessons keep their old time and old slot.</summary>
    public static void SplitSlot(this Project p, Guid cueId, DateTime? nowLocal = null)
    {
        if (p.CourseSettings() is not { } s) return;
        if (p.Items.FirstOrDefault(c => c.Id == cueId) is not { } cue) return;
        if (Timed(cue) is not { } t || cue.SeriesId is not { } sid) return;
        var idx = s.Slots.FindIndex(x => x.Id == sid);
        if (idx < 0) return;
        var day = t.Start.Date;
        var release = (cue.SlotDate is { } key ? Model.CourseSettings.DayFromKey(key) : null) ?? day;
        // Taking the earlier of the two days means a lesson moved before its slot day still falls
        // inside the new slot's range.
        var from = release < day ? release : day; // the earlier of the two days
        var next = new CourseSlot
        {
            Weekday = CourseSlot.WeekdayOf(t.Start),
            StartMinute = t.Start.Hour * 60 + t.Start.Minute,
            DurationMinutes = Math.Max((int)(t.End - t.Start).TotalMinutes, 5),
            From = Model.CourseSettings.DayKey(from), Until = s.Slots[idx].Until,
        };
        // The old slot stops the day before the new one starts, so the two never overlap.
        s.Slots[idx].Until = Model.CourseSettings.DayKey(from.AddDays(-1));
        s.Slots.Add(next);
        // The cue is re-pointed before regeneration. Otherwise ApplyCourse would see its day drop
        // out of the old slot and remove it.
        cue.SeriesId = next.Id;
        cue.SlotDate = Model.CourseSettings.DayKey(day);
        ApplyCourse(p, s, nowLocal: nowLocal);
    }

    /// <summary>Creates a course project from its settings and fills its lessons.</summary>
    public static Project CreateCourse(string name, Guid typeId,
        CourseSettings settings, DateTime? nowLocal = null)
    {
        var now = nowLocal ?? DateTime.Now;
        var p = new Project(name.Trim().Length == 0 ? "课程名称" : name.Trim(), typeId)
        { Vocabulary = Presets.Course };
        if (!settings.IsOngoing) p.Deadline = settings.TermEnd;
        // A StartDate is recorded only when the term starts on a day other than today.
        if (settings.TermStart.ToLocalTime().Date != now.Date) p.StartDate = settings.TermStart;
        p.Vocabulary.Columns = [.. p.Vocabulary.ShownColumns.Where(c => c != "fee" && c != "paid")];
        p.Vocabulary.PersonName = "人员";
        p.ColorHex = "FFCC00";            // course cards are primary yellow
        // Creation fills the past as well. Lessons that have already ended come out done, and
        // SettledUntil is set to now.
        ApplyCourse(p, settings, fillPast: true, nowLocal: now);
        // A course with lessons already done starts in progress.
        if (p.DoneCount > 0) p.Status = "inProgress";
        return p;
    }

    /// <summary>Money still owed for a course's counted lessons: the fees of the
    /// done, unpaid ones.</summary>
    public static double CourseOwed(this Project p) =>
        p.CountedItems.Where(c => p.IsDone(c) && !c.Paid).Sum(c => c.Fee ?? 0);

    /// <summary>Package-aware fee totals for a course: (PackageFee,
    /// min(PackagePaid, PackageFee)) on the Package plan, null when PackageFee is
    /// missing; the plain fee totals otherwise.</summary>
    public static (double Fee, double Paid)? CourseFeeTotals(this Project p)
    {
        var s = p.CourseSettings();
        if (s == null) return p.FeeTotals;
        if (!s.IsPackage) return p.FeeTotals;
        if (s.PackageFee is not { } fee) return null;
        // The amount paid is capped at the package fee. For example, 1200 paid on a 1000 package
        // gives (1000, 1000), so nothing is owed and the result is never negative.
        return (fee, Math.Min(s.PackagePaid, fee));
    }

    /// <summary>A course's amount owed: null without course settings; on the
    /// Package plan the package fee minus what was paid; else the fees owed for
    /// done lessons, or null when fee totals are not available.</summary>
    public static double? CourseOwedNow(this Project p)
    {
        if (p.CourseSettings() is not { } s) return null;
        if (s.IsPackage)
            return CourseFeeTotals(p) is { } t ? t.Fee - t.Paid : null;
        // Without fee totals the plain plan reports null rather than 0.
        return p.FeeTotals is null ? null : p.CourseOwed();
    }
}
