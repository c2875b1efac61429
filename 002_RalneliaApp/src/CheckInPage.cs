/*
 * Shows a WPF page for daily check-ins. Every Refresh clears the page and rebuilds it. A switch
 * picks between a timer view and a calendar view. The timer view works on one active project: it
 * drives the shared timer in CheckInTimers and has a round button that records or edits today's
 * check-in. The calendar view lays out a month of day cells beside a project list; choosing a
 * project in that list changes what the cells show and what clicking them does. A one-second
 * DispatcherTimer updates only the clock text between rebuilds, and CheckInTimers.Changed makes
 * timer changes from elsewhere rebuild the page.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Ralnelia.Core;
using Ralnelia.Core.Model;

namespace Ralnelia.App;

/// <summary>打卡：计时是首屏主角，日历是它的补笔和回看。</summary>
public sealed class CheckInPage : UserControl, IPage
{
    /// <summary>
    /// Root container whose children are cleared and rebuilt on every Refresh, so no control built
    /// here outlives one rebuild.
    /// </summary>
    private readonly StackPanel _panel;
    /// <summary>
    /// Runs only while the page is visible; the visibility handler starts and stops it.
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Points at the big clock only while the timer view is on screen; Refresh clears it first, so
    /// the tick never writes to a calendar rebuild.
    /// </summary>
    private TextBlock? _clock;

    /// <summary>计时和日历是一个开关钮</summary>
    private static bool _showsTimer = true;

    /// <summary>计时这一边当前选中的项目；没计时时用</summary>
    private Guid? _selectedId;

    /// <summary>日历月份和当前看的项目，会话内记住</summary>
    private DateTime _month = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    /// <summary>
    /// Null means the calendar shows all projects; list rows and the day popup set it to one
    /// project's id.
    /// </summary>
    private Guid? _focusId;

    public CheckInPage()
    {
        // Everything goes into one vertical panel inside a scroll viewer, so long calendars and
        // lists scroll as a whole.
        _panel = new StackPanel { Margin = new Thickness(24, 16, 24, 24) };
        Content = new ScrollViewer { Content = _panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // The tick updates only the clock text instead of calling Refresh, so buttons and the
        // picker are not rebuilt every second; with no timer state the text stays as it was built.
        _tick.Tick += (_, _) =>
        {
            if (_clock == null) return;
            if (Timer is { } state) _clock.Text = CheckInTimerState.Text(state.Elapsed(DateTime.UtcNow));
        };
        // Coming into view starts the tick and rebuilds, catching up on any Refresh calls that
        // were skipped while the page was hidden.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) { _tick.Start(); Refresh(); }
            else _tick.Stop();
        };
        // Queues Refresh on this page's dispatcher whenever the shared timer changes, so changes
        // made outside this page show here as well.
        CheckInTimers.Changed += () => Dispatcher.BeginInvoke(Refresh);
        AutomationProperties.SetName(this, "打卡");
    }

    /// <summary>计时器在进程里单份，计时页和状态栏看的是同一块</summary>
    private static CheckInTimerState? Timer { get => CheckInTimers.Current; set => CheckInTimers.Current = value; }

    /// <summary>
    /// True while any timer state exists, running or paused.
    /// </summary>
    public static bool TimerActive => Timer is not null;

    /// <summary>
    /// Builds the check-in project list from the same today items the main window uses; the timer
    /// view keeps only active ones, while the calendar keeps archived ones too.
    /// </summary>
    private List<TodayProject> Projects() =>
        CheckInBook.Projects(MainWindow.TodayItems(App.Repo.Projects, App.Repo.Types));

    public void Refresh()
    {
        // A hidden page does not rebuild; the IsVisibleChanged handler calls Refresh again once it
        // is shown.
        if (!IsVisible) return;
        _panel.Children.Clear();
        _clock = null;
        // The chosen tab is stored in the static field, so a newly created page opens on the same
        // tab.
        _panel.Children.Add(Ui.PageSwitch(["计时", "日历"], _showsTimer ? 0 : 1,
            i => { _showsTimer = i == 0; Refresh(); }));
        _panel.Children.Add(new Border { Height = 10 });
        if (_showsTimer) BuildTimer();
        else BuildCalendar();
    }

    // 计时

    private void BuildTimer()
    {
        // Only active projects can be timed or checked in here; archived ones appear only in the
        // calendar.
        var projects = Projects().Where(t => t.Project.IsActive).ToList();
        _panel.Children.Add(Ui.PageTitle("打卡"));
        // With nothing to show, the page offers a button that creates a project and then stops
        // building.
        if (projects.Count == 0)
        {
            _panel.Children.Add(Ui.Muted("还没有打卡项目。新建一个打卡项目，或者在项目设置里加入打卡。", 14));
            var build = new Button { Content = "新建打卡", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0) };
            build.Click += (_, _) => Ui.MainOf(this)?.NewProjectFromToday();
            _panel.Children.Add(build);
            return;
        }

        // Choice order: the project of an existing timer wins, then the last picker choice, then
        // the first project. Example: a timer runs on B while A was last picked, so B is shown; if
        // the picked project was archived, the first project is used.
        var state = Timer;
        var selected = (state is null ? null
            : projects.FirstOrDefault(t => t.Project.Id == state.ProjectId))
              ?? projects.FirstOrDefault(t => t.Project.Id == _selectedId) ?? projects[0];
        // Cannot be null here, because projects has at least one item after the empty check.
        var p = selected!.Project;

        // 选择器 + 「进详情」
        var row = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Width = 360, Margin = new Thickness(0, 10, 0, 0) };
        _panel.Children.Add(row);
        var types = App.Repo.Types;
        // Picker items carry a coloured dot and a "✓" on names already checked in today; Spoken
        // adds the same fact as words.
        var options = projects.Select(t => new PickOption(t.Project.Id,
            t.Project.Name + (t.Project.CheckedToday ? "  ✓" : ""),
            FolderWindow.Brush(Ui.ColorOf(t.Project, types)),
            t.Project.Name + (t.Project.CheckedToday ? "，今天已打卡" : ""))).ToList();
        // 小圆点和名字：常驻项目名字有颜色，和这张页的风格一致
        var dot = new FrameworkElementFactory(typeof(Ellipse));
        dot.SetValue(WidthProperty, 10.0);
        dot.SetValue(HeightProperty, 10.0);
        dot.SetValue(MarginProperty, new Thickness(0, 0, 8, 0));
        dot.SetBinding(Shape.FillProperty, new System.Windows.Data.Binding("Dot"));
        var label = new FrameworkElementFactory(typeof(TextBlock));
        label.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Text"));
        label.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        panel.AppendChild(dot);
        panel.AppendChild(label);
        // The picker is disabled while a timer exists, so a running or paused timer can't be moved
        // to another project.
        var picker = new ComboBox
        {
            IsEnabled = state is null,
            MinWidth = 220,
            ItemsSource = options,
            ItemTemplate = new DataTemplate { VisualTree = panel },
            SelectedItem = options.First(o => o.Id == p.Id)
        };
        AutomationProperties.SetName(picker, "打卡项目");
        // Picking remembers the id and rebuilds, so the clock, buttons and the round button follow
        // the new project.
        picker.SelectionChanged += (_, _) =>
        {
            if (picker.SelectedItem is PickOption option)
            {
                _selectedId = option.Id;
                Refresh();
            }
        };
        var detail = new Button { Content = "详情", Margin = new Thickness(8, 0, 0, 0), ToolTip = $"打开「{p.Name}」的详情" };
        detail.Click += (_, _) => Ui.MainOf(this)?.OpenProject(p.Id);
        var pickRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        pickRow.Children.Add(picker);
        pickRow.Children.Add(detail);
        row.Children.Add(pickRow);

        // 时钟
        _clock = new TextBlock
        {
            Text = CheckInTimerState.Text(state?.Elapsed(DateTime.UtcNow) ?? 0),
            FontSize = 56,
            FontFamily = Ui.Mono,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 18, 0, 8),
            Opacity = state is null ? 0.45 : 1
        };
        AutomationProperties.SetName(_clock, "计时");
        row.Children.Add(_clock);

        var controls = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        // The label has three states: no timer shows 开始, a running timer shows 暂停, a paused timer
        // shows 继续.
        var verb = state is null ? "开始" : state.IsRunning ? "暂停" : "继续";
        var startPause = new Button { Content = Ui.IconText(state?.IsRunning == true ? "\uE769" : "\uE768", verb), MinWidth = 90 };
        AutomationProperties.SetName(startPause, verb);
        // StartOrToggle starts a timer for p or toggles the existing one; RefreshAll then reloads
        // the main window's cached lists as well as this page.
        startPause.Click += (_, _) => { CheckInTimers.StartOrToggle(p.Id); RefreshAll(); };
        controls.Children.Add(startPause);
        if (state is not null)
        {
            var discard = new Button { Content = "放弃这次计时", Margin = new Thickness(8, 0, 0, 0) };
            // Discarding asks for OK first; anything else leaves the timer alone.
            discard.Click += (_, _) =>
            {
                if (MessageBox.Show(Window.GetWindow(this), "放弃这次计时？什么都不会记下。",
                        "放弃计时", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
                // Clearing the shared timer state ends the session without calling Finish or
                // writing a check-in.
                Timer = null;
                RefreshAll();
            };
            controls.Children.Add(discard);
        }
        row.Children.Add(controls);

        // 今天状态：打卡这一下是一颗大圆，和计时器一样在这一屏的中心
        var today = p.CheckIns.FirstOrDefault(c => c.Day == LocalDays.Today);
        // Label cases: a timer exists gives "结束并打卡"; no check-in today gives "打卡"; otherwise
        // "今天已打卡", plus a line like "30 分钟" when minutes are recorded.
        var press = state is not null ? "结束并打卡"
            : today is null ? "打卡"
            : $"今天已打卡{(today.Minutes is { } m ? $"\n{m} 分钟" : "")}";
        // Ui.ColorOf is applied twice: first to get the project's colour string, then to turn that
        // string into a Color.
        var tint = Ui.ColorOf(Ui.ColorOf(p, types));
        // The "already checked" look is used only without a timer; while timing, the button is
        // always the solid colour that finishes the timer.
        var checkedToday = state is null && today is not null;
        var button = new Button
        {
            Width = 170,
            Height = 170,
            Margin = new Thickness(0, 26, 0, 10),
            HorizontalAlignment = HorizontalAlignment.Center,
            Content = new TextBlock
            {
                Text = press,
                FontSize = 18,
                FontWeight = FontWeights.SemiBold,
                TextAlignment = TextAlignment.Center,
                Foreground = checkedToday ? new SolidColorBrush(tint) : Brushes.White
            },
            Template = Round(checkedToday ? Color.FromArgb(34, tint.R, tint.G, tint.B) : tint, tint),
            ToolTip = checkedToday ? "改今天的时长和备注" : null
        };
        // The line break is replaced with a space so screen readers read the label as one phrase.
        AutomationProperties.SetName(button, press.Replace("\n", " "));
        button.Click += (_, _) => Press(p);
        row.Children.Add(button);

        row.Children.Add(new TextBlock
        {
            Text = $"连续 {p.CheckInStreak} 天 · 一共 {p.CheckInCount} 天",
            HorizontalAlignment = HorizontalAlignment.Center,
            Opacity = 0.7
        });

        var hint = Ui.Muted("计时只记在这台电脑上，关掉程序也接着算。结束时时长写进开始那天的打卡。", 11);
        hint.TextAlignment = TextAlignment.Center;
        hint.Margin = new Thickness(0, 6, 0, 0);
        row.Children.Add(hint);
    }

    /// <summary>
    /// A button template whose border has corner radius 85, half the 170-pixel button size, so the
    /// button draws as a circle with its content centred.
    /// </summary>
    private static ControlTemplate Round(Color fill, Color stroke)
    {
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(85));
        border.SetValue(Border.BackgroundProperty, new SolidColorBrush(fill));
        border.SetValue(Border.BorderBrushProperty, new SolidColorBrush(stroke));
        border.SetValue(Border.BorderThicknessProperty, new Thickness(2));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);
        template.VisualTree = border;
        return template;
    }

    /// <summary>
    /// 打卡这一下是一颗按钮：没在计时时，今天还没打就直接打卡，已经打了就弹编辑窗改时长和备注；
    /// 正在计时就是结束并打卡。
    /// </summary>
    private void Press(Project p)
    {
        // In read-only mode the press does nothing at all, including no refresh.
        if (App.Repo.IsReadOnly) return;
        if (Timer is not null)
        {
            // Any timer, even one for another project, is finished here; the picker being locked
            // keeps it on p.
            CheckInTimers.Finish(Window.GetWindow(this));
        }
        else if (p.CheckedToday)
        {
            // Today is already checked in, so the press opens the editor for today's minutes and
            // note instead of adding a second check-in.
            new CheckInEditorWindow(p.Id, LocalDays.Today) { Owner = Window.GetWindow(this) }.ShowDialog();
        }
        else
        {
            App.Repo.Update(p.Id, x => x.CheckIn());
        }
        RefreshAll();
    }

    /// <summary>
    /// Shared after every change so the main window's session caches and this page show the same
    /// data.
    /// </summary>
    private void RefreshAll()
    {
        // 项目列表和颜色点是会话级缓存，改了打卡不刷一下就停在旧样子上
        Ui.MainOf(this)?.ReloadFromPage();
        Refresh();
    }

    // 日历

    private void BuildCalendar()
    {
        // The calendar uses all check-in projects, archived ones included, so their past records
        // can still be viewed.
        var projects = Projects();
        var types = App.Repo.Types;
        // If the focused project is no longer in the list, focus becomes null and the view falls
        // back to all projects.
        var focus = projects.FirstOrDefault(t => t.Project.Id == _focusId)?.Project;
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
        _panel.Children.Add(grid);

        var left = new StackPanel { Margin = new Thickness(0, 0, 20, 0) };
        grid.Children.Add(left);

        // 上月 / 本月 / 下月
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        var nav = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(nav, Dock.Right);
        var prev = Ui.Chevron(false, "上个月");
        prev.Click += (_, _) => { _month = _month.AddMonths(-1); Refresh(); };
        var current = new Button
        {
            Content = "本月",
            Margin = new Thickness(4, 0, 4, 0),
            IsEnabled = _month != new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1)
        };
        current.Click += (_, _) => { _month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1); Refresh(); };
        var next = Ui.Chevron(true, "下个月");
        next.Click += (_, _) => { _month = _month.AddMonths(1); Refresh(); };
        nav.Children.Add(prev);
        nav.Children.Add(current);
        nav.Children.Add(next);
        head.Children.Add(nav);
        head.Children.Add(Ui.PageTitle("打卡", $"{_month.Year}年{_month.Month}月"));
        left.Children.Add(head);
        left.Children.Add(Ui.Muted(focus is null
            ? "每天的小点是那天打了卡的项目。点一天看是哪些；在右边选一个项目，可以补打卡、改时长。"
            : $"在看「{focus.Name}」：点一天补打卡、改时长和备注。点右边的「全部」看所有项目。", 12));

        // 星期行
        var week = new UniformGrid { Columns = 7, Margin = new Thickness(0, 10, 0, 4) };
        foreach (var n in CheckInBook.WeekdayNames)
            week.Children.Add(new TextBlock { Text = n, FontSize = 11, Opacity = 0.6, Margin = new Thickness(4, 0, 0, 0) });
        left.Children.Add(week);

        var monthGrid = new UniformGrid { Columns = 7 };
        // Each day from CheckInBook.MonthGrid becomes one cell; the seven-column grid wraps them
        // into weeks.
        foreach (var day in CheckInBook.MonthGrid(_month))
            monthGrid.Children.Add(Cell(day, projects, focus, types));
        left.Children.Add(monthGrid);

        // 右边：项目列表
        var right = new StackPanel { Margin = new Thickness(0, 46, 0, 0) };
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);
        // The "全部" row clears focus; it is highlighted when nothing is focused, and its detail
        // line counts this month's check-ins across all projects.
        right.Children.Add(ListRow(null, "全部", "8E8E93",
            $"本月 {CheckInBook.MonthCount(projects.Select(t => t.Project), _month)} 次打卡", _focusId == null));
        foreach (var t in projects)
            right.Children.Add(ListRow(t.Project.Id, t.Project.Name, Ui.ColorOf(t.Project, types),
                CheckInBook.Detail(t.Project, _month), _focusId == t.Project.Id, t.Project.IsActive));
        var build = new Button { Content = "＋ 新建打卡", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(8, 8, 0, 0) };
        build.Click += (_, _) => Ui.MainOf(this)?.NewProjectFromToday();
        right.Children.Add(build);
    }

    /// <summary>网格里的一天：看着一个项目时用它的颜色铺底，全部时用小色点表示当天打过卡的项目。</summary>
    private UIElement Cell(DateTime day, List<TodayProject> projects, Project? focus, IReadOnlyList<ProjectType> types)
    {
        // The date key used to match check-in records to this cell.
        var key = LocalDays.KeyOfLocal(day);
        // Only the month number is compared, so days that belong to other months draw at 0.4
        // opacity.
        var inMonth = day.Month == _month.Month;
        var isToday = day == DateTime.Today;
        // Only set when a project is focused; with all projects shown, no single check-in is read.
        var checkIn = focus?.CheckIns.FirstOrDefault(c => c.Day == key);
        // Counts every project checked in on this day, whether focused or not; the popup and the
        // spoken status use it.
        var checkedProjects = projects.Where(t => t.Project.CheckIns.Any(c => c.Day == key)).ToList();
        var tint = focus is null ? null : Ui.ColorOf(focus, types);

        var content = new StackPanel();
        content.Children.Add(new TextBlock
        {
            Text = day.Day.ToString(),
            FontFamily = Ui.Mono,
            FontWeight = isToday ? FontWeights.Bold : FontWeights.Normal,
            Opacity = inMonth ? 1 : 0.4
        });
        if (focus is null && checkedProjects.Count > 0)
        {
            // 小色点取项目自己的颜色，文件夹或类型的都能认出来
            var dots = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            // At most six dots are drawn, then a count of the rest. Example: nine projects show
            // six dots and "+3".
            foreach (var t in checkedProjects.Take(6))
            {
                var dot = Ui.Dot(Ui.ColorOf(t.Project, types), 7);
                dot.Margin = new Thickness(0, 0, 3, 3);
                dots.Children.Add(dot);
            }
            if (checkedProjects.Count > 6)
                dots.Children.Add(new TextBlock { Text = $"+{checkedProjects.Count - 6}", FontSize = 9, Opacity = 0.6 });
            content.Children.Add(dots);
        }
        if (checkIn?.Minutes is { } m)
            content.Children.Add(new TextBlock { Text = $"{m} 分钟", FontSize = 10, Margin = new Thickness(0, 4, 0, 0) });
        if (checkIn is { Note.Length: > 0 })
            content.Children.Add(new TextBlock { Text = checkIn.Note, FontSize = 10, TextTrimming = TextTrimming.CharacterEllipsis, Opacity = 0.9 });
        // 手动的白色，自动补的压暗，一眼分得出哪些天是补的
        if (checkIn is { Auto: false })
            foreach (var t in content.Children.OfType<TextBlock>())
                t.Foreground = Brushes.White;

        // A focused check-in is tinted with alpha 217 when made by hand and 85 when automatic; any
        // other cell gets a faint grey, stronger inside the month (20) than outside it (8).
        var fill = checkIn is not null && tint is not null
            ? Ui.Tint(tint, checkIn.Auto ? (byte)85 : (byte)217)
            : new SolidColorBrush(Color.FromArgb(inMonth ? (byte)20 : (byte)8, 128, 128, 128));
        // Days after today are disabled, so no check-in can be made for a future day.
        var future = day > DateTime.Today;
        var button = new Button
        {
            Content = content,
            Height = 74,
            Margin = new Thickness(3),
            Padding = new Thickness(6, 4, 6, 4),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Top,
            Background = fill,
            BorderThickness = new Thickness(isToday ? 2 : 0),
            BorderBrush = Theme.Accent,
            IsEnabled = !future,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // Builds the spoken status: with all projects shown it is the count of projects checked
        // in; with a focused project it is checked-in with minutes and "自动补的", or not checked in.
        var status = focus is null
            ? (checkedProjects.Count > 0 ? $"，{checkedProjects.Count} 个项目打了卡" : "")
            : checkIn is not null ? $"，已打卡{(checkIn.Minutes is { } mm ? $" {mm} 分钟" : "")}{(checkIn.Auto ? "（自动补的）" : "")}"
            : "，没打卡";
        var spoken = $"{Ui.DayText(day)}{status}";
        AutomationProperties.SetName(button, spoken);
        button.ToolTip = spoken;
        // 单击：看这天打了卡的项目，在那里单击切换成看它。
        // 看着一个项目时，单击开窗补打卡、写时长和备注。
        button.Click += (_, _) =>
        {
            if (focus is not null)
            {
                new CheckInEditorWindow(focus.Id, key) { Owner = Window.GetWindow(this) }.ShowDialog();
                RefreshAll();
            }
            else ShowDay(button, day, checkedProjects, types);
        };
        return button;
    }

    /// <summary>点一天：弹出那天打卡的项目，在那里单击切换成看这个。</summary>
    private void ShowDay(UIElement anchor, DateTime day, List<TodayProject> checkedProjects, IReadOnlyList<ProjectType> types)
    {
        var key = LocalDays.KeyOfLocal(day);
        var panel = new StackPanel { Margin = new Thickness(12), MinWidth = 220 };
        // StaysOpen is false, so clicking outside closes the popup; each click opens a new one.
        var popup = new Popup { PlacementTarget = anchor, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true };
        panel.Children.Add(new TextBlock { Text = Ui.DayText(day), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });
        if (checkedProjects.Count == 0)
            panel.Children.Add(Ui.Muted("这天没有打卡。在右边选一个项目再点这天，可以补打卡。", 12));
        foreach (var t in checkedProjects)
        {
            var row = new DockPanel();
            var dot = Ui.Dot(Ui.ColorOf(t.Project, types), 8);
            dot.Margin = new Thickness(0, 0, 8, 0);
            row.Children.Add(dot);
            // First cannot fail here, because checkedProjects was filtered on a check-in with this
            // same key.
            if (t.Project.CheckIns.First(c => c.Day == key).Minutes is { } m)
            {
                var minutes = new TextBlock { Text = $"{m} 分钟", Opacity = 0.7, Margin = new Thickness(12, 0, 0, 0) };
                // Minutes are docked right before the name is added, so the name fills the rest of
                // the row.
                DockPanel.SetDock(minutes, Dock.Right);
                row.Children.Add(minutes);
            }
            row.Children.Add(new TextBlock { Text = t.Project.Name });
            var pick = Ui.FlatButton(row, t.Project.Name);
            var id = t.Project.Id;
            // Choosing a project closes the popup and focuses that project, so the month is
            // redrawn in its colour.
            pick.Click += (_, _) => { popup.IsOpen = false; _focusId = id; Refresh(); };
            panel.Children.Add(pick);
        }
        popup.Child = new Border
        {
            Child = panel,
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Background = Theme.Bg2,
            BorderBrush = Theme.LineBrush
        };
        popup.IsOpen = true;
    }

    /// <summary>右边一行：颜色条 + 名字 + 月度小结，选中的有灰底。</summary>
    private UIElement ListRow(Guid? id, string title, string hex, string detail, bool selected, bool active = true)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(Ui.Bar(hex, 30));
        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = title, FontWeight = selected ? FontWeights.Bold : FontWeights.SemiBold });
        text.Children.Add(new TextBlock { Text = detail, FontSize = 11, Opacity = 0.6, TextWrapping = TextWrapping.Wrap, MaxWidth = 220 });
        row.Children.Add(text);
        // The accessible name combines title, detail and selected state, because the visual parts
        // are separate text blocks.
        var button = Ui.FlatButton(row, title + "，" + detail + (selected ? "，已选中" : ""));
        // 归档的项目淡一些：它的记录照样看得到，只是不再打卡
        button.Opacity = active ? 1 : 0.5;
        if (selected) button.Background = new SolidColorBrush(Color.FromArgb(34, 128, 128, 128));
        button.ToolTip = id is null ? "看所有项目" : "单击只看它，双击打开详情";
        // A click sets focus, or clears it when id is null for "全部"; only project rows also open
        // details on double click.
        button.Click += (_, _) => { _focusId = id; Refresh(); };
        if (id is { } pid) button.MouseDoubleClick += (_, _) => Ui.MainOf(this)?.OpenProject(pid);
        return button;
    }

    /// <summary>
    /// Picker item: Dot and Text feed the item template; Spoken is the text read aloud.
    /// </summary>
    private sealed record PickOption(Guid Id, string Text, Brush Dot, string Spoken)
    {
        /// <summary>
        /// The ComboBox uses ToString for the selected text and type-ahead search, so it returns
        /// the spoken form.
        /// </summary>
        public override string ToString() => Spoken;
    }
}
