/*
 * Runs the main window's project detail panel: the "more" menu, deadline and schedule changes,
 * check-in, the primary status button, the linked-folder button, notes editing and the selection
 * state. Most handlers first call CommitPendingEdits and read the selected project. Many then ask
 * through a dialog or confirmation box, pass a change and an undo label to Edit, and finish with
 * ReloadList, often showing an undo toast. Selection is held as a set of ids, and the
 * single-project id is derived from it. InitShell wires the sidebar, the project table, the toast,
 * folder-mark changes and shortcuts.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Ralnelia.Core;
using Ralnelia.Core.Model;

namespace Ralnelia.App;

public partial class MainWindow : Window
{
    private DetailStatus? _status;                         // what the open project panel shows
    private bool _editingNotes;
    private Guid? _notesProject;
    private NavItem _nav = new Everything();
    /// <summary>
    /// Can hold any number of project ids; _selectedId only yields a value when exactly one is
    /// selected.
    /// </summary>
    private HashSet<Guid> _selection = [];
    private Guid? _anchor;                                 // the selection's fixed end, for shift-extend
    private bool _detailExpanded;
    private SidebarView _sidebar = null!;
    private List<Project> _shown = [];
    private ProjectTable _table = null!;
    private readonly Dictionary<string, IPage> _pages = new();
    private readonly DispatcherTimer _toastTimer = new();
    private Action? _toastUndo;
    private bool _loading;
    private readonly DispatcherTimer _statusTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    private Guid? _gridProjectId;
    private CueColumns? _columns;
    private string? _columnLayout;
    private readonly Dictionary<System.Windows.Controls.DataGridColumn, string> _columnKeys = new();
    private System.Windows.Controls.DataGridColumn? _handleColumn;
    private const string CueDragFormat = "Ralnelia.CueIds";
    private System.Windows.Point? _dragStart;
    private CueRow? _dragRow;
    private CueRow? _collapseOnUp;
    private System.Windows.Controls.DataGridRow? _dropIndicator;
    private readonly HashSet<CueRow> _dirtyRows = new();
    private bool _editing;
    private bool _reloadAfterEdit;
    private FolderTree? _tree;
    private bool _showingHidden;
    private readonly Dictionary<Guid, (string Root, FolderScan Scan)> _scans = new();
    private readonly HashSet<Guid> _scanning = new();
    private readonly HashSet<Guid> _scanAgain = new();

    /// <summary>
    /// Rebuilds the menu from scratch on each click, so the entries always match the project's
    /// current state.
    /// </summary>
    private void More_Click(object sender, RoutedEventArgs e)
    {
        CommitPendingEdits();
        if (Selected is not { } p) return;
        var type = TypeOf(p);
        var feature = p.Feature(type);
        // Read-only repositories and deleted projects disable every entry added through the local
        // Menu helper, including settings.
        var editable = !App.Repo.IsReadOnly && !p.IsDeleted;
        var menu = new System.Windows.Controls.ContextMenu { PlacementTarget = MoreButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        Menu("项目设置…", () => ProjectSettings_Click(MoreButton, new RoutedEventArgs()), enabled: true);
        // The share entry bypasses Menu, so it stays enabled even when editing is blocked; it only
        // appears when the project has counted items.
        if (p.CountedItems.Any())
        {
            var share = new System.Windows.Controls.MenuItem { Header = "分享进度…" };
            share.Click += (_, _) => OpenSharePreview(p.Id);
            menu.Items.Add(share);
        }
        // Each else binds to the inner if, so the menu shows either "leave" or "join", never both;
        // types that always join the schedule get neither.
        if (!p.JoinsScheduleAlways(type))
            if (p.IsInSchedule(type)) Menu("退出日程…", () => LeaveSchedule(p.Id), true);
            else Menu("加入日程…", () => JoinSchedule_Click(MoreButton, new RoutedEventArgs()), true);
        // Habit-feature projects get no check-in entries.
        if (feature != "habit")
            if (p.IsInCheckIn(type)) Menu("退出打卡…", () => LeaveCheckIn(p.Id), true);
            else Menu("加入打卡…", () => JoinCheckIn_Click(MoreButton, new RoutedEventArgs()), true);
        menu.Items.Add(new System.Windows.Controls.Separator());
        // A separator follows the course entry only when that entry is present, so two separators
        // never sit next to each other.
        if (CourseRules.CanStartCourseSettings(p))
        {
            Menu("按学期排课…", StartCourseByTerm, enabled: true);
            menu.Items.Add(new System.Windows.Controls.Separator());
        }
        // A done project offers to restore it instead of marking it done again.
        if (p.Status == "done") Menu("恢复进行中", RestoreInProgress, true);
        else Menu("标记完成", () => MarkDone([p.Id]), true);
        if (!p.IsArchived) Menu("归档…", () => Archive_Click(MoreButton, new RoutedEventArgs()), true);
        menu.Items.Add(new System.Windows.Controls.Separator());
        Menu("删除…", () => Trash_Click(MoreButton, new RoutedEventArgs()), true);
        menu.IsOpen = true;

        // Combines the caller's enabled flag with editable, so every entry added here follows the
        // read-only and deleted rules.
        void Menu(string header, Action action, bool enabled)
        {
            menu.Items.Add(MenuEntry(header, action, enabled && editable));
        }
    }

    /// <summary>菜单里的一项：点了就做。</summary>
    private static System.Windows.Controls.MenuItem MenuEntry(string header, Action action, bool enabled)
    {
        var item = new System.Windows.Controls.MenuItem { Header = header, IsEnabled = enabled };
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>分享进度：先看一眼进度卡，在预览里复制。</summary>
    private void OpenSharePreview(Guid id) => new ShareProgressWindow(id) { Owner = this }.ShowDialog();

    /// <summary>改交付/截止日（点日期或它前面的图标）；清空就是不设。</summary>
    private void DeadlineChip_Click(object sender, RoutedEventArgs e)
    {
        CommitPendingEdits();
        if (Selected is not { } p) return;
        var label = p.Feature(TypeOf(p)) == "work" ? "交付日" : "截止日";
        // The stored UTC deadline is shown as a local date, matching the local day the user will
        // pick.
        var ask = DateDialog.Ask(this, "改" + label, $"{label}（清空就是不设）", "", p.Deadline?.ToLocalTime().Date);
        if (!ask.Confirmed) return;
        // Same conversion as joining the schedule: the picked local day is stored as UTC.
        var deadline = ask.Value?.Date is { } d ? DateTime.SpecifyKind(d, DateTimeKind.Local).ToUniversalTime() : (DateTime?)null;
        // Picking the same day yields the same UTC value, so no edit or undo step is recorded for
        // a no-op.
        if (deadline == p.Deadline) return;
        Edit(x => { x.Deadline = deadline; x.Touch(); }, true, "改" + label);
        ReloadList();
    }

    private void JoinSchedule_Click(object sender, RoutedEventArgs e)
    {
        CommitPendingEdits();
        if (Selected is not { } p) return;
        var label = p.Feature(TypeOf(p)) == "work" ? "交付日" : "截止日";
        var ask = DateDialog.Ask(this, "加入日程", $"{label}（可以先不填）",
            "加入以后，日历和日程本里就有它；条目也能排日期。",
            p.Deadline?.ToLocalTime().Date);
        if (!ask.Confirmed) return;
        var deadline = ask.Value?.Date is { } d ? DateTime.SpecifyKind(d, DateTimeKind.Local).ToUniversalTime() : (DateTime?)null;
        // Resets _columnLayout before changing schedule membership, as LeaveSchedule also does.
        _columnLayout = null;
        Edit(x => x.JoinSchedule(deadline), true, "加入日程");
        ShowUndoToast("已加入日程");
        ReloadList();
    }

    /// <summary>
    /// Reads the project fresh from App.Repo by id, because this runs from a menu built earlier.
    /// </summary>
    private void LeaveSchedule(Guid id)
    {
        if (App.Repo.Get(id) is not { } p) return;
        var type = TypeOf(p);
        // Counts items that carry a due date, for the warning text; with 3 such items the message
        // adds "和 3 条…上排的日期".
        var shared = p.Items.Count(c => c.HasDue);
        var body = $"退出日程？\n\n交付日{(shared > 0 ? $"和 {shared} 条{p.Vocabulary.ItemName}上排的日期" : "")}会清掉，日历里不再有它。可以撤销。";
        if (MessageBox.Show(this, body, "退出日程", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
        _columnLayout = null;
        // type is computed from the pre-edit project and passed into the edit.
        Edit(x => x.LeaveSchedule(type), true, "退出日程");
        ShowUndoToast("已退出日程");
        ReloadList();
    }

    private void JoinCheckIn_Click(object sender, RoutedEventArgs e)
    {
        CommitPendingEdits();
        // _selectedId is null unless exactly one project is selected, so multi-selection does
        // nothing here.
        if (_selectedId is not { } id) return;
        // List and detail are reloaded only when the dialog reports that the project joined.
        if (ProjectSettingsWindow.AskJoinCheckIn(this, id)) { ReloadList(); ReloadDetail(); }
    }

    private void LeaveCheckIn(Guid id)
    {
        if (App.Repo.Get(id) is not { } p) return;
        var body = "退出打卡？\n\n项目不再出现在打卡页里。打卡记录会留着，重新加入还在。可以撤销。";
        if (MessageBox.Show(this, body, "退出打卡", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
        var type = TypeOf(p);
        Edit(x => x.LeaveCheckIn(type), true, "退出打卡");
        ShowUndoToast("已退出打卡");
        ReloadList();
    }

    private void ProgressButton_Click(object sender, RoutedEventArgs e) => ProjectSettings_Click(sender, e);

    private void PrimaryButton_Click(object sender, RoutedEventArgs e)
    {
        CommitPendingEdits();
        // Needs both a selected project and a computed detail status, since the button's meaning
        // comes from status.Primary.
        if (Selected is not { } p || _status is not { } status) return;
        switch (status.Primary)
        {
            case DetailPrimary.Restore: Unarchive([p.Id]); break;
            case DetailPrimary.Archive: ArchiveProjects([p.Id]); break;
            // This guarded case must stay above the plain MarkDone case; otherwise courses would
            // mark the whole project done instead of the lesson.
            case DetailPrimary.MarkDone when p.Course != null && status.CueId is { } lessonId:
                // A course's button records the lesson itself, as the course page's popup does.
                Edit(x => x.SetCueStage(lessonId, x.Vocabulary.LastIndex), true, status.PrimaryHelp);
                ReloadList();
                break;
            case DetailPrimary.MarkDone: MarkDone([p.Id]); break;
            case DetailPrimary.Advance:
                if (status.CueId is not { } cueId) break;
                var type = TypeOf(p);
                var cue = p.Items.First(c => c.Id == cueId);
                // The label is taken before the edit, so the toast names the item as it was when
                // clicked.
                var label = Today.ItemLabel(p, cue, DateTime.Now);
                Edit(x => x.AdvanceCue(cueId, type), true, $"「{label}」推进一步");
                // Re-reads the project after the edit to name the stage the item reached; if the
                // item is gone, no toast is shown.
                if (App.Repo.Get(p.Id) is { } updated &&
                    updated.Items.FirstOrDefault(c => c.Id == cueId) is { } shown)
                    ShowUndoToast($"「{label}」已推进到「{updated.Vocabulary.Title(updated.StageIndex(shown))}」");
                ReloadList();
                break;
        }
    }

    private (string header, string tip, string kind)? FolderAction(Project p, string feature)
    {
        // Only active "work" projects get a folder action.
        if (feature != "work" || p.IsArchived || p.IsDeleted) return null;
        var path = App.Folders.Get(p.Id);
        if (path is null) return ("关联文件夹…", "关联这台电脑上放这个项目文件的文件夹", "pick");
        if (!Directory.Exists(path)) return ("重新定位…", "找不到这个文件夹了，重新选一下", "pick");
        // Returns null while a scan runs, which hides the button until results arrive.
        if (ScanFor(p.Id, path) is not { } scan) return null;      // a scan is in flight
        // Sessions marked hidden or done are excluded; n == 1 gives "打开工程", n == 3 gives "打开最近工程",
        // and n == 0 hides the button.
        var n = scan.Openable(App.Marks.Hidden(p.Id), App.Marks.Done(p.Id)).Count;
        return n == 0 ? null : ("打开" + (n == 1 ? "工程" : "最近工程"), "打开最近改过、还没做完的工程（Ctrl+Alt+O）", "open");
    }

    // One control, two jobs: before a folder is linked it picks one; after that it opens the project.
    private void UpdateFolderAction(Project p)
    {
        var action = FolderAction(p, p.Feature(TypeOf(p)));
        // The footer stays visible if either the status or the folder button has something to
        // show.
        StatusFooter.Visibility = _status != null || action != null ? Visibility.Visible : Visibility.Collapsed;
        FolderActionButton.Visibility = action != null ? Visibility.Visible : Visibility.Collapsed;
        FolderActionButton.Content = action?.header;
        FolderActionButton.ToolTip = action?.tip;
    }

    private void FolderAction_Click(object sender, RoutedEventArgs e)
    {
        // Recomputes the action at click time, so it follows the folder state now rather than when
        // the button was drawn.
        if (Selected is not { } p || FolderAction(p, p.Feature(TypeOf(p))) is not { } a) return;
        if (a.kind == "open") OpenRecentSession();
        else PickFolder_Click(sender, e);
    }

    // 打开最近工程 — and what the Ctrl+Alt+O shortcut runs.
    internal void OpenRecentSession()
    {
        // Does nothing without exactly one selected project or when RecentSession finds nothing to
        // open.
        if (_selectedId is not { } id) return;
        if (RecentSession(id) is { } s) FileOps.Open(s.Main.Path);
    }

    private void BuildCheckInSection(Project p, ProjectType type, bool show, bool editable)
    {
        // Clears the section first so repeated rebuilds don't stack controls.
        CheckInSection.Children.Clear();
        CheckInSection.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show) return;
        var heading = new System.Windows.Controls.TextBlock { Margin = new Thickness(0, 0, 0, 8) };
        heading.Inlines.Add(new System.Windows.Documents.Run("打卡") { FontSize = 12, FontWeight = FontWeights.SemiBold });
        if (p.TotalCheckInMinutes > 0) heading.Inlines.Add(new System.Windows.Documents.Run(
            "   累计 " + MinutesText(p.TotalCheckInMinutes))
            { FontSize = 11, Foreground = Theme.Text3, FontFamily = Ui.Mono });
        CheckInSection.Children.Add(heading);
        // Today's record is matched by the LocalDays.Today day key.
        var today = p.CheckIns.FirstOrDefault(c => c.Day == LocalDays.Today);
        var row = new System.Windows.Controls.WrapPanel();
        if (today is not null)
        {
            // Shows "今天已打卡 · 1 小时 · note   修改", leaving out the minutes or note parts when absent.
            var text = "今天已打卡" + (today.Minutes is { } mins ? " · " + MinutesText(mins) : "")
                + (today.Note.Length > 0 ? " · " + today.Note : "") + "   修改";
            var edit = new System.Windows.Controls.Button
            {
                Content = Ui.IconText("\uE73E", text, 10),
                Margin = new Thickness(0, 0, 8, 4),
                IsEnabled = editable,
                ToolTip = "改今天的时长、备注，或者取消打卡",
            };
            edit.Click += (_, _) => EditCheckIn(p.Id, LocalDays.Today);
            row.Children.Add(edit);
        }
        else
        {
            var plus = new System.Windows.Controls.Button
            {
                Content = Ui.IconText("\uE73E", "今天打卡", 10),
                Margin = new Thickness(0, 0, 8, 4),
                IsEnabled = editable,
                Style = (Style)FindResource("Prominent"),
            };
            // The toast uses p.Name as captured when the section was built.
            plus.Click += (_, _) =>
            {
                Edit(x => x.CheckIn(), true, "打卡");
                ShowUndoToast($"「{p.Name}」今天已打卡");
                ReloadList();
            };
            row.Children.Add(plus);
            // …and the answer to "我又忘了开计时器": fill the minutes in after the fact.
            var back = new System.Windows.Controls.Button
            {
                Content = "填时长…",
                Margin = new Thickness(0, 0, 8, 4),
                IsEnabled = editable,
            };
            back.Click += (_, _) => EditCheckIn(p.Id, LocalDays.Today);
            row.Children.Add(back);
        }
        // The timer button ignores editable, because it only navigates to the habit page.
        var timer = new System.Windows.Controls.Button
        {
            Content = Ui.IconText("\uE916", "计时", 11),
            Margin = new Thickness(0, 0, 8, 4),
            ToolTip = "到打卡页计时，结束时记进今天",
        };
        timer.Click += (_, _) => Navigate(NavItem.ForFeature("habit"));
        row.Children.Add(timer);
        CheckInSection.Children.Add(row);
        var stats = $"已打卡 {p.CheckInCount} 天";
        // The streak appears only when positive and the target only when set.
        if (p.CheckInStreak > 0) stats += $" · 连续 {p.CheckInStreak} 天";
        if (p.CheckInTarget is { } goal) stats += $" · 目标 {goal} 天";
        CheckInSection.Children.Add(new System.Windows.Controls.TextBlock
        { Text = stats, FontSize = 12, Foreground = Theme.Text2, Margin = new Thickness(0, 4, 0, 0) });
    }

    private void EditCheckIn(Guid id, string day)
    {
        // The editor is modal; list and detail are reloaded after it closes, whatever was done in
        // it.
        new CheckInEditorWindow(id, day) { Owner = this }.ShowDialog();
        ReloadList();
        ReloadDetail();
    }

    /// <summary>
    /// 45 gives "45 分钟", 60 gives "1 小时", and 135 gives "2 小时 15 分钟".
    /// </summary>
    private static string MinutesText(int minutes) =>
        minutes < 60 ? $"{minutes} 分钟" : $"{minutes / 60} 小时{(minutes % 60 > 0 ? $" {minutes % 60} 分钟" : "")}";

    private void EditNotes_Click(object sender, RoutedEventArgs e)
    {
        // Notes can't be edited in a read-only repository or on a deleted or missing project.
        if (App.Repo.IsReadOnly || Selected is not { IsDeleted: false }) return;
        _editingNotes = true;
        // Focus and caret are set after ReloadDetail, once the panel is redrawn in editing mode.
        ReloadDetail();
        NotesBox.Focus();
        NotesBox.CaretIndex = NotesBox.Text.Length;
    }

    private void NotesDone_Click(object sender, RoutedEventArgs e)
    {
        // Calls the lost-focus handler directly so the text is saved before editing mode is
        // switched off.
        NotesBox_LostFocus(NotesBox, e);
        _editingNotes = false;
        ReloadDetail();
    }

    private void CueGrid_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        // Swallows the grid's wheel event and re-raises it on Detail, so the outer panel scrolls
        // instead of the grid.
        e.Handled = true;
        Detail.RaiseEvent(new System.Windows.Input.MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
        {
            RoutedEvent = MouseWheelEvent,
            Source = sender,
        });
    }

    internal NavItem CurrentNav => _nav;

    internal IReadOnlySet<Guid> Selection => _selection;
    private Guid? _selectedId
    {
        get => _selection.Count == 1 ? _selection.First() : null;
        // Setting an id replaces the whole selection with that one id; setting null clears it.
        set => SetSelection(value is { } id ? [id] : []);
    }

    // A selection that is already exactly this set changes nothing; a real change collapses the detail.
    private void SetSelection(IEnumerable<Guid> ids)
    {
        var next = ids.ToHashSet();
        // Comparing sets ignores order and duplicates, so re-selecting the same ids keeps the
        // detail expanded.
        if (next.SetEquals(_selection)) return;
        _selection = next;
        _detailExpanded = false;
    }

    private void InitShell()
    {
        _sidebar = new SidebarView(this);
        SidebarHost.Child = _sidebar;
        SizeChanged += (_, _) => UpdateLayoutWidths();
        _toastTimer.Tick += (_, _) => HideToast();
        // A pending toast-specific undo takes priority and is cleared before it runs, so it can't
        // run twice; otherwise the click performs a general undo.
        ToastUndo.Click += (_, _) => { HideToast(); if (_toastUndo is { } u) { _toastUndo = null; u(); } else UndoOrRedo(true); };
        // The refresh is marshalled through the dispatcher and only happens when the changed
        // project is the single selected one.
        App.Marks.Changed += id => Dispatcher.BeginInvoke(() =>
        {
            if (id == _selectedId) RefreshFolder();
        });
        _table = new ProjectTable(this);
        ProjectTableHost.Content = _table;
        PreviewKeyDown += Shortcuts;
        // When the today module is hidden, the initial navigation moves from Everything to the
        // first visible item.
        if (ViewPrefs.IsModuleHidden("today")) _nav = FirstVisible();
    }
}
