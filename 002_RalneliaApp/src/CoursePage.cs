/*
 * Shows course projects either as a week timetable of scheduled lessons or as a list of course
 * books, switched by a tab strip. Refresh rebuilds everything inside _root from App.Repo whenever
 * the page becomes visible or a setting or action changes. The timetable collects the week's
 * lessons, marks overlaps, picks the visible hour range, and then leaves the drawing of each day
 * column to that column's SizeChanged event. Clicking a lesson block opens a popup whose actions
 * write through App.Repo.Update and then call Refresh. The chosen view is kept in a static flag,
 * so all instances share it, while _weekStart belongs to each instance.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Ralnelia.Core.Model;

namespace Ralnelia.App;

/// <summary>课表：用现有的 Cue——有上课时间的进度表——在一周表格里按时间排课。</summary>
public sealed class CoursePage : UserControl, IPage
{
    public CoursePage()
    {
        Content = _root;
        // Refresh does nothing while the page is hidden, so this handler rebuilds the page for
        // anything that changed while it was hidden.
        IsVisibleChanged += (_, _) => { if (IsVisible) Refresh(); };
        AutomationProperties.SetName(this, "课程");
    }

    public void Refresh()
    {
        if (!IsVisible) return;
        // Clearing children and rows first keeps repeated refreshes from stacking. Row 0 (Auto)
        // holds the switch and row 1 (Star) holds the view.
        _root.Children.Clear();
        _root.RowDefinitions.Clear();
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        // Index 0 is the timetable. The callback flips the static flag and rebuilds.
        _root.Children.Add(Ui.PageSwitch(["课表", "课程本"], _showsTimetable ? 0 : 1, i => { _showsTimetable = i == 0; Refresh(); }));
        UIElement content = _showsTimetable ? Timetable() : Books();
        Grid.SetRow(content, 1);
        _root.Children.Add(content);
    }

    /// <summary>课程本：带课程设置的 Project，正在上的在前、已完结的在后。</summary>
    private UIElement Books()
    {
        // Pinned courses (IsFocused) come first, then the most recently updated. Where keeps this
        // order, so the split below into unfinished and finished keeps it inside each group.
        List<Project> courses = Courses()
            .OrderByDescending(p => p.IsFocused).ThenByDescending(p => p.UpdatedAt)
            .ToList();
        // 正在上的在前，已完结的归到后头；同一组里钉住的在前。
        List<Project> ordered = [.. courses.Where(p => !IsFinished(p)), .. courses.Where(IsFinished)];

        // Builds the subtitle from up to three parts, for example "下一节 … · 已上 3 / 10 · 待收 ¥200".
        // The next-lesson part is left out when nothing is scheduled. The amount is added only
        // when the fee column is shown and the owed value is above zero.
        string Detail(Project p)
        {
            List<string> parts = [];
            if (NextText(p) is { } next) parts.Add($"下一节 {next}");
            parts.Add($"已上 {p.DoneCount} / {p.TotalCount}");
            if (p.Vocabulary.ShownColumns.Contains("fee") && CourseRules.CourseOwedNow(p) is { } owed && owed > 0)
                parts.Add(((p.Vocabulary.IsFeeIncoming ? "待收" : "待付") + " ¥" + CueRow.FormatMoney(owed)));
            return string.Join(" · ", parts);
        }

        StackPanel stack = new() { Margin = new Thickness(0, 10, 0, 0) };
        DockPanel head = new();
        // The toggle receives Refresh as its callback.
        Border mode = BookViews.ModeToggle(Refresh);
        DockPanel.SetDock(mode, Dock.Right);
        head.Children.Add(mode);
        head.Children.Add(Ui.PageTitle("课程本", $"{ordered.Count} 门"));
        stack.Children.Add(head);

        // An empty list gets only the muted hint, never an empty project view.
        if (ordered.Count == 0) stack.Children.Add(Ui.Muted("还没有课程本", 12));
        if (ordered.Count > 0)
            stack.Children.Add(BookViews.Projects(this, ordered, Detail, IsFinished));
        return new ScrollViewer() { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>课表和课程本并排进标签栏，记住上次是哪个。</summary>
    private static bool _showsTimetable = true;

    /// <summary>已完结：标过完结，或数量上已经到头。</summary>
    private static bool IsFinished(Project p) =>
        p.Status == "done" || (p.TotalCount > 0 && NextLesson(p) == null && p.DoneCount >= p.CountedItems.Count());

    /// <summary>还没上的课里最早一节。</summary>
    private static Cue? NextLesson(Project p) => p.CountedItems.Where(c => !p.IsDone(c) && c.ScheduleStart != null).OrderBy(c => c.ScheduleStart).FirstOrDefault();

    /// <summary>
    /// Returns null when no unfinished lesson has a start time. WeekdayOf is used as 1-based, hence
    /// the -1 into WeekdayFullNames. A lesson in the current calendar week (measured from today,
    /// not from _weekStart) shows only its weekday; otherwise "M.d" is put in front.
    /// </summary>
    private static string? NextText(Project p)
    {
        if (NextLesson(p)?.ScheduleStart is not { } start) return null;
        DateTime local = start.ToLocalTime();
        string weekday = CourseSlot.WeekdayFullNames[CourseSlot.WeekdayOf(local) - 1];
        string day = ScheduleCalendar.WeekStart(local) == ScheduleCalendar.WeekStart(DateTime.Today) ? weekday : $"{local:M.d} {weekday}";
        return $"{day} {Today.Clock(local)}";
    }

    /// <summary>本周的课次：所有带课程设置的 Project 的排课。</summary>
    private List<Lesson> Lessons()
    {
        // The window is half-open, [_weekStart, _weekStart + 7 days), and is tested against the
        // start time only. A Sunday-night lesson that runs into Monday therefore belongs only to
        // the week in which it starts. Cues for which Today.Timed gives null are dropped.
        DateTime end = _weekStart.AddDays(7);
        return [..Courses().SelectMany(p =>
            p.CountedItems
                .Select(c => (c, interval: Today.Timed(c)))
                .Where(x => x.interval is { } i && i.Start >= _weekStart && i.Start < end)
                .Select(x => new Lesson(p, x.c, x.interval!.Value.Start, x.interval.Value.End, ColorOf(p))))];
    }

    private static string Summary(List<Lesson> lessons)
    {
        // Both counts cover only the lessons shown for this week.
        List<string> parts = [$"本周 {lessons.Count} 节", $"已上 {lessons.Count(l => l.Project.IsDone(l.Cue))} 节"];
        double incoming = 0, outgoing = 0;
        // The money totals cover whole active courses with a fee column, not just this week's
        // lessons, and are read again from the repo.
        foreach (Project p in Courses().Where(c => c.IsActive && c.Vocabulary.ShownColumns.Contains("fee")))
        {
            // Null or non-positive amounts are skipped, so a credit on one course never offsets a
            // debt on another.
            if (CourseRules.CourseOwedNow(p) is not { } owed || owed <= 0) continue;
            if (p.Vocabulary.IsFeeIncoming) incoming += owed;
            else outgoing += owed;
        }
        if (incoming > 0) parts.Add("待收 ¥" + CueRow.FormatMoney(incoming));
        if (outgoing > 0) parts.Add("待付 ¥" + CueRow.FormatMoney(outgoing));
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// A course is any non-archived project with a Course setting. Each call reads App.Repo afresh.
    /// </summary>
    private static List<Project> Courses() =>
        [.. App.Repo.Projects.Where(p => p.Course != null && !p.IsArchived)];

    private static string ColorOf(Project p) => Ui.ColorOf(p, App.Repo.Types);

    /// <summary>周表格。左栏放小时标签，右边 7 天；课块按时间绝对定位。</summary>
    private UIElement Timetable()
    {
        // The overlap test below compares every pair and uses strict comparisons. For example,
        // 9:00–10:00 and 10:00–11:00 do not conflict, but 9:00–10:30 and 10:00–11:00 do.
        // Conflicting lessons are recorded by Cue.Id.
        List<Lesson> lessons = Lessons();
        // 只有和别的课时间真的重叠才算撞课。
        var conflicts = lessons
            .Where(a => lessons.Any(b => b != a && a.Start < b.End && b.Start < a.End))
            .Select(l => l.Cue.Id).ToHashSet();
        const double hourHeight = 44;
        // The first hour is the earliest start hour, but never later than 8. An empty week gives
        // 8, and a 7:30 start gives 7.
        int first = Math.Min(lessons.Count == 0 ? 8 : lessons.Min(l => l.Start.Hour), 8);
        // The last hour is the end hour, rounded up when minutes remain, and never earlier than
        // 18. An end at 19:15 gives 20, and a lesson ending on a later date counts as 24.
        int last = Math.Max(lessons.Count == 0 ? 18 : lessons.Max(l =>
            l.End.Date == l.Start.Date ? l.End.Hour + (l.End.Minute > 0 ? 1 : 0) : 24), 18);

        DockPanel root = new() { Margin = new Thickness(0, 10, 0, 0) };
        DockPanel nav = new();
        DockPanel.SetDock(nav, Dock.Top);
        StackPanel navButtons = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(navButtons, Dock.Right);
        Button prev = Ui.Chevron(false, "上一周");
        // Week navigation moves _weekStart by whole weeks and rebuilds the page.
        prev.Click += (_, _) => { _weekStart = _weekStart.AddDays(-7); Refresh(); };
        // The "本周" button is disabled when the current week is already shown.
        Button current = new() { Content = "本周", Margin = new Thickness(4, 0, 4, 0), IsEnabled = _weekStart != ScheduleCalendar.WeekStart(DateTime.Today) };
        current.Click += (_, _) => { _weekStart = ScheduleCalendar.WeekStart(DateTime.Today); Refresh(); };
        Button next = Ui.Chevron(true, "下一周");
        next.Click += (_, _) => { _weekStart = _weekStart.AddDays(7); Refresh(); };
        navButtons.Children.Add(prev);
        navButtons.Children.Add(current);
        navButtons.Children.Add(next);
        nav.Children.Add(navButtons);
        nav.Children.Add(Ui.PageTitle("课表", ScheduleCalendar.WeekTitle(_weekStart)));
        root.Children.Add(nav);

        TextBlock summary = Ui.Muted(Summary(lessons), 12);
        summary.Margin = new Thickness(0, 0, 0, 8);
        DockPanel.SetDock(summary, Dock.Top);
        root.Children.Add(summary);

        // The hint appears only when there are no courses at all, not when this week simply has no
        // lessons.
        if (Courses().Count == 0)
        {
            TextBlock empty = Ui.Muted("还没有课程。新建一门课程（Ctrl+N），设好学期和每周几点上课，课次会自动排好。", 14);
            DockPanel.SetDock(empty, Dock.Top);
            root.Children.Add(empty);
        }

        // The 44 left margin matches the 44-wide hour column, so the day headings line up over the
        // day columns.
        Grid head = new() { Margin = new Thickness(44, 0, 0, 4) };
        DockPanel.SetDock(head, Dock.Top);
        // Height is the hour span plus 16, which covers the 6-pixel top offset and the last label.
        // With first 8 and last 18 this gives 10 × 44 + 16 = 456.
        Grid grid = new() { Height = (last - first) * hourHeight + 16 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
        Canvas hours = new();
        // The loop is inclusive so the closing hour also gets a label.
        for (int h = first; h <= last; h++)
        {
            TextBlock hlabel = new() { Text = $"{h:00}:00", FontSize = 9, Opacity = 0.6, FontFamily = Ui.Mono };
            Canvas.SetTop(hlabel, (h - first) * hourHeight);
            hours.Children.Add(hlabel);
        }
        grid.Children.Add(hours);

        // Each day adds one heading column and one grid column. Grid columns start at index 1
        // because column 0 holds the hour labels.
        for (int i = 0; i < 7; i++)
        {
            DateTime day = _weekStart.AddDays(i);
            head.ColumnDefinitions.Add(new ColumnDefinition());
            TextBlock dayLabel = new()
            {
                Text = $"{CourseSlot.WeekdayFullNames[CourseSlot.WeekdayOf(day) - 1]}\n{day.Month}.{day.Day:00}",
                TextAlignment = TextAlignment.Center, FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = day == DateTime.Today ? Theme.Accent : Theme.Text3,
            };
            Grid.SetColumn(dayLabel, i);
            head.Children.Add(dayLabel);

            grid.ColumnDefinitions.Add(new ColumnDefinition());
            // 按列宽截断，课块只占自己那一列。
            Canvas column = new() { ClipToBounds = true };
            Grid.SetColumn(column, i + 1);
            grid.Children.Add(column);
            // Lessons are put in a column by the date of their start and sorted by start time.
            List<Lesson> dayLessons = [..lessons.Where(l => l.Start.Date == day).OrderBy(l => l.Start)];
            // Drawing waits for SizeChanged because DrawDay needs ActualWidth and ActualHeight,
            // which are only known after layout. Every resize redraws the column. day and
            // dayLessons are declared inside the loop, so each handler keeps its own day.
            column.SizeChanged += (_, _) => DrawDay(column, day, dayLessons, conflicts, first, last, hourHeight);
        }
        root.Children.Add(head);

        root.Children.Add(new ScrollViewer { Content = grid, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        return root;
    }

    private void DrawDay(Canvas canvas, DateTime day, List<Lesson> lessons,
        HashSet<Guid> conflicts, int first, int last, double hourHeight)
    {
        // Clearing prevents duplicate shapes when a resize triggers a redraw.
        canvas.Children.Clear();
        double w = canvas.ActualWidth;
        // Maps a time to y: hours after the day's midnight, clamped to [first, last], shifted by
        // first, scaled, then offset by 6. With first 8, a 9:30 start gives (9.5 − 8) × 44 + 6 =
        // 72. Times past midnight clamp to the bottom. Clamp is valid because first ≤ 8 < 18 ≤
        // last.
        double Top(DateTime t) => (Math.Clamp((t - day).TotalHours, first, last) - first) * hourHeight + 6;
        for (int h = first; h <= last; h++)
            canvas.Children.Add(Line(w, (h - first) * hourHeight + 6, 36));
        // A faint 1-pixel divider runs down the left edge of each day column.
        canvas.Children.Add(new System.Windows.Shapes.Rectangle
        { Width = 1, Height = canvas.ActualHeight, Fill = new SolidColorBrush(Color.FromArgb(64, 128, 128, 128)) });

        foreach (Lesson l in lessons)
        {
            bool done = l.Project.IsDone(l.Cue);
            bool conflict = conflicts.Contains(l.Cue.Id);
            StackPanel content = new();
            content.Children.Add(new TextBlock
            { Text = $"{Today.Clock(l.Start)} {l.Project.Name}", FontSize = 10, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
            // Empty parts are skipped so no stray separator appears. Here place comes before
            // person, while the popup shows person first.
            string place = string.Join(" · ", new[] { l.Cue.Place, l.Cue.Person }.Where(s => s.Length > 0));
            if (place.Length > 0)
                content.Children.Add(new TextBlock { Text = place, FontSize = 9, Opacity = 0.7, TextTrimming = TextTrimming.CharacterEllipsis });
            // The tag is the title of the last stage and is used only for done lessons.
            string tag = done ? l.Project.Vocabulary.Title(l.Project.Vocabulary.LastIndex) : "";
            // Minimum sizes keep very short lessons visible and clickable. Done lessons use a
            // lighter tint (alpha 34 instead of 72) and 0.65 opacity. A conflict gets a full 1.5
            // red border instead of the 3-pixel colour stripe on the left.
            Button block = new() { Content = content, Width = Math.Max(w - 4, 10), Height = Math.Max(Top(l.End) - Top(l.Start) - 2, 18), Padding = new Thickness(5, 2, 3, 2), HorizontalContentAlignment = HorizontalAlignment.Left, VerticalContentAlignment = VerticalAlignment.Top, Background = Ui.Tint(l.ColorHex, done ? (byte)34 : (byte)72), Opacity = done ? 0.65 : 1, BorderThickness = conflict ? new Thickness(1.5) : new Thickness(3, 0, 0, 0), BorderBrush = conflict ? Theme.Red : FolderWindow.Brush(l.ColorHex), ToolTip = $"{Today.Clock(l.Start)}–{Today.Clock(l.End)} {l.Project.Name}" + (done ? " · " + tag : "") + (conflict ? " · 和别的课撞了" : "") };
            AutomationProperties.SetName(block, $"{Ui.DayText(l.Start)} {Today.Clock(l.Start)}–{Today.Clock(l.End)} {l.Project.Name}" + (done ? "，" + tag : "") + (conflict ? "，撞课" : ""));
            block.Click += (_, _) => ShowLesson(block, l);
            Canvas.SetLeft(block, 2);
            // The +1 here and the −2 in the height leave a small gap between lessons that follow
            // each other.
            Canvas.SetTop(block, Top(l.Start) + 1);
            canvas.Children.Add(block);
        }
        // The red now-line is drawn only on today's column and only inside the shown hours. It is
        // added last so it lies over the blocks.
        if (day == DateTime.Today && DateTime.Now.Hour >= first && DateTime.Now.Hour < last)
        {
            System.Windows.Shapes.Rectangle now = Line(w, Top(DateTime.Now), 255);
            now.Fill = Brushes.Red;
            now.Height = 1.5;
            canvas.Children.Add(now);
        }
    }

    private static System.Windows.Shapes.Rectangle Line(double width, double top, byte alpha)
    {
        System.Windows.Shapes.Rectangle line = new() { Width = width, Height = 1, Fill = new SolidColorBrush(Color.FromArgb(alpha, 128, 128, 128)) };
        Canvas.SetTop(line, top);
        return line;
    }

    /// <summary>弹出课次操作框。</summary>
    private void ShowLesson(UIElement anchor, Lesson lesson)
    {
        Project p = lesson.Project;
        StageVocabulary v = p.Vocabulary;
        // done is read once when the popup opens, and the button below acts on that value.
        bool done = p.IsDone(lesson.Cue);
        // With StaysOpen false, a click outside the popup closes it.
        Popup popup = new() { PlacementTarget = anchor, Placement = PlacementMode.Right, StaysOpen = false, AllowsTransparency = true };
        StackPanel body = new() { Margin = new Thickness(14), MinWidth = 220 };
        body.Children.Add(new TextBlock { Text = p.Name, FontWeight = FontWeights.SemiBold });
        body.Children.Add(Ui.Muted($"{Ui.DayText(lesson.Start)} {Today.Clock(lesson.Start)}–{Today.Clock(lesson.End)}", 12));
        string place = string.Join(" · ", new[] { lesson.Cue.Person, lesson.Cue.Place }.Where(s => s.Length > 0));
        if (place.Length > 0) body.Children.Add(Ui.Muted(place, 11));
        bool isReadOnly = App.Repo.IsReadOnly;
        // A done lesson goes back to stage 0, and an unfinished one goes to the last stage.
        // Editing is disabled when the repo is read-only.
        Button knock = new() { Content = done ? "改回" + v.Title(0) : "记为" + v.Title(v.LastIndex), Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, IsEnabled = !isReadOnly };
        if (!done && TryFindResource("AccentButtonStyle") is Style accent) knock.Style = accent;
        knock.Click += (_, _) =>
        {
            popup.IsOpen = false;
            // The change is applied to the project passed into Update, not to the captured p.
            // Refresh then redraws the timetable with the stored state.
            App.Repo.Update(p.Id, x => x.SetCueStage(lesson.Cue.Id, done ? 0 : x.Vocabulary.LastIndex));
            Refresh();
        };
        body.Children.Add(knock);
        // The paid checkbox appears only for non-package courses whose fee column is shown and
        // whose lesson has its own fee.
        if (v.ShownColumns.Contains("fee") && CourseRules.CourseSettings(p) is { IsPackage: false } && lesson.Cue.Fee is { } lessonFee)
        {
            // IsChecked is set before the handlers are attached, so the initial state does not
            // trigger a write. Toggling saves without a Refresh.
            CheckBox paid = new() { Content = v.PaidLabel + " ¥" + CueRow.FormatMoney(lessonFee), IsChecked = lesson.Cue.Paid, Margin = new Thickness(0, 8, 0, 0), IsEnabled = !isReadOnly };
            // The cue is looked up by Id in the project being updated, and Touch is called on that
            // project.
            paid.Checked += (_, _) => App.Repo.Update(p.Id, x => { x.Items.First(c => c.Id == lesson.Cue.Id).Paid = true; x.Touch(); });
            paid.Unchecked += (_, _) => App.Repo.Update(p.Id, x => { x.Items.First(c => c.Id == lesson.Cue.Id).Paid = false; x.Touch(); });
            body.Children.Add(paid);
        }
        body.Children.Add(new Separator { Margin = new Thickness(0, 10, 0, 6) });
        DockPanel nav = new();
        Button open = new() { Content = "打开课程" };
        // If MainOf returns null, the popup only closes.
        open.Click += (_, _) => { popup.IsOpen = false; Ui.MainOf(this)?.OpenProject(p.Id); };
        Button remove = new() { Content = "删除这节", IsEnabled = !isReadOnly };
        DockPanel.SetDock(remove, Dock.Right);
        remove.Click += (_, _) =>
        {
            popup.IsOpen = false;
            // The popup closes before the confirmation dialog. Cancel leaves the lesson unchanged.
            if (MessageBox.Show(Window.GetWindow(this), "删除这一节？删掉的课不会再自动排回来。", "删除这节",
                    MessageBoxButton.OKCancel, MessageBoxImage.None) != MessageBoxResult.OK) return;
            // The lesson is marked cancelled through SetLessonCancelled, not removed from Items.
            App.Repo.Update(p.Id, x => CourseRules.SetLessonCancelled(x, lesson.Cue.Id, true));
            Refresh();
        };
        // remove is docked right and added before open, so open fills the remaining space.
        nav.Children.Add(remove);
        nav.Children.Add(open);
        body.Children.Add(nav);
        popup.Child = new Border { Background = Theme.Bg2, BorderBrush = Theme.LineBrush, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Child = body };
        popup.IsOpen = true;
    }

    // ── 视图状态 ──

    private readonly Grid _root = new() { Margin = new Thickness(24, 16, 16, 16) };
    /// <summary>
    /// Each instance starts at the week containing today and keeps its own week while the view flag
    /// is shared.
    /// </summary>
    private DateTime _weekStart = ScheduleCalendar.WeekStart(DateTime.Today);

    // ── 课次 ──

    private sealed record Lesson(Project Project, Cue Cue, DateTime Start, DateTime End, string ColorHex);
}
