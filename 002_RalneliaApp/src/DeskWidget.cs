/*
 * Shows a small borderless, transparent window that never takes focus. It renders one of four
 * views: today, check-in, schedule or course, with a row of tabs above to switch between them.
 * Rebuild throws away and recreates the whole card from the repository, and runs on repository,
 * theme and timer changes, every 30 seconds, when the window becomes visible and after every user
 * action. A one-second timer only rewrites the clock of a running check-in timer, without a
 * rebuild. Each action key records the cue and stage it showed, and Press re-derives the action
 * and refuses to act if either has changed. Size, position, pin state, chosen view and page are
 * all read from and written back to ViewPrefs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Ralnelia.Core.Model;

namespace Ralnelia.App;

/// <summary>
/// 桌面小组件：在桌面一角显示今天、打卡、日程、课程其中一块，可拖动、可换大小。
/// </summary>
public sealed class DeskWidget : Window
{
    /// <summary>
    /// Font list in fallback order; it is used for the tab icons.
    /// </summary>
    static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <summary>
    /// Empty margin on every side of the card so the drop shadow is not clipped by the window edge;
    /// the window is always the card size plus twice this. Wide also reuses it as horizontal
    /// padding, and the habit chips use it as their gap.
    /// </summary>
    const double Shadow = 10;

    // 将尺寸具名化，未来调整时只改这里
    public static readonly Dictionary<string, Size> Sizes = new()
    {
        ["small"] = new Size(172, 172),
        ["medium"] = new Size(364, 172),
        ["large"] = new Size(364, 380),
    };

    /// <summary>
    /// Single child of the window; Rebuild replaces only its Child and brushes, never the card
    /// itself.
    /// </summary>
    readonly Border _card;
    /// <summary>
    /// Set only by TimerPanel while a timer is on screen, and cleared at the start of every
    /// Rebuild, so the second tick never writes into a block that is no longer shown.
    /// </summary>
    TextBlock? _clock;

    const double MainSize = 13;
    const double NoteSize = 11;

    /// <summary>
    /// Refreshes time-dependent text such as reasons, overdue marks and upcoming rows; it runs only
    /// while the window is visible.
    /// </summary>
    readonly DispatcherTimer _minute = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Runs only while a running timer's clock is displayed; Rebuild stops it and TimerPanel
    /// restarts it.
    /// </summary>
    readonly DispatcherTimer _second = new() { Interval = TimeSpan.FromSeconds(1) };

    /// <summary>
    /// Shared by Press and the check-in chips, so a click on either blocks both for 0.3 s; MinValue
    /// lets the first press through.
    /// </summary>
    DateTime _lastPress = DateTime.MinValue;

    public DeskWidget()
    {
        Title = "Ralnelia 小组件";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;    // 点它不抢走前台
        // Pin state persists across runs through ViewPrefs and is changed from the context menu.
        Topmost = ViewPrefs.DeskTopmost;

        _card = new Border
        {
            CornerRadius = new CornerRadius(16),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12),
            Margin = new Thickness(Shadow),
            Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 2, Opacity = 0.28, Direction = 270 },
        };
        Content = _card;
        // ApplySize has to run before PlaceOnScreen, because placement reads Width for both the
        // on-screen test and the default corner.
        ApplySize();
        PlaceOnScreen();

        // Dragging anywhere on the card moves the window; the new position is saved only after
        // DragMove returns normally.
        _card.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState != MouseButtonState.Pressed) return;
            // DragMove throws when the left button is no longer down; in that case nothing is
            // saved.
            try { DragMove(); } catch (InvalidOperationException) { return; }
            ViewPrefs.DeskPosition = new Point(Left, Top);
        };
        // The first menu is built here and then rebuilt on each opening.
        ContextMenu = BuildMenu();
        ContextMenuOpening += (_, _) => ContextMenu = BuildMenu(); // 菜单状态是当下读出来的

        // Change notifications are queued onto this window's dispatcher instead of rebuilding
        // inline; Rebuild itself does nothing while the window is hidden.
        App.Repo.Changed += _ => Dispatcher.BeginInvoke(Rebuild);
        Theme.Changed += () => Dispatcher.BeginInvoke(Rebuild);
        CheckInTimers.Changed += () => Dispatcher.BeginInvoke(Rebuild);
        _minute.Tick += (_, _) => Rebuild();
        // Only touches the clock text; it stops doing anything once no clock is shown or the
        // current timer is paused or gone.
        _second.Tick += (_, _) =>
        {
            if (_clock is null || CheckInTimers.Current is not { IsRunning: true } live) return;
            _clock.Text = CheckInTimerState.Text(live.Elapsed(DateTime.UtcNow));
        };
        IsVisibleChanged += (_, _) =>
        {
            // Showing the window restarts the minute refresh and rebuilds immediately. Hiding it
            // stops both timers; the second timer comes back only through TimerPanel.
            if (IsVisible) { _minute.Start(); Rebuild(); } else { _minute.Stop(); _second.Stop(); }
        };

        AutomationProperties.SetName(this, "Ralnelia 小组件");
    }

    /// <summary>
    /// Size key straight from preferences; Small and Large compare against it, and any other key
    /// gets the medium limits in the views.
    /// </summary>
    static string Family => ViewPrefs.DeskSize;
    static bool Small => Family == "small";
    static bool Large => Family == "large";

    /// <summary>窗口要把卡片的影子也算进去。</summary>
    void ApplySize()
    {
        // Example: medium 364×172 becomes a 384×192 window once the 10-pixel shadow margin is
        // added on each side.
        var size = Sizes[Family];
        Width = size.Width + Shadow * 2;
        Height = size.Height + Shadow * 2;
    }

    /// <summary>角落那个位置不该让它每次启动都跑回去。屏幕没了，才算回去。</summary>
    void PlaceOnScreen()
    {
        // WorkArea 已经是逻辑像素：任务栏占哪边，就从那边退开，不用换算、也不会压住任务栏
        var area = SystemParameters.WorkArea;
        // Bounding rectangle of all monitors together, used to tell whether a saved position is
        // still reachable.
        var full = new Rect(
            SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);

        // The saved spot is kept only if the point at the window's horizontal middle, 30 pixels
        // below its top, lies on some screen. Example: a small window (192 wide) saved at (1900,
        // 0) is tested at (1996, 30).
        if (ViewPrefs.DeskPosition is { } saved && full.Contains(new Point(saved.X + Width / 2, saved.Y + 30)))
        {
            Left = saved.X;
            Top = saved.Y;
            return;
        }

        // Default is the top-right corner of the work area, 12 pixels in. Example: Right 1920 with
        // a 384-wide window gives Left 1524.
        Left = area.Right - Width - 12;
        Top = area.Top + 12;
    }

    /// <summary>
    /// Three checkable size items whose check mark follows the current size key, then pin, open
    /// main window and hide. The hide and open items go through DeskWidgetHost, not this window.
    /// </summary>
    ContextMenu BuildMenu()
    {
        var menu = new ContextMenu();
        foreach (var (key, label) in new[] { ("small", "小"), ("medium", "中"), ("large", "大") })
        {
            var item = new MenuItem { Header = label, IsCheckable = true, IsChecked = Family == key };
            item.Click += (_, _) => SetFamily(key);
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        var pin = new MenuItem { Header = "总在最前面", IsCheckable = true, IsChecked = Topmost };
        // Toggles the window's own Topmost and stores the result, so the next run starts the same
        // way.
        pin.Click += (_, _) => { Topmost = !Topmost; ViewPrefs.DeskTopmost = Topmost; };
        menu.Items.Add(pin);
        var open = new MenuItem { Header = "打开 Ralnelia" };
        open.Click += (_, _) => DeskWidgetHost.OpenMain();
        menu.Items.Add(open);
        var hide = new MenuItem { Header = "隐藏小组件" };
        hide.Click += (_, _) => DeskWidgetHost.SetShown(false);
        menu.Items.Add(hide);
        return menu;
    }

    /// <summary>右边边缘不动，缩小时窗口从左边长出来。</summary>
    void SetFamily(string family)
    {
        // Keeps the right edge fixed. Example: Left 1524, width 384, so the edge is 1908;
        // switching to small (192) gives Left 1716. The position is saved again because Left
        // moved.
        if (family == Family) return;
        var right = Left + Width;
        ViewPrefs.DeskSize = family;
        ApplySize();
        Left = right - Width;
        ViewPrefs.DeskPosition = new Point(Left, Top);
        Rebuild();
    }

    /// <summary>
    /// Predicate handed to DeskBoard so hidden modules drop out of both the tabs and the chosen
    /// view.
    /// </summary>
    static bool Hidden(string module) => ViewPrefs.IsModuleHidden(module);
    /// <summary>
    /// The preferred view, resolved by DeskBoard against the hidden modules; it may differ from
    /// what is stored.
    /// </summary>
    static DeskContent Current => DeskBoard.Current(ViewPrefs.DeskContent, Hidden);

    /// <summary>
    /// Rebuilds everything from scratch; brushes are reapplied each time so a theme change shows on
    /// the next rebuild.
    /// </summary>
    public void Rebuild()
    {
        if (!IsVisible) return;
        _card.Background = Theme.Bg1;
        _card.BorderBrush = Theme.LineBrush;
        TextElement.SetForeground(_card, Theme.Text);
        // Clearing the clock and stopping the second timer first means only a freshly built timer
        // panel can restart them.
        _clock = null;
        _second.Stop();

        // One local timestamp is shared by every view in this rebuild so they all agree on the
        // time.
        var now = DateTime.Now;
        var items = MainWindow.TodayItems(App.Repo.Projects, App.Repo.Types);
        var split = DeskBoard.InUse(items, Hidden);
        var current = Current;

        UIElement view;
        switch (current)
        {
            case DeskContent.CheckIn:
                view = CheckIn(split, now);
                break;
            case DeskContent.Schedule:
                // Row limits per size: small 3, medium 4, large 9, or 10 for courses.
                view = Agenda(DeskBoard.ScheduleRows(split, now), Small ? 3 : Large ? 9 : 4, "接下来没有安排");
                break;
            case DeskContent.Course:
                view = Agenda(DeskBoard.CourseRows(split, now), Small ? 3 : Large ? 10 : 4, "没有接下来的课");
                break;
            default:
                view = TodayView(split, now);
                break;
        }

        // Tabs dock to the top and the chosen view fills whatever height is left.
        var stack = new DockPanel { LastChildFill = true };
        var tabs = Tabs(current);
        DockPanel.SetDock(tabs, Dock.Top);
        stack.Children.Add(tabs);
        stack.Children.Add(view);
        _card.Child = stack;
    }

    /// <summary>
    /// 每个模块一个页签，按一下换过去。小尺寸只显示图标，中、大尺寸带上标题。
    /// </summary>
    UIElement Tabs(DeskContent current)
    {
        // One equal-width column per available module; the 8-pixel bottom margin separates the
        // tabs from the view.
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        var modules = DeskBoard.Available(Hidden);
        for (int i = 0; i < modules.Count; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            var module = modules[i];
            var selected = module == current;

            var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            row.Children.Add(new TextBlock { Text = Glyph(module), FontFamily = IconFont, FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
            if (!Small)
                row.Children.Add(new TextBlock
                {
                    Text = DeskBoard.Title(module), FontSize = NoteSize, FontWeight = FontWeights.Medium,
                    Margin = new Thickness(5, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                });
            row.Opacity = selected ? 1 : 0.6;

            // Clicking stores the module as the preferred view and rebuilds at once.
            var button = Plain(row, () => { ViewPrefs.DeskContent = DeskBoard.Module(module); Rebuild(); }, DeskBoard.Title(module));
            button.Height = 24;
            // Outer tabs drop their outer gap so the row lines up with the card edges. Example
            // with three tabs: margins (0,0,2,0), (2,0,2,0), (2,0,0,0).
            button.Margin = new Thickness(i == 0 ? 0 : 2, 0, i == modules.Count - 1 ? 0 : 2, 0);
            // A stronger tint marks the selected tab (16% against 5%), alongside its full opacity.
            button.Background = Fade(Theme.Text, selected ? 0.16 : 0.05);
            if (selected) AutomationProperties.SetItemStatus(button, "当前");
            Grid.SetColumn(button, i);
            grid.Children.Add(button);
        }
        return grid;
    }

    /// <summary>
    /// Today has a glyph of its own; the other views borrow the sidebar glyph of the module they
    /// map to.
    /// </summary>
    static string Glyph(DeskContent c) =>
        c == DeskContent.Today ? "\uE706" : SidebarView.FeatureGlyph(DeskBoard.Module(c));

    // ---- 今天 -----------------------------------------------------------

    /// <summary>
    /// 小尺寸一次只放一个项目，按一下换下一个；
    /// 中、大尺寸列出几行项目，下面是一串打卡的小圆键。
    /// </summary>
    UIElement TodayView(List<TodayProject> items, DateTime now)
    {
        var types = App.Repo.Types;

        // Small size shows one project from Today.Queue at a time, picked by the page stored under
        // "today".
        if (Small)
        {
            var queue = Today.Queue(items, now);
            // The Small empty check uses the queue; the medium/large check below uses rows and
            // habits instead.
            if (queue.Count == 0) return Empty("今天没有要做的事");
            int n = DeskBoard.PageIndex(queue, e => e.Item.Project.Id, ViewPrefs.DeskPage("today"));
            var t = queue[n].Item;
            var p = t.Project;
            var root = new DockPanel();

            var key = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            DockPanel.SetDock(key, Dock.Bottom);
            var kill = PrimaryKey(t, now, 48, 32);
            DockPanel.SetDock(kill, Dock.Right);
            key.Children.Add(kill);
            // A pager appears only with more than one item. Its target wraps around: at n = 2 of 3
            // it reads "3/3 ›" and stores the id at index 0.
            if (queue.Count > 1)
            {
                var next = queue[(n + 1) % queue.Count].Item.Project.Id;
                key.Children.Add(Wide($"{n + 1}/{queue.Count} ›", () =>
                {
                    ViewPrefs.SetDeskPage("today", next); Rebuild();
                }, "下一个项目", 32, HorizontalAlignment.Left));
            }
            root.Children.Add(key);

            var body = new StackPanel();
            body.Children.Add(NameLine(p, types, 12));
            body.Children.Add(Note(queue[n].Reason));
            var stepLine = new TextBlock
            {
                Text = Today.NextStep(p, now, false)?.Title ?? "",
                FontSize = NoteSize, TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 2, 0, 0),
            };
            body.Children.Add(stepLine);
            root.Children.Add(TopAligned(Plain(body, () => DeskWidgetHost.OpenMain(p.Id), $"打开「{p.Name}」")));

            return root;
        }

        // Medium and large show project rows plus a strip of check-in chips docked at the bottom.
        var rows = DeskBoard.TodayRows(items, now);
        var habits = Today.Habits(items);
        // The empty message shows only when there are neither rows nor habits.
        if (rows.Count == 0 && habits.Count == 0) return Empty("今天没有要做的事");

        var panel = new DockPanel();
        if (habits.Count > 0)
        {
            var chips = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            // Chip count is capped at 7 for large and 6 for medium.
            foreach (var habit in habits.Take(Large ? 7 : 6))
                chips.Children.Add(CheckInKey(habit, 26, new Thickness(0, 0, Shadow, 0)));
            DockPanel.SetDock(chips, Dock.Bottom);
            panel.Children.Add(chips);
        }

        var list = new StackPanel();
        // Row count: large 7; medium 3 without habits, or 2 when the chip strip takes space.
        foreach (var row in rows.Take(Large ? 7 : habits.Count == 0 ? 3 : 2))
        {
            var p = row.Item.Project;
            var card = new DockPanel { Margin = new Thickness(0, 0, 0, Large ? 8 : 5) };

            var button = PrimaryKey(row.Item, now, 40, 24);
            button.Margin = new Thickness(8, 0, 0, 0);
            DockPanel.SetDock(button, Dock.Right);
            card.Children.Add(button);

            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock
            {
                Text = (p.IsFocused ? "★ " : "") + p.Name,
                FontSize = MainSize, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis,
            });

            var step = Today.NextStep(p, now, false);
            // The step title is appended to the reason only for projects whose progress source is
            // not Manual.
            var top = step is { } pick && p.Source != Project.ProgressSource.Manual
                ? $"{row.Reason} · {pick.Title}"
                : row.Reason;
            var sub = Note(top);
            // Overdue projects turn the note red at full opacity, overriding Note's 0.62.
            if (Today.IsOverdue(p, now)) { sub.Foreground = Theme.Red; sub.Opacity = 1; }
            text.Children.Add(sub);

            var bodyRow = new DockPanel();
            var bar = Bar(Ui.ColorOf(p, types), 26);
            DockPanel.SetDock(bar, Dock.Left);
            bodyRow.Children.Add(bar);
            bodyRow.Children.Add(text);
            card.Children.Add(Plain(bodyRow, () => DeskWidgetHost.OpenMain(p.Id), $"打开「{p.Name}」，{top}"));

            list.Children.Add(card);
        }

        // Counts the rows that did not fit; only the large size reports them.
        int more = rows.Count - list.Children.Count;
        if (more > 0 && Large)
            list.Children.Add(Note($"还有 {more} 个项目"));
        panel.Children.Add(list);
        return panel;
    }

    /// <summary>
    /// 主键：记下显示时的提示和阶段，按下时在 Press 里核对是不是还是同一步。
    /// </summary>
    Button PrimaryKey(TodayProject t, DateTime now, double width, double height)
    {
        // Snapshot of the action at render time. Stage is -1 when there is no cue; Press compares
        // both values to decide whether the key still means the same thing.
        var project = t.Project;
        var action = Today.PrimaryAction(t, now);
        var text = Today.ActionText(t, action, now);
        var cue = action.Cue;
        int stage = cue is null ? -1 : project.StageIndex(cue);
        // The key shows a check mark for check-in and a play sign otherwise. An empty action text
        // falls back to a fixed label and tooltip.
        var key = new DeckKeyButton(action.Kind == TodayActionKind.CheckIn ? "✓" : "▶", width, height,
            text.Length == 0 ? "推进" : text)
        {
            IsEnabled = action.Kind != TodayActionKind.None && !App.Repo.IsReadOnly,
            ToolTip = text.Length == 0 ? "现在没有可以推进的" : text,
            // 按钮默认拉满行高，这里居中
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Only ids and the stage index are captured; Press looks the project up again instead of
        // trusting this row.
        key.Click += (_, _) => Press(project.Id, action.Cue?.Id, stage);
        return key;
    }

    /// <summary>小组件就是一颗按钮：单击就做，跟「今天」同一条管线，连点由 Throttle 挡掉。</summary>
    void Press(Guid id, Guid? cueId, int stage)
    {
        // Throttle runs first, so even a press on a read-only repository resets the 0.3 s window.
        if (!Throttle() || App.Repo.IsReadOnly) return;
        var now = DateTime.Now;
        // Reloads today's items so the decision uses current data; a project that is gone makes
        // the press do nothing.
        var t = MainWindow.TodayItems(App.Repo.Projects, App.Repo.Types).FirstOrDefault(x => x.Project.Id == id);
        if (t is not { } row) return;
        var p = row.Project;
        // 显示之后库可能又动过一次：对一个已经不是原题目的键按下去，等于没有看见就推进了一步
        if (!DeskBoard.StillSame(Today.PrimaryAction(row, now), p, cueId, stage))
        {
            // A changed action only refreshes the view, so the user sees the new key before
            // anything is written.
            Rebuild();
            return;
        }
        if (Today.PrimaryAction(row, now) is { Kind: TodayActionKind.Advance, Cue: { } cue })
        {
            int at = p.StageIndex(cue);
            // Target stage is the next one, clamped at the last. Example: at 2 with LastIndex 4
            // gives title 3; at 4 it stays 4.
            var to = p.Vocabulary.Title(at < p.Vocabulary.LastIndex ? at + 1 : at);
            // 跳过时的说明要写跳出去的那个，不是页上留下的那个：此刻它才是真的跳过去的那条
            var skipped = Today.NextStep(p, now, true)?.Title
                       ?? (cue.Title.Length == 0 ? $"第 {cue.Number} 条" : cue.Title);
            // The text passed with the update describes the change as from the skipped step to the
            // target stage.
            App.Repo.Update(p.Id, x => x.AdvanceCue(cue.Id, row.Type), $"「{skipped}」推进到「{to}」");
        }
        else if (Today.PrimaryAction(row, now).Kind == TodayActionKind.CheckIn)
            App.Repo.Update(p.Id, x => x.CheckIn(), $"「{p.Name}」今天打卡");
    }

    /// <summary>
    /// Accepts one press per 0.3 s. Example: presses at 0, 0.2 and 0.35 s; the second is rejected
    /// and does not move _lastPress, so the third, 0.35 s after the first, passes.
    /// </summary>
    bool Throttle()
    {
        var now = DateTime.Now;
        if ((now - _lastPress).TotalSeconds < 0.3) return false;
        _lastPress = now;
        return true;
    }

    // ---- 打卡 -----------------------------------------------------------

    /// <summary>小尺寸只有计时那一块，中尺寸旁边列出其他打卡项目，大尺寸下面再加本周。</summary>
    UIElement CheckIn(List<TodayProject> items, DateTime now)
    {
        var list = DeskBoard.CheckInList(items);
        var timer = CheckInTimers.Current;
        // timed is null both when no timer exists and when the timer's project is not in the
        // check-in list.
        var timed = timer is null ? null : list.FirstOrDefault(x => x.Project.Id == timer.ProjectId);
        // DeskBoard chooses the shown project from the timed id and the stored "habit" page.
        var current = DeskBoard.CheckInCurrent(list, timed?.Project.Id, ViewPrefs.DeskPage("habit"));
        // With no check-in projects the message is clickable and opens the main window.
        if (current is null) return Empty("还没有打卡项目", () => DeskWidgetHost.OpenMain());

        var panel = TimerPanel(current, timed is null ? null : timer);

        if (Small)
        {
            var root = new DockPanel();
            // Paging is offered only when no timer is shown and there is more than one project;
            // the index wraps like the today pager.
            if (timed is null && list.Count > 1)
            {
                int index = list.FindIndex(x => x.Project.Id == current.Project.Id);
                var next = list[(index + 1) % list.Count].Project.Id;
                var button = Wide($"{index + 1}/{list.Count}  下一个 ›", () =>
                {
                    ViewPrefs.SetDeskPage("habit", next); Rebuild();
                }, "下一个打卡项目", 26);
                button.Margin = new Thickness(0, 6, 0, 0);
                DockPanel.SetDock(button, Dock.Bottom);
                root.Children.Add(button);
            }
            root.Children.Add(panel);
            return root;
        }

        // Up to three other projects, excluding the current one.
        var others = list.Where(x => x.Project.Id != current.Project.Id).Take(3).ToList();
        // Three columns: timer panel, a 12-pixel gap, then the other projects. Large wraps this
        // grid in a fixed 150-pixel block and adds the week grid below.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var top = Large ? new Grid { Height = 150 } : grid;
        if (Large) top.Children.Add(grid);
        grid.Children.Add(panel);

        var column = new StackPanel();
        foreach (var other in others)
            column.Children.Add(HabitRow(other, timed is null));
        Grid.SetColumn(column, 2);
        grid.Children.Add(column);
        if (!Large) return grid;

        var dock = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        dock.Children.Add(top);
        dock.Children.Add(WeekGrid([current, .. others], now));
        return dock;
    }

    /// <summary>没在计时就是开始键；在计时就是暂停/继续和结束，上面跑着时间。</summary>
    UIElement TimerPanel(TodayProject t, CheckInTimerState? timer)
    {
        // Read-only state is captured when the panel is built, so the start key checks the value
        // from that moment.
        var p = t.Project;
        var root = new DockPanel();
        var keys = new UniformGrid { Rows = 1, Margin = new Thickness(0, 6, 0, 0) };
        DockPanel.SetDock(keys, Dock.Bottom);
        bool readOnly = App.Repo.IsReadOnly;

        if (timer is null)
        {
            // The label differs once today is already checked. Starting also stores this project
            // as the page so it stays selected afterwards.
            keys.Children.Add(Wide(p.CheckedToday ? "▶ 再练一段" : "▶ 开始", () =>
            {
                if (readOnly) return;
                CheckInTimers.StartOrToggle(p.Id);
                ViewPrefs.SetDeskPage("habit", p.Id);
            }, "开始计时", 32));
        }
        else
        {
            var toggle = Wide(timer.IsRunning ? "❚❚" : "▶", () => CheckInTimers.StartOrToggle(p.Id),
                timer.IsRunning ? "暂停" : "继续", 32);
            toggle.Margin = new Thickness(0, 0, 4, 0);
            keys.Children.Add(toggle);
            // Finishing goes through CheckInTimers with the host's dialog owner; this window only
            // triggers it.
            var finish = Wide("■", () => CheckInTimers.Finish(DeskWidgetHost.DialogOwner), "结束并打卡", 32);
            finish.Margin = new Thickness(4, 0, 0, 0);
            finish.ToolTip = "结束并打卡";
            keys.Children.Add(finish);
        }
        root.Children.Add(keys);

        var body = new StackPanel();
        body.Children.Add(NameLine(p, App.Repo.Types, 12));
        if (timer is null)
        {
            body.Children.Add(Note($"连续 {p.CheckInStreak} 天" + (p.CheckedToday ? " · 今天已打卡" : "")));
        }
        else
        {
            body.Children.Add(Note(timer.IsRunning ? "计时中" : "已暂停"));
            // Stored in _clock so the one-second tick can update it; the tick is started only for
            // a running timer, so a paused one shows a fixed time.
            _clock = new TextBlock
            {
                Text = CheckInTimerState.Text(timer.Elapsed(DateTime.UtcNow)),
                FontSize = 24, FontWeight = FontWeights.SemiBold, FontFamily = Ui.Mono,
            };
            AutomationProperties.SetName(_clock, "计时");
            body.Children.Add(_clock);
            if (timer.IsRunning) _second.Start();
        }
        root.Children.Add(TopAligned(Plain(body, () => DeskWidgetHost.OpenMain(p.Id), $"打开「{p.Name}」")));
        return root;
    }

    /// <summary>旁边的打卡项目：点名字换成它，右边的小圆键直接打卡。</summary>
    UIElement HabitRow(TodayProject t, bool selectable)
    {
        // Each row has a name button that switches the timer panel to this project and a chip that
        // checks it in directly.
        var p = t.Project;
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        var key = CheckInKey(t, 26, new Thickness(6, 0, 0, 0));
        DockPanel.SetDock(key, Dock.Right);
        row.Children.Add(key);

        var body = new DockPanel();
        var bar = Bar(Ui.ColorOf(p, App.Repo.Types), 26);
        DockPanel.SetDock(bar, Dock.Left);
        body.Children.Add(bar);
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = p.Name, FontSize = MainSize, FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        text.Children.Add(Note($"连续 {p.CheckInStreak} 天"));
        body.Children.Add(text);

        var button = Plain(body, () => { ViewPrefs.SetDeskPage("habit", p.Id); Rebuild(); }, $"换成「{p.Name}」");
        // Switching is disabled while a timer is shown, which keeps the timed project in the
        // panel.
        button.IsEnabled = selectable;
        row.Children.Add(button);
        return row;
    }

    /// <summary>本周七天，每个项目一行，打过卡的那天涂上项目的颜色。</summary>
    static UIElement WeekGrid(List<TodayProject> projects, DateTime now)
    {
        // An 80-pixel name column plus seven equal day columns; a day cell is filled when any of
        // the project's check-ins falls on that day.
        var days = DeskBoard.ThisWeek(now);
        var panel = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };

        var header = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
        for (int i = 0; i < 7; i++)
        {
            header.ColumnDefinitions.Add(new ColumnDefinition());
            // Each header label drops the first character of the weekday name.
            var day = Note(CheckInBook.WeekdayNames[i].Substring(1));
            day.HorizontalAlignment = HorizontalAlignment.Center;
            Grid.SetColumn(day, i + 1);
            header.Children.Add(day);
        }
        panel.Children.Add(header);

        foreach (var t in projects)
        {
            var p = t.Project;
            // The project's hex color is converted to a Color so it can fill the cells.
            var color = Ui.ColorOf(Ui.ColorOf(p, App.Repo.Types));
            var row = new Grid { Margin = new Thickness(0, 0, 0, 5) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
            row.Children.Add(new TextBlock
            {
                Text = p.Name, FontSize = NoteSize, TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 0, 6, 0),
            });
            for (int i = 0; i < 7; i++)
            {
                row.ColumnDefinitions.Add(new ColumnDefinition());
                bool done = p.CheckIns.Any(c => c.Day == days[i]);
                var cell = new Border
                {
                    Height = 12, CornerRadius = new CornerRadius(3), Margin = new Thickness(2, 0, 2, 0),
                    Background = done ? new SolidColorBrush(color) : Fade(Theme.Text, 0.1),
                };
                Grid.SetColumn(cell, i + 1);
                row.Children.Add(cell);
            }
            panel.Children.Add(row);
        }
        return panel;
    }

    /// <summary>打卡的圆形小键：今天打过就填满。</summary>
    Button CheckInKey(TodayProject t, double size, Thickness margin)
    {
        // done is read at build time, and the click also checks it, so a chip drawn as done
        // ignores clicks until the next rebuild.
        var project = t.Project;
        var color = Ui.ColorOf(Ui.ColorOf(project, App.Repo.Types));
        bool done = project.CheckedToday;

        var mark = new Grid { Width = size, Height = size };
        mark.Children.Add(new System.Windows.Shapes.Ellipse
        {
            Fill = done ? new SolidColorBrush(color) : Brushes.Transparent,
            Stroke = new SolidColorBrush(color), StrokeThickness = 2,
        });
        // Text is 45% of the chip size (a 26-pixel chip gives 11.7). It is white on a filled chip
        // and a faint tint of the project color otherwise.
        mark.Children.Add(new TextBlock
        {
            Text = "✓", FontSize = size * 0.45, FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Foreground = done ? Brushes.White : new SolidColorBrush(Color.FromArgb(0x60, color.R, color.G, color.B)),
        });

        var id = project.Id;
        var button = Plain(mark, () =>
        {
            // Clicks are ignored when already done or read-only. Throttle is checked last, so
            // ignored clicks do not reset the 0.3 s window.
            if (done || App.Repo.IsReadOnly || !Throttle()) return;
            // The update checks CheckedToday again against the stored project, so a stale chip
            // cannot add a second check-in.
            App.Repo.Update(id, x => { if (!x.CheckedToday) x.CheckIn(); }, $"「{project.Name}」今天打卡");
        }, $"{project.Name}，{(done ? "今天已打卡" : "今天打卡")}");
        button.Margin = margin;
        button.HorizontalAlignment = HorizontalAlignment.Left;
        button.ToolTip = done ? $"{project.Name}：今天已打卡" : $"{project.Name}：今天打卡";
        return button;
    }

    // ---- 日程、课程 -----------------------------------------------------

    /// <summary>接下来的几条，时间在前，点一下打开项目。</summary>
    UIElement Agenda(List<DeskListRow> rows, int limit, string empty)
    {
        // Shows the caller's empty text when there are no rows; otherwise at most limit rows, each
        // opening its project.
        if (rows.Count == 0) return Empty(empty);
        var types = App.Repo.Types;
        var list = new StackPanel();
        foreach (var row in rows.Take(limit))
        {
            var p = row.Item.Project;
            var line = new DockPanel();
            var bar = Bar(Ui.ColorOf(p, types), 16);
            DockPanel.SetDock(bar, Dock.Left);
            line.Children.Add(bar);

            var when = Note(row.When);
            when.Margin = new Thickness(0, 0, 8, 0);
            when.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(when, Dock.Left);
            line.Children.Add(when);

            line.Children.Add(new TextBlock
            {
                Text = row.Title, FontSize = MainSize, FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
            });

            var button = Plain(line, () => DeskWidgetHost.OpenMain(p.Id), $"{row.When} {row.Title}，打开「{p.Name}」");
            button.Margin = new Thickness(0, 0, 0, 6);
            list.Children.Add(button);
        }
        return list;
    }

    // ---- 公共积木 -------------------------------------------------------

    /// <summary>空白时的一行提示；给了 click 就能点。</summary>
    static UIElement Empty(string text, Action? click = null)
    {
        // A centered, wrapping hint; given a click action it is wrapped in a plain button that
        // stays centered.
        var label = new TextBlock
        {
            Text = text, FontSize = NoteSize, Opacity = 0.62,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
        };
        if (click is null) return label;
        var button = Plain(label, click, text);
        button.HorizontalAlignment = HorizontalAlignment.Center;
        button.VerticalAlignment = VerticalAlignment.Center;
        return button;
    }

    static SolidColorBrush Fade(Brush brush, double opacity)
    {
        // Non-solid brushes fall back to gray. Alpha is truncated: 0.16 × 255 = 40.8 gives 40.
        var c = brush is SolidColorBrush s ? s.Color : Colors.Gray;
        return new SolidColorBrush(Color.FromArgb((byte)(opacity * 255), c.R, c.G, c.B));
    }

    /// <summary>内容贴顶，不在按钮里垂直居中。</summary>
    static Button TopAligned(Button b) { b.VerticalContentAlignment = VerticalAlignment.Top; return b; }

    /// <summary>
    /// Text button with a 9% tint and horizontal padding equal to the shadow margin; it stretches
    /// unless an alignment is given.
    /// </summary>
    static Button Wide(string text, Action click, string name, double height,
        HorizontalAlignment align = HorizontalAlignment.Stretch)
    {
        var body = new TextBlock
        {
            Text = text, FontSize = 12, FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        var button = Plain(body, click, name);
        button.Height = height;
        button.HorizontalAlignment = align;
        button.Padding = new Thickness(DeskWidget.Shadow, 0, DeskWidget.Shadow, 0);
        button.Background = Fade(Theme.Text, 0.09);
        return button;
    }

    static Button Plain(UIElement content, Action click, string name)
    {
        // Each button gets its own template: a rounded Border that takes Background and Padding
        // from the button, holding a presenter that follows the content alignments.
        var tpl = new ControlTemplate(typeof(Button));
        var bd = new FrameworkElementFactory(typeof(Border), "Bd");
        bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        bd.SetBinding(Border.BackgroundProperty,
            new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        bd.SetBinding(Border.PaddingProperty,
            new System.Windows.Data.Binding("Padding") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        var cp = new FrameworkElementFactory(typeof(ContentPresenter));
        cp.SetBinding(FrameworkElement.HorizontalAlignmentProperty,
            new System.Windows.Data.Binding("HorizontalContentAlignment") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        cp.SetBinding(FrameworkElement.VerticalAlignmentProperty,
            new System.Windows.Data.Binding("VerticalContentAlignment") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        bd.AppendChild(cp);
        tpl.VisualTree = bd;
        // Visual feedback is only opacity: 0.82 on hover and 0.45 when disabled.
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(UIElement.OpacityProperty, 0.82));
        tpl.Triggers.Add(hover);
        var off = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        off.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45));
        tpl.Triggers.Add(off);

        // Transparent and padding-free by default; callers set height, margins or tint afterwards.
        // The focus rectangle is removed.
        var button = new Button
        {
            Content = content, Template = tpl,
            Background = Brushes.Transparent, Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch, Cursor = Cursors.Hand, FocusVisualStyle = null,
        };
        // The name becomes the automation name, which is the only accessible label for icon-only
        // content.
        AutomationProperties.SetName(button, name);
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// Secondary text: the small size at 0.62 opacity, cut with an ellipsis.
    /// </summary>
    static TextBlock Note(string text) => new()
    {
        Text = text, FontSize = NoteSize, Opacity = 0.62, TextTrimming = TextTrimming.CharacterEllipsis,
    };

    /// <summary>项目颜色的竖条。</summary>
    static Border Bar(string hex, double height) => new()
    {
        Width = 3, Height = height, CornerRadius = new CornerRadius(1.5),
        Background = FolderWindow.Brush(hex),
        Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Project name with a colored bar whose height the caller picks; the bar sits 6 pixels from
    /// the text, tighter than Bar's default 8.
    /// </summary>
    static UIElement NameLine(Project p, IReadOnlyList<ProjectType> types, double barHeight)
    {
        var line = new DockPanel();
        var bar = Bar(Ui.ColorOf(p, types), barHeight);
        bar.Margin = new Thickness(0, 0, 6, 0);
        DockPanel.SetDock(bar, Dock.Left);
        line.Children.Add(bar);
        line.Children.Add(new TextBlock
        {
            Text = p.Name, FontSize = MainSize, FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        return line;
    }
}
