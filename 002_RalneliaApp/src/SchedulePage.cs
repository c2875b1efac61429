/*
 * Builds the schedule page as a WPF control with two tabs: a calendar and a list of schedule
 * books. The calendar tab shows a month grid or a week timeline, with a side panel for the
 * selected day. Most clicks change the date fields and then call Refresh, which throws away the
 * whole visual tree and rebuilds it from fresh repository data. The tab choice and the month/week
 * choice are static, so a new instance reopens in the same mode. The displayed month, the week
 * start and the selected day belong to each instance.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using Ralnelia.Core.Model;

namespace Ralnelia.App;

/// <summary>日程：一栏两改。日历 / 日程本 共用同一份日子，切换只改当前选哪一栏。</summary>
public sealed class SchedulePage : UserControl, IPage
{
    private readonly Grid _root;
    /// <summary>
    /// Static, so every instance shares the tab choice. It starts on the calendar (index 0 of the
    /// page switch).
    /// </summary>
    private static bool _showsCalendar = true;
    /// <summary>
    /// Static and false by default, which means month view. The Segmented callback flips it and
    /// re-anchors both date fields.
    /// </summary>
    private static bool _weekMode;
    /// <summary>
    /// Always the first day of a month. It drives the month title, the grid from
    /// CheckInBook.MonthGrid and the in-month dimming in DayCell.
    /// </summary>
    private DateTime _month;
    /// <summary>
    /// Start of the displayed week as given by ScheduleCalendar.WeekStart. Shift moves it in steps
    /// of seven days.
    /// </summary>
    private DateTime _weekStart;
    /// <summary>
    /// Chooses what the side panel shows and which cell gets the accent border. Comparisons use ==,
    /// so it is always stored as a midnight date (Today, day.Date, or a grid date).
    /// </summary>
    private DateTime _selectedDay;

    public SchedulePage()
    {
        _root = new Grid { Margin = new Thickness(24, 16, 16, 16) };
        // Cuts today down to the 1st of its month, so AddMonths in Shift keeps landing on the 1st.
        _month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        _weekStart = ScheduleCalendar.WeekStart(DateTime.Today);
        _selectedDay = DateTime.Today;
        Content = _root;
        // Refresh does nothing while the page is hidden, so this handler is what picks up changes
        // made elsewhere when the page shows again.
        IsVisibleChanged += (_, _) => { if (IsVisible) Refresh(); };
        AutomationProperties.SetName(this, "日程");
    }

    /// <summary>
    /// Re-read from App.Repo on every build and never cached, so each Refresh sees the current
    /// projects.
    /// </summary>
    private static List<TodayProject> Items() => MainWindow.TodayItems(App.Repo.Projects, App.Repo.Types);

    public void Refresh()
    {
        // Building while hidden would be wasted, because the IsVisibleChanged handler rebuilds
        // anyway when the page appears.
        if (!IsVisible) return;
        // Rows, columns and children are all cleared because the layout below is recreated from
        // scratch each time.
        _root.Children.Clear();
        _root.RowDefinitions.Clear();
        _root.ColumnDefinitions.Clear();
        // Row 0 sizes to the tab switch and row 1 takes the rest for the body.
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // Index 0 is the calendar. The callback saves the choice in the static flag and rebuilds.
        _root.Children.Add(Ui.PageSwitch(["日历", "日程本"], _showsCalendar ? 0 : 1,
            i => { _showsCalendar = i == 0; Refresh(); }));
        var body = _showsCalendar ? Calendar() : Books();
        Grid.SetRow(body, 1);
        _root.Children.Add(body);
    }

    private UIElement Calendar()
    {
        // Taken once, so the events, the today summary and the week view's red now-line all use
        // the same instant.
        var now = DateTime.Now;
        var items = Items();
        // Events grouped by day. Both the month cells and the side panel look up this same
        // dictionary.
        var events = ScheduleCalendar.Collect(items, now);

        var split = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The side day panel has a fixed width of 290 pixels, and the calendar takes all remaining
        // width.
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(290) });

        // 月历 / 周视图
        var left = new DockPanel { Margin = new Thickness(0, 0, 16, 0) };
        // No column is set, so this lands in column 0.
        split.Children.Add(left);

        var top = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        DockPanel.SetDock(top, Dock.Top);

        var nav = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(nav, Dock.Right);

        // 月/周这层辨明当前看哪一段，做成一键两档，而不是一行小灰字。
        if (!_weekMode) nav.Children.Add(Legend());
        var mode = Ui.Segmented(["月", "周"], _weekMode ? 1 : 0, i =>
        {
            var weekly = i == 1;
            // Picking the segment that is already active just rebuilds and leaves the dates alone.
            if (weekly == _weekMode)
            {
                Refresh();
                return;
            }
            _weekMode = weekly;
            // 从最近相关的日期开始放，而不是回到本月头几天。
            _month = new DateTime(_selectedDay.Year, _selectedDay.Month, 1);
            _weekStart = ScheduleCalendar.WeekStart(_selectedDay);
            Refresh();
        });
        mode.Margin = new Thickness(12, 0, 8, 0);
        nav.Children.Add(mode);
        // The accessible label changes with the mode, while the action is always Shift(-1).
        var go = Ui.Chevron(false, _weekMode ? "上一周" : "上个月");
        go.Click += (_, _) => Shift(-1);
        var today = new Button { Content = "今天", Margin = new Thickness(4, 0, 4, 0) };
        today.Click += (_, _) =>
        {
            // Resets all three date fields at once, so the grid and the side panel both jump to
            // today.
            _month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            _weekStart = ScheduleCalendar.WeekStart(DateTime.Today);
            _selectedDay = DateTime.Today;
            Refresh();
        };
        var next = Ui.Chevron(true, _weekMode ? "下一周" : "下个月");
        next.Click += (_, _) => Shift(1);
        nav.Children.Add(go);
        nav.Children.Add(today);
        nav.Children.Add(next);
        top.Children.Add(nav);

        // Week mode uses ScheduleCalendar.WeekTitle. Month mode writes the year and month as
        // "{year}年{month}月".
        top.Children.Add(Ui.PageTitle(
            _weekMode ? ScheduleCalendar.WeekTitle(_weekStart) : $"{_month.Year}年{_month.Month}月"));
        left.Children.Add(top);

        var summary = Ui.Muted(ScheduleCalendar.TodaySummary(items, now));
        summary.Margin = new Thickness(0, 0, 0, 10);
        DockPanel.SetDock(summary, Dock.Top);
        left.Children.Add(summary);

        // This is the last child of the DockPanel, so it fills the space left under the title and
        // summary.
        left.Children.Add(_weekMode ? Week(items, events, now) : Month(items, events));

        // A day with no entry in the dictionary gives an empty list, so the side panel shows its
        // "no schedule" text.
        var side = DayPanel(events.GetValueOrDefault(_selectedDay) ?? []);
        Grid.SetColumn(side, 1);
        split.Children.Add(side);

        return split;
    }

    /// <summary>
    /// In week mode the selected day moves with the week, e.g. value −1 moves both back 7 days, so
    /// the side panel follows. In month mode only _month moves, so the selected day can end up
    /// outside the grid shown.
    /// </summary>
    private void Shift(int value)
    {
        if (_weekMode) { _weekStart = _weekStart.AddDays(7 * value); _selectedDay = _selectedDay.AddDays(7 * value); }
        else _month = _month.AddMonths(value);
        Refresh();
    }

    /// <summary>
    /// Legend for the month cells: a grey bar stands for lanes, the flag for deadlines, and the
    /// green dot uses the same 34C759 colour as the done count in DayCell.
    /// </summary>
    private static UIElement Legend()
    {
        var line = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        line.Children.Add(new Border
        {
            Width = 16, Height = 6, CornerRadius = new CornerRadius(3),
            Background = new SolidColorBrush(Color.FromArgb(85, 128, 128, 128)), Margin = new Thickness(0, 0, 4, 0),
        });
        line.Children.Add(new TextBlock { Text = "安排", FontSize = 12, Opacity = 0.7, Margin = new Thickness(0, 0, 12, 0) });
        line.Children.Add(new TextBlock { Text = "⚑ 截止", FontSize = 12, Opacity = 0.7, Margin = new Thickness(0, 0, 12, 0) });
        line.Children.Add(Ui.Dot("34C759", 6));
        line.Children.Add(new TextBlock { Text = " 完成", FontSize = 12, Opacity = 0.7 });
        return line;
    }

    // ----- 月视图 -----

    private UIElement Month(List<TodayProject> items, Dictionary<DateTime, List<CalendarEvent>> events)
    {
        // Cells go into a 7-column UniformGrid in list order, filling row by row under the
        // Monday-to-Sunday header.
        var days = CheckInBook.MonthGrid(_month);
        // Lanes and lesson clashes are worked out once for the whole grid and then looked up per
        // day. Missing days fall back to empty lists.
        var lanes = ScheduleCalendar.Lanes(items, days);
        var clashes = ScheduleCalendar.LessonClashes(items);
        var panel = new DockPanel();

        var header = new UniformGrid { Columns = 7, Margin = new Thickness(0, 0, 0, 4) };
        DockPanel.SetDock(header, Dock.Top);
        foreach (var w in new[] { "一", "二", "三", "四", "五", "六", "日" })
            header.Children.Add(new TextBlock { Text = w, FontSize = 11, Opacity = 0.6, Margin = new Thickness(6, 0, 0, 0) });
        panel.Children.Add(header);

        var grid = new UniformGrid { Columns = 7 };
        foreach (var day in days)
            grid.Children.Add(DayCell(day,
                events.GetValueOrDefault(day) ?? [],
                lanes.GetValueOrDefault(day) ?? [],
                clashes.GetValueOrDefault(day) ?? []));
        panel.Children.Add(grid);
        return panel;
    }

    private UIElement DayCell(DateTime day, List<CalendarEvent> events, List<ScheduleLane> lanes, List<TimedItem> clashes)
    {
        // Only the month number is compared, so days from the neighbouring months in the grid get
        // dimmed text and a fainter background.
        var inMonth = day.Month == _month.Month;
        var isToday = day == DateTime.Today;
        var selected = day == _selectedDay;
        // Deadlines are drawn as flag lines. Done events only add to the green count at the bottom
        // of the cell.
        var deadlines = events.Where(e => e.Kind == CalendarEventKind.Deadline).ToList();
        var busy = ScheduleCalendar.Busy(events);
        var checkInDays = events.Count(e => e.Kind == CalendarEventKind.Done);

        // LastChildFill is off so the bottom stack stays docked at the bottom instead of
        // stretching into the middle of the cell.
        var inner = new DockPanel { LastChildFill = false, MinHeight = 64 };

        var top = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        var num = new TextBlock
        {
            Text = day.Day.ToString(), FontFamily = Ui.Mono, FontSize = 12,
            FontWeight = isToday ? FontWeights.Bold : FontWeights.Normal,
            Foreground = isToday ? Theme.Bg0 : inMonth ? Theme.Text : Theme.Text3,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        // Today's number sits in a 22-pixel accent circle. It uses the Bg0 foreground so it stays
        // readable on that circle.
        top.Children.Add(new Border
        {
            Child = num, Width = 22, Height = 22, CornerRadius = new CornerRadius(11),
            Background = isToday ? Theme.Accent : Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Left,
        });
        var counts = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        // The 撞课 tag shows only when there are clashes. Its tooltip lists each clash as start–end
        // and project name, joined with 、.
        if (clashes.Count > 0)
            counts.Children.Add(new TextBlock
            {
                Text = "撞课", FontSize = 9, FontWeight = FontWeights.SemiBold,
                Foreground = Theme.Red, Margin = new Thickness(0, 0, 4, 0),
                ToolTip = "撞课：" + string.Join("、", clashes.Select(c => $"{Today.Clock(c.Start)}–{Today.Clock(c.End)} {c.Project.Name}")),
            });
        // A count below 2 is not shown, so a lone item adds no badge.
        if (busy >= 2) counts.Children.Add(new TextBlock { Text = $"{busy} 项", FontSize = 9, Opacity = 0.6 });
        top.Children.Add(counts);
        inner.Children.Add(top);

        // Shows at most two deadline lines. For example, 5 deadlines give 2 flags plus "还有 3 个截止".
        foreach (var d in deadlines.Take(2))
        {
            var label = new TextBlock
            {
                Text = "⚑ " + d.ProjectName, FontSize = 10, FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis, Foreground = FolderWindow.Brush(d.ColorHex),
            };
            DockPanel.SetDock(label, Dock.Top);
            inner.Children.Add(label);
        }

        if (deadlines.Count > 2)
        {
            var more = new TextBlock { Text = $"还有 {deadlines.Count - 2} 个截止", FontSize = 9, Opacity = 0.6 };
            DockPanel.SetDock(more, Dock.Top);
            inner.Children.Add(more);
        }

        var bottom = new StackPanel();
        DockPanel.SetDock(bottom, Dock.Bottom);
        // The green dot is followed by the number of Done events for that day.
        if (checkInDays > 0)
        {
            var line = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
            line.Children.Add(Ui.Dot("34C759", 5));
            line.Children.Add(new TextBlock { Text = " " + checkInDays, FontSize = 9 });
            bottom.Children.Add(line);
        }
        // Null entries come out of LaneBar as empty spacers of the same height, so each lane keeps
        // its slot from top to bottom.
        foreach (var lane in lanes.Take(ScheduleCalendar.MaxLanes)) bottom.Children.Add(LaneBar(lane));
        // The overflow counts the real lanes past the three slots shown; OfType drops the null
        // spacers. The tooltip lists every lane, including the ones already shown.
        var extra = lanes.Skip(ScheduleCalendar.MaxLanes).OfType<ScheduleLane>().ToList();
        if (extra.Count > 0)
        {
            bottom.Children.Add(new TextBlock
            {
                Text = $"+{extra.Count}", FontSize = 9, Opacity = 0.7,
                ToolTip = string.Join("\n", lanes.OfType<ScheduleLane>().Select(l => $"{l.ProjectName} · {l.Name}")),
            });
        }
        inner.Children.Add(bottom);

        // The whole cell is a button. Its grey background has alpha 20 inside the month and 8
        // outside.
        var cell = new Button
        {
            Content = inner, Margin = new Thickness(3), Padding = new Thickness(6, 4, 6, 4),
            HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch,
            Background = new SolidColorBrush(Color.FromArgb(inMonth ? (byte)20 : (byte)8, 128, 128, 128)),
            BorderBrush = selected ? Theme.Accent : isToday ? new SolidColorBrush(Theme.C(Theme.Current.Accent) with { A = 102 }) : Brushes.Transparent,
            BorderThickness = new Thickness(selected ? 2 : 1.5),
        };
        // The accessible name adds the event count, a clash note and the selected state to the
        // spoken date.
        var a11y = Ui.DayText(day) + (events.Count > 0 ? $"，{events.Count} 项" : "") + (clashes.Count > 0 ? "，撞课" : "")
            + (selected ? "，已选中" : "");
        AutomationProperties.SetName(cell, a11y);
        // A single click selects the day and rebuilds. A double click opens the add-schedule
        // dialog for that day.
        cell.Click += (_, _) => { _selectedDay = day; Refresh(); };
        cell.MouseDoubleClick += (_, _) => AddSchedule(day);
        return cell;
    }

    /// <summary>
    /// A null lane gives a blank block with the same height and vertical margin, keeping its row.
    /// The −9 margin on a joined side reaches across the cell's 3-pixel margin and 6-pixel padding,
    /// so bars on neighbouring days touch. Corners are squared on joined sides.
    /// </summary>
    private static UIElement LaneBar(ScheduleLane? lane)
    {
        if (lane is null) return new Border { Height = 14, Margin = new Thickness(0, 1, 0, 1) };
        var bar = new Border
        {
            Height = 14,
            Margin = new Thickness(lane.JoinLeft ? -9 : 0, 1, lane.JoinRight ? -9 : 0, 1),
            CornerRadius = new CornerRadius(lane.JoinLeft ? 0 : 3, lane.JoinRight ? 0 : 3,
                lane.JoinRight ? 0 : 3, lane.JoinLeft ? 0 : 3),
            Background = Ui.Tint(lane.ColorHex, 56),
            ToolTip = $"{lane.ProjectName} · {lane.Label} · {lane.Name}",
        };
        // The name is drawn only on a segment that is not joined on the left, so a run of days
        // shows it once, at its start. The tooltip still names the lane on every segment.
        if (!lane.JoinLeft)
            bar.Child = new TextBlock
            {
                Text = lane.Name, FontSize = 9, Margin = new Thickness(4, 0, 2, 0),
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = FolderWindow.Brush(lane.ColorHex), FontWeight = FontWeights.SemiBold,
            };
        return bar;
    }

    // ----- 周视图 -----

    private UIElement Week(List<TodayProject> items, Dictionary<DateTime, List<CalendarEvent>> events, DateTime now)
    {
        // Timed blocks are grouped by day for the seven days from _weekStart. HourRange picks the
        // first and last hour the timeline shows.
        var blocks = ScheduleCalendar.Blocks(items, _weekStart);
        var (first, last) = ScheduleCalendar.HourRange(blocks);
        var days = Enumerable.Range(0, 7).Select(i => _weekStart.AddDays(i)).ToList();
        // Pixels per hour. Every vertical position in the week view scales by this value.
        double hourH = 30;

        var panel = new DockPanel();

        // The 44-pixel left margin lines up the day header buttons with the 44-pixel hour column
        // below.
        var head = new Grid { Margin = new Thickness(44, 0, 0, 4) };
        DockPanel.SetDock(head, Dock.Top);
        // The all-day strip. Column 0 holds the 全天 label, so day i goes in column i + 1, while the
        // header uses column i.
        var wk = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        DockPanel.SetDock(wk, Dock.Top);
        wk.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
        wk.Children.Add(new TextBlock { Text = "全天", FontSize = 9, Opacity = 0.6, VerticalAlignment = VerticalAlignment.Top });
        var names = new[] { "一", "二", "三", "四", "五", "六", "日" };
        for (int i = 0; i < 7; i++)
        {
            var day = days[i];
            head.ColumnDefinitions.Add(new ColumnDefinition());
            var col = new Button
            {
                Content = $"{names[i]} {day.Day}", HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(2, 0, 2, 0),
                FontWeight = day == DateTime.Today ? FontWeights.Bold : FontWeights.Normal,
                BorderBrush = day == _selectedDay ? Theme.Accent : Brushes.Transparent,
                BorderThickness = new Thickness(1.5),
            };
            AutomationProperties.SetName(col, Ui.DayText(day) + (day == _selectedDay ? "，已选中" : ""));
            col.Click += (_, _) => { _selectedDay = day; Refresh(); };
            Grid.SetColumn(col, i);
            head.Children.Add(col);

            wk.ColumnDefinitions.Add(new ColumnDefinition());
            var stack = new StackPanel { Margin = new Thickness(2, 0, 2, 0) };
            var allDay = ScheduleCalendar.AllDayItems(items, events, day);
            // Up to three all-day cards per day, then a "+N" for the rest. For example, 5 items
            // show 3 cards and "+2".
            foreach (var (text, colorHex) in allDay.Take(3))
            {
                var card = new Border
                {
                    Background = Ui.Tint(colorHex, 48), CornerRadius = new CornerRadius(3),
                    Margin = new Thickness(0, 0, 0, 2), Padding = new Thickness(4, 1, 4, 1),
                };
                card.Child = new TextBlock { Text = text, FontSize = 10, TextTrimming = TextTrimming.CharacterEllipsis };
                stack.Children.Add(card);
            }
            if (allDay.Count > 3) stack.Children.Add(new TextBlock { Text = $"+{allDay.Count - 3}", FontSize = 9, Opacity = 0.6 });
            Grid.SetColumn(stack, i + 1);
            wk.Children.Add(stack);
        }
        panel.Children.Add(head);
        panel.Children.Add(wk);

        // Example: first 8 and last 20 give (20 − 8) × 30 + 12 = 372 pixels. The extra 12 leaves
        // room for the 6–7 pixel offsets that DrawDay adds to lines and chips.
        var grid = new Grid { Height = (last - first) * hourH + 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
        var hourCol = new Canvas();
        // Hour labels are placed every two hours from first, at (h − first) × 30. For example,
        // with first = 8 the label for 10:00 sits at 60.
        for (int h = first; h <= last; h += 2)
        {
            var tick = new TextBlock { Text = $"{h:00}:00", FontSize = 9, Opacity = 0.6, FontFamily = Ui.Mono };
            Canvas.SetTop(tick, (h - first) * hourH);
            hourCol.Children.Add(tick);
        }
        grid.Children.Add(hourCol);

        for (int i = 0; i < 7; i++)
        {
            var day = days[i];
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            var canvas = new Canvas { ClipToBounds = true, Background = Brushes.Transparent };
            Grid.SetColumn(canvas, i + 1);
            grid.Children.Add(canvas);
            var dayBlocks = blocks.GetValueOrDefault(day) ?? [];
            // Drawing waits for SizeChanged because ActualWidth is known only after layout. It
            // runs again on each resize.
            canvas.SizeChanged += (_, _) => DrawDay(canvas, day, dayBlocks, first, last, hourH, now);
            canvas.MouseLeftButtonDown += (_, e) =>
            {
                // Only clicks on the empty canvas select the day. Clicks on a chip have the chip
                // as their source and open the project instead.
                if (ReferenceEquals(e.OriginalSource, canvas))
                {
                    _selectedDay = day;
                    Refresh();
                }
            };
        }

        panel.Children.Add(new ScrollViewer { Content = grid, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        return panel;
    }

    private void DrawDay(Canvas canvas, DateTime day, List<WeekBlock> blocks, int first, int last,
        double hourHeight, DateTime now)
    {
        // Maps a time to a y position measured from the day's midnight and clamped to the shown
        // hours. Example: first = 8 and 30 pixels per hour put 10:30 at (10.5 − 8) × 30 = 75.
        // Times past last are pinned to the bottom.
        double y(DateTime t) => (Math.Clamp((t - day).TotalHours, first, last) - first) * hourHeight;
        // SizeChanged can fire many times, so old shapes are removed before drawing again.
        canvas.Children.Clear();
        var width = canvas.ActualWidth;
        for (int h = first; h <= last; h += 2)
        {
            var line = new Rectangle
            {
                Width = width, Height = 1,
                Fill = new SolidColorBrush(Color.FromArgb(48, 128, 128, 128)),
            };
            // Grid lines use the same 6-pixel offset as the now-line, one line per two-hour label.
            Canvas.SetTop(line, (h - first) * hourHeight + 6);
            canvas.Children.Add(line);
        }
        // A 1-pixel divider runs down the left edge of each day column.
        canvas.Children.Add(new Rectangle
        {
            Width = 1, Height = canvas.ActualHeight,
            Fill = new SolidColorBrush(Color.FromArgb(64, 128, 128, 128)),
        });
        foreach (var b in blocks)
        {
            // Overlapping blocks share the width. Example: a width of 120 with Columns = 3 gives
            // 40 per block, and Column 2 is placed at left 81.
            var w = width / b.Columns;
            var inner = new StackPanel();
            inner.Children.Add(new TextBlock
            {
                Text = Today.Clock(b.Start) + " " + b.Title,
                FontSize = 10, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis,
            });
            inner.Children.Add(new TextBlock
            {
                Text = b.Subtitle, FontSize = 9, Opacity = 0.7, TextTrimming = TextTrimming.CharacterEllipsis,
            });
            // The minimum sizes keep short blocks clickable. A 15-minute block gives 7.5 − 2
            // pixels, which is raised to 16.
            var chip = new Button
            {
                Content = inner, Width = Math.Max(w - 3, 10),
                Height = Math.Max(y(b.End) - y(b.Start) - 2, 16),
                Padding = new Thickness(5, 2, 3, 2), HorizontalContentAlignment = HorizontalAlignment.Left,
                VerticalContentAlignment = VerticalAlignment.Top,
                Background = Ui.Tint(b.ColorHex, 64), BorderThickness = new Thickness(3, 0, 0, 0),
                BorderBrush = b.Conflict ? Theme.Red : FolderWindow.Brush(b.ColorHex),
                ToolTip = $"{Today.Clock(b.Start)}–{Today.Clock(b.End)} {b.Title}\n{b.Subtitle}"
                    + (b.Conflict ? " · 撞期" : ""),
            };
            AutomationProperties.SetName(chip, $"{Today.Clock(b.Start)}–{Today.Clock(b.End)} {b.Title}，{b.Subtitle}"
                + (b.Conflict ? "，撞期" : ""));
            // The id is copied to a local so each click handler opens its own block's project.
            var id = b.ProjectId;
            chip.Click += (_, _) => Ui.MainOf(this)?.OpenProject(id);
            Canvas.SetLeft(chip, w * b.Column + 1);
            Canvas.SetTop(chip, y(b.Start) + 7);
            canvas.Children.Add(chip);
        }
        // The red now-line is drawn only on today's column, and only while the current hour lies
        // in [first, last).
        if (day == now.Date && now.Hour >= first && now.Hour < last)
        {
            var line = new Rectangle { Width = width, Height = 1.5, Fill = Brushes.Red };
            Canvas.SetTop(line, y(now) + 6);
            canvas.Children.Add(line);
        }
    }

    private UIElement DayPanel(List<CalendarEvent> events)
    {
        var left = new StackPanel { Margin = new Thickness(12, 4, 0, 0) };
        // The culture is fixed to zh-CN, so the weekday name is always Chinese, whatever the
        // system locale.
        left.Children.Add(new TextBlock
        {
            Text = _selectedDay.ToString("M月d日 dddd", new System.Globalization.CultureInfo("zh-CN")),
            FontSize = 16, FontWeight = FontWeights.Bold,
        });
        left.Children.Add(new TextBlock
        {
            Text = events.Count == 0 ? "这一天没有安排" : $"{events.Count} 项",
            FontSize = 11, Foreground = Theme.Text3, Margin = new Thickness(0, 2, 0, 0),
        });
        var addBtn = new Button
        {
            Content = Ui.IconText("\uE710", "在这天加一条安排", 10), HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 10, 0, 12), ToolTip = "也可以双击月历上的一天",
        };
        // Uses _selectedDay as it is when clicked, which is the day this panel was built for.
        addBtn.Click += (_, _) => AddSchedule(_selectedDay);
        left.Children.Add(addBtn);

        // Each group gets a header whose icon and colour depend on its kind. Any kind other than
        // Deadline or Done falls back to the default icon and yellow.
        foreach (var (group, kind, list) in ScheduleCalendar.Groups(events))
        {
            var header = Ui.IconText(kind switch
            {
                CalendarEventKind.Deadline => "\uE7C1",
                CalendarEventKind.Done => "\uE73E",
                _ => "\uE787",
            }, group, 11);
            header.Margin = new Thickness(0, 12, 0, 6);
            foreach (var t in header.Children.OfType<TextBlock>())
                t.Foreground = kind == CalendarEventKind.Deadline ? Theme.Text
                    : kind == CalendarEventKind.Done ? Theme.Green : Theme.Yellow;
            ((TextBlock)header.Children[1]).FontWeight = FontWeights.SemiBold;
            ((TextBlock)header.Children[1]).FontSize = 11;
            left.Children.Add(header);

            foreach (var e in list)
            {
                var row = new DockPanel();
                var bar = Ui.Bar(e.ColorHex, 30);
                DockPanel.SetDock(bar, Dock.Left);
                row.Children.Add(bar);
                var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                var title = new TextBlock
                {
                    Text = e.ProjectName, FontWeight = FontWeights.SemiBold, FontSize = 12,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                // Overdue events have their project name in red. The rest use the default colour.
                if (e.Overdue) title.Foreground = Theme.Red;
                text.Children.Add(title);
                if (e.CueLabel is { Length: > 0 })
                    text.Children.Add(new TextBlock
                    {
                        Text = e.CueLabel, FontSize = 11, Foreground = Theme.Text2,
                        TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 2, 0, 0),
                    });
                row.Children.Add(text);

                // The accessible name joins the group, the project and the cue label if there is
                // one, with "，".
                var btn = Ui.FlatButton(new Border { Child = row, Background = Theme.Bg2,
                    CornerRadius = new CornerRadius(8), Padding = new Thickness(8) },
                    group + "，" + e.ProjectName + (e.CueLabel is { Length: > 0 } cl ? "，" + cl : ""));
                btn.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                btn.Margin = new Thickness(0, 0, 0, 6);
                var id = e.ProjectId;
                btn.ToolTip = "在右侧打开「" + e.ProjectName + "」";
                btn.Click += (_, _) => Ui.MainOf(this)?.OpenProject(id);
                left.Children.Add(btn);
            }
        }

        return new ScrollViewer { Content = left, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>
    /// Does nothing when the repository is read-only. The dialog is modal and owned by this window.
    /// Only a true result moves the selection to the day's date and rebuilds, so cancelling leaves
    /// the view as it was.
    /// </summary>
    private void AddSchedule(DateTime day)
    {
        if (App.Repo.IsReadOnly) return;
        if (new AddScheduleWindow(day) { Owner = Window.GetWindow(this) }.ShowDialog() == true)
        {
            _selectedDay = day.Date;
            Refresh();
        }
    }

    /// <summary>
    /// The book tab lists two sections from the same project list. Each section has its own detail
    /// text computed against one shared now.
    /// </summary>
    private UIElement Books()
    {
        var now = DateTime.Now;
        var items = Items();
        var panel = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };

        var head = new DockPanel();
        // The view mode toggle gets Refresh as its callback, so changing the list style rebuilds
        // the page.
        var toggle = BookViews.ModeToggle(Refresh);
        DockPanel.SetDock(toggle, Dock.Right);
        head.Children.Add(toggle);
        head.Children.Add(Ui.PageTitle("日程本"));
        panel.Children.Add(head);

        // Each section adds a title with its count, then either the empty hint or the project
        // list, then an 18-pixel spacer.
        void Section(StackPanel p, string title, List<TodayProject> list,
            Func<Project, string> detail, string empty)
        {
            p.Children.Add(Ui.SectionTitle(title, $"{list.Count} 个"));
            if (list.Count == 0) p.Children.Add(Ui.Muted(empty));
            else p.Children.Add(BookViews.Projects(this, list.Select(t => t.Project).ToList(), detail));
            p.Children.Add(new Border { Height = 18 });
        }
        // Projects already added to the schedule. The empty hint tells the user how to add one
        // from the project details.
        var alreadyJoined = ScheduleCalendar.JoinedProjects(items);
        Section(panel, "项目", alreadyJoined,
            p => ScheduleCalendar.ProjectDetail(p, now),
            "在项目详情上点「加入日程…」，项目就会出现在这里");
        // Schedule books. The empty hint says adding an arrangement on the calendar creates one.
        Section(panel, "日程本", ScheduleCalendar.Books(items),
            p => ScheduleCalendar.BookDetail(p, now),
            "还没有日程本。在日历上加一条安排时会自动建一本。");

        return new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }
}
