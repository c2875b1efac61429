/*
 * Manages the main window's item grid. It builds the paid-toggle and delete columns and turns
 * clicks, keys, context-menu choices and text-box focus loss into changes to the selected project.
 * Every change goes through Edit, which passes a lambda and a readable label to App.Repo.Update
 * for _selectedId and then, unless told otherwise, rebuilds the detail view with ReloadDetail.
 * Most handlers first call CommitPendingEdits so an unfinished cell edit is saved before the grid
 * is reloaded, and they act on SelectedRows. Projects with a Course get lesson behaviour: adding
 * creates a lesson with a suggested time range, and deleting marks lessons cancelled instead of
 * removing items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Ralnelia.Core.Model;
using Ralnelia.Core.Storage;

namespace Ralnelia.App;

public partial class MainWindow : Window
{
    /// <summary>付了没有——列的标题栏就是这个表头，不另占一行。</summary>
    private DataGridTemplateColumn PaidColumn(Project p, string title, bool editable)
    {
        var v = p.Vocabulary;
        var button = GlyphButton(
            (row, _) =>
            {
                // In a read-only view the button still shows the paid state but clicking it
                // changes nothing.
                if (!editable) return;
                // The new value is worked out from the row before Edit runs, so the lambda sets a
                // fixed value rather than toggling again; if the item is gone from the project by
                // then, nothing changes.
                var paid = !row.Paid;
                Edit(x =>
                {
                    if (x.Items.FirstOrDefault(c => c.Id == row.Id) is { } cue) { cue.Paid = paid; x.Touch(); }
                }, label: "「" + RowName(row) + "」记为" + (paid ? v.PaidLabel : v.UnpaidLabel));
            },
            "点一下切换" + v.PaidLabel + " / " + v.UnpaidLabel,
            12);
        button.SetBinding(ContentProperty, new Binding("PaidGlyph"));
        // Unpaid rows show the glyph dimmed (Text3 at 0.6 opacity); the DataTrigger on Paid
        // switches paid rows to Accent at full opacity, so the look follows the bound row without
        // code.
        var style = new Style(typeof(Button), (Style)FindResource("Plain"));
        style.Setters.Add(new Setter(ForegroundProperty, Theme.Text3));
        style.Setters.Add(new Setter(OpacityProperty, 0.6));
        var trigger = new DataTrigger { Binding = new Binding("Paid"), Value = true };
        trigger.Setters.Add(new Setter(ForegroundProperty, Theme.Accent));
        trigger.Setters.Add(new Setter(OpacityProperty, 1d));
        style.Triggers.Add(trigger);
        button.SetValue(StyleProperty, style);
        return new DataGridTemplateColumn
        {
            Header = title, Width = new DataGridLength(40), IsReadOnly = true, CanUserReorder = false, CanUserResize = false,
            CellTemplate = new DataTemplate { VisualTree = button },
        };
    }

    private DataGridTemplateColumn DeleteColumn(Project p, bool editable)
    {
        var isSchedule = p.Course != null;
        var button = GlyphButton(
            (row, _) => DeleteRows([row]),
            isSchedule ? "删除这节课" : p.Vocabulary.Phrase("删除这条", ""),
            13);
        button.SetValue(ContentProperty, "\uE7E8");
        button.SetValue(ForegroundProperty, Theme.Red);
        button.SetValue(StyleProperty, HoverOnly(typeof(Button), (Style)FindResource("Plain")));
        button.SetValue(IsEnabledProperty, editable);

        // The add-column button sits in this column's header only when the grid is editable; its
        // click is forwarded to Columns_Click with the button as sender.
        object header = "";
        if (editable)
        {
            var add = new Button
            {
                Content = Ui.Glyph("\uE710", 10),
                FontWeight = FontWeights.Bold,
                Style = (Style)FindResource("Plain"),
                Foreground = Theme.Text3,
                Width = 22,
                Height = 20,
                ToolTip = "加一列",
            };
            AutomationProperties.SetName(add, "加一列");
            add.Click += (_, _) => Columns_Click(add, new RoutedEventArgs());
            header = add;
        }
        return new DataGridTemplateColumn
        {
            Header = header, Width = new DataGridLength(30), IsReadOnly = true, CanUserReorder = false, CanUserResize = false,
            CellTemplate = new DataTemplate { VisualTree = editable ? button : new FrameworkElementFactory(typeof(Border)) },
        };
    }

    private void CueGrid_ColumnReordered(object sender, DataGridColumnEventArgs e)
    {
        // The order is captured now, by DisplayIndex, and only columns found in _columnKeys take
        // part; any other columns are left out of the saved order.
        var order = CueGrid.Columns.OrderBy(c => c.DisplayIndex).Where(_columnKeys.ContainsKey).Select(c => _columnKeys[c]).ToList();
        // The save and reload are deferred to background priority, so the rebuild of the columns
        // happens after the grid has finished handling the reorder event.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            CommitPendingEdits();
            Edit(p => p.ReorderColumns(order), reload: false, label: "换列的顺序");
            _columnLayout = null;
            ReloadDetail();
        }));
    }

    private void Edit(Action<Project> body, bool reload = true, string label = null)
    {
        // With no selected project the body is never run, so callers that read values set inside
        // the lambda keep their initial values.
        if (_selectedId is not { } id) return;
        App.Repo.Update(id, body, label);
        if (reload) ReloadDetail();
    }

    private void NameBox_LostFocus(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        // An empty name puts the stored name back by reloading the detail view; an unchanged name
        // does nothing.
        if (name.Length == 0 || Selected?.Name == name)
        {
            if (name.Length == 0) ReloadDetail();
            return;
        }
        // No reload, because the box already shows the new name.
        Edit(p => { p.Rename(name); p.Touch(); }, reload: false, label: "改项目名");
    }

    private void NameBox_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) CueGrid.Focus(); }

    /// <summary>失焦（离开）才写笔记，不逐键记录。</summary>
    private void NotesBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (Selected?.Notes == NotesBox.Text) return;
        // The text is copied before Edit, so the lambda stores what the box held when focus left.
        var text = NotesBox.Text;
        Edit(x => { x.Notes = text; x.Touch(); }, reload: false, label: "改备注");
    }

    private void ProjectSettings_Click(object sender, RoutedEventArgs e)
    {
        CommitPendingEdits();
        if (_selectedId is not { } id) return;
        new ProjectSettingsWindow(id) { Owner = this }.ShowDialog();
        _columnLayout = null;            // 栏数可能在那边删了
        // Both the list and the detail are reloaded after the modal dialog closes.
        ReloadList();
        ReloadDetail();
    }

    private void Star_Click(object sender, RoutedEventArgs e)
        => Edit(p => { p.IsFocused = !p.IsFocused; p.Touch(); }, label: "星标");

    private Guid? SelectedCueId => (CueGrid.SelectedItem as CueRow)?.Id;
    /// <summary>
    /// Rows come back in ItemsSource order, not in the order they were selected, so rows[0] and
    /// rows[^1] are the top and bottom of the selection; the result is empty when ItemsSource is
    /// not a List&lt;CueRow&gt;.
    /// </summary>
    private List<CueRow> SelectedRows
        => (CueGrid.ItemsSource as List<CueRow>)?.Where(r => CueGrid.SelectedItems.Contains(r)).ToList() ?? [];

    /// <summary>
    /// A blank or whitespace title falls back to the row number.
    /// </summary>
    private static string RowName(CueRow row) => !string.IsNullOrWhiteSpace(row.Title) ? row.Title : row.Number;

    private void AddCue_Click(object sender, RoutedEventArgs e)
    {
        // newId is set inside the Edit lambda; it stays Guid.Empty when no project is selected or
        // AddLesson returns null, and then the row lookup below fails and the method returns.
        var newId = Guid.Empty;
        if (Selected?.Course != null)
        {
            Edit(p =>
            {
                var (date, end) = CourseRules.SuggestedLessonRange(p);
                newId = CourseRules.AddLesson(p, date, end) ?? Guid.Empty;
            }, label: "加一节课");
            // The lookup relies on Edit's reload having already rebuilt ItemsSource with the new
            // row.
            if ((CueGrid.ItemsSource as List<CueRow>)?.FirstOrDefault(r => r.Id == newId) is not { } courseRow) return;
            CueGrid.SelectedItem = courseRow;
            CueGrid.ScrollIntoView(courseRow);
            EditSchedule();          // 紧接着就让你调时间
            return;
        }
        Edit(p => newId = p.AddCue(""), label: "添加" + (Selected?.Vocabulary.ItemName ?? "条目"));
        if ((CueGrid.ItemsSource as List<CueRow>)?.FirstOrDefault(r => r.Id == newId) is not { } row) return;
        CueGrid.SelectedItems.Clear();
        CueGrid.SelectedItem = row;
        CueGrid.ScrollIntoView(row);
        // Editing starts in the second column, so the new item can be typed straight away.
        CueGrid.CurrentCell = new DataGridCellInfo(row, CueGrid.Columns[1]);
        CueGrid.Focus();
        CueGrid.BeginEdit();
    }

    private void Advance_Click(object sender, RoutedEventArgs e)
    {
        CommitPendingEdits();
        var rows = SelectedRows;
        if (rows.Count == 0 || Selected is not { } project) return;
        // The project type is read once, before the update, and is used for every selected row.
        var type = this.TypeOf(project);
        var label = rows.Count == 1 ? "「" + RowName(rows[0]) + "」推进一步" : $"推进 {rows.Count} 条";
        Edit(p =>
        {
            foreach (var row in rows)
                p.AdvanceCue(row.Id, type);
        }, label: label);
        // The project is fetched again after the update to read the first row's new stage for the
        // toast; if the project or the item cannot be found, no toast is shown.
        if (App.Repo.Get(project.Id) is { } updated
            && updated.Items.FirstOrDefault(c => c.Id == rows[0].Id) is { } cue)
            ShowUndoToast(rows.Count == 1
                ? $"「{RowName(rows[0])}」已推进到「{updated.Vocabulary.Title(updated.StageIndex(cue))}」"
                : $"已推进 {rows.Count} 条");
    }

    private void NewVersion_Click(object sender, RoutedEventArgs e) => ShowVersions();

    private void ShowVersions()
    {
        CommitPendingEdits();
        // Both a current row and a selected project are needed; the modal dialog works on them by
        // id and the detail is reloaded afterwards.
        if (SelectedCueId is not { } cueId || _selectedId is not { } projectId) return;
        new VersionWindow(projectId, cueId) { Owner = this }.ShowDialog();
        ReloadDetail();
    }

    private void DeleteCue_Click(object sender, RoutedEventArgs e)
    {
        CommitPendingEdits();
        var rows = SelectedRows;
        if (rows.Count == 0 || CueGrid.IsReadOnly) return;
        var question = rows.Count == 1 ? "删除「" + RowName(rows[0]) + "」？" : $"删除选中的 {rows.Count} 条？";
        // Only an OK answer goes on to delete; closing the box or pressing Cancel leaves the items
        // untouched.
        if (MessageBox.Show(this, question + "\n\n删错了可以撤销（Ctrl+Z）。", "Ralnelia", MessageBoxButton.OKCancel, MessageBoxImage.None) != MessageBoxResult.OK)
            return;
        DeleteRows(rows);
    }

    private void DeleteRows(List<CueRow> rows)
    {
        CommitPendingEdits();
        if (rows.Count == 0 || CueGrid.IsReadOnly) return;
        // The toast is shown before the edit is made.
        ShowUndoToast(rows.Count == 1 ? "已删除「" + RowName(rows[0]) + "」" : $"已删除 {rows.Count} 条");
        var ids = rows.Select(r => r.Id).ToHashSet();
        var label = rows.Count == 1 ? "删除「" + RowName(rows[0]) + "」" : $"删除 {rows.Count} 条";
        // Lessons are marked cancelled and stay in the project; other projects remove the items
        // from Items.
        if (Selected?.Course != null)
        {
            Edit(p =>
            {
                foreach (var id in ids)
                    CourseRules.SetLessonCancelled(p, id, true);
            }, label: label);
            return;
        }
        Edit(p => { p.Items.RemoveAll(c => ids.Contains(c.Id)); p.Touch(); }, label: label);
    }

    private void SetSelectedStage(int index)
    {
        CommitPendingEdits();
        var rows = SelectedRows;
        if (rows.Count == 0 || Selected is not { } project) return;
        var ids = rows.Select(r => r.Id).ToList();
        // For example, two rows moved to stage 2 give the label "2 条改到「…」" with that stage's
        // title, and the same text (after "已把") is used for the undo entry and the toast.
        var label = (rows.Count == 1 ? "「" + RowName(rows[0]) + "」" : $"{rows.Count} 条") + "改到「" + project.Vocabulary.Title(index) + "」";
        Edit(p => p.SetCuesStage(ids, index), label: label);
        ShowUndoToast("已把" + label);
    }

    private void MoveSelection(int delta)
    {
        if (Selected is not { } project || !CanReorder(project) || CueGrid.ItemsSource is not List<CueRow> all) return;
        CommitPendingEdits();
        var rows = SelectedRows;
        if (rows.Count == 0) return;
        var ids = rows.Select(r => r.Id).ToHashSet();
        // Example: rows A,B,C,D with B and C selected. Moving up takes A, the nearest unselected
        // row above B; moving down takes D, the nearest below C, and MoveCues gets true as its
        // last argument. With A selected and moving up, target is null and nothing happens.
        var first = all.IndexOf(rows[0]);
        var last = all.IndexOf(rows[^1]);
        var target = delta < 0
            ? all.Take(first).LastOrDefault(r => !ids.Contains(r.Id))
            : all.Skip(last + 1).FirstOrDefault(r => !ids.Contains(r.Id));
        if (target == null) return;
        Edit(p => p.MoveCues(ids, target.Id, delta > 0), label: "换顺序");
        FocusSelected();
    }

    private void FocusSelected()
    {
        if (CueGrid.SelectedItem is not CueRow row) return;
        CueGrid.ScrollIntoView(row);
        // The current cell avoids _handleColumn where another column exists.
        var col = CueGrid.Columns.FirstOrDefault(c => c != _handleColumn) ?? CueGrid.Columns.FirstOrDefault();
        if (col != null) CueGrid.CurrentCell = new DataGridCellInfo(row, col);
        CueGrid.Focus();
    }

    private void CueGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // While typing in a TextBox, Delete and Alt+arrows keep their usual text-box meaning.
        if (Keyboard.FocusedElement is TextBox) return;
        // While Alt is held, WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var moving = Keyboard.Modifiers == ModifierKeys.Alt && (key == Key.Up || key == Key.Down);
        if (moving)
        {
            // Marking the event handled keeps the grid from also running its own arrow-key
            // navigation.
            e.Handled = true;
            MoveSelection(key == Key.Up ? -1 : 1);
        }
        // Delete 删选中（和右键的「删除…」同一条路）
        else if (Keyboard.Modifiers == ModifierKeys.None && key == Key.Delete
                 && CueGrid.SelectedItems.Count > 0)
        {
            e.Handled = true;
            DeleteCue_Click(sender, e);
        }
    }

    private void CueGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        var src = e.OriginalSource as DependencyObject;
        // 列头上的右键不出菜单
        if (FindParent<DataGridColumnHeader>(src) != null || Selected is not { } sel) { e.Handled = true; return; }
        // Right-clicking a row outside the selection selects only that row; right-clicking inside
        // a multi-row selection keeps it.
        if (FindParent<DataGridRow>(src) is { Item: CueRow hit } && !CueGrid.SelectedItems.Contains(hit))
        {
            CueGrid.SelectedItems.Clear();
            CueGrid.SelectedItem = hit;
        }
        var rows = SelectedRows;
        if (rows.Count == 0) { e.Handled = true; return; }
        var writable = !CueGrid.IsReadOnly;
        var menu = CueGrid.ContextMenu;
        // The menu is rebuilt on every opening from the current selection and project.
        menu.Items.Clear();

        void AddItem(string header, Action run, bool enabled = true, string key = null)
        {
            var mi = new MenuItem { Header = header, IsEnabled = enabled };
            if (key != null) mi.InputGestureText = key;
            // Each entry saves any unfinished cell edit before running its action.
            mi.Click += (_, _) => { CommitPendingEdits(); run(); };
            menu.Items.Add(mi);
        }

        var g = rows.Count > 1;
        AddItem(g ? $"推进 {rows.Count} 条" : "推进一步", () => Advance_Click(null, null), writable);
        var menuTo = new MenuItem { Header = g ? $"把 {rows.Count} 条改到" : "改到", IsEnabled = writable };
        // A stage gets a check mark only when every selected row is in that same stage.
        var rowsIndex = rows.Select(r => r.StageIndex).Distinct().ToList();
        for (var i = 0; i < sel.Vocabulary.Stages.Count; i++)
        {
            // The loop index is copied so each click handler keeps its own stage number.
            var index = i;
            var mi = new MenuItem
            {
                Header = sel.Vocabulary.Title(i),
                IsCheckable = true,
                IsChecked = rowsIndex.Count == 1 && rowsIndex[0] == i,
            };
            mi.Click += (_, _) => SetSelectedStage(index);
            menuTo.Items.Add(mi);
        }
        menu.Items.Add(menuTo);
        menu.Items.Add(new Separator());

        if (!g && sel.IsInSchedule(this.TypeOf(sel)))
        {
            var cue = sel.Items.FirstOrDefault(c => c.Id == rows[0].Id);
            var name = _columns?.Title("schedule") ?? "日期";
            AddItem(name + " " + (cue?.ScheduleText is { Length: > 0 } s ? s : "未设置") + "…", EditSchedule, writable);
        }
        if (!g) AddItem(rows[0].Note.Length == 0 ? "添加备注…" : "编辑备注…", () => EditNote(rows[0].Id), writable);
        // Version history is offered only for a single row of a non-course project, and it stays
        // enabled even when the grid is read-only.
        if (!g && sel.Course is null) AddItem($"版本记录 · v{rows[0].Version}…", ShowVersions, enabled: true);
        if (CanReorder(sel))
        {
            menu.Items.Add(new Separator());
            AddItem("往上挪", () => MoveSelection(-1), writable, "Alt+↑");
            AddItem("往下挪", () => MoveSelection(1), writable, "Alt+↓");
        }
        menu.Items.Add(new Separator());
        if (sel.Course != null)
        {
            if (!g) AddItem("从这节起结课…", () => EndCourse_Click(null, null), writable);
            AddItem(g ? $"删除 {rows.Count} 节课…" : "删除这节课…", () => DeleteCue_Click(null, null), writable, "Delete");
            // Course projects return here, so they get the lesson wording and never the generic
            // delete entry below.
            return;
        }
        AddItem(g ? $"删除 {rows.Count} 条…" : sel.Vocabulary.Phrase("删除这条", "") + "…", () => DeleteCue_Click(null, null), writable, "Delete");
    }

    private void EditNote(Guid cueId)
    {
        CommitPendingEdits();
        if (Selected?.Items.FirstOrDefault(c => c.Id == cueId) is not { } cue) return;
        // Unlike RowName, a whitespace-only title is used as it is, with no fallback to the
        // number.
        var title = cue.Title.Length > 0 ? cue.Title : cue.Number;
        // A null result means the dialog was cancelled.
        if (InputDialog.Ask(this, "「" + title + "」的备注", "备注", cue.Note, null, null, true) is not { } r) return;
        var text = r.Item1.Trim();
        if (text == cue.Note) return;
        // The item is looked up again by id inside the update, and a trimmed text equal to the
        // stored note is not saved.
        Edit(p => { if (p.Items.FirstOrDefault(c => c.Id == cueId) is { } c) { c.Note = text; p.Touch(); } }, label: "改「" + title + "」的备注");
    }
}
