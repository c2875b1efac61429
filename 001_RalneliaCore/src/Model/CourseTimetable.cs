using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Ralnelia.Core.Json;

namespace Ralnelia.Core.Model;

/// <summary>
/// A recurring weekly time slot. 1 = Sunday … 7 = Saturday;
/// <see cref="StartMinute"/> counts minutes from local midnight.
/// </summary>
public sealed class CourseSlot
{
    /// <summary>
    /// Indexed by Weekday - 1, so index 0 is Sunday, matching DayOfWeek.
    /// </summary>
    public static readonly string[] WeekdayNames = ["日","一","二","三","四","五","六"];
    public static readonly string[] WeekdayFullNames = ["周日","周一","周二","周三","周四","周五","周六"];
    /// <summary>Monday-first display order, as weekday numbers (1 = Sun … 7 = Sat).</summary>
    public static readonly int[] WeekdayOrder = [2, 3, 4, 5, 6, 7, 1];
    /// <summary>
    /// Keys read into properties; FromJson strips them from Extra so ToJson writes them once, from
    /// the typed values.
    /// </summary>
    private static readonly string[] Known = ["id","weekday","startMinute","durationMinutes","from","until"];

    public Guid Id { get; set; } = JsonUtil.NewId();
    /// <summary>
    /// New slots default to Tuesday (3), while FromJson falls back to Monday (2) when "weekday" is
    /// missing.
    /// </summary>
    public int Weekday { get; set; } = 3;
    /// <summary>
    /// 18 * 60 = 1080, i.e. 18:00.
    /// </summary>
    public int StartMinute { get; set; } = 18 * 60;
    public int DurationMinutes { get; set; } = 60;

    // The slot's own validity span.
    // "yyyy-MM-dd" in local time; null = open-ended.
    public string? From { get; set; }
    /// <summary>
    /// Compared as strings in Covers, which orders correctly only because the format is fixed-width
    /// "yyyy-MM-dd".
    /// </summary>
    public string? Until { get; set; }

    /// <summary>
    /// Unrecognised JSON keys, kept so a save round-trip does not drop them.
    /// </summary>
    public JsonObject Extra { get; private set; } = new();

    /// <summary>Local calendar weekday (1 = Sun … 7 = Sat).</summary>
    public static int WeekdayOf(DateTime day) => (int)day.DayOfWeek + 1;

    /// <summary>
    /// Clamped so an out-of-range Weekday set in code cannot index outside the array.
    /// </summary>
    public string WeekdayName => WeekdayFullNames[Math.Clamp(Weekday, 1, 7) - 1];
    /// <summary>
    /// Both bounds are inclusive: a day equal to From or Until is covered.
    /// </summary>
    public bool Covers(DateTime day)
    {
        var key = CourseSettings.DayKey(day);
        if (From != null && string.CompareOrdinal(key, From) < 0) return false;
        if (Until != null && string.CompareOrdinal(key, Until) > 0) return false;
        return true;
    }
    /// <summary>
    /// Kind is forced to Local so the wall-clock start is not read as UTC later.
    /// </summary>
    public DateTime Start(DateTime day) =>
        DateTime.SpecifyKind(day.Date.AddMinutes(StartMinute), DateTimeKind.Local);
    public (DateTime From, DateTime To) Range(DateTime day) =>
        (Start(day), Start(day).AddMinutes(DurationMinutes));

    public string TimeText
    {
        get
        {
            // Wraps past midnight: start 1380 with 120 minutes shows "23:00–1:00".
            static string Clock(int minute) => $"{(minute / 60) % 24}:{minute % 60:00}";
            return Clock(StartMinute) + "–" + Clock(StartMinute + DurationMinutes);
        }
    }

    internal static string? ShortDay(string? key)
    {
        var day = CourseSettings.DayFromKey(key);
        // Month is unpadded, day padded: 2025-03-07 shows "3.07".
        return day == null ? null : $"{day.Value.Month}.{day.Value.Day:00}";
    }

    public string? SpanText
    {
        get
        {
            var (a, b) = (ShortDay(From), ShortDay(Until));
            // The last arm is (null, not null), an open start with an end.
            return (a, b) switch
            {
                (null, null) => null,
                (not null, not null) => $"{a}–{b}",
                (not null, null) => a + " 起",
                _ => "到 " + b,
            };
        }
    }

    public static CourseSlot? FromJson(JsonObject o)
    {
        // Clamps keep loaded values in range: start within one day (0–1439), duration 5 minutes to
        // 24 hours.
        var s = new CourseSlot
        {
            Id = JsonUtil.GetGuid(o, "id") ?? JsonUtil.NewId(),
            Weekday = Math.Clamp(JsonUtil.GetInt(o, "weekday") ?? 2, 1, 7),
            StartMinute = Math.Clamp(JsonUtil.GetInt(o, "startMinute") ?? 18 * 60, 0, 24 * 60 - 1),
            DurationMinutes = Math.Clamp(JsonUtil.GetInt(o, "durationMinutes") ?? 60, 5, 24 * 60),
            From = JsonUtil.GetString(o, "from"),
            Until = JsonUtil.GetString(o, "until"),
        };
        // Clone first, then remove known keys, so Extra holds only the unrecognised ones.
        s.Extra = JsonUtil.CloneObject(o);
        foreach (var k in Known) s.Extra.Remove(k);
        return s;
    }

    public JsonObject ToJson()
    {
        // Typed fields are written over the copied Extra, so they win over any stale duplicate.
        var j = JsonUtil.CloneObject(Extra);
        j["durationMinutes"] = DurationMinutes;
        if (From != null) j["from"] = From;
        j["id"] = JsonUtil.FormatGuid(Id);
        j["startMinute"] = StartMinute;
        if (Until != null) j["until"] = Until;
        j["weekday"] = Weekday;
        return j;
    }

    /// <summary>
    /// Goes through JSON so Extra is deep-copied and the copy shares no nodes with this slot.
    /// </summary>
    public CourseSlot Clone() => FromJson(ToJson())!;
}

/// <summary>
/// Holidays, exams, dropped classes are exceptions — carved out of the
/// generated weeks, never by deleting slots. <see cref="Start"/> is any
/// moment on the break's first day.
/// </summary>
public sealed class CourseBreak
{
    public Guid Id { get; set; } = JsonUtil.NewId();
    public string Name { get; set; } = "";
    public DateTime Start { get; set; }
    /// <summary>Inclusive, like the term range.</summary>
    public DateTime End { get; set; }

    public JsonObject Extra { get; private set; } = new();

    /// <summary>
    /// Both ends are inclusive and compared as local calendar days, so times of day do not matter.
    /// </summary>
    public bool Contains(DateTime day)
    {
        var d = day.Date;
        return d >= Start.ToLocalTime().Date && d <= End.ToLocalTime().Date;
    }

    public static CourseBreak? FromJson(JsonObject o)
    {
        // A break without a start date is dropped; a missing end makes it a one-day break.
        if (JsonUtil.GetDate(o, "start") is not { } start) return null;
        var b = new CourseBreak
        {
            Id = JsonUtil.GetGuid(o, "id") ?? JsonUtil.NewId(),
            Start = start,
            End = JsonUtil.GetDate(o, "end") ?? start,
            Name = JsonUtil.GetString(o, "name") ?? "",
        };
        b.Extra = JsonUtil.CloneObject(o);
        foreach (var k in new[] { "id", "start", "end", "name" }) b.Extra.Remove(k);
        return b;
    }

    public JsonObject ToJson()
    {
        var j = JsonUtil.CloneObject(Extra);
        j["end"] = JsonUtil.FormatDate(End);
        j["id"] = JsonUtil.FormatGuid(Id);
        j["name"] = Name;
        j["start"] = JsonUtil.FormatDate(Start);
        return j;
    }
}

/// <summary>
/// The repeating weekly timetable for both a student's courses and a teacher's
/// own schedule.
/// </summary>
public sealed class CourseSettings
{
    /// <summary>
    /// Caps Occurrences per slot; IsTruncated reports when it was hit.
    /// </summary>
    public const int MaxLessonsPerSlot = 200;

    /// <summary>First and last teaching day (UTC, inclusive); time of day is ignored.</summary>
    public DateTime TermStart { get; set; }
    public DateTime TermEnd { get; set; }
    /// <summary>"term" = finite run between the dates; "ongoing" = until cancelled.</summary>
    public string Span { get; set; } = "term";
    public List<CourseSlot> Slots { get; set; } = [];
    public List<CourseBreak> Breaks { get; set; } = [];

    public bool IsTeacher { get; set; }
    public string Person { get; set; } = "";
    public string Place { get; set; } = "";
    /// <summary>The fee per lesson; null = no charge. Ignored while <see cref="IsPackage"/>.</summary>
    public double? FeePerLesson { get; set; }

    /// <summary>A prepaid package (总课包): <see cref="PackageFee"/> for the whole course,
    /// <see cref="PackagePaid"/> of it paid so far.</summary>
    public bool IsPackage { get; set; }
    public double? PackageFee { get; set; }
    public double PackagePaid { get; set; }
    /// <summary>Acknowledged as reconciled through this day (inclusive).</summary>
    public DateTime? SettledUntil { get; set; }

    public JsonObject Extra { get; private set; } = new();

    public CourseSettings(DateTime termStart, DateTime termEnd)
    {
        TermStart = termStart;
        TermEnd = termEnd;
    }

    public bool IsOngoing => Span == "ongoing";

    /// <summary>The fee per lesson — null while prepaid (<see cref="IsPackage"/>).</summary>
    public double? LessonFee => IsPackage ? null : FeePerLesson;

    /// <summary>First teaching DAY in local time (stored as an instant).</summary>
    private DateTime StartDay => TermStart.ToLocalTime().Date;
    /// <summary>
    /// Term dates are stored as instants; the local date is taken so a UTC midnight near a day
    /// boundary still maps to the intended day.
    /// </summary>
    private DateTime EndDay => TermEnd.ToLocalTime().Date;

    /// <summary>Monday of the week containing <paramref name="day"/> (local).</summary>
    private static DateTime WeekOf(DateTime day) => day.Date.AddDays(-(((int)day.DayOfWeek + 6) % 7));

    /// <summary>
    /// Counts Monday-start weeks inclusively and is at least 1 even if TermEnd precedes TermStart.
    /// Example: Wednesday start, Sunday end 15 weeks later gives 16.
    /// </summary>
    public int WeekCount => (int)(WeekOf(EndDay > StartDay ? EndDay : StartDay) - WeekOf(StartDay)).TotalDays / 7 + 1;
    public int? Week(DateTime day)
    {
        // Floor keeps days before the term negative so they fall outside 1..WeekCount and return
        // null.
        var w = (int)Math.Floor((WeekOf(day) - WeekOf(StartDay)).TotalDays / 7.0) + 1;
        return w >= 1 && w <= WeekCount ? w : null;
    }

    public bool IsBreak(DateTime day) => Breaks.Any(b => b.Contains(day));

    /// <summary>
    /// Every actual occurrence of one slot: each week of the term whose
    /// weekday matches, not carved out by a break. Ongoing runs (no end date)
    /// show 28 days back and 12 weeks ahead of <paramref name="now"/>.
    /// </summary>
    public List<DateTime> Occurrences(CourseSlot slot, DateTime now)
    {
        var result = new List<DateTime>();
        // Ongoing runs start at the later of the term start and 28 days before now.
        var first = IsOngoing ? (StartDay > now.Date.AddDays(-28) ? StartDay : now.Date.AddDays(-28)) : StartDay;
        var last = IsOngoing ? now.Date.AddDays(12 * 7) : EndDay;
        // Checked before the weekday search, which would otherwise never find a match and loop
        // forever.
        if (slot.Weekday is < 1 or > 7) return result;
        var day = first;
        while (CourseSlot.WeekdayOf(day) != slot.Weekday) day = day.AddDays(1);
        // Weekly steps from the first matching weekday; breaks and the slot's own span skip dates
        // but still advance the week.
        for (; day <= last && result.Count < MaxLessonsPerSlot; day = day.AddDays(7))
            if (!IsBreak(day) && slot.Covers(day)) result.Add(slot.Start(day));
        return result;
    }

    /// <summary>Whether <paramref name="day"/> (local) is one of this slot's lesson days.</summary>
    public bool IsLessonDay(DateTime day, CourseSlot slot)
    {
        var d = day.Date;
        // Unlike Occurrences, ongoing runs have no end bound and no 28-day lower window here.
        if (CourseSlot.WeekdayOf(d) != slot.Weekday || d < StartDay) return false;
        if (!IsOngoing && d > EndDay) return false;
        return !IsBreak(d) && slot.Covers(d);
    }

    /// <summary>Lesson count for the course-manager card (bounded ongoing view).</summary>
    public int LessonCount(DateTime now) => Slots.Sum(s => Occurrences(s, now).Count);
    /// <summary>
    /// Recomputes every slot's occurrences; true when any slot hit MaxLessonsPerSlot, so
    /// LessonCount is a lower bound.
    /// </summary>
    public bool IsTruncated(DateTime now) => Slots.Any(s => Occurrences(s, now).Count >= MaxLessonsPerSlot);

    public static string DayKey(DateTime localDay) =>
        localDay.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// <summary>
    /// Returns null for null or any text not exactly "yyyy-MM-dd"; the result is a local midnight.
    /// </summary>
    public static DateTime? DayFromKey(string? key) =>
        DateTime.TryParseExact(key, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? DateTime.SpecifyKind(d, DateTimeKind.Local) : null;

    private static readonly string[] Known =
        ["termStart","termEnd","span","slots","breaks","isTeacher","person","place","feePerLesson",
         "isPackage","packageFee","packagePaid","settledUntil"];

    public static CourseSettings? FromJson(JsonObject? o)
    {
        // A missing term start makes the whole settings null; a missing term end defaults to the
        // start.
        if (o == null || JsonUtil.GetDate(o, "termStart") is not { } start) return null;
        var c = new CourseSettings(start, JsonUtil.GetDate(o, "termEnd") ?? start)
        {
            Span = JsonUtil.GetString(o, "span") == "ongoing" ? "ongoing" : "term",
            Slots = JsonUtil.GetArray(o, "slots")?.OfType<JsonObject>().Select(CourseSlot.FromJson).OfType<CourseSlot>().ToList() ?? [],
            Breaks = JsonUtil.GetArray(o, "breaks")?.OfType<JsonObject>().Select(CourseBreak.FromJson).OfType<CourseBreak>().ToList() ?? [],
            IsTeacher = JsonUtil.GetBool(o, "isTeacher") ?? false,
            Person = JsonUtil.GetString(o, "person") ?? "",
            Place = JsonUtil.GetString(o, "place") ?? "",
            FeePerLesson = JsonUtil.GetDouble(o, "feePerLesson"),
            IsPackage = JsonUtil.GetBool(o, "isPackage") ?? false,
            PackageFee = JsonUtil.GetDouble(o, "packageFee"),
            PackagePaid = JsonUtil.GetDouble(o, "packagePaid") ?? 0,
            SettledUntil = JsonUtil.GetDate(o, "settledUntil"),
        };
        // Extra keeps only keys not in Known, so unrecognised fields survive a save.
        c.Extra = JsonUtil.CloneObject(o);
        foreach (var k in Known) c.Extra.Remove(k);
        return c;
    }

    public JsonObject ToJson()
    {
        var j = JsonUtil.CloneObject(Extra);
        // Written sorted by key, so output order is stable across saves.
        j["breaks"] = new JsonArray([.. Breaks.Select(b => b.ToJson())]);
        JsonUtil.SetNumber(j, "feePerLesson", FeePerLesson);
        j["isPackage"] = IsPackage;
        j["isTeacher"] = IsTeacher;
        JsonUtil.SetNumber(j, "packageFee", PackageFee);
        JsonUtil.SetNumber(j, "packagePaid", PackagePaid);
        j["person"] = Person;
        j["place"] = Place;
        // Omitted when null rather than written as null.
        if (SettledUntil is { } settled) j["settledUntil"] = JsonUtil.FormatDate(settled);
        j["slots"] = new JsonArray([.. Slots.Select(s => s.ToJson())]);
        j["span"] = Span;
        j["termEnd"] = JsonUtil.FormatDate(TermEnd);
        j["termStart"] = JsonUtil.FormatDate(TermStart);
        return j;
    }

    public CourseSettings Clone() => FromJson(ToJson())!;

    /// <summary>Defaults for a new course: from today through the end of the
    /// 16th week.</summary>
    public static CourseSettings New(DateTime today)
    {
        var start = today.Date;
        // 111 days = 15 weeks plus 6 days: from that Monday to the Sunday of week 16.
        var end = WeekOf(start).AddDays(111);   // Sunday of the 16th week
        return new CourseSettings(
            DateTime.SpecifyKind(start, DateTimeKind.Local).ToUniversalTime(),
            DateTime.SpecifyKind(end, DateTimeKind.Local).ToUniversalTime());
    }

    /// <summary>
    /// Turns a local calendar day into the stored UTC instant that StartDay and EndDay map back to
    /// the same day.
    /// </summary>
    public static DateTime LocalDayToUtc(DateTime localDay) =>
        DateTime.SpecifyKind(localDay.Date, DateTimeKind.Local).ToUniversalTime();
}
