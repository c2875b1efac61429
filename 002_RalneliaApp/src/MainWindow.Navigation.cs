/*
 * Handles main-window navigation: keyboard shortcuts, which scope the sidebar has selected, how
 * clicks change the project selection, and rebuilding either the project shelf or a module page.
 * Most entry points run in the same order: commit pending edits, change `_nav` and/or the
 * selection, then call ReloadList and ReloadDetail. ReloadList is the central redraw. It prunes
 * the selection against the repository, corrects `_nav` when its type or module has gone, rebuilds
 * the sidebar, and then shows either a cached page or the shelf from BuildShelf. The shared state
 * is `_nav`, `_selection`, `_anchor` and `_shown`; BuildShelf refills `_shown`, and ShotNavigate
 * and the tape click and drag handlers read it.
 */
using System.Collections;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Ralnelia.Core.Model;

namespace Ralnelia.App;

/// <summary>壳层：侧栏（类型树）+ 项目列表/项目架 + 模块页。</summary>
public partial class MainWindow
{
    /// <summary>快捷键：Ctrl+数字切模块 = 当前侧栏顺序。</summary>
    private void Shortcuts(object sender, KeyEventArgs e)
    {
        // Alt combinations arrive as Key.System with the real key in SystemKey, so the Ctrl+Alt
        // shortcuts below depend on this unwrapping.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var mods = Keyboard.Modifiers;
        // Modifiers are compared with ==, so only plain Ctrl plus a digit 1–5 matches;
        // Ctrl+Shift+1 falls through to the other branches.
        if (mods == ModifierKeys.Control && key is (>= Key.D1 and <= Key.D5) or (>= Key.NumPad1 and <= Key.NumPad5))
        {
            // 正在输入文字时别切模块
            if (Keyboard.FocusedElement is TextBox) return;
            // Both digit rows map to a zero-based index: Ctrl+3 and Ctrl+NumPad3 both give 2,
            // which is the third entry of ViewPrefs.Modules.
            var number = key is >= Key.NumPad1 and <= Key.NumPad5 ? key - Key.NumPad1 : key - Key.D1;
            var module = ViewPrefs.Modules[number];

            // The key is marked handled even when the module is hidden, so the keystroke is
            // swallowed and navigation is skipped.
            e.Handled = true;
            if (!ViewPrefs.IsModuleHidden(module))
                Navigate(module == "today" ? NavItem.Today : NavItem.ForFeature(module));
        }
        else if (mods == ModifierKeys.Control && key == Key.N)
        {
            e.Handled = true;
            NewProjectIn(null);
        }
        else if (mods == (ModifierKeys.Control | ModifierKeys.Alt) && key == Key.N) // 新建文件夹
        {
            e.Handled = true;
            NewFolder(CurrentFeature, null);
        }
        else if (mods == (ModifierKeys.Control | ModifierKeys.Shift) && key == Key.A && _selection.Count > 0) // 归档
        {
            e.Handled = true;
            // ToHashSet passes a new set, so ArchiveProjects does not see any later changes to
            // `_selection`.
            ArchiveProjects(_selection.ToHashSet());
        }
        else if (mods == (ModifierKeys.Control | ModifierKeys.Alt) && key == Key.T) // 架子/列表切换
        {
            e.Handled = true;
            SetShelf(!ViewPrefs.Shelf);
        }
        else if (mods == (ModifierKeys.Control | ModifierKeys.Alt) && key == Key.S) // 侧栏折叠/展开
        {
            e.Handled = true;
            ToggleSidebar();
        }
        else if (mods == (ModifierKeys.Control | ModifierKeys.Alt) && key == Key.O && _selectedId is { })
        {
            e.Handled = true;
            OpenRecentSession();
        }
    }

    /// <summary>当前工作范围（模块页查询用）。</summary>
    private string CurrentFeature => _nav.Kind is "feature" or "type" or "starred" ? _nav.Feature ?? "work" : "work";

    /// <summary>当前导航落在哪个模块上（只有模块页有）。</summary>
    private static string? ModuleOf(NavItem nav) =>
        nav.Kind is "today" ? "today" : nav.Kind is "feature" or "type" or "starred" ? nav.Feature ?? "work" : null;

    /// <summary>第一个没被隐藏的模块。</summary>
    private static NavItem FirstVisible() => (ViewPrefs.Modules.FirstOrDefault(m => !ViewPrefs.IsModuleHidden(m)) ?? "today") is { } first && first != "today"
        ? NavItem.ForFeature(first) : NavItem.Today;

    /// <summary>
    /// Switching scope always clears the selection, so rows from the previous scope never stay
    /// selected; pending edits are committed before the selection and detail pane change.
    /// </summary>
    internal void Navigate(NavItem nav) { CommitPendingEdits(); _nav = nav; SetSelection([]); ReloadList(); ReloadDetail(); }

    internal void ClickProject(Guid id, NavItem nav, IReadOnlyList<Guid> group, ModifierKeys modifiers)
    {
        CommitPendingEdits();

        // Ctrl toggles the id in a copy of the selection and leaves `_nav` unchanged, so the
        // context stays with the earlier plain click.
        if ((modifiers & ModifierKeys.Control) != 0) // 复选
        {
            var next = _selection.ToHashSet();
            if (!next.Remove(id)) next.Add(id);
            SetSelection(next);
        }
        else if ((modifiers & ModifierKeys.Shift) != 0 && _anchor is { } a && group.Contains(a)
                 && group.Contains(id)) // 范围选：两端都得在当前顺序里
        {
            // Worked example of a range: group [A,B,C,D], anchor B, click D gives lo=1 and hi=3,
            // so Skip(1).Take(3) adds B,C,D to the current selection; clicking B with anchor D
            // gives the same rows.
            var list = group.ToList();
            var (lo, hi) = (list.IndexOf(a), list.IndexOf(id));
            SetSelection(_selection.Concat(list.Skip(Math.Min(lo, hi)).Take(Math.Abs(hi - lo) + 1)));
        }
        else
        {
            // Only a plain click moves `_nav` to the clicked row's context.
            _nav = nav; // 上下文：此后扩选/菜单都以这一行为准
            SetSelection([id]);
        }

        // The anchor moves in every branch, including a Ctrl toggle-off, so the next Shift click
        // ranges from this row.
        _anchor = id;
        ReloadList();
        ReloadDetail();
    }

    /// <summary>截图路径：CLI 想看哪屏就选哪屏。</summary>
    internal void ShotNavigate(string nav, int select)
    {
        // Any name not listed becomes a feature scope, including unknown ones.
        _nav = nav switch
        {
            null or "" or "today" => NavItem.Today,
            "done" => NavItem.Done,
            "archived" => NavItem.Archived,
            "starred" => NavItem.Starred,
            "income" => NavItem.Income,
            _ => NavItem.ForFeature(nav),
        };
        // This first reload fills `_shown` for the new scope before rows are picked from it below.
        ReloadList();

        // 刷库可能把行排到别处去——具名标题挑
        var pick = Environment.GetEnvironmentVariable("RALNELIA_SHOT_PICK");
        // When RALNELIA_SHOT_PICK is set, it picks projects by a substring of the name, searching
        // all repo projects rather than only the shown rows. Without it, the shown rows are used,
        // falling back to active projects.
        var rows = pick is { Length: > 0 } ? App.Repo.Projects.Where(p => p.Name.Contains(pick)).ToList()
            : _shown.Count > 0 ? _shown : App.Repo.Projects.Where(p => p.IsActive).ToList();
        // `select` is a count of leading rows to select; zero or a negative value leaves the
        // selection as it was.
        if (select > 0) SetSelection(rows.Take(select).Select(p => p.Id));
        // The list is reloaded a second time so the new selection is drawn.
        ReloadList();
        ReloadDetail();
    }

    /// <summary>侧栏折叠/展开（记住上次）。</summary>
    internal void ToggleSidebar()
    {
        // The preference is flipped from the sidebar's current Collapsed state, then the layout
        // widths are recalculated.
        ViewPrefs.SidebarCollapsed = !_sidebar!.Collapsed;
        UpdateLayoutWidths();
    }

    /// <summary>某个项目的类型（找不到就用第一个）。</summary>
    private static ProjectType TypeOf(Project p, IReadOnlyList<ProjectType> types) =>
        types.FirstOrDefault(t => t.Id == p.TypeId) ?? types[0];

    /// <summary>
    /// Same lookup as above, using the repository's current types.
    /// </summary>
    private ProjectType TypeOf(Project p) => TypeOf(p, App.Repo.Types);

    /// <summary>未删除的项目列成今日行。</summary>
    internal static List<TodayProject> TodayItems(IEnumerable<Project> projects, IReadOnlyList<ProjectType> types) =>
        projects.Where(p => !p.IsDeleted).Select(p =>
        {
            // When no type matches the project's TypeId, the first type in the list is used.
            var type = TypeOf(p, types);
            return new TodayProject(p, p.Feature(type), type);
        }).ToList();

    /// <summary>重绘侧栏 + 右侧（项目架 或 模块页）。DB 变动后统一走这里。</summary>
    public void ReloadList()
    {
        var types = App.Repo.Types;
        // The list may include deleted projects; every use below filters them out.
        var all = App.Repo.AllProjects;

        // 选中项没了（被删了，或在「已归档」以外被归档了）就从选区里摘掉
        var gone = _selection.Where(id => all.FirstOrDefault(p => p.Id == id) is not { IsDeleted: false } p || p.IsArchived && _nav.Kind != "archived").ToList();
        if (gone.Count > 0) _selection.ExceptWith(gone);

        // 当前类型若已不存在，退回「全部」
        if (_nav.Kind == "type" && types.All(t => t.Id != _nav.TypeId))
            _nav = NavItem.ForFeature(_nav.Feature ?? "work");

        // 模块被隐藏/改名后，当前页可能不在了
        if (ModuleOf(_nav) is { } module && ViewPrefs.IsModuleHidden(module)) _nav = FirstVisible();

        // The sidebar is rebuilt only after the `_nav` corrections above, so it highlights the
        // final scope.
        _sidebar!.Rebuild();

        if (_nav.IsPage)
        {
            ShelfView.Visibility = Visibility.Collapsed;
            PageHost.Visibility = Visibility.Visible;
            var page = PageFor(_nav);
            // The cached page instance is reassigned only when it differs, but it is refreshed on
            // every reload.
            if (!ReferenceEquals(PageHost.Content, page)) PageHost.Content = page;
            page.Refresh();
        }
        else
        {
            PageHost.Visibility = Visibility.Collapsed;
            ShelfView.Visibility = Visibility.Visible;
            // The shelf receives every non-deleted project; ProjectsFor narrows them to the
            // current scope.
            BuildShelf(all.Where(p => !p.IsDeleted).ToList(), types);
        }

        // 选中项变了才撑开详情；否则只调宽度
        if (gone.Count > 0) ReloadDetail();
        else UpdateLayoutWidths();
    }

    /// <summary>模块 → 它的专属页（建一次就缓存）；其余落到今日页。</summary>
    private IPage PageFor(NavItem nav) => _pages.TryGetValue(nav.Kind + nav.Feature, out var page) ? page : _pages[nav.Kind + nav.Feature] =
        (nav.Kind, nav.Feature) switch
        {
            ("feature", "habit") => new CheckInPage(),
            ("feature", "schedule") => new SchedulePage(),
            ("feature", "course") => new CoursePage(),
            ("income", _) => new IncomePage(),
            _ => new TodayPage(),
        };

    public void ReloadFromPage() => ReloadList();

    public void NewProjectFromToday() => NewProjectIn(null);

    public void OpenProject(Guid id, Guid? cueId = null)
    {
        // On a shelf scope this goes through Reveal, which may move to another scope; on a module
        // page it stays put and only selects.
        if (!_nav.IsPage) { Reveal(id, cueId); return; }
        CommitPendingEdits();
        SetSelection([id]);
        ReloadList();
        ReloadDetail();
        // Runs after ReloadDetail because it looks up the cue in CueGrid's current ItemsSource.
        SelectCue(cueId);
    }

    /// <summary>跳到项目所在的栏目：删了进回收站，归档优先，再是已完成；子分类就进它自己的栏目。</summary>
    public void Reveal(Guid id, Guid? cueId = null)
    {
        CommitPendingEdits();
        // An unknown id does nothing; a deleted project opens the trash instead.
        if (App.Repo.Get(id) is not { } p) return;
        if (p.IsDeleted) { ShowTrash(); return; }
        var type = TypeOf(p);
        // Precedence is archived, then done, then a non-root type's folder, then the root feature;
        // for example, an archived project with status "done" lands in Archived.
        _nav = p.IsArchived ? NavItem.Archived : p.Status == "done" ? NavItem.Done : !type.IsRoot ? NavItem.Folder(type) : NavItem.ForFeature(p.Feature(type));
        SetSelection([id]);
        ReloadList();
        ReloadDetail();
        SelectCue(cueId);
    }

    /// <summary>把选中行滚进视野并让键盘也落在它身上。</summary>
    private void SelectCue(Guid? cueId)
    {
        // Returns silently when there is no cue id, when ItemsSource is not a List<CueRow>, or
        // when the row is absent.
        if (cueId is not { } cue || (CueGrid.ItemsSource as List<CueRow>)?.FirstOrDefault(r => r.Id == cue) is not { } row) return;
        // Clearing first leaves exactly the target row selected.
        CueGrid.SelectedItems.Clear();
        CueGrid.SelectedItem = row;
        CueGrid.ScrollIntoView(row);
        CueGrid.Focus();
    }

    public void ShowSearch()
    {
        var win = new SearchWindow { Owner = this };
        win.ShowDialog();
        // Nothing happens unless the dialog set Chosen to an (id, cue) pair.
        if (win.Chosen is (var id, var cue)) Reveal(id, cue);
    }

    /// <summary>某个导航范围下的项目，按范围排好序。</summary>
    private static List<Project> ProjectsFor(NavItem nav, IReadOnlyList<Project> projects, IReadOnlyList<ProjectType> types)
    {
        var filtered = projects.Where(NavFilter(nav, types));
        // Work shelves sort by ViewPrefs.Sort with starred projects first. Under "deadline", a
        // missing deadline counts as DateTime.MaxValue and goes last; "name" uses a zh-CN comparer
        // that ignores case.
        var sorted = IsWorkShelf(nav, types)
            ? ViewPrefs.Sort switch
            {
                "deadline" => filtered.OrderByDescending(p => p.IsFocused)
                    .ThenBy(p => p.Deadline ?? DateTime.MaxValue)
                    .ThenByDescending(p => p.UpdatedAt), // 同档按更新时间
                "name" => filtered.OrderByDescending(p => p.IsFocused)
                    .ThenBy(p => p.Name, StringComparer.Create(CultureInfo.GetCultureInfo("zh-CN"), true)),
                _ => filtered.OrderByDescending(p => p.IsFocused).ThenByDescending(p => p.UpdatedAt),
            }
            : nav.Kind switch
            {
                "archived" => filtered.OrderByDescending(p => p.ArchivedAt),
                "feature" => Sidebar.ActiveSorted(filtered),
                _ => filtered.OrderByDescending(p => p.UpdatedAt),
            };
        // The sort is materialized so `_shown` does not re-run the query.
        return sorted.ToList();
    }

    /// <summary>这个范围是不是工作项目（有星标筛选，按排序偏好排）。</summary>
    private static bool IsWorkShelf(NavItem nav, IReadOnlyList<ProjectType> types) => nav.Kind switch
    {
        "feature" or "starred" => nav.Feature == "work",
        "type" => types.FirstOrDefault(t => t.Id == nav.TypeId)?.Direction == "work",
        _ => false,
    };

    /// <summary>项目架：列出当前范围的项目，磁带架或表格二选一（排序见 <see cref="IsWorkShelf"/>）。</summary>
    private void BuildShelf(List<Project> projects, IReadOnlyList<ProjectType> types)
    {
        // `_nav` is captured once so every part of this build uses the same scope.
        var nav = _nav;
        // `_shown` is what the tape builder, the table, ShotNavigate and the empty state all read.
        _shown = ProjectsFor(nav, projects, types);
        var details = IsWorkShelf(nav, types);
        ListTitle.Text = SidebarView.NavTitle(nav);
        ListCount.Text = $"{_shown.Count} 个项目";

        // 「全部归档」只在已完成页、且有已完成项目时出现
        var doneIds = projects.Where(p => !p.IsArchived && p.Status == "done").Select(p => p.Id).ToList();
        // doneIds covers all non-archived done projects, not only those in `_shown`, and the
        // button appears only on the done scope.
        ArchiveAllButton.Visibility = nav.Kind == "done" && doneIds.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        SelectionHint.Text = _selection.Count > 1 ? $"已选 {_selection.Count} 个 · Ctrl 点击多选" : "";

        // The toolbar controls are recreated on every reload, so they reflect the current
        // preferences.
        ModeToggleHost.Content = Ui.ModeToggle(ViewPrefs.Shelf, SetShelf);

        // Choosing a sort stores the preference and redraws right away.
        SortHost.Content = Ui.MenuPicker(
            [("updated", "最近更新"), ("deadline", "交付日"), ("name", "名字")],
            ViewPrefs.Sort, sort => { ViewPrefs.Sort = sort; ReloadList(); }, "排序");

        var workRange = IsWorkShelf(nav, types);
        FilterBar.Visibility = workRange ? Visibility.Visible : Visibility.Collapsed;
        FilterChips.Children.Clear();
        if (workRange)
        {
            FilterChips.Children.Add(Chip(NavItem.ForFeature("work"), "全部", null));
            // The starred chip appears while the starred view is current, or while any active
            // project is starred.
            if (nav.Kind == "starred" || projects.Any(p => p is { IsActive: true, IsFocused: true }))
                FilterChips.Children.Add(Chip(NavItem.Starred, "星标", "\uE735"));
            // Each non-root type whose Direction is "work" gets its own chip.
            foreach (var t in types.Where(t => !t.IsRoot && t.Direction == "work"))
                FilterChips.Children.Add(Chip(NavItem.Folder(t), t.Title, "\uE8B7"));
        }

        var empty = _shown.Count == 0;
        ShelfEmpty.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        // The feature title uses the scope's label, except for "work", which gets the generic
        // text.
        ShelfEmptyTitle.Text = nav.Kind switch
        {
            "feature" when nav.Feature != "work" => $"还没有{nav.Label}，新建一个开始吧",
            "feature" => "还没有项目，新建一个开始吧",
            "done" => "还没有已完成的项目",
            "archived" => "还没有归档的项目",
            "starred" => "还没有标星的项目",
            "type" => $"没有「{SidebarView.NavTitle(nav)}」项目",
            _ => "",
        };
        ShelfEmptyDetail.Text = nav.Kind switch
        {
            "done" => "项目标记完成后放在这里，想收起来时再归档",
            "archived" => "归档的项目收在这里，右键选「恢复」就放回原处",
            "starred" => "在项目详情的名字旁点星星，或者在磁带上右键「加星标」",
            _ => "",
        };
        // The detail line is hidden when the switch above returns an empty string.
        ShelfEmptyDetail.Visibility = ShelfEmptyDetail.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // 只有模块页的空架给新建入口
        ShelfEmptyNew.Visibility = nav.Kind == "feature" ? Visibility.Visible : Visibility.Collapsed;

        var tapesView = ViewPrefs.Shelf;
        // When the shelf is empty, both the table and the tapes are hidden and only the empty
        // state shows; otherwise exactly one of them is visible.
        ProjectTableHost.Visibility = !empty && !tapesView ? Visibility.Visible : Visibility.Collapsed;
        ShelfScroll.Visibility = !empty && tapesView ? Visibility.Visible : Visibility.Collapsed;
        if (tapesView) BuildTapes(nav, types, details);
        else _table!.Show(_shown, types);
    }

    /// <summary>磁带架上点一盘：普通点击单选（再点取消），Ctrl 点击切这一盘的选中状态。</summary>
    internal void ClickShelfProject(Guid id)
    {
        CommitPendingEdits();
        // This reads the live keyboard state. A plain click on the only selected tape clears the
        // selection; any other plain click selects just this tape.
        if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
        {
            var next = _selection.ToHashSet();
            if (!next.Remove(id)) next.Add(id);
            SetSelection(next);
        }
        else SetSelection(_selection.Count == 1 && _selection.Contains(id) ? [] : [id]);
        ReloadList();
        ReloadDetail();
    }

    /// <summary>
    /// The chip is drawn as active when the current scope is the same as its target.
    /// </summary>
    private Button Chip(NavItem item, string title, string? glyph) =>
        Ui.Chip(title, _nav.Same(item), glyph, () => Navigate(item));

    private void BuildTapes(NavItem nav, IReadOnlyList<ProjectType> types, bool details)
    {
        ShelfPanel.Children.Clear();
        foreach (var p in _shown)
        {
            var type = TypeOf(p, types);
            // The id is copied into a local that the click and drag lambdas capture.
            var id = p.Id;
            var tape = ShelfTile.Make(new TodayProject(p, p.Feature(type), type), SidebarView.CassetteWidth, _selection.Contains(id), details,
                () => ClickShelfProject(id));

            // When this tape is selected, the drag payload is the whole selection; otherwise it is
            // only this tape. Ids are comma-joined under "Ralnelia.ProjectIds".
            tape.ContextMenu = RowMenu(p);
            // 拖走：已选包含它就一起走
            SidebarView.DragSource(tape, () => new("Ralnelia.ProjectIds",
                string.Join(",", _selection.Contains(id) ? _selection.ToList() : [id])));
            ShelfPanel.Children.Add(tape);
        }
    }

    private void ShelfScroll_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only clicks on the empty background clear the selection; clicks that start inside a tape
        // are ignored here.
        if (e.OriginalSource != ShelfScroll && e.OriginalSource != ShelfPanel) return;
        CommitPendingEdits();
        SetSelection([]);
        ReloadList();
        ReloadDetail();
    }

    /// <summary>架子/列表：工具栏切换按钮 + Ctrl+Alt+T。</summary>
    private void SetShelf(bool shelf)
    {
        if (_loading) return; // 界面还在加载就别写偏好
        ViewPrefs.Shelf = shelf;
        ReloadList();
    }

    /// <summary>
    /// Archives every non-archived done project in the repository, not just the shown rows.
    /// </summary>
    private void ArchiveAll_Click(object? sender, RoutedEventArgs e) =>
        ArchiveProjects(App.Repo.Projects.Where(p => !p.IsArchived && p.Status == "done").Select(p => p.Id).ToHashSet());
}
