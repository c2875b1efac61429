/*
 * Builds the main window's popup menus and their handlers: the folder menus for a project's linked
 * folder, column show, rename and delete actions, the sidebar list filter, and the per-row context
 * menu. Most changes go through Edit with a lambda over the project, a flag and an optional undo
 * label. The two folder-view toggles instead flip a local flag and call RefreshFolder. Menus are
 * built in code, anchored below a button, and shown by setting IsOpen. The row menu rebuilds its
 * items on every open, so it follows the current selection and read-only state.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Ralnelia.Core.Model;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DataGrid = System.Windows.Controls.DataGrid;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Label = System.Windows.Controls.Label;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using Separator = System.Windows.Controls.Separator;
using TextBox = System.Windows.Controls.TextBox;
using ToolTip = System.Windows.Controls.ToolTip;

namespace Ralnelia.App;

public partial class MainWindow : Window
{
    // MARK: 项目文件夹

    /// <summary>选 / 换文件夹、添加链接的小菜单，挂在给的按钮下面。</summary>
    private ContextMenu FolderMenu(FrameworkElement anchor, string? path)
    {
        // The menu drops below the anchor but is not opened here; AddFolderLink sets IsOpen on the
        // returned menu.
        var menu = new ContextMenu { PlacementTarget = anchor,
                                     Placement = PlacementMode.Bottom };
        // A null path means no folder is linked yet, so the header offers to choose rather than
        // change. The click forwards the anchor as sender to PickFolder_Click.
        menu.Items.Add(new MenuItem
        {
            Header = path == null ? "选择文件夹…" : "更换文件夹…",
            ToolTip = "这台电脑上放这个项目文件的地方。只记在这台电脑上，不同步",
        }.Also(b => b.Click += (_, _) => PickFolder_Click(anchor, new RoutedEventArgs())));
        menu.Items.Add(new Separator());
        menu.Items.Add(new MenuItem { Header = "添加链接…", ToolTip = "参考片、网盘交付、客户反馈表……跟着项目同步" }
            .Also(b => b.Click += (_, _) => AddLinkViaDialog()));
        return menu;
    }

    /// <summary>问一条链接，加进当前项目。</summary>
    private void AddLinkViaDialog()
    {
        // A null answer means the dialog was cancelled, and then nothing is edited.
        if (LinkDialog.Ask(this, null) is { } answer)
            Edit(project => project.AddLink(answer.Url, answer.Title), true, null);
    }

    /// <summary>「添加」按钮：还没选文件夹就先弹选文件夹的小菜单。</summary>
    private void AddFolderLink(Button add, string? path)
    {
        // With no folder linked yet, the add button opens the folder menu instead of the link
        // dialog. From there the user can pick a folder or still add a link.
        if (path == null)
        {
            FolderMenu(add, path).IsOpen = true;
            return;
        }
        AddLinkViaDialog();
    }

    /// <summary>文件夹那块的「更多」按钮：弹出菜单。</summary>
    private void MoreMenu(Button more, string? path, bool exists, bool editable)
    {
        var menu = new ContextMenu { PlacementTarget = more,
                                     Placement = PlacementMode.Bottom };
        // This local helper wires the action and appends the item. Enabled state comes from the
        // caller: exists for reveal, editable for edits.
        void Add(string header, Action act, bool enabled = true)
        {
            var item = new MenuItem { Header = header,
                                      IsEnabled = enabled };
            item.Click += (_, _) => act();
            menu.Items.Add(item);
        }
        Add("在资源管理器中显示", () => OpenFolder_Click(more, new RoutedEventArgs()), exists);
        menu.Items.Add(new Separator());
        // 要能切回去：勾上是只看工程，不勾是显示全部。
        var only = new MenuItem
        {
            Header = "只看工程",
            IsCheckable = true,
            IsChecked = ViewPrefs.FolderOnlySessions,
        };
        // A checkable item flips its own IsChecked on click. The handler flips the stored
        // preference rather than reading IsChecked, then redraws the folder list.
        only.Click += (_, _) =>
        {
            ViewPrefs.FolderOnlySessions = !ViewPrefs.FolderOnlySessions;
            RefreshFolder();
        };
        menu.Items.Add(only);
        menu.Items.Add(new Separator());
        // Clipboard.SetText throws ExternalException when another process holds the clipboard.
        // That exception is swallowed, so the copy then does nothing.
        Add("复制路径", () => { try { Clipboard.SetText(path!); } catch (System.Runtime.InteropServices.ExternalException) { } }, true);
        Add("添加链接…", () => AddLinkViaDialog(), editable);
        Add("更换文件夹…", () => PickFolder_Click(more, new RoutedEventArgs()), editable);
        menu.Items.Add(new Separator());
        Add("移除关联", () => UnlinkFolder_Click(more, new RoutedEventArgs()), true);
        menu.IsOpen = true;
    }

    /// <summary>隐藏的文件夹：显示 / 不显示。</summary>
    private void ToggleShowingHidden_Click(object sender, RoutedEventArgs e)
    {
        // Only this window's flag changes, with no Edit call, so no undo entry is recorded.
        _showingHidden = !_showingHidden;
        RefreshFolder();
    }

    // MARK: 列

    /// <summary>费用两列（应付 / 已付）一起开关。</summary>
    private void ToggleFeeColumns_Click(object sender, RoutedEventArgs e)
    {
        Edit(project =>
        {
            // Visibility is decided by "fee" alone, and both keys are always removed before any
            // re-add, so they never duplicate. Example: ["title","fee","paid"] gives show=false
            // and keys ["title"]; ["title"] gives ["title","fee","paid"].
            var show = !project.Vocabulary.ShownColumns.Contains("fee");
            var keys = project.Vocabulary.ShownColumns.Where(k => k is not ("fee" or "paid")).ToList();
            if (show) keys.AddRange(["fee", "paid"]);
            project.Vocabulary.Columns = keys;
            project.Touch(null);
        }, true, null);
    }

    /// <summary>加一列自定义列。</summary>
    private void AddColumn_Click(object sender, RoutedEventArgs e)
    {
        string[] kinds = ["文字", "数字", "日期", "勾选"];
        // The chosen index Item2 picks from CustomColumn.Kinds, so these labels must stay in the
        // same order as that list.
        if (InputDialog.Ask(this, "加一列", "列名", "", "类型", kinds, false) is not { } answer) return;
        // Blank or whitespace-only names add nothing.
        if (answer.Item1.Trim().Length > 0)
            Edit(project => project.AddCustomColumn(answer.Item1, CustomColumn.Kinds[answer.Item2]), true, null);
    }

    /// <summary>自带列的勾选项：显示 / 隐藏，撤销记录里写列名。</summary>
    private void ToggleColumnItem(MenuItem item, string key, string title)
        => Edit(project => project.ToggleColumn(key), true,
                $"{(item.IsChecked ? "显示" : "隐藏")}「{title}」列");

    /// <summary>自带列改名；清空就回默认名。</summary>
    private void RenameColumnItem(CueColumns columns, string key)
    {
        // The prompt is prefilled with the current title. An empty answer is not filtered here, so
        // it reaches RenameColumn.
        if (InputDialog.Ask(this, "改列名", "列名（清空恢复默认）", columns.Title(key), null, null, false) is { } answer)
            Edit(project => project.RenameColumn(key, answer.Item1), true, null);
    }

    /// <summary>
    /// Custom columns are toggled by Key, with no undo label.
    /// </summary>
    private void ToggleCustomColumnItem(CustomColumn custom)
        => Edit(project => project.ToggleColumn(custom.Key), true, null);

    private void RenameCustomColumnItem(CustomColumn custom)
    {
        // Unlike the built-in rename, a blank answer is rejected here.
        if (InputDialog.Ask(this, "改列名", "列名", custom.Name, null, null, false) is { } answer
            && answer.Item1.Trim().Length > 0)
            Edit(project => project.RenameColumn(custom.Key, answer.Item1), true, null);
    }

    private void DeleteCustomColumnItem(CustomColumn custom)
    {
        // Only OK deletes, and the column is removed by Id, not Key.
        if (MessageBox.Show(this, $"删除「{custom.Name}」这一列？每一条里填的内容也会清掉，其他设备上也一样。", "Ralnelia",
                MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
            Edit(project => project.DeleteCustomColumn(custom.Id), true, null);
    }

    // MARK: 项目菜单

    private void StartCourseByTerm()
    {
        // The edit is labelled for undo, then the toast is shown and the list is reloaded so the
        // changed project is redrawn.
        Edit(x => CourseRules.StartCourseSettings(x, null), true, "按学期排课");
        ShowUndoToast("已按学期排课，在课程设置里加每周时段");
        ReloadList();
    }

    private void RestoreInProgress()
        => Edit(x => x.SetStatus("inProgress"), true, "恢复进行中");

    // MARK: 列表

    /// <summary>侧栏当前这一项要列哪些项目。</summary>
    internal static Func<Project, bool> NavFilter(NavItem nav, IReadOnlyList<ProjectType> types)
    {
        // The project's type is resolved against the passed types list, since this static method
        // cannot use the window's own lookup.
        string FeatureOf(Project p) => p.Feature(TypeOf(p, types));

        // Example: kind "done" matches any non-archived project whose status is "done", active or
        // not. An unknown kind matches nothing.
        return p => nav.Kind switch
        {
            "starred" => p.IsActive && p.IsFocused,
            "feature" => p.IsActive && FeatureOf(p) == nav.Feature,
            "done" => !p.IsArchived && p.Status == "done",
            "archived" => p.IsArchived,
            "type" => !p.IsArchived && p.TypeId == nav.TypeId,
            _ => false,
        };
    }

    /// <summary>行的右键菜单：每次打开都按当前选中重列。</summary>
    internal ContextMenu RowMenu(Project p)
    {
        var menu = new ContextMenu();
        // Items are cleared and rebuilt on each open, because the selection and read-only state
        // can change between openings.
        menu.Opened += (_, _) =>
        {
            menu.Items.Clear();

            // Actions apply to every target id, but the labels come from the clicked row. For
            // example, if any target is archived, sameFeature is false and the new-folder item is
            // disabled.
            var ids = Targets(p);
            var projects = App.Repo.Projects.Where(x => ids.Contains(x.Id)).ToList();
            // Falls back to the passed project when the repository no longer has it.
            var current = App.Repo.Get(p.Id) ?? p;
            var feature = current.Feature(TypeOf(current));
            var sameFeature = projects.All(x => !x.IsArchived && x.Feature(TypeOf(x)) == feature);

            Add("打开详情", () =>
            {
                // Pending edits are committed before the selection changes, so edits in the detail
                // pane are kept before it reloads for this project.
                CommitPendingEdits();
                SetSelection([p.Id]);
                ReloadList();
                ReloadDetail();
            });
            // Archived rows get only a restore action in this group.
            if (!current.IsArchived)
                Add("新建文件夹", () => NewFolder(feature, ids), sameFeature);
            menu.Items.Add(new Separator());
            if (!current.IsArchived)
            {
                if (current.Status != "done")
                    Add("标记为完成", () => MarkDone(ids));
                Add("归档…", () => ArchiveProjects(ids));
                Add(current.IsFocused ? "去掉星标" : "加星标", () => SetStarred(ids, !current.IsFocused));
            }
            else Add("恢复", () => Unarchive(ids));

            // 逃生口：行被藏得打不开时，不用先进详情猜按钮在哪。只读也能用。
            if (App.Folders.Get(current.Id) is { } folder)
            {
                // Checked once per opening. A missing folder disables open, reveal and the desk
                // box, but copying the path still works.
                var fits = Directory.Exists(folder);
                AddAlways("打开最近工程", () =>
                {
                    // Opens the main file of the most recent session if there is one, otherwise
                    // the folder itself.
                    if (RecentSession(current.Id) is { } s) FileOps.Open(s.Main.Path);
                    else FileOps.OpenFolder(folder);
                }, fits);
                AddAlways("在资源管理器中显示", () => FileOps.Reveal(folder), fits);
                AddAlways("复制工程文件夹路径", () =>
                {
                    try { Clipboard.SetText(folder); ShowToast("已复制路径", false); }
                    catch (System.Runtime.InteropServices.ExternalException) { }
                }, true);
                // The label reflects whether the project is in the desk box right now.
                AddAlways(DeskBoxHost.ContainsProject(current.Id)
                        ? "从桌面格子拿走"
                        : "放到桌面格子", () => DeskBoxHost.ToggleProject(current.Id), fits);
            }
            menu.Items.Add(new Separator());
            Add("删除…", () => DeleteProjects(ids));
        };
        return menu;

        // 只读时只留「打开详情」。
        void Add(string header, Action act, bool enabled = true)
            => menu.Items.Add(new MenuItem
            {
                Header = header,
                IsEnabled = enabled && (!App.Repo.IsReadOnly || header == "打开详情"),
            }.Also(m => m.Click += (_, _) => act()));

        // Unlike Add, this helper ignores read-only mode, so these folder actions work even then.
        void AddAlways(string header, Action act, bool enabled = true)
            => menu.Items.Add(new MenuItem { Header = header, IsEnabled = enabled }
                .Also(m => m.Click += (_, _) => act()));
    }
}

/// <summary>
/// Lets an initializer-built object get its event handlers inside one expression.
/// </summary>
internal static class ObjectExtensions
{
    /// <summary>对自己做一件事再把自己交回来，好在初始化式里顺手挂事件。</summary>
    public static T Also<T>(this T self, Action<T> act)
    {
        // The action runs on the same instance, which is then returned unchanged for chaining.
        act(self);
        return self;
    }
}
