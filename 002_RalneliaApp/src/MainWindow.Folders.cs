/*
 * Wires the main window to its data and services, and handles the sidebar's folder commands. The
 * constructor subscribes repository, theme, sync and account events to list, detail and status
 * refreshes, and binds the search and undo/redo shortcuts. Folder moves run inside one undo group,
 * then count how many projects really changed folder before showing a toast. CommitPendingEdits
 * flushes the grid, dirty rows and the name and notes boxes when the window closes, loses focus,
 * or opens the stage editor.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Ralnelia.Core.Model;
using Ralnelia.Core.Storage;

namespace Ralnelia.App;

/// <summary>主窗口。</summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        BuildLayout();
        Title = AppFlavor.IsDev ? "Ralnelia（测试服务器）" : "Ralnelia";
        // BeginInvoke queues the refresh on the window's dispatcher. The list always reloads; the
        // detail panel reloads only for remote changes, and while a cell is being edited it only
        // sets _reloadAfterEdit.
        App.Repo.Changed += remote => Dispatcher.BeginInvoke(() =>
        {
            ReloadList();
            if (!remote) return;           // 自己的写操作：不让刷新打断正在输入的单元格
            if (_editing) { _reloadAfterEdit = true; return; }
            ReloadDetail();                // 对端改的：把详情面板也刷新
        });
        Theme.Changed += () => { _columnLayout = null; ReloadList(); ReloadDetail(); };   // 换主题就重排表格
        App.Sync.StatusChanged += () => Dispatcher.BeginInvoke(UpdateSyncStatus);
        App.Account.SessionChanged += () => Dispatcher.BeginInvoke(() => { UpdateAccount(); UpdateSyncStatus(); });
        // 回到窗口时先刷新同步状态，再静默同步一次——不等定时器。
        Activated += (_, _) => UpdateSyncStatus();
        Activated += (_, _) => App.Sync.WindowActivated();

        // Ctrl+F / Ctrl+K 打开搜索。
        PreviewKeyDown += (_, e) =>
        {
            // The modifiers must be exactly Control, so Ctrl+Shift+F does not open search. Because
            // this branch returns, Ctrl+F and Ctrl+K never reach the undo check below.
            if (Keyboard.Modifiers == ModifierKeys.Control &&
                e.Key is Key.F or Key.K)
            {
                e.Handled = true;
                ShowSearch();
                return;
            }
            // Ctrl+Z 撤销，Ctrl+Y / Ctrl+Shift+Z 重做；输入框有自己的撤销时让给它。
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) &&
                !Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) &&
                e.Key is Key.Y or Key.Z &&
                Keyboard.FocusedElement is not TextBox)
            {
                e.Handled = true;
                // Passing true means undo. Only Ctrl+Z without Shift gives true; Ctrl+Y and
                // Ctrl+Shift+Z both give false, which is redo.
                UndoOrRedo(e.Key == Key.Z && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
            }
        };

        InitShell();
        CueGrid.PreviewMouseLeftButtonUp += (_, _) =>
        {
            // If a row was marked to collapse and a drag start is still recorded, the
            // multi-selection shrinks to that one row. Both fields are reset on every left-button
            // release, so they never carry over to the next click.
            if (_collapseOnUp is { } row && _dragStart != null)
            {
                CueGrid.SelectedItems.Clear();
                CueGrid.SelectedItem = row;
            }
            _collapseOnUp = null;
            _dragStart = null;
        };
        Closing += (_, _) => CommitPendingEdits();
        // 失焦就落盘。
        Deactivated += (_, _) => CommitPendingEdits();

        _statusTimer.Tick += (_, _) => UpdateSyncStatus();
        _statusTimer.Start();
        ReloadList();
        UpdateAccount();
        UpdateSyncStatus();
        DevShot.Attach(this);
    }

    /// <summary>
    /// Looks the project up in the repository on every access instead of caching it; null when no
    /// id is selected.
    /// </summary>
    private Project Selected => _selectedId is { } id ? App.Repo.Get(id) : null;

    /// <summary>收住当前输入：先把开着的编辑器和未落盘的行提交，再动界面。</summary>
    private void CommitPendingEdits()
    {
        if (Selected == null) return;    // 还没选中项目时无需提交
        // 先提交网格当前行的编辑。
        CueGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
        // 攒着的脏行一次性落盘。
        if (_dirtyRows.Count > 0)
        {
            // The loop saves a copy of the dirty set, and the set is cleared first, so the loop
            // does not enumerate the live collection.
            var rows = _dirtyRows.ToList();
            _dirtyRows.Clear();
            foreach (var row in rows) SaveRow(row);
        }
        // The lost-focus handlers are called directly because focus has not moved yet, so the box
        // text is saved the same way as when focus leaves.
        if (NameBox.IsKeyboardFocused) NameBox_LostFocus(NameBox, new RoutedEventArgs());
        if (NotesBox.IsKeyboardFocused) NotesBox_LostFocus(NotesBox, new RoutedEventArgs());
    }

    internal void MoveProjectsToFolder(IReadOnlyCollection<Guid> ids, Guid folderId)
    {
        var types = App.Repo.Types;
        var toRoot = ProjectType.RootIds.Contains(folderId);
        var folder = types.FirstOrDefault(t => t.Id == folderId);
        var first = App.Repo.Projects.FirstOrDefault(p => ids.Contains(p.Id));
        // The feature comes from the target folder; if the folder id is not among the types, it
        // comes from the first matching project. If no id matches any project, it falls back to
        // "work".
        var feature = folder?.Direction ?? (first == null ? "work" : first.Feature(TypeOf(first)));
        var title = folder != null && !folder.IsRoot ? folder.Title : ProjectType.FeatureTitle(feature);
        // This snapshot of each project's old TypeId lets the count below ignore projects that
        // were already in the target folder.
        var before = App.Repo.Projects.Where(p => ids.Contains(p.Id)).ToDictionary(p => p.Id, p => p.TypeId);
        // A root target that has no type entry yet is created for the feature before anything is
        // moved into it.
        if (toRoot && folder == null) App.Repo.EnsureRoot(feature);
        using (App.Repo.UndoGroup("放进「" + title + "」"))
        {
            foreach (var id in ids) App.Repo.MoveToFolder(id, folderId);
        }
        // Example: moving three projects where one is already in the folder gives moved = 2 and
        // the toast "2 个项目已放进「X」". With exactly one project the count prefix is empty.
        var moved = App.Repo.Projects.Count(p => before.TryGetValue(p.Id, out var old) && old != p.TypeId);
        if (moved > 0)
            ShowUndoToast(toRoot
                ? (moved == 1 ? "" : $"{moved} 个项目") + "已拿出文件夹"
                : (moved == 1 ? "" : $"{moved} 个项目") + "已放进「" + title + "」");
        ReloadList();
        ReloadDetail();
    }

    internal void DropProjects(IReadOnlyCollection<Guid> ids, Guid target, IReadOnlyList<Guid> group, string key, Guid folder)
    {
        // Ids not yet in the group are moved into the folder first. Only ids whose TypeId equals
        // the folder afterwards are reordered, so projects that failed to move are left out of the
        // saved order.
        var incoming = ids.Where(id => !group.Contains(id)).ToList();
        if (incoming.Count > 0) MoveProjectsToFolder(incoming, folder);
        var moving = ids.Where(id => App.Repo.Get(id)?.TypeId == folder).ToList();
        ViewPrefs.SetProjectOrder(key, Sidebar.Drop(group, moving, target));
        _sidebar.Rebuild();
    }

    internal void NewFolder(string feature, IReadOnlyCollection<Guid> moving = null)
    {
        if (App.Repo.IsReadOnly) return;
        var name = AskFolderName(feature, "新建文件夹", "", null);
        if (name == null) return;
        var id = App.Repo.AddFolder(feature, name);
        // Projects passed in are moved into the new folder, and the folder is marked open so they
        // stay visible.
        if (moving is { Count: > 0 })
        {
            MoveProjectsToFolder(moving, id);
            ViewPrefs.SetOpen(id, true);
        }
        // The feature is unfolded and a collapsed sidebar is expanded, so the new folder can be
        // seen.
        ViewPrefs.SetFolded(feature, false);
        if (ViewPrefs.SidebarCollapsed == true) ViewPrefs.SidebarCollapsed = false;
        ReloadList();
        UpdateLayoutWidths();
    }

    internal void RenameFolder(ProjectType folder)
    {
        if (App.Repo.IsReadOnly) return;
        var name = AskFolderName(folder.Direction, "改名", folder.Title, folder.Id);
        if (name == null || name == folder.Title) return;
        App.Repo.UpdateType(folder.Id, t => t.Title = name);
        ReloadList();
    }

    /// <summary>相邻两个文件夹换位：往下换就落到它后面，往上换就落到它前面。</summary>
    private void SwapFolders(ProjectType folder, ProjectType other)
    {
        var types = App.Repo.Types.ToList();
        // Positions are compared in the full Types list. When the other folder comes later, the
        // folder is placed after it; otherwise it goes before it.
        var after = types.FindIndex(t => t.Id == other.Id) > types.FindIndex(t => t.Id == folder.Id);
        App.Repo.MoveFolder(folder.Id, other.Id, after);
        ReloadList();
    }

    /// <summary>删文件夹：里面的项目回到方向的根，项目本身不动。</summary>
    internal void DeleteFolder(ProjectType folder)
    {
        if (App.Repo.IsReadOnly) return;
        var count = App.Repo.AllProjects.Count(p => p.TypeId == folder.Id);
        var body = $"删除文件夹「{folder.Title}」？" + (count > 0
            ? $"\n\n里面的 {count} 个项目会放回「{ProjectType.FeatureTitle(folder.Direction)}」，项目不会删。"
            : "");
        // Any result other than OK, including closing the box, cancels the delete.
        if (System.Windows.MessageBox.Show(this, body, "删除文件夹", MessageBoxButton.OKCancel, MessageBoxImage.None) != MessageBoxResult.OK) return;
        App.Repo.DeleteFolder(folder.Id);
        ReloadList();
        ReloadDetail();
    }

    /// <summary>问文件夹名；同一方向里重名就再问一次。取消或留空返回 null。</summary>
    private string AskFolderName(string feature, string title, string initial, Guid? self)
    {
        while (true)
        {
            // Ask returns null on cancel; Item1 holds the entered text.
            if (InputDialog.Ask(this, title, "名称", initial, null, null, false) is not { } answer) return null;
            var name = answer.Item1.Trim();
            if (name.Length == 0) return null;
            // Exact match after trimming, within the same direction, skipping the folder being
            // renamed. Renaming "A" to " A " trims to "A" and passes this check; RenameFolder then
            // treats it as unchanged.
            if (!App.Repo.Types.Any(t => t.Id != self && t.Direction == feature && t.Title == name)) return name;
            System.Windows.MessageBox.Show(this, "这个方向里已有同名文件夹，请换一个名称。", title, MessageBoxButton.OK, MessageBoxImage.None);
            // The re-prompt starts with the rejected name, so the user can edit it.
            initial = name;
        }
    }

    internal ContextMenu FolderMenu(ProjectType folder)
    {
        var menu = new ContextMenu();
        var siblings = App.Repo.Types.Where(t => !t.IsRoot && t.Direction == folder.Direction).ToList();
        // Position is -1 if the folder is not among the non-root siblings; then both move items
        // below are disabled.
        var position = siblings.FindIndex(t => t.Id == folder.Id);
        var editable = !App.Repo.IsReadOnly;

        void Add(string header, Action action, bool enabled)
        {
            // In read-only mode every item is disabled, whatever the caller passes.
            var item = new MenuItem { Header = header, IsEnabled = editable && enabled };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }

        Add("改名…", () => RenameFolder(folder), true);
        menu.Items.Add(new Separator());
        // The neighbour is taken from the siblings list captured when the menu was built.
        Add("上移", () => SwapFolders(folder, siblings[position - 1]), position > 0);
        Add("下移", () => SwapFolders(folder, siblings[position + 1]), position >= 0 && position < siblings.Count - 1);
        menu.Items.Add(new Separator());
        Add("新建项目…", () => NewProjectIn(folder.Direction, folder.Id), true);
        Add("删除文件夹…", () => DeleteFolder(folder), true);
        return menu;
    }

    internal ContextMenu FeatureMenu(string feature)
    {
        var menu = new ContextMenu();
        var newProject = new MenuItem { Header = "新建项目…", InputGestureText = "Ctrl+N", IsEnabled = !App.Repo.IsReadOnly };
        newProject.Click += (_, _) => NewProjectIn(feature);
        var newFolder = new MenuItem { Header = "新建文件夹…", IsEnabled = !App.Repo.IsReadOnly };
        newFolder.Click += (_, _) => NewFolder(feature);
        // Unlike the other items, this one is not disabled in read-only mode. The list and detail
        // reload after the dialog closes.
        var manage = new MenuItem { Header = "管理文件夹…" };
        manage.Click += (_, _) =>
        {
            new FolderWindow { Owner = this }.ShowDialog();
            ReloadList();
            ReloadDetail();
        };
        menu.Items.Add(newProject);
        menu.Items.Add(newFolder);
        menu.Items.Add(manage);
        return menu;
    }

    private void Stages_Click(object sender, RoutedEventArgs e)
    {
        CommitPendingEdits();          // 网格、名称、备注；否则设置窗落地后这几框会丢字
        if (Selected is not { } p) return;
        var dialog = new StageEditorWindow(p.Vocabulary) { Owner = this };
        // Cancelling, or a null Result, leaves the project unchanged.
        if (dialog.ShowDialog() is not true || dialog.Result is not { } vocabulary) return;
        // Clearing the cached column layout makes the grid columns rebuild for the new stages.
        _columnLayout = null;
        Edit(project => project.SetVocabulary(vocabulary), true, "改阶段设置");
    }
}
