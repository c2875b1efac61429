/*
 * Builds the main window's left sidebar in code as a DockPanel: a header on top, a scrolling list
 * of navigation rows in the middle, and account, sync and create tools at the bottom. Rebuild
 * copies the current projects and types from App.Repo and then regenerates all three panels from
 * scratch; fold toggles and the account and sync setters rebuild only their own panel. Rows do not
 * act on their own: clicks, context menus, renames and drops are handed to MainWindow, which owns
 * navigation, selection and moves. Drag and drop uses two custom data formats, a comma-joined list
 * of project ids and a single folder id. Drop targets show an accent top line when the drop will
 * reorder and a full outline when it will put projects inside. The collapsed flag switches every
 * panel to a narrow icon-only column.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Ralnelia.Core.Model;

namespace Ralnelia.App;

/// <summary>
/// 左侧边栏：项目树可折叠；列表在上，工具在底。
///
/// 代码化而非用 XAML 的 TreeView：需要的交互（单击打开 / Ctrl Shift 多选 / 按住拖动排序 /
/// 拖进文件夹 / 就地改名）TreeView 都不给，自己写反而可控。
/// </summary>
internal sealed partial class SidebarView : DockPanel
{
    public const double ExpandedWidth = 212;
    public const double CompactWidth = 72;
    public const double CassetteWidth = 252;

    /// 图标字体按操作系统取：Win10 没有 Segoe Fluent Icons，字形会落到回退字体显示成乱码。
    internal const string IconFont = "Segoe Fluent Icons, Segoe MDL2 Assets";
    /// <summary>
    /// Custom DataObject format names. The project payload is a comma-separated list of Guid
    /// strings, and the folder payload is one Guid string. This one is internal so other views can
    /// read or produce the same payload.
    /// </summary>
    internal const string ProjectFormat = "Ralnelia.ProjectIds";
    const string FolderFormat = "Ralnelia.FolderId";

    readonly MainWindow _main;
    /// <summary>
    /// The three panels are rebuilt in place: each Build method clears its panel's children and
    /// refills it, so the panel objects themselves live as long as the view.
    /// </summary>
    readonly StackPanel _top = new();
    readonly StackPanel _rows = new() { Margin = new Thickness(8, 0, 8, 8) };
    readonly StackPanel _bottom = new();
    readonly ScrollViewer _scroll;

    bool _collapsed;
    /// <summary>
    /// The account and sync values are cached here so that BuildBottom can redraw them whenever any
    /// rebuild happens, not only when the setters run.
    /// </summary>
    string _accountText = "登录和设置", _syncText = "";
    bool _syncMuted = true, _syncRetry;
    string? _syncTip;
    /// <summary>
    /// Snapshots are taken at the last Rebuild. BuildRows called from a fold toggle reuses them and
    /// does not re-read the repository.
    /// </summary>
    IReadOnlyList<Project> _projects = [];
    IReadOnlyList<ProjectType> _types = [];

    public SidebarView(MainWindow main)
    {
        // Order matters: top and bottom are docked and added first, so the scroll viewer added
        // last fills the remaining height under LastChildFill.
        _main = main;
        LastChildFill = true;
        DockPanel.SetDock(_top, Dock.Top);
        DockPanel.SetDock(_bottom, Dock.Bottom);
        Children.Add(_top);
        Children.Add(_bottom);
        _scroll = new ScrollViewer
        {
            Content = _rows,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        AutomationProperties.SetName(_scroll, "侧栏");
        Children.Add(_scroll);
    }

    public bool Collapsed
    {
        get => _collapsed;
        // Setting the same value does nothing. A real change rebuilds all three panels, because
        // each one has a different collapsed layout.
        set
        {
            if (_collapsed == value) return;
            _collapsed = value;
            Rebuild();
        }
    }

    /// <summary>
    /// Only the bottom panel depends on these values, so only it is rebuilt.
    /// </summary>
    public void SetAccount(string text) { _accountText = text; BuildBottom(); }
    public void SetSync(string text, bool muted, bool retry, string? tip)
    { _syncText = text; _syncMuted = muted; _syncRetry = retry; _syncTip = tip; BuildBottom(); }

    /// <summary>
    /// When no loaded type matches the project's TypeId, this falls back to the first loaded type.
    /// It therefore relies on Rebuild having loaded at least one type.
    /// </summary>
    ProjectType TypeOf(Project p) => _types.FirstOrDefault(t => t.Id == p.TypeId) ?? _types[0];
    string FeatureOf(Project p) => p.Feature(TypeOf(p));
    /// <summary>
    /// Counts from the cached snapshot. A count is one full scan of the projects per row, using the
    /// same rule as Includes.
    /// </summary>
    int Count(NavItem item, DateTime now) => _projects.Count(p => Includes(item, p, now));

    /// <summary>
    /// 这一行数的是哪些项目：项目架那几种和架子上列的一样（MainWindow.NavFilter）；今天数今日队列里排着的，
    /// 收支数收支页上还欠着钱的。
    /// </summary>
    bool Includes(NavItem item, Project p, DateTime now) => item.Kind switch
    {
        "today" => Today.GroupOf(new TodayProject(p, FeatureOf(p), TypeOf(p)), now) is not null,
        "income" => IncomeSummary.Make([p]) is var income && income.Owing.Count + income.Paying.Count > 0,
        _ => MainWindow.NavFilter(item, _types)(p),
    };

    /// <summary>
    /// Projects and types are re-read before any Build step, because BuildTop, BuildRows and
    /// BuildBottom all read the cached lists or draw from the repository.
    /// </summary>
    public void Rebuild()
    {
        _projects = App.Repo.Projects;
        _types = App.Repo.Types;
        BuildTop();
        BuildRows();
        BuildBottom();
    }

    // ---------------- 顶栏 ----------------

    void BuildTop()
    {
        // Collapsed mode puts the logo, expand and search buttons in a centred vertical stack and
        // returns early. The expanded branch below lays them out in a row.
        _top.Children.Clear();
        if (_collapsed)
        {
            var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 14, 0, 14) };
            var reelCol = Reel();
            reelCol.HorizontalAlignment = HorizontalAlignment.Center;
            stack.Children.Add(reelCol);
            stack.Children.Add(IconButton("\uE700", "展开侧栏（Ctrl+Alt+S）", _main.ToggleSidebar, new Thickness(0, 10, 0, 0)));
            stack.Children.Add(IconButton("\uE721", "搜索（Ctrl+K）", _main.ShowSearch, new Thickness(0, 4, 0, 0)));
            _top.Children.Add(stack);
            return;
        }

        var grid = new DockPanel { Margin = new Thickness(16, 16, 10, 18) };
        var collapse = IconButton("\uE700", "收起侧栏（Ctrl+Alt+S）", _main.ToggleSidebar);
        var search = IconButton("\uE721", "搜索（Ctrl+K）", _main.ShowSearch, new Thickness(0, 0, 2, 0));
        // Both buttons dock right, and the first one added ends up at the far edge. So collapse is
        // outermost and search sits to its left, and the logo group added last fills what remains.
        DockPanel.SetDock(collapse, Dock.Right);
        DockPanel.SetDock(search, Dock.Right);
        grid.Children.Add(collapse);
        grid.Children.Add(search);

        var group = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        group.Children.Add(Reel());
        group.Children.Add(new TextBlock
        {
            Text = "Ralnelia", FontSize = 14, FontWeight = FontWeights.Bold,
            Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            Foreground = Theme.Text,
        });
        if (AppFlavor.IsDev)
        {
            group.Children.Add(new Border
            {
                Child = new TextBlock { Text = "DEV", FontSize = 9, FontWeight = FontWeights.Bold, Foreground = Theme.OnAccent },
                Background = Theme.Accent, CornerRadius = new CornerRadius(3),
                Padding = new Thickness(4, 0, 4, 0),
                Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            });
        }
        grid.Children.Add(group);
        _top.Children.Add(grid);
    }

    static FrameworkElement Reel()
    {
        // Draws the logo in a 22×22 cell: an outer ring, a 7-unit filled centre, and three
        // notches.
        var grid = new Grid { Width = 22, Height = 22, VerticalAlignment = VerticalAlignment.Center };
        grid.Children.Add(new Ellipse { Stroke = Theme.Text2, StrokeThickness = 2 });
        grid.Children.Add(new Ellipse { Width = 7, Height = 7, Fill = Theme.Accent });
        for (int i = 0; i < 3; i++)
        {
            var notch = new Rectangle
            {
                Width = 2, Height = 5, Fill = Theme.Text2,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 3, 0, 0),
            };
            // The pivot is at 1.6 of the notch's 5-unit height, which is 8 units below its top.
            // The top sits 3 units down, so the pivot lands at 11, the centre of the 22-unit cell.
            // Rotations of 0, 120 and 240 degrees then spread the notches evenly around the ring.
            notch.RenderTransformOrigin = new Point(0.5, 1.6);
            notch.RenderTransform = new RotateTransform(i * 120);
            grid.Children.Add(notch);
        }
        return grid;
    }

    // ---------------- 中段列表 ----------------

    void BuildRows()
    {
        _rows.Children.Clear();
        // In collapsed mode the rows are icon columns of fixed width, so the list is centred
        // rather than stretched.
        _rows.HorizontalAlignment = _collapsed ? HorizontalAlignment.Center : HorizontalAlignment.Stretch;
        // One timestamp is shared by every count and date hint in this pass, so all rows judge
        // "today" and "overdue" against the same moment.
        var now = DateTime.Now;

        if (!ViewPrefs.IsModuleHidden("today"))
            _rows.Children.Add(Aligned(Row(NavItem.Today, "\uE706", Count(NavItem.Today, now))));

        // The feature sections always appear in this fixed order, and any module hidden in the
        // view preferences is skipped.
        foreach (var feature in new[] { "work", "schedule", "course", "habit" }.Where(f => !ViewPrefs.IsModuleHidden(f)))
        {
            var section = FeatureSection(feature, now);
            section.Margin = new Thickness(0, 6, 0, 0);
            _rows.Children.Add(section);
        }

        var folded = ViewPrefs.LibraryFolded;
        // The lambda captures the fold state as it was at build time. Clicking stores its inverse
        // and rebuilds the rows, so the next title captures the new state.
        _rows.Children.Add(GroupTitle("资料库", folded, () => { ViewPrefs.LibraryFolded = !folded; BuildRows(); }));
        // When collapsed, GroupTitle is only a divider with no toggle, so the library rows show
        // regardless of the saved fold state.
        if (_collapsed || !folded)
        {
            _rows.Children.Add(Aligned(Row(NavItem.Done, "\uE930", Count(NavItem.Done, now))));
            _rows.Children.Add(Aligned(Row(NavItem.Archived, "\uE7B8", Count(NavItem.Archived, now))));
            // 金额藏在界面上但库里还在：没记录就不占位，记过入账的人继续看得到。
            if (_main.CurrentNav.Kind == "income" || IncomeSummary.HasFees(_projects))
                _rows.Children.Add(Aligned(Row(NavItem.Income, "\uE8C7", Count(NavItem.Income, now))));
        }
    }

    /// <summary>
    /// Any feature not listed, including "work", gets the default glyph.
    /// </summary>
    internal static string FeatureGlyph(string feature) => feature switch
    {
        "schedule" => "\uE787",
        "course" => "\uE7BE",
        "habit" => "\uE73E",
        _ => "\uE8D6", // work
    };

    FrameworkElement GroupTitle(string title, bool folded, Action toggle)
    {
        // Collapsed mode returns a 24×1 divider, and the toggle is not wired to anything.
        if (_collapsed)
            return new Rectangle { Width = 24, Height = 1, Fill = Theme.LineBrush, Margin = new Thickness(0, 14, 0, 6), HorizontalAlignment = HorizontalAlignment.Center };
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(new TextBlock { Text = title, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Theme.Text3 });
        content.Children.Add(Chevron(!folded, 8, new Thickness(4, 1, 0, 0)));
        var button = Plain(content, folded ? "展开" : "收起");
        // The accessible name carries the fold state, because the chevron's rotation alone is
        // visual only.
        AutomationProperties.SetName(button, $"{title}，{(folded ? "已收起" : "已展开")}");
        button.Margin = new Thickness(10, 14, 0, 4);
        button.HorizontalAlignment = HorizontalAlignment.Left;
        button.Click += (_, _) => toggle();
        return button;
    }

    StackPanel FeatureSection(string feature, DateTime now)
    {
        var nav = NavItem.ForFeature(feature);
        var section = new StackPanel();
        var folded = ViewPrefs.IsFolded(feature);
        // The habit head shows a timer badge in place of its count while a check-in timer runs. A
        // chevron is only offered in expanded mode.
        var head = Row(nav, FeatureGlyph(feature), Count(nav, now),
            badge: feature == "habit" && CheckInPage.TimerActive ? "⏱ 计时中" : null,
            chevron: _collapsed ? null : (!folded, () => { ViewPrefs.SetFolded(feature, !folded); BuildRows(); }));
        head.ContextMenu = _main.FeatureMenu(feature);
        // Dropping projects on the section head moves them into the feature's root type, which
        // takes them out of any folder.
        AcceptProjects(head, ids => _main.MoveProjectsToFolder(ids, ProjectType.RootId(feature)));
        section.Children.Add(head);
        // Collapsed or folded sections show only their head row.
        if (_collapsed || folded) return section;

        // The starred row appears under "work" only while some active project is focused, or while
        // the starred page is the current page, so that it stays visible there.
        if (feature == "work" && (_main.CurrentNav.Kind == "starred" || _projects.Any(p => p.IsActive && p.IsFocused)))
            section.Children.Add(Indent(Aligned(Row(NavItem.Starred, "\uE734", Count(NavItem.Starred, now))), 12));

        // Folders are the non-root types whose Direction matches this feature, shown in the order
        // the type list holds them.
        foreach (var folder in _types.Where(t => !t.IsRoot && t.Direction == feature))
            section.Children.Add(FolderSection(folder, now));

        // Root-level projects are the active ones of this feature whose resolved type is a root.
        // Their saved manual order is stored under the feature name, while a folder's order is
        // stored under its id string.
        var roots = Sidebar.Ordered(_projects.Where(p => p.IsActive && FeatureOf(p) == feature && TypeOf(p).IsRoot), ViewPrefs.ProjectOrder(feature));
        AddProjects(section, roots, nav, feature, ProjectType.RootId(feature), 0, now);
        section.Children.Add(Indent(NewProjectRow(feature), 12));
        return section;
    }

    /// <summary>文件夹：可折叠、可改名、能装项目；拖过去即入组。</summary>
    StackPanel FolderSection(ProjectType folder, DateTime now)
    {
        var nav = NavItem.Folder(folder);
        var open = ViewPrefs.IsOpen(folder.Id);
        var section = new StackPanel();
        var row = Row(nav, "\uE8B7", Count(nav, now),
            chevron: (open, () => { ViewPrefs.SetOpen(folder.Id, !open); BuildRows(); }));
        row.ContextMenu = _main.FolderMenu(folder);
        row.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // Only the second press of a double click is intercepted. The first press still
            // reaches the row button, so the folder opens before the rename starts.
            if (e.ClickCount != 2) return;
            e.Handled = true;
            _main.RenameFolder(folder);
        };
        ToolTipService.SetToolTip(row, "双击改名；拖左边的把手排顺序；把项目拖上来放进去");

        // 拖柄藏在行左边：右边已经摞了计数和折叠箭头，再塞一个把手就看不清哪块是干什么的
        var handle = new TextBlock
        {
            Text = "\uE700", FontFamily = new FontFamily(IconFont), FontSize = 8, Foreground = Theme.Text3, Width = 12,
            VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center, Opacity = 0,
            Cursor = Cursors.SizeAll, Background = Brushes.Transparent, ToolTip = "拖动排顺序",
        };
        DockPanel.SetDock(handle, Dock.Left);
        var line = new DockPanel();
        line.Children.Add(handle);
        line.Children.Add(row);
        line.MouseEnter += (_, _) => handle.Opacity = 1;
        line.MouseLeave += (_, _) => handle.Opacity = 0;
        DragSource(handle, () => new DataObject(FolderFormat, folder.Id.ToString()));

        row.AllowDrop = true;
        // A folder being dragged shows a top line, meaning it will be reordered in front of this
        // folder. Projects being dragged show a full outline, meaning they will go inside. Any
        // other data is left unhandled, so no drop is offered.
        row.DragOver += (_, e) =>
        {
            if (e.Data.GetDataPresent(FolderFormat))
            {
                e.Effects = DragDropEffects.Move;
                row.BorderBrush = Theme.Accent;
                row.BorderThickness = new Thickness(0, 2, 0, 0);
                e.Handled = true;
            }
            else if (e.Data.GetDataPresent(ProjectFormat))
            {
                e.Effects = DragDropEffects.Move;
                row.BorderBrush = Theme.Accent;
                row.BorderThickness = new Thickness(1.5);
                e.Handled = true;
            }
        };
        row.DragLeave += (_, _) => ClearDrop(row);
        // The border is cleared before reading the payload, so the highlight goes away even when
        // the payload cannot be used.
        row.Drop += (_, e) =>
        {
            ClearDrop(row);
            // A folder payload takes priority over a project payload. An id that does not parse
            // falls through to the project check.
            if (e.Data.GetData(FolderFormat) is string s && Guid.TryParse(s, out var moved))
            {
                e.Handled = true;
                App.Repo.MoveFolder(moved, folder.Id);
            }
            else if (ReadIds(e.Data) is { } ids)
            {
                e.Handled = true;
                _main.MoveProjectsToFolder(ids, folder.Id);
            }
        };
        // An indent of 0 leaves the margin unchanged. The call only returns the line as a
        // FrameworkElement.
        section.Children.Add(Indent(line, 0));

        if (!open) return section;

        var projects = Sidebar.Ordered(_projects.Where(p => p.IsActive && p.TypeId == folder.Id), ViewPrefs.ProjectOrder(folder.Id.ToString()));
        AddProjects(section, projects, nav, folder.Id.ToString(), folder.Id, 24, now);
        // Done projects are counted separately because they are not active and so never appear in
        // the list above.
        var done = _projects.Count(p => !p.IsArchived && p.Status == "done" && p.TypeId == folder.Id);
        if (projects.Count == 0 || done > 0)
            section.Children.Add(Note(projects.Count == 0 && done == 0 ? "还没有进行中的项目" : projects.Count == 0 ? $"没有进行中的 · 已完成 {done}" : $"已完成 {done}", 48));
        return section;
    }

    void AddProjects(StackPanel section, List<Project> projects, NavItem nav, string key, Guid folder, double indent, DateTime now)
    {
        // 当前视野里的项目全集：Ctrl+A / Shift+点击靠它决定选哪些
        var ids = projects.Select(p => p.Id).ToList();
        foreach (var p in projects.Take(Sidebar.Limit))
            section.Children.Add(Indent(ProjectRow(p, nav, ids, key, folder, now), indent));
        // Only the first Sidebar.Limit rows are drawn. The link shows how many remain: Limit plus
        // 4 projects gives "4 more", and clicking it opens the section's full page.
        if (projects.Count > Sidebar.Limit)
        {
            var more = Plain(new TextBlock { Text = $"还有 {projects.Count - Sidebar.Limit} 个 ›", FontSize = 11, Foreground = Theme.Accent }, $"看全部「{nav.Label}」");
            more.HorizontalAlignment = HorizontalAlignment.Left;
            more.Margin = new Thickness(36 + indent, 3, 0, 3);
            more.Click += (_, _) => _main.Navigate(nav);
            section.Children.Add(more);
        }
    }

    Border ProjectRow(Project p, NavItem nav, List<Guid> group, string key, Guid folder, DateTime now)
    {
        // Selection is read once at build time, so a selection change only shows after the rows
        // are rebuilt.
        var selected = _main.Selection.Contains(p.Id);
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(new Rectangle
        {
            Width = 3, Height = 12, RadiusX = 1.5, RadiusY = 1.5,
            Fill = FolderWindow.Brush(p.ColorHexFor(TypeOf(p))), Margin = new Thickness(0, 0, 7, 0),
        });
        var title = new TextBlock
        {
            Text = p.Name.Length == 0 ? "未命名项目" : p.Name,
            FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis,
            FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = selected ? Theme.Text : Theme.Text2,
        };
        Grid.SetColumn(title, 1);
        grid.Children.Add(title);
        var when = Sidebar.When(p, now);
        // The date column is added only when Sidebar.When returns a hint. It turns red when the
        // hint is overdue.
        if (when is { } hint)
        {
            var meta = new TextBlock
            {
                Text = hint.Text, FontSize = 10,
                Foreground = hint.Overdue ? Theme.Red : Theme.Text3,
                Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(meta, 2);
            grid.Children.Add(meta);
        }
        var button = Plain(grid, $"打开「{p.Name}」；Ctrl 或 Shift 点击多选；拖动排顺序，拖到文件夹上放进去");
        AutomationProperties.SetName(button, p.Name + (when is { } w ? $"，{w.Text}" : "") + (selected ? "，已选中" : ""));
        button.Padding = new Thickness(28, 5, 10, 5);
        // Modifier keys are read when the click happens, so Ctrl and Shift decide between opening,
        // toggling and range-selecting in MainWindow.
        button.Click += (_, _) => _main.ClickProject(p.Id, nav, group, Keyboard.Modifiers);
        button.ContextMenu = _main.ProjectMenu(p);
        // The payload is built when the drag starts, not when the row is built. Dragging a
        // selected row carries the whole current selection, and dragging an unselected row carries
        // only that project.
        DragSource(button, () =>
        {
            var moving = _main.Selection.Contains(p.Id) ? _main.Selection.ToList() : [p.Id];
            return new DataObject(ProjectFormat, string.Join(',', moving));
        });

        // The frame starts with an accent brush and zero thickness, so a drop highlight only has
        // to change the thickness.
        var frame = new Border
        {
            Child = button, CornerRadius = new CornerRadius(7),
            Background = selected ? Theme.Hover : Brushes.Transparent,
            BorderBrush = Theme.Accent, BorderThickness = new Thickness(0),
        };
        frame.AllowDrop = true;
        // Project rows accept only project payloads. Folder drags pass over them with no effect.
        frame.DragOver += (_, e) =>
        {
            if (!e.Data.GetDataPresent(ProjectFormat)) return;
            e.Effects = DragDropEffects.Move;
            frame.BorderThickness = new Thickness(0, 2, 0, 0);
            e.Handled = true;
        };
        frame.DragLeave += (_, _) => frame.BorderThickness = new Thickness(0);
        frame.Drop += (_, e) =>
        {
            frame.BorderThickness = new Thickness(0);
            if (ReadIds(e.Data) is not { } moving) return;
            e.Handled = true;
            // The dropped ids are passed with this row's id as the target, together with the full
            // section list, its order key and its folder. MainWindow uses these to reorder the ids
            // or move them into the folder.
            _main.DropProjects(moving, p.Id, group, key, folder);
        };
        return frame;
    }

    Button NewProjectRow(string feature)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(new TextBlock { Text = "\uE710", FontFamily = new FontFamily(IconFont), FontSize = 10, Width = 16, Foreground = Theme.Text3, VerticalAlignment = VerticalAlignment.Center });
        content.Children.Add(new TextBlock { Text = "新建项目", FontSize = 12, Foreground = Theme.Text3, Margin = new Thickness(9, 0, 0, 0) });
        var button = Plain(content, $"新建{ProjectType.FeatureTitle(feature)}");
        // The tooltip and the accessible name are the same feature-specific text.
        AutomationProperties.SetName(button, $"新建{ProjectType.FeatureTitle(feature)}");
        button.Padding = new Thickness(10, 5, 10, 5);
        button.Click += (_, _) => _main.NewProjectIn(feature);
        return button;
    }

    static TextBlock Note(string text, double left) => new()
    {
        Text = text, FontSize = 11, Foreground = Theme.Text3,
        Margin = new Thickness(left, 3, 0, 3),
    };

    /// <summary>
    /// 一行侧栏项目。文件夹传 chevron（展开箭头）；模块传 badge（计时中 / 11）或 dot（课程配色）。
    /// </summary>
    Border Row(NavItem item, string glyph, int count, string? badge = null, string? dot = null,
               (bool Open, Action Toggle)? chevron = null)
    {
        // Highlighting uses MainWindow's Same comparison against the current page, not reference
        // equality.
        var selected = _main.CurrentNav.Same(item);
        var label = NavTitle(item);
        // Collapsed rows are a 48-unit icon button. The count moves into the tooltip and
        // accessible name, and any badge, dot or chevron is dropped.
        if (_collapsed)
        {
            var col = Plain(new TextBlock
            {
                Text = glyph, FontFamily = new FontFamily(IconFont), FontSize = 14,
                Foreground = selected ? Theme.Text : Theme.Text2, HorizontalAlignment = HorizontalAlignment.Center,
            }, $"{label} · {count}");
            AutomationProperties.SetName(col, $"{label}，{count}");
            col.Padding = new Thickness(0, 8, 0, 8);
            col.Width = 48;
            col.Click += (_, _) => _main.Navigate(item);
            return new Border { Child = Selectable(col, selected), BorderBrush = Theme.Accent, BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(8) };
        }

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var icon = new TextBlock
        {
            Text = glyph, FontFamily = new FontFamily(IconFont), FontSize = 12,
            Foreground = selected ? Theme.Text : Theme.Text2, VerticalAlignment = VerticalAlignment.Center,
        };
        if (dot is not null) icon.Foreground = FolderWindow.Brush(dot);
        grid.Children.Add(icon);

        var text = new TextBlock
        {
            Text = label, FontSize = 13, Margin = new Thickness(9, 0, 6, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = selected ? Theme.Text : Theme.Text2,
        };
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        var end = new TextBlock
        {
            Text = badge ?? count.ToString("00"),
            FontFamily = Ui.Mono, FontSize = 11, VerticalAlignment = VerticalAlignment.Center,
            Foreground = selected || badge is not null ? Theme.Accent : Theme.Text3,
        };
        Grid.SetColumn(end, 2);
        grid.Children.Add(end);

        // An empty tip leaves the row button without a tooltip. Its accessible name is set just
        // below instead.
        var button = Plain(grid, "");
        AutomationProperties.SetName(button, badge is not null ? $"{label}，{badge}" : $"{label}，{count}");
        button.Padding = new Thickness(10, 7, 10, 7);
        button.Click += (_, _) => _main.Navigate(item);
        var frame = Selectable(button, selected);

        // 箭头要能单独点开文件夹、不触发打开页面：放在包着整行的那个圆角框外面
        var wrap = new Grid();
        wrap.ColumnDefinitions.Add(new ColumnDefinition());
        wrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        wrap.Children.Add(frame);
        if (chevron is not null)
        {
            var (open, toggle) = chevron.Value;
            var chev = Plain(Chevron(open, 9, new Thickness(0)), open ? "收起" : "展开");
            AutomationProperties.SetName(chev, $"{label}，{(open ? "收起" : "展开")}");
            chev.Click += (_, _) => toggle();
            Grid.SetColumn(chev, 1);
            wrap.Children.Add(chev);
        }
        // The zero-thickness accent border is what AcceptProjects and the folder drop handlers
        // change to show a drop highlight.
        return new Border { Child = wrap, BorderBrush = Theme.Accent, BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(8) };
    }

    /// <summary>选中态：6% 圆角底 + 左侧 3dp 主色竖条（标记伸出按钮 4dp，开在模块间隙里）。</summary>
    static Grid Selectable(Button button, bool selected)
    {
        // Layers, from bottom to top: the rounded background, the button, and then the indicator
        // bar.
        var grid = new Grid();
        grid.Children.Add(new Border { CornerRadius = new CornerRadius(8), Background = selected ? Theme.Hover : Brushes.Transparent });
        grid.Children.Add(button);
        if (selected)
        {
            grid.Children.Add(new Rectangle
            {
                Width = 3, Height = 14, RadiusX = 1.5, RadiusY = 1.5, Fill = Theme.Accent,
                IsHitTestVisible = false, HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(-4, 0, 0, 0),
            });
        }
        return grid;
    }

    FrameworkElement Aligned(Border row) => row;

    static FrameworkElement Indent(FrameworkElement e, double left)
    {
        // The indent is added to the existing left margin, and the top, right and bottom are kept.
        // The element is changed in place and returned, so a section margin of 0,6,0,0 with an
        // indent of 12 becomes 12,6,0,0.
        e.Margin = new Thickness(e.Margin.Left + left, e.Margin.Top, e.Margin.Right, e.Margin.Bottom);
        return e;
    }

    static TextBlock Chevron(bool open, double size, Thickness margin) => new()
    {
        Text = "\uE76C", FontFamily = new FontFamily(IconFont), FontSize = size, Foreground = Theme.Text3,
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        Margin = margin, RenderTransformOrigin = new Point(0.5, 0.5),
        RenderTransform = new RotateTransform(open ? 90 : 0),
    };

    // 类型已改名的话，侧栏和标题栏要显示改名后的样子、而不是导航记下来的那份副本
    internal static string NavTitle(NavItem item) => item.Kind == "type"
        ? App.Repo.Types.FirstOrDefault(t => t.Id == item.TypeId)?.Title ?? item.Label
        : item.Label;

    // ---------------- 底栏 ----------------

    void BuildBottom()
    {
        _bottom.Children.Clear();
        // The trash count comes from AllProjects, because the Projects snapshot used elsewhere may
        // not include deleted items. The trash button is only shown when the count is above zero.
        var bin = App.Repo.AllProjects.Count(p => p.IsDeleted);

        if (_collapsed)
        {
            var col = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 12) };
            // The settings buttons below reuse Account_Click too. They pass a new FrameworkElement
            // tagged "settings" as the sender in place of the account button.
            col.Children.Add(IconButton("\uE77B", _accountText, () => _main.Account_Click(this, new RoutedEventArgs())));
            var add = IconButton("\uE710", "新建项目（Ctrl+N）", () => _main.NewProjectIn(null), new Thickness(0, 6, 0, 0));
            // The accent style is applied only if the resource is found. Otherwise the button
            // keeps the default style.
            if (TryFindResource("AccentButtonStyle") is Style accent) add.Style = accent;
            col.Children.Add(add);
            if (bin > 0) col.Children.Add(IconButton("\uE74D", $"最近删除 · {bin}", _main.ShowTrash, new Thickness(0, 6, 0, 0)));
            col.Children.Add(IconButton("\uE713", "设置", () =>
                _main.Account_Click(new FrameworkElement { Tag = "settings" }, new RoutedEventArgs()), new Thickness(0, 6, 0, 0)));
            _bottom.Children.Add(col);
            return;
        }

        var account = new Button
        {
            Content = new TextBlock { Text = _accountText, TextTrimming = TextTrimming.CharacterEllipsis },
            HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(12, 8, 12, 0),
        };
        account.Click += (_, _) => _main.Account_Click(account, new RoutedEventArgs());
        _bottom.Children.Add(account);

        var sync = new Button
        {
            Content = new TextBlock { Text = _syncText, TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = _syncMuted ? .65 : 1 },
            HorizontalContentAlignment = HorizontalAlignment.Left, Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(12, 2, 12, 0),
            ToolTip = _syncTip, Cursor = _syncRetry ? Cursors.Hand : null,
        };
        sync.Click += (_, e) => _main.SyncStatus_Click(sync, e);
        _bottom.Children.Add(sync);

        var row = new DockPanel { Margin = new Thickness(12) };
        var settings = IconButton("\uE713", "设置", () =>
            _main.Account_Click(new FrameworkElement { Tag = "settings" }, new RoutedEventArgs()), new Thickness(6, 0, 0, 0), true);
        // Settings docks at the far right and trash docks to its left. The create button, added
        // last, fills the rest of the row.
        DockPanel.SetDock(settings, Dock.Right);
        row.Children.Add(settings);
        if (bin > 0)
        {
            var trash = IconButton("\uE74D", $"最近删除 · {bin}", _main.ShowTrash, new Thickness(6, 0, 0, 0), true);
            DockPanel.SetDock(trash, Dock.Right);
            row.Children.Add(trash);
        }
        var create = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        create.Children.Add(new TextBlock { Text = "\uE710", FontFamily = new FontFamily(IconFont), FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        create.Children.Add(new TextBlock { Text = "新建项目" });
        var all = new Button
        {
            Content = create, HorizontalAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(8, 5, 8, 5),
            ToolTip = "新建项目（Ctrl+N）",
        };
        AutomationProperties.SetName(all, "新建项目");
        if (TryFindResource("AccentButtonStyle") is Style style) all.Style = style;
        all.Click += (_, _) => _main.NewProjectIn(null);
        row.Children.Add(all);
        _bottom.Children.Add(row);
    }

    /// <summary>无色块按钮模板：整块都能点，hover 不抢画面。</summary>
    internal static Button Plain(object content, string tip)
    {
        // The template is a transparent Border around a ContentPresenter. The transparent fill
        // makes the whole area respond to clicks, and having no visual states means there is no
        // hover or press chrome.
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        // Padding is bound through the template, so callers' Padding settings still take effect.
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);
        template.VisualTree = border;

        var button = new Button
        {
            Content = content, Template = template, Cursor = Cursors.Hand,
            Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // An empty tip means no tooltip is set.
        if (tip.Length > 0) button.ToolTip = tip;
        return button;
    }

    static Button IconButton(string glyph, string tip, Action click, Thickness? margin = null, bool bordered = false)
    {
        var content = new TextBlock
        {
            Text = glyph, FontFamily = new FontFamily(IconFont), FontSize = 12,
            Foreground = Theme.Text3, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Button button;
        // The bordered variant uses the default button chrome at a width of 34. The plain variant
        // is a 26×24 borderless hit area with its glyph centred.
        if (bordered)
        {
            // 白底实色框
            content.Foreground = Theme.Text2;
            button = new Button { Content = content, Width = 34, Padding = new Thickness(0, 5, 0, 5), ToolTip = tip };
        }
        else
        {
            button = Plain(content, tip);
            button.Width = 26;
            button.Height = 24;
            button.HorizontalContentAlignment = HorizontalAlignment.Center;
        }
        // The tip doubles as the accessible name, because the button's only content is an icon
        // glyph.
        AutomationProperties.SetName(button, tip);
        button.Margin = margin ?? new Thickness(0);
        button.Click += (_, _) => click();
        return button;
    }

    // ---------------- 拖拽 ----------------

    /// <summary>移动不到系统拖动阈值就抬手才算点击，否则开始拖。</summary>
    internal static void DragSource(UIElement element, Func<DataObject> data)
    {
        // The press point is recorded in Preview handlers, so presses on child elements such as a
        // row's text still count.
        Point? start = null;
        element.PreviewMouseLeftButtonDown += (_, e) => start = e.GetPosition(element);
        element.PreviewMouseLeftButtonUp += (_, _) => start = null;
        element.PreviewMouseMove += (_, e) =>
        {
            if (start is not { } from || e.LeftButton != MouseButtonState.Pressed) return;
            var d = e.GetPosition(element) - from;
            // A drag starts once the move reaches the system threshold on either axis. Smaller
            // moves are left alone, so releasing the button acts as a normal click.
            if (Math.Abs(d.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(d.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;
            // The start point is cleared before DoDragDrop, which blocks until the drop ends.
            // Without this, a mouse move after the drop would start a second drag.
            start = null;
            DragDrop.DoDragDrop(element, data(), DragDropEffects.Move);
        };
    }

    /// <summary>
    /// Returns null when the data has no project payload. Empty segments and ids that do not parse
    /// are dropped, and the set removes duplicates, so "a,,a" with one valid id gives one entry. A
    /// payload with no valid id gives an empty set, not null.
    /// </summary>
    internal static HashSet<Guid>? ReadIds(IDataObject data) =>
        data.GetData(ProjectFormat) is string s
            ? [.. s.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => Guid.TryParse(x, out var g) ? g : Guid.Empty).Where(g => g != Guid.Empty)]
            : null;

    static void AcceptProjects(Border target, Action<HashSet<Guid>> drop)
    {
        target.AllowDrop = true;
        // This target reacts only to project payloads and shows them as a full outline, meaning
        // the projects will go inside.
        target.DragOver += (_, e) =>
        {
            if (!e.Data.GetDataPresent(ProjectFormat)) return;
            e.Effects = DragDropEffects.Move;
            target.BorderThickness = new Thickness(1.5);
            e.Handled = true;
        };
        target.DragLeave += (_, _) => ClearDrop(target);
        target.Drop += (_, e) =>
        {
            ClearDrop(target);
            // The border is cleared first, so the highlight goes away even if the payload is
            // missing.
            if (ReadIds(e.Data) is not { } ids) return;
            e.Handled = true;
            drop(ids);
        };
    }

    /// <summary>
    /// Resets the drop highlight by setting the border thickness back to zero.
    /// </summary>
    static void ClearDrop(Border b) => b.BorderThickness = new Thickness(0);
}
