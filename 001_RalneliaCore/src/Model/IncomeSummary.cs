namespace Ralnelia.Core.Model;

using System.Globalization;

/// <summary>
/// The income view (`docs/course-mode.md` — "收入视图"; counted only once fees are in play,
/// per `course-mode.md`'s usage rules). Monthly due/collected plus the outstanding total, and
/// the per-project rows of money still owed. Pure projection for the UI.
/// </summary>
public static class IncomeSummary
{
    /// <summary>"¥3,000" / "¥1,234.50" — what the view displays; the stored value stays a raw
    /// double.</summary>
    public static string Money(double value) =>
        "¥" + (Math.Round(value) == value ? value.ToString("#,0", CultureInfo.InvariantCulture)
                                          : value.ToString("#,0.00", CultureInfo.InvariantCulture));

    /// <summary>
    /// Only live projects whose vocabulary shows a "fee" column are counted; every summary below
    /// starts from this filter.
    /// </summary>
    public static IEnumerable<Project> Counted(IEnumerable<Project> projects) =>
        projects.Where(p => !p.IsDeleted && p.Vocabulary.ShownColumns.Contains("fee"));

    /// <summary>The income view counts only once a project of the counted kind has any in play
    /// (`docs/course-mode.md` — 用法与分类): a counted project whose fees come in, with counted
    /// units in its fee column, hence a non-null total.</summary>
    public static bool HasIncome(IEnumerable<Project> projects) =>
        Counted(projects).Any(p => p.Vocabulary.IsFeeIncoming && p.FeeTotals is not null);

    /// <summary>The expense mirror of <see cref="HasIncome"/>: a counted project that pays,
    /// owing something.</summary>
    public static bool HasExpense(IEnumerable<Project> projects) =>
        Counted(projects).Any(p => p.Vocabulary.IsFeeIncoming == false && p.FeeTotals is not null);

    /// <summary>Whether any counted project has fees in play, in either direction.</summary>
    public static bool HasFees(IEnumerable<Project> projects) =>
        Counted(projects).Any(p => p.FeeTotals is not null);

    /// <summary>
    /// The "done, and fee money still uncollected" set that <see cref="SettleAll"/> marks paid.
    /// </summary>
    public static List<Cue> OwedCues(Project p)
    {
        var course = CourseRules.CourseSettings(p);
        if (course is not null)
        {
            // A package owes one ongoing sum, counted in money, never a per-cue waiting count.
            return course.IsPackage ? [] : p.CountedItems.Where(c => p.IsDone(c) && !c.Paid && c.Fee is > 0).ToList();
        }

        // Without course settings, doneness does not matter: every unpaid cue with a positive fee
        // counts.
        return p.CountedItems.Where(c => !c.Paid && c.Fee is > 0).ToList();
    }

    /// <summary>The date a cue belongs to in the monthly figures — its scheduled time when set,
    /// else the done time.</summary>
    public static DateTime? DateOf(Cue cue, Project p) => cue.ScheduleStart ?? p.DoneDate(cue);

    /// <summary>
    /// What a project still owes: the ongoing balance while a course is on
    /// (`docs/course-mode.md` — 开课后的结算), else the line sum of fee items not yet paid.
    /// </summary>
    public static double Owed(Project p)
    {
        if (p.Course is not null)
        {
            // A null balance from CourseOwedNow counts as 0, and a negative one (paid ahead) is
            // clamped to 0 so it never lowers the outstanding totals.
            return Math.Max(CourseRules.CourseOwedNow(p) ?? 0d, 0d);
        }

        // The positional pattern binds only when FeeTotals is non-null, so a project with no fee
        // column owes 0; overpayment is clamped, e.g. total 300, collected 350 gives 0, not -50.
        return p.FeeTotals is var (total, collected) ? Math.Max(total - collected, 0d) : 0d;
    }

    /// <summary>Build the view's numbers and the outstanding rows. <paramref name="localNow"/>
    /// pins "this month" for tests; callers leave it out.</summary>
    public static Summary Make(IEnumerable<Project> projects, DateTime? localNow = null)
    {
        // Month bounds are built from local wall-clock time, matching the local conversion in
        // MonthAmounts.
        var now = localNow ?? DateTime.Now;
        var monthStart = new DateTime(now.Year, now.Month, 1);
        var monthEnd = monthStart.AddMonths(1);

        var summary = new Summary();
        foreach (var p in Counted(projects))
        {
            // The totals gate comes before Owed, so a counted project with no fee in play adds
            // nothing to either direction and gets no row.
            if (CourseRules.CourseFeeTotals(p) is not { } totals)
            {
                continue; // no fee in play — the 记录 side (course-mode.md)
            }

            var owed = Owed(p); // the line sum, or — once a course is on — the ongoing balance
            var (monthDue, monthPaid) = MonthAmounts(p, monthStart, monthEnd);

            var inflow = p.Vocabulary.IsFeeIncoming;
            if (inflow)
            {
                summary.MonthDue += monthDue;
                summary.MonthPaid += monthPaid;
                summary.Outstanding += owed;
            }
            else
            {
                summary.PayMonthDue += monthDue;
                summary.PayMonthPaid += monthPaid;
                summary.PayOutstanding += owed;
            }

            // Rows only list positive balances, but a project owing zero has already contributed
            // its monthly figures above.
            if (owed <= 0)
            {
                continue;
            }

            // An empty name is shown with a placeholder label; the stored name is left unchanged.
            var row = new Row(p.Id, p.Name.Length == 0 ? "未命名项目" : p.Name, owed,
                Detail(p, totals), Inactive: !p.IsActive);
            (inflow ? summary.Owing : summary.Paying).Add(row);
        }

        // Biggest balance first (name breaks ties) — the view's outstanding list.
        summary.Owing.Sort(Order);
        summary.Paying.Sort(Order);
        // Descending by amount, so 500 sorts before 300; equal amounts fall back to ordinal name
        // order, which keeps the list stable across cultures.
        static int Order(Row r, Row t) => r.Owed == t.Owed ? string.CompareOrdinal(r.Name, t.Name) : t.Owed.CompareTo(r.Owed);
        return summary;
    }

    /// <summary>One month's owed and settled (paid) sums over a counted project. A course's
    /// package (<c>CourseSettings.IsPackage</c>) counts once, in the month its term starts,
    /// not per cue (`docs/course-mode.md` — 本月应收 category).</summary>
    public static (double Due, double Settled) MonthAmounts(
        Project p, DateTime monthStartLocal, DateTime monthEndLocal)
    {
        // Bounds are local and half-open: a time exactly at the next month's first midnight
        // belongs to that month, not this one.
        bool InMonth(DateTime utc) => utc.ToLocalTime() is var l && l >= monthStartLocal && l < monthEndLocal;

        if (CourseRules.CourseSettings(p) is { IsPackage: true } course)
        {
            // A package with no fee set, or whose term starts outside this month, adds nothing;
            // collected is capped at the fee, so paying 1,200 on a 1,000 package reports 1,000
            // settled.
            return course.PackageFee is { } packageFee && InMonth(course.TermStart)
                ? (packageFee, Math.Min(course.PackagePaid, packageFee))
                : (0d, 0d);
        }

        var due = 0d;
        var paid = 0d;
        foreach (var c in p.CountedItems)
        {
            if (c.Fee is not { } fee)
            {
                continue;
            }

            // Items with neither a schedule nor a done date have no month and are left out of the
            // monthly sums, though they may still count as owed.
            if (DateOf(c, p) is not { } at || !InMonth(at))
            {
                continue;
            }

            due += fee;
            if (c.Paid)
            {
                paid += fee;
            }
        }

        return (due, paid);
    }

    /// <summary>Compact per-project money breakdown: a counted package is one ongoing sum
    /// (course-mode.md), per-unit projects show the line-sum totals.</summary>
    static string Detail(Project p, (double, double) totals)
    {
        var voc = p.Vocabulary;
        if (CourseRules.CourseSettings(p) is { } course)
        {
            if (course.IsPackage)
            {
                return $"套餐 {Money(totals.Item1)} · {voc.PaidLabel} {Money(totals.Item2)}";
            }

            var count = p.CountedItems.Count(c => p.IsDone(c) && !c.Paid && c.Fee is > 0);
            return $"{count} 节上过{voc.UnpaidLabel}";
        }

        // Here a cue with a fee of zero still counts as unpaid, unlike the owed set, which needs a
        // fee above zero.
        var unpaidCount = p.CountedItems.Count(c => c.Fee is not null && !c.Paid);
        return $"{unpaidCount} 条{voc.UnpaidLabel} · {voc.FeeLabel} {Money(totals.Item1)}";
    }

    /// <summary>Marks the given cues paid or unpaid and touches the project.</summary>
    public static void SetPaid(this Project p, IEnumerable<Guid> cueIds, bool paid)
    {
        // A set makes each lookup constant-time, and duplicate ids collapse; ids not found among
        // the project's items are ignored.
        var ids = cueIds.ToHashSet();
        foreach (var cue in p.Items.Where(c => ids.Contains(c.Id)))
        {
            cue.Paid = paid;
        }

        // The project is touched even when no id matched, so callers should not expect a no-op to
        // leave it untouched.
        p.Touch(null);
    }

    /// <summary>Settles everything still owed: a package is paid in full, otherwise every owed
    /// cue is marked paid. Returns false when nothing was owed.</summary>
    public static bool SettleAll(this Project p)
    {
        var course = CourseRules.CourseSettings(p);
        if (course is { IsPackage: true })
        {
            // Nothing is owed when the package has no fee or is already paid in full or beyond, so
            // false is returned without touching the project.
            if (course.PackageFee is not { } fee || course.PackagePaid >= fee)
            {
                return false;
            }

            // Paid is set to exactly the fee, and the settings are written back to the project's
            // stored course JSON; without that write the change would be lost.
            course.PackagePaid = fee;
            p.Course = course.ToJson();
            p.Touch(null);
            return true;
        }

        var ids = OwedCues(p).Select(c => c.Id).ToList();
        if (ids.Count == 0)
        {
            return false;
        }

        SetPaid(p, ids, true);
        return true;
    }

    /// <summary>
    /// The income view's calculation summary (`docs/course-mode.md` — "收入视图").
    /// </summary>
    public sealed class Summary
    {
        public List<Row> Owing { get; } = [];

        // The expense mirror (a counted project whose fees go out): the same
        // month/outstanding numbers run once for money going out.
        public List<Row> Paying { get; } = [];

        public double MonthDue { get; set; }

        public double MonthPaid { get; set; }

        public double Outstanding { get; set; }

        public double PayMonthDue { get; set; }

        public double PayMonthPaid { get; set; }

        public double PayOutstanding { get; set; }
    }

    /// <summary>One project's outstanding balance, detail line included — the view's row
    /// (`docs/course-mode.md` — 收入视图).</summary>
    public sealed record Row(Guid ProjectId, string Name, double Owed, string Detail, bool Inactive);
}
