/*
 * Rebuilds the whole Today view from the repository on every Refresh. Take builds a snapshot of
 * today's items, the ordered queue and the project shown in the deck, and Refresh clears the panel
 * and adds the header, the deck or an empty state, the lists, habits and upcoming section. Only a
 * few fields survive rebuilds: the selection, the just-advanced flash and its token, the list
 * expansion flags, the throttle time, the current layout and the latest tape and lamp controls
 * used for animation. Every action writes through App.Repo.Update and then calls Refresh rather
 * than patching controls in place.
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
using System.Windows.Threading;
using Ralnelia.Core.Model;

namespace Ralnelia.App;

/// <summary>
/// 今天：现在该推进谁、什么快到期了、和一份长长的其它项目清单。
/// </summary>
public sealed class TodayPage : UserControl, IPage
{
    /// <summary>
    /// Single container for every section; Refresh empties and refills it, so no child control
    /// outlives a refresh.
    /// </summary>
    readonly StackPanel _panel;
    /// <summary>
    /// Keeps time-based text current; it is started and stopped from IsVisibleChanged, so it only
    /// ticks while the page is shown.
    /// </summary>
    readonly DispatcherTimer _minuteTimer;
    /// <summary>
    /// Project the user picked from a list or with the arrow keys. Take honours it only while that
    /// project is still in the queue; otherwise the queue head is shown.
    /// </summary>
    Guid? _selectedId;
    /// <summary>
    /// Expansion flags persist across refreshes; once the full queue is shown, nothing in this page
    /// collapses it again.
    /// </summary>
    bool _showingAllQueue;
    bool _showingUpcoming;
    (Guid, string, int)? _justDone; // id, 提示文字, 令牌
    /// <summary>
    /// Incremented once per Advance press and used only as the flash token.
    /// </summary>
    int _token;
    /// <summary>
    /// Starts at MinValue so the first press always passes Throttle.
    /// </summary>
    DateTime _lastPress = DateTime.MinValue;
    /// <summary>
    /// Points at the tape in the most recently built deck; Deck reassigns it on every rebuild, so
    /// animations must run after Refresh.
    /// </summary>
    CassetteTape? _tape;
    System.Windows.Shapes.Ellipse? _lamp;
    (bool narrow, double tapeWidth)? _deckLayout;

    public TodayPage()
    {
        _panel = new StackPanel { Margin = new Thickness(24, 20, 24, 24) };
        _minuteTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        // The page itself must take focus to receive keys; FocusVisualStyle is cleared so no focus
        // rectangle is drawn around the whole page.
        Focusable = true;
        FocusVisualStyle = null;
        // The scroll viewer is kept unfocusable so it does not take keyboard focus away from the
        // page.
        Content = new ScrollViewer { Content = _panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false };
        // Preview (tunnelling) handler, so the page sees keys before the child controls do; OnKey
        // itself passes Space and Enter on to a focused button.
        PreviewKeyDown += OnKey;
        // Tick also checks visibility, because Refresh is a no-op while the page is hidden.
        _minuteTimer.Tick += (_, _) => { if (IsVisible) Refresh(); };
        IsVisibleChanged += (_, _) =>
        {
            // Focus is posted through the dispatcher rather than called during the visibility
            // change, so arrow and space keys work as soon as the page appears.
            if (IsVisible) { _minuteTimer.Start(); Refresh(); Dispatcher.BeginInvoke(() => Focus(), DispatcherPriority.Input); }
            else _minuteTimer.Stop();
        };
        AutomationProperties.SetName(this, "今天");
    }

    /// <summary>
    /// Single clock source for the snapshot and the actions.
    /// </summary>
    static DateTime Now => DateTime.Now;

    /// <summary>
    /// Current is null when there is no just-advanced project, no selection and an empty queue;
    /// Refresh then shows the empty state.
    /// </summary>
    sealed record Snapshot(
        List<TodayProject> All,
        List<TodayQueueEntry> Queue,
        TodayProject Current);

    /// <summary>
    /// Builds a fresh snapshot from repository state; OnKey also calls it, so keys act on what the
    /// data says now rather than on the controls on screen.
    /// </summary>
    Snapshot Take()
    {
        var all = MainWindow.TodayItems(App.Repo.Projects, App.Repo.Types);
        var queue = Today.Queue(all, Now);
        // Precedence for the deck: the just-advanced project, looked up in all items so it stays
        // shown even after it leaves the queue; then the selected project if it is still queued;
        // then the queue head; otherwise null.
        var current = (_justDone is (var done, _, _) ? all.FirstOrDefault(t => t.Project.Id == done) : null)
            ?? queue.FirstOrDefault(e => e.Item.Project.Id == _selectedId)?.Item
            ?? queue.FirstOrDefault()?.Item;
        return new(all, queue, current);
    }

    public void Refresh()
    {
        // Hidden pages skip work. IsVisibleChanged refreshes again when the page is shown.
        if (!IsVisible) return;
        var s = Take();
        var now = Now;
        // Everything is rebuilt, including the header popup and the deck, so handlers from the
        // previous build become unreachable.
        _panel.Children.Clear();
        _panel.Children.Add(Header(s, now));
        // With a current project, the deck and lists are shown and AddLists adds the habits
        // itself. Otherwise the empty state is followed by the habits directly, so habits appear
        // exactly once either way.
        if (s.Current is { } t)
        {
            _panel.Children.Add(Deck(t, now));
            AddLists(s, t, now);
        }
        else
        {
            _panel.Children.Add(EmptyState(s));
            AddHabits(s.All);
        }
        // The upcoming section is added in both cases and always comes last.
        AddUpcoming(s.All, now);
    }

    /// <summary>标题行 + 右侧：今天推进了什么（点开看）、搜索。</summary>
    UIElement Header(Snapshot s, DateTime now)
    {
        // Three columns: a star column for the title, then column 1 for the "advanced today"
        // button and column 2 for search.
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 18) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(new TextBlock { Inlines =
            {
                new Run("今天") { FontSize = 26, FontWeight = FontWeights.Bold },
                new Run("   " + now.ToString("M月d日 dddd", new System.Globalization.CultureInfo("zh-CN")))
                {
                    FontSize = 13,
                    Foreground = Theme.Text3,
                },
            },
        });
        // The third column is added after the title. When no project advanced today, column 1 has
        // no child and collapses to zero width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The DockPanel's last child, the label, fills the space between the icon docked left and
        // the shortcut docked right.
        var keycap = new DockPanel { Width = 158 };
        var hint = new TextBlock { Text = "\uE721", FontFamily = Ui.IconFont, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
        DockPanel.SetDock(hint, Dock.Left);
        keycap.Children.Add(hint);
        var key = new TextBlock { Text = "Ctrl+K", FontSize = 11, FontWeight = FontWeights.Medium, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(key, Dock.Right);
        keycap.Children.Add(key);
        keycap.Children.Add(new TextBlock { Text = "搜索", FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
        var search = new Button
        {
            Content = new Border
            {
                Child = keycap,
                Width = 180, Height = 28, Padding = new Thickness(10, 0, 10, 0),
                CornerRadius = new CornerRadius(7), Background = new SolidColorBrush(Theme.C(Theme.Current.Well)),
                BorderBrush = Theme.LineBrush, BorderThickness = new Thickness(1),
            },
            Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            Foreground = Theme.Text3, ToolTip = "搜项目、人员、条目",
        };
        // The Plain style is applied only if a resource by that name is found; otherwise the
        // default button style stays.
        if (TryFindResource("Plain") is Style plain) search.Style = plain;
        AutomationProperties.SetName(search, "搜索");
        // Goes through the hosting MainWindow; nothing happens if the page is not inside one.
        search.Click += (_, _) => (Window.GetWindow(this) as MainWindow)?.ShowSearch();
        Grid.SetColumn(search, 2);
        grid.Children.Add(search);

        var advanced = Today.AdvancedCount(s.All.Select(t => t.Project), now);
        // The button and its popup exist only when at least one project advanced today.
        if (advanced > 0)
        {
            var icon = new StackPanel { Orientation = Orientation.Horizontal };
            icon.Children.Add(new TextBlock { Text = $"今天已推进 {advanced}", FontSize = 11, VerticalAlignment = VerticalAlignment.Center });
            icon.Children.Add(new TextBlock
            {
                Text = "\uE70D", FontFamily = Ui.IconFont, FontSize = 8,
                Margin = new Thickness(4, 1, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            });
            var button = new Button
            {
                Content = icon, VerticalAlignment = VerticalAlignment.Center,
                Foreground = Theme.Text3, ToolTip = "看看今天推进了哪些",
            };
            if (TryFindResource("Plain") is Style plain2) button.Style = plain2;
            // StaysOpen = false closes the popup on an outside click. A new popup is built on
            // every Refresh.
            var popup = new Popup
            {
                PlacementTarget = button, Placement = PlacementMode.Bottom,
                StaysOpen = false, AllowsTransparency = true,
            };
            var content = new StackPanel { Margin = new Thickness(12) };
            content.Children.Add(new TextBlock
            {
                Text = "今天推进了这些", FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 8),
            });
            var types = App.Repo.Types;
            // One row per record. Clicking a row closes the popup before opening that project.
            foreach (var record in Today.Records(s.All.Select(t => t.Project), now))
            {
                var row = new Button
                {
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                    Padding = new Thickness(4, 3, 4, 3),
                    Content = RowWithBar(ColorOf(record.Project, types), record.Project.Name, record.Text),
                };
                // Copied to a local so each row's handler keeps its own record's id.
                var id = record.Project.Id;
                row.Click += (_, _) => { popup.IsOpen = false; Open(id); };
                content.Children.Add(row);
            }
            popup.Child = new Border
            {
                Child = content, CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1),
                Background = Theme.Bg2, BorderBrush = Theme.LineBrush, MinWidth = 260,
            };
            // The button toggles the popup, so a second click closes it.
            button.Click += (_, _) => popup.IsOpen = !popup.IsOpen;
            Grid.SetColumn(button, 1);
            grid.Children.Add(button);
        }
        return grid;
    }

    /// <summary>磁带机：当前项目的进度、下一步，以及退回 / 推进键和打卡。</summary>
    UIElement Deck(TodayProject t, DateTime now)
    {
        var p = t.Project;
        // The tape is remembered so PressPrimary and GoBack can spin it after the rebuild.
        var tape = new CassetteTape(ShelfTile.Info(t, now));
        _tape = tape;
        // Layout comes from the page's current ActualWidth and is stored so OnRenderSizeChanged
        // can tell when a rebuild is needed.
        var (narrow, tapeWidth) = DeckLayout(ActualWidth);
        _deckLayout = (narrow, tapeWidth);
        var bay = DeckParts.Bay(tape, tapeWidth);
        bay.Cursor = Cursors.Hand;
        bay.ToolTip = "点磁带打开详情";
        bay.MouseLeftButtonUp += (_, _) => Open(p.Id);

        // The narrow info column stretches to the width; the wide one is fixed at 260.
        var right = narrow
            ? new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch }
            : new StackPanel { Width = 260, HorizontalAlignment = HorizontalAlignment.Left };
        right.Children.Add(DeckParts.Counter(p.Progress, "进度 = " + p.ProgressText));

        var text = new SolidColorBrush(DeckColors.Text);
        var text2 = new SolidColorBrush(DeckColors.TextSecondary);
        var info = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        // Alert gives text plus a flag: true draws it red, false amber.
        if (Today.Alert(p, now) is { } alert)
            info.Children.Add(new TextBlock
            {
                Text = alert.Item1, FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = alert.Item2 ? new SolidColorBrush(Color.FromRgb(0xff, 0x6b, 0x60)) : new SolidColorBrush(Color.FromRgb(0xff, 0xb3, 0x40)),
                Margin = new Thickness(0, 0, 0, 2),
            });
        // Computed once here and used for the step label, the key title, the key's enabled state
        // and the press text.
        var primary = Today.PrimaryAction(t, now);
        // Adds three stacked lines: a small label, a large title and a detail, the last two
        // trimmed with an ellipsis.
        void Step(string label, string title, string detail)
        {
            info.Children.Add(new TextBlock { Text = label, FontSize = 12, Foreground = text2 });
            info.Children.Add(new TextBlock
            {
                Text = title, FontSize = 20, FontWeight = FontWeights.SemiBold,
                Foreground = text, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 2, 0, 2),
            });
            info.Children.Add(new TextBlock
            {
                Text = detail, FontSize = 13, Foreground = text2, TextTrimming = TextTrimming.CharacterEllipsis,
            });
        }
        // The label reads "today" when the primary action is a check-in and "next" otherwise. With
        // no next step but the project awaiting done, a placeholder asks the user to mark it done.
        // Otherwise no step lines are added.
        if (Today.NextStep(p, now, true) is { } next)
            Step(primary.Kind == TodayActionKind.CheckIn ? "今天" : "下一条", next.Item1, next.Item2);
        else if (Today.AwaitingDone(p))
            Step("下一条", "都做完了", "标记完成就收起来");
        // The flash is shown only when the just-advanced project is the one in this deck.
        if (_justDone is (var id, var flash, _) && id == p.Id)
            info.Children.Add(new TextBlock
            {
                Text = flash, FontSize = 12, Foreground = text2, Margin = new Thickness(0, 4, 0, 0),
            });
        right.Children.Add(info);

        var backAction = Today.BackAction(p, now);
        // True only when there is no primary action and the project awaits done. The key is then
        // titled "完成" and enabled, and PressPrimary's default branch marks the project done.
        var awaitingDone = primary.Kind == TodayActionKind.None && Today.AwaitingDone(p);
        var primaryTitle = awaitingDone ? "完成" : Today.ActionText(t, primary, now);
        var keys = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 4) };
        var keyslot = new StackPanel { Orientation = Orientation.Horizontal };
        var keyslotFrame = new System.Windows.Controls.Border
        {
            Child = keyslot,
            Background = new SolidColorBrush(DeckColors.KeySlot),
            CornerRadius = new System.Windows.CornerRadius(3),
        };
        // The back key is disabled when there is no back action, and its label and tooltip then
        // drop the description.
        var back = new DeckKeyButton("◀◀", 53.64, 46, backAction.Kind == TodayBackKind.None ? "退回" : "退回：" + Today.BackText(p, backAction, now))
        {
            IsEnabled = backAction.Kind != TodayBackKind.None,
            Margin = new Thickness(0, 0, 1, 0),
            ToolTip = backAction.Kind == TodayBackKind.None ? "没有可以退回的" : "退回：" + Today.BackText(p, backAction, now),
        };
        back.Click += (_, _) => GoBack(t);
        // An empty action text falls back to the generic "推进" label and a "nothing to advance"
        // tooltip.
        var primaryKey = new DeckKeyButton("▶", 95.36, 46, primaryTitle.Length == 0 ? "推进" : primaryTitle)
        {
            IsEnabled = primary.Kind != TodayActionKind.None || awaitingDone,
            ToolTip = primaryTitle.Length == 0 ? "现在没有可以推进的" : primaryTitle,
        };
        primaryKey.Click += (_, _) => PressPrimary(t);
        keyslot.Children.Add(back);
        keyslot.Children.Add(primaryKey);
        keys.Children.Add(keyslotFrame);
        // A new lamp for each deck; PressPrimary flashes whichever lamp is current after its
        // Refresh.
        _lamp = DeckParts.Lamp(8);
        _lamp.Margin = new Thickness(14, 0, 14, 0);
        keys.Children.Add(_lamp);
        keys.Children.Add(DeckParts.Grill());
        right.Children.Add(keys);

        var print = new SolidColorBrush(DeckColors.Print);
        // PressText wins when present. Otherwise, for a disabled key on an item-driven project
        // with a current item, the hint names the stage that item would reach, clamped to the last
        // stage: with stage index 1 and LastIndex 3 it shows Title(2); with index 3 it shows
        // Title(3).
        if (Today.PressText(t, primary) is { } press)
            right.Children.Add(new TextBlock
            {
                Text = press, FontSize = 11, Foreground = print, TextTrimming = TextTrimming.CharacterEllipsis,
            });
        else if (!primaryKey.IsEnabled && p.Source == Project.ProgressSource.Items
                                      && Today.CurrentItem(p, now) is { } cur)
            right.Children.Add(new TextBlock
            {
                Text = $"结束以后才能记为「{p.Vocabulary.Title(Math.Min(p.StageIndex(cur) + 1, p.Vocabulary.LastIndex))}」",
                FontSize = 11, Foreground = print,
            });

        // Extra check-in button, shown when Today.AlsoNeedsCheckIn says so. It goes through Act,
        // so a read-only repository ignores it.
        if (Today.AlsoNeedsCheckIn(t, now))
        {
            var check = new Button
            {
                Content = "✓ 今天打卡", HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 8, 0, 0),
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Foreground = new SolidColorBrush(Color.FromRgb(0xff, 0x7a, 0x3d)),
            };
            check.Click += (_, _) => Act(() => App.Repo.Update(p.Id, x => x.CheckIn()));
            right.Children.Add(check);
        }

        // 窄布局：磁带机在上，信息区和键在下面；宽布局：两者横排。
        Panel body;
        if (narrow)
        {
            bay.HorizontalAlignment = HorizontalAlignment.Left;
            right.Margin = new Thickness(0, 14, 0, 0);
            body = new StackPanel { Children = { bay, right } };
        }
        else
        {
            bay.VerticalAlignment = VerticalAlignment.Top;
            right.Margin = new Thickness(18, 0, 0, 0);
            body = new StackPanel { Orientation = Orientation.Horizontal, Children = { bay, right } };
        }
        // DeckParts.Body wraps the layout in the deck frame. A narrow deck stretches across the
        // page; a wide one keeps its natural width at the left.
        var deck = DeckParts.Body(body);
        deck.HorizontalAlignment = narrow ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;
        deck.Margin = new Thickness(0, 0, 0, 22);
        deck.ToolTip = "空格 推进 · Ctrl+← 退回 · ↑↓ 换一盒 · 回车或点磁带 打开详情";
        AutomationProperties.SetName(deck, "磁带机：" + p.Name);
        return deck;
    }

    /// <summary>
    /// Maps page width to deck layout. A width of 0 or less means the page has not been measured
    /// yet and gets the wide default. Widths of 620 or more are always (false, 300). Narrower pages
    /// get a tape width of width − 76 clamped to 120–240: 400 gives 240, 250 gives 174, 150 gives
    /// 120.
    /// </summary>
    static (bool narrow, double tapeWidth) DeckLayout(double width)
    {
        if (width <= 0)
        {
            return (false, 300); // 首测量
        }
        bool narrow = width < 620;
        if (!narrow) return (false, 300);
        double tapeWidth = Math.Min(240, Math.Max(120, width - 76));
        return (true, tapeWidth);
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo info)
    {
        base.OnRenderSizeChanged(info);
        // _deckLayout is null until a deck has been built.
        if (info.WidthChanged && IsVisible && _deckLayout is { } layout)
        {
            var current = DeckLayout(ActualWidth);
            // Rebuilds only when the tuple changes. Going from 700 to 650 stays (false, 300) and
            // 500 to 450 stays (true, 240), so neither rebuilds; 300 to 290 changes 224 to 214 and
            // does.
            if (current != layout) Refresh();
        }
    }

    // ── 下面的长列表 ───────────────────────────────────────────

    /// <summary>时间线按钟点排，下一步按队序，最后是打卡。</summary>
    void AddLists(Snapshot s, TodayProject current, DateTime now)
    {
        var types = App.Repo.Types;
        // The timeline section is added only when it has entries.
        var timeline = Today.Timeline(s.All, now);
        if (timeline.Count > 0)
        {
            _panel.Children.Add(SectionTitle("今天的时间线", $"{timeline.Count} 件"));
            foreach (var entry in timeline)
            {
                var project = entry.Item.Project;
                // The title falls back to the project name when the cue has no title or repeats
                // the name. The subtitle then lists the project name only if it differs from the
                // title, and the place only if it is set; OfType<string> drops the nulls.
                var title = entry.Cue.Title.Length == 0 || entry.Cue.Title == project.Name
                    ? project.Name : entry.Cue.Title;
                var parts = new[]
                {
                    title == project.Name ? null : project.Name,
                    entry.Cue.Place.Length == 0 ? null : entry.Cue.Place,
                }.OfType<string>();
                // An entry is in progress when now lies within its start and end, both inclusive.
                // Such entries get a bold time, and entries that have already ended are dimmed.
                var current2 = entry.StartLocal <= now && now <= entry.EndLocal;
                _panel.Children.Add(Row(project.Id, ColorOf(project, types), title,
                    string.Join(" · ", parts), Today.TimelineState(entry, now),
                    leading: $"{Today.Clock(entry.StartLocal)}–{Today.Clock(entry.EndLocal)}",
                    isCurrent: project.Id == current.Project.Id, emphasize: current2,
                    dim: entry.EndLocal < now));
            }
            _panel.Children.Add(Gap());
        }

        // Only queue entries whose Feature is "work" belong in this list.
        var progressing = s.Queue.Where(e => e.Item.Feature == "work").ToList();
        // Up to 7 entries are shown in full. Beyond that, only the first 6 are shown, plus the
        // current project wherever it sits. With 10 entries and current at index 8, 7 are shown
        // and 3 hidden; with current at index 2, 6 are shown and 4 hidden.
        var displayed = _showingAllQueue || progressing.Count <= 7
            ? progressing
            : progressing.Where((e, i) => i < 6 || e.Item.Project.Id == current.Project.Id).ToList();
        if (displayed.Count > 0)
        {
            _panel.Children.Add(SectionTitle("项目下一步", $"{progressing.Count} 个项目"));
            foreach (var entry in displayed)
            {
                var p = entry.Item.Project;
                // The reason is coloured only for Overdue and Deadline groups: red when overdue,
                // yellow when due soon, otherwise the normal style.
                Brush? reasonBrush = entry.Group is TodayGroup.Overdue or TodayGroup.Deadline
                    ? Today.IsOverdue(p, now) ? Theme.Red : Today.DueSoon(p, now) ? Theme.Yellow : null
                    : null;
                _panel.Children.Add(Row(p.Id, ColorOf(p, types), (p.IsFocused ? "★ " : "") + p.Name,
                    Today.RowText(p, now), entry.Reason,
                    isCurrent: p.Id == current.Project.Id, reasonBrush: reasonBrush,
                    dim: entry.Group == TodayGroup.Later));
            }
            // Entries left out by the collapse. The button sets _showingAllQueue, and the full
            // list stays shown for the life of the page.
            var hidden = progressing.Count - displayed.Count;
            if (hidden > 0)
            {
                var more = new Button { Content = $"还有 {hidden} 个项目 ›", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
                more.Click += (_, _) => { _showingAllQueue = true; Refresh(); };
                _panel.Children.Add(more);
            }
            _panel.Children.Add(Gap());
        }

        AddHabits(s.All);
    }

    void AddHabits(List<TodayProject> all)
    {
        // No habits means no section at all: no title, panel or gap.
        var habits = Today.Habits(all);
        if (habits.Count == 0) return;
        var types = App.Repo.Types;
        // The trailing text counts habits checked today against all habits, e.g. "2 / 5".
        _panel.Children.Add(SectionTitle("打卡", $"{habits.Count(h => h.Project.CheckedToday)} / {habits.Count}"));
        var grid = new WrapPanel();
        foreach (var habit in habits)
        {
            var p = habit.Project;
            var color = FolderWindow.Brush(ColorOf(p, types)).Color;
            var checkedToday = p.CheckedToday;
            var tile = new StackPanel
            {
                Width = 84, Margin = new Thickness(0, 0, 10, 8),
            };
            // The look is fixed from checkedToday when the tile is built. Checking or unchecking
            // triggers Act, whose Refresh rebuilds the tile with the new state and template.
            var circle = new ToggleButton
            {
                Width = 44, Height = 44, IsChecked = checkedToday, HorizontalAlignment = HorizontalAlignment.Center,
                Content = new TextBlock
                {
                    Text = "✓", FontSize = 18, FontWeight = FontWeights.Bold,
                    Foreground = checkedToday ? Brushes.White : new SolidColorBrush(color),
                },
                ToolTip = checkedToday ? "今天已打卡，点一下撤回" : "今天打卡",
                Template = CircleTemplate(color, checkedToday),
            };
            AutomationProperties.SetName(circle, (p.Name) + "，" + (checkedToday ? "今天已打卡" : "今天还没打卡"));
            circle.Checked += (_, _) => Act(() => App.Repo.Update(p.Id, x => x.CheckIn()));
            // Unchecking removes only today's check-in, as counted by LocalDays.Today.
            circle.Unchecked += (_, _) => Act(() => App.Repo.Update(p.Id, x => x.RemoveCheckIn(LocalDays.Today)));
            tile.Children.Add(circle);
            tile.Children.Add(new TextBlock
            {
                Text = p.Name, FontSize = 12, TextAlignment = TextAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 4, 0, 0),
            });
            if (p.CheckInStreak > 1)
                tile.Children.Add(new TextBlock
                {
                    Text = $"连续 {p.CheckInStreak} 天", FontSize = 10, Opacity = 0.6, TextAlignment = TextAlignment.Center,
                });
            // Only a double click (ClickCount 2) on the tile opens details; single clicks on the
            // circle toggle the check-in.
            tile.MouseLeftButtonDown += (_, e) => { if (e.ClickCount == 2) Open(p.Id); };
            grid.Children.Add(tile);
        }
        _panel.Children.Add(grid);
        _panel.Children.Add(Gap());
    }

    /// <summary>
    /// A corner radius of 22 on the 44×44 toggle makes it a circle. A filled circle uses the solid
    /// colour; an empty one uses the same colour at alpha 24 of 255.
    /// </summary>
    static ControlTemplate CircleTemplate(Color color, bool filled)
    {
        var template = new ControlTemplate(typeof(ToggleButton));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(22));
        border.SetValue(Border.BorderThicknessProperty, new Thickness(2));
        border.SetValue(Border.BorderBrushProperty, new SolidColorBrush(color));
        border.SetValue(Border.BackgroundProperty, filled ? (Brush)new SolidColorBrush(color) : new SolidColorBrush(Color.FromArgb(24, color.R, color.G, color.B)));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);
        template.VisualTree = border;
        return template;
    }

    void AddUpcoming(List<TodayProject> all, DateTime now)
    {
        // With no upcoming items the section, including its toggle header, is left out entirely.
        var list = Today.Upcoming(all, now);
        if (list.Count == 0) return;
        // The conflict suffix appears in the header only when the count is above zero.
        var conflicts = Today.ConflictCount(list);
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Padding = new Thickness(0, 4, 8, 4),
            Content = new TextBlock
            {
                Text = $"{(_showingUpcoming ? "▾" : "▸")}  近期安排   明天起 · {list.Count} 项"
                    + (conflicts > 0 ? $" · {conflicts} 处撞期" : ""),
                FontWeight = FontWeights.SemiBold,
            },
        };
        AutomationProperties.SetName(button, (_showingUpcoming ? "收起" : "展开") + $"近期安排，{list.Count} 项");
        button.Click += (_, _) => { _showingUpcoming = !_showingUpcoming; Refresh(); };
        _panel.Children.Add(button);
        // Collapsed shows just the header. Expanded adds one row per item, and each row opens
        // details on a single click.
        if (!_showingUpcoming) return;
        var types = App.Repo.Types;
        foreach (var item in list)
            _panel.Children.Add(Row(item.Project.Id, ColorOf(item.Project, types),
                item.Project.Name, Today.UpcomingText(item, now), "", openOnClick: true));
    }

    // ── 杂 ────────────────────────────────────────────────────

    UIElement EmptyState(Snapshot s)
    {
        // Tells "no projects at all" apart from "projects exist but none need handling today".
        var empty = s.All.Count == 0;
        var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 60, 0, 40) };
        panel.Children.Add(new TextBlock
        {
            Text = empty ? "还没有项目" : "今天没有要处理的项目",
            FontSize = 16, HorizontalAlignment = HorizontalAlignment.Center, Opacity = 0.75,
        });
        var button = new Button { Content = "新建项目", HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 14, 0, 0) };
        button.Click += (_, _) => (Window.GetWindow(this) as MainWindow)?.NewProjectFromToday();
        panel.Children.Add(button);
        return panel;
    }

    /// <summary>
    /// Uses the project's type, or the first type when its TypeId is not found; types must
    /// therefore be non-empty.
    /// </summary>
    static string ColorOf(Project p, IReadOnlyList<ProjectType> types)
        => p.ColorHexFor(types.FirstOrDefault(t => t.Id == p.TypeId) ?? types[0]);

    /// <summary>
    /// Fixed 14-unit spacer placed after each section.
    /// </summary>
    static UIElement Gap() => new Border { Height = 14 };

    static UIElement SectionTitle(string title, string trailing)
    {
        var panel = new TextBlock { Margin = new Thickness(0, 0, 0, 6) };
        panel.Inlines.Add(new Run(title) { FontWeight = FontWeights.SemiBold, FontSize = 14 });
        panel.Inlines.Add(new Run("   " + trailing) { FontSize = 12, Foreground = Theme.Text3 });
        return panel;
    }

    /// <summary>
    /// Compact row used in the header popup: colour bar, bold name, dimmed text.
    /// </summary>
    static UIElement RowWithBar(string colorHex, string name, string text)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(new Border
        {
            Width = 3, Height = 14, CornerRadius = new CornerRadius(1.5),
            Background = FolderWindow.Brush(colorHex), Margin = new Thickness(0, 0, 8, 0),
        });
        panel.Children.Add(new TextBlock { Text = name, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 8, 0) });
        panel.Children.Add(new TextBlock { Text = text, Opacity = 0.7 });
        return panel;
    }

    /// <summary>
    /// Five columns: optional time (96 wide), colour bar, stretching text, reason, and a dot that
    /// is orange-red only for the project currently in the deck.
    /// </summary>
    Button Row(Guid id, string colorHex, string title, string subtitle, string reason,
        string? leading = null, bool isCurrent = false, Brush? reasonBrush = null,
        bool emphasize = false, bool dim = false, bool openOnClick = false)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Without a leading time, column 0 has no child and collapses.
        if (leading is { })
            grid.Children.Add(new TextBlock
            {
                Text = leading, FontFamily = Ui.Mono, Width = 96, VerticalAlignment = VerticalAlignment.Center,
                FontWeight = emphasize ? FontWeights.SemiBold : FontWeights.Normal,
            });
        var bar = new Border
        {
            Width = 3, Height = 28, CornerRadius = new CornerRadius(1.5),
            Background = FolderWindow.Brush(colorHex), Margin = new Thickness(0, 0, 10, 0),
        };
        Grid.SetColumn(bar, 1);
        grid.Children.Add(bar);
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        // An empty subtitle adds no line, so the row stays one line tall.
        if (subtitle.Length > 0)
            text.Children.Add(new TextBlock { Text = subtitle, FontSize = 12, Opacity = 0.65, TextTrimming = TextTrimming.CharacterEllipsis });
        Grid.SetColumn(text, 2);
        grid.Children.Add(text);
        var reasonText = new TextBlock
        {
            Text = reason, FontSize = 12, Opacity = reasonBrush == null ? 0.7 : 1,
            Margin = new Thickness(10, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
        };
        if (reasonBrush is { })
        {
            reasonText.Foreground = reasonBrush;
            reasonText.FontWeight = FontWeights.SemiBold;
        }
        Grid.SetColumn(reasonText, 3);
        grid.Children.Add(reasonText);
        var dot = new Border
        {
            Width = 6, Height = 6, CornerRadius = new CornerRadius(3), VerticalAlignment = VerticalAlignment.Center,
            Background = isCurrent ? Brushes.OrangeRed : Brushes.Transparent,
        };
        Grid.SetColumn(dot, 4);
        grid.Children.Add(dot);

        // 单行、左对齐，水平拉到整行宽。
        var row = new Button
        {
            Content = grid, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(8, 6, 8, 6),
            Background = isCurrent ? new SolidColorBrush(Color.FromArgb(20, 128, 128, 128)) : Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Opacity = dim ? 0.7 : 1,
            Margin = new Thickness(0, 0, 0, 2),
            ToolTip = openOnClick ? "打开详情" : "单击放到上面，双击打开详情",
        };
        // The automation name joins only the non-empty parts with a Chinese comma.
        AutomationProperties.SetName(row, string.Join("，", new[] { leading, title, subtitle, reason }.Where(x => !string.IsNullOrEmpty(x))));
        // Rows in the upcoming list open on a single click. Other rows select on click, clearing
        // the flash so the selection wins in Take, and open on double click.
        if (openOnClick)
        {
            row.Click += (_, _) => Open(id);
        }
        else
        {
            row.Click += (_, _) => { _selectedId = id; _justDone = null; Refresh(); Focus(); };
            row.MouseDoubleClick += (_, _) => Open(id);
        }
        return row;
    }

    /// <summary>
    /// Does nothing when the page is not hosted in a MainWindow.
    /// </summary>
    void Open(Guid id) => (Window.GetWindow(this) as MainWindow)?.OpenProject(id);

    /// <summary>
    /// Accepts a press only if at least 0.3 s has passed since the last accepted one. Rejected
    /// presses do not move the timestamp, so holding or mashing the key advances at most about
    /// three times a second.
    /// </summary>
    bool Throttle()
    {
        var now = DateTime.Now;
        if ((now - _lastPress).TotalSeconds < 0.3) return false;
        _lastPress = now;
        return true;
    }

    /// <summary>
    /// Skips the change on a read-only repository. Otherwise it refreshes, then refocuses the page
    /// so keys keep working after a click on a child button.
    /// </summary>
    void Act(Action body)
    {
        if (App.Repo.IsReadOnly) return;
        body();
        Refresh();
        Focus();
    }

    /// <summary>
    /// Recomputes the action at the current time instead of reusing the one the deck was built
    /// with, since the data or the clock may have moved since.
    /// </summary>
    void PressPrimary(TodayProject t)
    {
        if (!Throttle() || App.Repo.IsReadOnly) return;
        var now = Now;
        var p = t.Project;
        var action = Today.PrimaryAction(t, now);
        // Selecting before the update keeps this project in the deck after the Refresh below.
        _selectedId = p.Id;
        switch (action.Kind)
        {
            case TodayActionKind.Advance:
                var cue = action.Cue!;
                var old = p.StageIndex(cue);
                // Names the stage the cue moves to, clamped at the last stage: old 1 with
                // LastIndex 3 gives Title(2); old 3 gives Title(3).
                var title = p.Vocabulary.Title(old < p.Vocabulary.LastIndex ? old + 1 : old);
                // Read before the update so it names the step being advanced; it falls back to the
                // cue title or "第 N 条".
                var item = Today.NextStep(p, now, true)?.Item1
                    ?? (cue.Title.Length != 0 ? cue.Title : "第 " + cue.Number + " 条");
                var token = ++_token;
                // Set before the update so Take still picks this project for the deck, even if the
                // advance drops it from the queue.
                _justDone = (p.Id, $"刚才 {item} · {title} ✓", token);
                App.Repo.Update(p.Id, x => x.AdvanceCue(cue.Id, t.Type), $"「{item}」推进到「{title}」");
                Ui.MainOf(this)?.ShowUndoToast($"「{item}」已推进到「{title}」");
                // One-shot timer that clears the flash only if no newer press has replaced it. If
                // presses at 0 s and 1 s get tokens 1 and 2, the first timer fires at 1.5 s, sees
                // token 2 and leaves the flash; the second clears it at 2.5 s.
                var clearTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
                clearTimer.Tick += (_, _) =>
                {
                    clearTimer.Stop();
                    if (_justDone is (_, _, var savedToken) && savedToken == token)
                    {
                        _justDone = null;
                        Refresh();
                    }
                };
                clearTimer.Start();
                break;
            // A check-in shows no undo toast.
            case TodayActionKind.CheckIn:
                App.Repo.Update(p.Id, x => x.CheckIn());
                break;
            default: // 待办：标记完成
                // Marks the project done only when it is awaiting done; otherwise no data changes,
                // but the refresh and animations below still run.
                if (Today.AwaitingDone(p))
                {
                    App.Repo.Update(p.Id, x => x.SetStatus("done"), $"「{p.Name}」标记完成");
                    Ui.MainOf(this)?.ShowUndoToast($"「{p.Name}」已标记完成");
                }
                break;
        }
        // Refresh comes before the animations so _tape and _lamp point at the newly built deck.
        Refresh();
        _tape?.Spin(1);
        if (_lamp is { }) DeckParts.Flash(_lamp);
        Focus();
    }

    void GoBack(TodayProject t)
    {
        if (!Throttle() || App.Repo.IsReadOnly) return;
        var p = t.Project;
        switch (Today.BackAction(p, Now))
        {
            case { Kind: TodayBackKind.Regress, Cue: var cue }:
                // The cue is looked up again by id on the project passed to the update. Its stage
                // drops by one only if it is above 0.
                App.Repo.Update(p.Id, x =>
                {
                    var c = x.Items.FirstOrDefault(i => i.Id == cue.Id);
                    if (c != null && x.StageIndex(c) > 0) x.SetCueStage(c.Id, x.StageIndex(c) - 1);
                });
                break;
            case { Kind: TodayBackKind.Uncheck }:
                App.Repo.Update(p.Id, x => x.RemoveCheckIn(LocalDays.Today));
                break;
            // No back action: the method returns without refresh or animation.
            default:
                return;
        }
        _selectedId = p.Id;
        // Clearing the flash lets the selected project, rather than a just-advanced one, decide
        // the deck.
        _justDone = null;
        Refresh();
        // Spins the tape backwards, the opposite direction from PressPrimary.
        _tape?.Spin(-1);
        Focus();
    }

    // ── 键位 ───────────────────────────────────────────────────

    /// <summary>
    /// 空格或 Ctrl+→ 推进、Ctrl+← 退回、↑↓ 换一盒、回车开详情；
    /// 焦点在按钮上时空格和回车交给按钮自己。
    /// </summary>
    void OnKey(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Typing in a text box must not trigger shortcuts.
        if (Keyboard.FocusedElement is TextBox) return;
        var s = Take();
        // With no project in the deck, no shortcut applies and the key is left unhandled.
        if (s.Current is not { } current) return;
        var ctrl = (Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) != 0;
        switch (e.Key)
        {
            case System.Windows.Input.Key.Space when !e.IsRepeat:
                // When a button has focus, the page returns without handling Space so the button
                // receives it itself.
                if (Keyboard.FocusedElement is ButtonBase) return;
                PressPrimary(current);
                break;
            case System.Windows.Input.Key.Right when ctrl && !e.IsRepeat:
                PressPrimary(current);
                break;
            case System.Windows.Input.Key.Left when ctrl && !e.IsRepeat:
                GoBack(current);
                break;
            case System.Windows.Input.Key.Enter:
                // Enter is not filtered for key repeat, unlike Space and the Ctrl arrows.
                if (Keyboard.FocusedElement is ButtonBase) return;
                Open(current.Project.Id);
                break;
            case System.Windows.Input.Key.Up or System.Windows.Input.Key.Down when !ctrl:
                if (s.Queue.Count == 0) return;
                // The index is −1 when the deck project is not in the queue, such as a
                // just-advanced project that dropped out, and is treated as 0. With 5 entries,
                // Down from index 4 clamps to 4; from −1, Up gives 0 and Down gives 1.
                var index = s.Queue.FindIndex(q => q.Item.Project.Id == current.Project.Id);
                var next = Math.Clamp(Math.Max(index, 0) + (e.Key == System.Windows.Input.Key.Down ? 1 : -1),
                                      0, s.Queue.Count - 1);
                _selectedId = s.Queue[next].Item.Project.Id;
                _justDone = null;
                Refresh();
                break;
            default:
                return;
        }
        // Only keys that did something are marked handled; the early returns and the default case
        // let the key continue to other handlers.
        e.Handled = true;
    }
}
