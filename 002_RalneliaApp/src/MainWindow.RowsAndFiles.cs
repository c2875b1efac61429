/*
 * Builds the behaviour of the cue table and the files panel in the main window. A left press on
 * the handle column records a start point and row. Moving past the system drag distance starts a
 * blocking drag that carries the chosen cue ids as one comma-joined string. DragOver draws a top
 * or bottom accent border on the hovered row, and Drop turns the ids back into Guids and moves
 * them through Edit. Cell edits are batched by RowChanged into SaveRow, and _editing and
 * _reloadAfterEdit decide when the detail view reloads. BuildFiles rebuilds the folder-and-links
 * panel and keeps the cached folder tree unless the project or root changed.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Ralnelia.Core.Model;

namespace Ralnelia.App;

public partial class MainWindow
{
    // 拖动手柄：拿着手柄把一节或选中的几节拖到别处
    private void CueGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Both fields are reset on every press, so a click outside the handle column cannot reuse
        // drag state left over from an earlier press.
        _dragStart = null;
        _collapseOnUp = null;
        if (_handleColumn == null) return;
        // Only a press on a cell in the handle column whose data is a CueRow starts tracking;
        // every other click falls through to normal DataGrid selection.
        if (FindParent<DataGridCell>(e.OriginalSource as DependencyObject) is not { Column: var column } cell
            || column != _handleColumn || cell.DataContext is not CueRow row) return;
        // Any open cell edit is committed first, so the row text is saved before the rows can be
        // reordered.
        CommitPendingEdits();
        _dragStart = e.GetPosition(CueGrid);
        _dragRow = row;
        // The press is deferred only when it is plain and lands on a row already inside a
        // multi-row selection; a modifier key or a single selection lets the grid handle the press
        // as usual.
        if (CueGrid.SelectedItems.Contains(row) && Keyboard.Modifiers == ModifierKeys.None && CueGrid.SelectedItems.Count > 1)
        {
            _collapseOnUp = row;
            e.Handled = true; // 收缩到这一行须等松开：原地按下不能动选择，否则变成拖多选
        }
    }

    private void CueGrid_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        // Nothing happens unless a handle press recorded a start point and the left button is
        // still down.
        if (_dragStart is not { } start || _dragRow is not { } row || e.LeftButton != MouseButtonState.Pressed) return;
        var delta = e.GetPosition(CueGrid) - start;
        // Dragging begins once either axis reaches the system minimum, so a small jitter inside
        // both limits stays a click.
        if (Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance
            && Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance) return;
        // Clearing the start point stops later move events from starting a second drag, and
        // clearing _collapseOnUp keeps the release after a drag from shrinking the selection.
        _dragStart = null;
        _collapseOnUp = null;
        // A grabbed row that is selected carries the whole selection; an unselected row moves
        // alone, even when other rows are selected.
        var ids = CueGrid.SelectedItems.Contains(row) ? SelectedRows.Select(r => r.Id).ToList() : [row.Id];
        try
        {
            // DoDragDrop does not return until the drop or the cancel, and CueGrid_Drop splits
            // this comma-joined id list back apart.
            DragDrop.DoDragDrop(CueGrid, new DataObject(CueDragFormat, string.Join(",", ids)), DragDropEffects.Move);
        }
        finally
        {
            // The finally block removes the indicator and forgets the row even when the drag is
            // cancelled or throws.
            ClearDropIndicator();
            _dragRow = null;
        }
    }

    private (CueRow row, bool after)? DropTarget(DragEventArgs e)
    {
        // Returns null when the pointer is not over a realized row, for example when it is over
        // the header or the empty space below the rows.
        if (FindParent<DataGridRow>(e.OriginalSource as DependencyObject) is not { Item: CueRow target } targetRow)
            return null;
        // A point in the lower half means "after": for a row 24 high, Y = 15 is greater than 12,
        // so the drop goes after the row.
        return (target, e.GetPosition(targetRow).Y > targetRow.ActualHeight / 2);
    }

    /// <summary>往上找最近的 T（含自己）；找不到回 null。</summary>
    private static T? FindParent<T>(DependencyObject? child) where T : DependencyObject
    {
        // A Run or other text element is not a Visual, so its parent comes from the logical tree.
        while (child != null && child is not T)
            child = child is Visual ? VisualTreeHelper.GetParent(child) : LogicalTreeHelper.GetParent(child);
        // Returns null when the walk reaches the top of the tree without a match.
        return child as T;
    }

    private void CueGrid_DragOver(object sender, DragEventArgs e)
    {
        // Drags without the cue format are left unhandled, so other drop handling still sees them,
        // such as a web address dragged in.
        if (!e.Data.GetDataPresent(CueDragFormat)) return;
        e.Handled = true;
        // The old border is cleared on every DragOver before the new one is drawn, so only one row
        // shows the indicator at a time.
        ClearDropIndicator();
        // ContainerFromItem yields no DataGridRow for an item without a realized container; that
        // case shows the "no drop" effect.
        if (DropTarget(e) is not ({ } target, var after)
            || CueGrid.ItemContainerGenerator.ContainerFromItem(target) is not DataGridRow row)
        {
            e.Effects = DragDropEffects.None;
            return;
        }
        e.Effects = DragDropEffects.Move;
        _dropIndicator = row;
        row.BorderBrush = Theme.Accent;
        // A 2-pixel bottom edge marks a drop after the row, and a top edge marks a drop before it.
        row.BorderThickness = after ? new Thickness(0, 0, 0, 2) : new Thickness(0, 2, 0, 0);
    }

    private void CueGrid_DragLeave(object sender, DragEventArgs e) => ClearDropIndicator();

    private void ClearDropIndicator()
    {
        if (_dropIndicator == null) return;
        // ClearValue brings back whatever the style supplies, not a fixed zero border.
        _dropIndicator.ClearValue(Control.BorderThicknessProperty);
        _dropIndicator.ClearValue(Control.BorderBrushProperty);
        _dropIndicator = null;
    }

    private void CueGrid_Drop(object sender, DragEventArgs e)
    {
        // GetData gives no string when the cue format is missing, so foreign drops are ignored
        // here.
        if (e.Data.GetData(CueDragFormat) is not string payload) return;
        e.Handled = true;
        ClearDropIndicator();
        if (DropTarget(e) is not { } drop) return;
        // The HashSet collapses any repeated id, and its count chooses the undo label, so two or
        // more ids give the "move N items" wording.
        var ids = payload.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(Guid.Parse).ToHashSet();
        Edit(p => p.MoveCues(ids, drop.row.Id, drop.after), reload: true,
            label: ids.Count > 1 ? $"挪 {ids.Count} 条" : "换顺序");
    }

    // ——— 打卡与开课 ———
    private void CheckIn_Click(object sender, RoutedEventArgs e)
        => Edit(p => p.CheckIn(), reload: true, label: "打卡");

    private void CourseSettings_Click(object sender, RoutedEventArgs e)
    {
        CommitPendingEdits();
        if (Selected is not { } project) return;
        // The list and the detail view reload only when the dialog returns true; cancelling leaves
        // everything as it was.
        if (new CourseSettingsWindow(project.Id, "", null) { Owner = this }.ShowDialog() == true)
        {
            _columnLayout = null; // 编号与「节」起点变了，让列重新读标题与宽度
            ReloadList();
            ReloadDetail();
        }
    }

    private void EndCourse_Click(object sender, RoutedEventArgs e)
    {
        // Both a selected project and a selected cue are required before the confirmation is
        // shown.
        if (Selected is not { } project || SelectedCueId is not { } pickedId)
        {
            MessageBox.Show(this, "先在表格里选一节：从那节起结课。", "从这节起结课");
            return;
        }
        // The picked cue's start is shown as a local month and day, with the generic word 这节 when
        // it has no scheduled start.
        var first = project.Items.First(c => c.Id == pickedId).ScheduleStart?.ToLocalTime().ToString("M月d日") ?? "这节";
        if (MessageBox.Show(this,
                $"从 {first} 这节起结课？\n学期结束日改到前一天，之后还没上的课都去掉，上过的不动。",
                "从这节起结课", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
        // EndCourse runs only after OK, inside Edit, so the change gets the undo label and a
        // reload.
        Edit(p => CourseRules.EndCourse(p, pickedId), reload: true, label: "从这节起结课");
    }

    private static string CourseSummary(Project p, CourseSettings c)
    {
        // The parts are joined with " · ": the term or ongoing start, the weekly slots, any break
        // count, done and total, and any amount still owed.
        var bits = new List<string>
        {
            c.IsOngoing ? $"长期课程 · {c.TermStart.ToLocalTime():M.d} 起"
                        : $"学期 {c.TermStart.ToLocalTime():M.d}–{c.TermEnd.ToLocalTime():M.d}（{c.WeekCount} 周）"
        };
        bits.Add(c.Slots.Count > 0
            ? "每" + string.Join("、", c.Slots.Select(s => $"{s.WeekdayName} {s.TimeText}" + (s.SpanText is { } span ? $"（{span}）" : "")))
            : "没有每周时段");
        if (c.Breaks.Count > 0) bits.Add($"停课 {c.Breaks.Count} 段");
        bits.Add($"已上 {p.DoneCount} / {p.TotalCount}");
        // The owed amount appears only when the fee column is shown and the amount is above zero;
        // IsFeeIncoming picks the receive or pay wording.
        if (p.Vocabulary.ShownColumns.Contains("fee") && CourseRules.CourseOwedNow(p) is { } owed && owed > 0)
            bits.Add((p.Vocabulary.IsFeeIncoming ? "待收" : "待付") + " ¥" + CueRow.FormatMoney(owed));
        return string.Join(" · ", bits) + "。课次按设置自动排，改时间、加停课点「课程设置」。";
    }

    // 把改过的行逐条写库；一帧里多行一起改（多选删除、拖动换顺序）就攒到一起再逐条保存
    private void RowChanged(CueRow row)
    {
        // Add returns false for a row already queued, and only the first row added to an empty set
        // schedules a flush. Deleting three rows at once therefore gives one background save pass
        // for all three.
        if (!_dirtyRows.Add(row) || _dirtyRows.Count > 1) return;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
        {
            // The set is copied and cleared before saving, so a RowChanged raised during SaveRow
            // starts a new batch and does not alter the set being looped over.
            var rows = _dirtyRows.ToList();
            _dirtyRows.Clear();
            foreach (var r in rows) SaveRow(r);
        });
    }

    private void CueGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        // Ending the edit clears the flag that the later idle callback and SaveRow both check.
        _editing = false;
        if (e.EditAction == DataGridEditAction.Commit)
            // RoutedUICommand 过管线放重进会让提交落回非编辑态，再提交一次就落定了
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                () => CueGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true));
        // 行重排让表格改选别的行时，排在 PropertyChanged 之后；等编辑彻底落定再刷，别在里面重排
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, () =>
        {
            // && binds tighter than ||, so the reload runs only when no new edit has begun and
            // either a deferred reload was requested or rows are still waiting to be saved.
            if (_editing || !_reloadAfterEdit && _dirtyRows.Count == 0) return;
            _reloadAfterEdit = false;
            ReloadDetail();
        });
    }

    private void SaveRow(CueRow row)
    {
        // Holds the last validation message; when several fields fail, the later check's text
        // replaces the earlier one.
        string? problem = null;
        // The label is evaluated before Edit runs the lambda, so "before" still holds the old
        // stage, and the wording shows a stage move instead of a plain edit.
        Edit(p =>
        {
            var cue = p.Items.FirstOrDefault(c => c.Id == row.Id);
            if (cue == null) return;
            // A blank duration clears it, text that parses replaces it, and text that fails keeps
            // the stored value and records a problem.
            int? duration = cue.Duration;
            if (row.Duration.Trim().Length == 0) duration = null;
            else if (CueTime.Parse(row.Duration) is { } total) duration = total;
            else problem = "时长按 3:24 这样填";
            // When the money text fails to parse, the stored fee stays and only a message is
            // recorded.
            double? fee = cue.Fee;
            if (CueRow.TryParseMoney(row.Fee, out var money)) fee = money;
            else problem = "金额只填数字";
            // The change check must come before the assignments below, or every comparison would
            // come out equal. Number, Person and Place are compared trimmed, while Title and Note
            // are kept exactly as typed.
            bool changed = cue.Number != row.Number.Trim() || cue.Title != row.Title
                || cue.Note != row.Note || cue.Person != row.Person.Trim()
                || cue.Place != row.Place.Trim()
                || cue.Duration != duration || cue.Fee != fee || cue.Paid != row.Paid;
            cue.Number = row.Number.Trim();
            cue.Title = row.Title;
            cue.Note = row.Note;
            cue.Person = row.Person.Trim();
            cue.Place = row.Place.Trim();
            cue.Duration = duration;
            cue.Fee = fee;
            cue.Paid = row.Paid;
            // 自定义列：勾选列存勾，其余存文本；日期填不成就提示
            foreach (var column in p.CustomColumns)
            {
                // Custom values are read through the row's indexer under the key made by CustomKey
                // from the column id.
                var value = row[CueRow.CustomKey(column.Id)];
                // A check column stores true only for a boolean true value; null or any other
                // value counts as unchecked.
                if (column.Kind == "check")
                    changed |= cue.SetCustomBool(column.Id, value is true);
                else
                {
                    // A non-empty date that ParseDay rejects skips SetCustomText, so the stored
                    // value stays as it was.
                    var text = value as string ?? "";
                    if (column.Kind == "date" && text.Trim().Length > 0
                        && Cue.ParseDay(text) == null)
                        problem = "日期按 2026-10-25 这样填"; // 为空或能识别都照常保存
                    else changed |= cue.SetCustomText(column, text);
                }
            }
            // A stage move goes through SetCueStage; otherwise Touch is called only when some
            // field really changed.
            if (p.StageIndex(cue) != row.StageIndex)
                p.SetCueStage(cue.Id, row.StageIndex);
            else if (changed)
                p.Touch();
        }, reload: false, label: Selected?.Items.FirstOrDefault(c => c.Id == row.Id) is { } before
            && Selected.StageIndex(before) != row.StageIndex
            ? $"「{RowName(row)}」改到「{Selected.Vocabulary.Title(row.StageIndex)}」"
            : $"修改「{RowName(row)}」");
        if (problem != null)
        {
            MessageBox.Show(this, problem, "Ralnelia");
            _editing = false; // 提交没跑成编辑落定，要在这里刷
        }
        // During an edit the reload waits for the ContextIdle callback queued in
        // CueGrid_CellEditEnding; otherwise the detail view reloads at once.
        if (_editing) _reloadAfterEdit = true;
        else ReloadDetail();
    }

    private void CueGrid_BeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
        => _editing = true;

    // ——— 文件夹与链接 ———
    private void BuildFiles(Project p, bool editable)
    {
        // A null root means no folder is set, while exists being false means a folder is set but
        // no longer on disk.
        var root = App.Folders.Get(p.Id);
        var exists = root != null && Directory.Exists(root);
        // With neither a folder nor links, the panel is a single button, disabled when the project
        // is not editable.
        if (root == null && p.Links.Count == 0)
        {
            var empty = new Button
            {
                Content = editable ? "添加文件夹或链接" : "没有文件夹和链接",
                Style = (Style)FindResource("Plain"), FontSize = 12,
                FontWeight = System.Windows.FontWeights.Normal, Foreground = Theme.Text3,
                HorizontalAlignment = HorizontalAlignment.Left, IsEnabled = editable,
                ToolTip = "也可以从浏览器把网址拖进来"
            };
            empty.Click += (_, _) => AddFolderLink(empty, root);
            FilesHost.Content = empty;
            return;
        }
        var list = new StackPanel();
        if (root != null)
        {
            // The 8-pixel gap under the folder header appears only when link rows follow it.
            var head = new DockPanel { Margin = new Thickness(0, 0, 0, p.Links.Count > 0 ? 8 : 0) };
            var more = new Button
            {
                Content = Ui.Glyph("\uE712", 11), Style = (Style)FindResource("Plain"),
                Width = 22, Height = 20, Foreground = Theme.Text2, ToolTip = "更多"
            };
            AutomationProperties.SetName(more, "文件夹的更多操作");
            more.Click += (_, _) => MoreMenu(more, root, exists, editable);
            DockPanel.SetDock(more, Dock.Right);
            head.Children.Add(more);
            var open = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            open.Children.Add(new TextBlock
            {
                Text = exists ? "\uE8B7" : "\uE9CE", FontFamily = Ui.IconFont, FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0),
                Foreground = exists ? FolderWindow.Brush(p.ColorHexFor(TypeOf(p))) : Theme.Yellow
            });
            // Trailing separators are trimmed first, so a root like D:\Show\ still yields the name
            // Show.
            var name = Path.GetFileName(root.TrimEnd('\\', '/'));
            var folder = new Button
            {
                Content = exists ? name : $"找不到「{name}」",
                Style = (Style)FindResource("Plain"), FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Left, ToolTip = root,
                IsEnabled = exists
            };
            folder.Click += (_, _) => FileOps.Open(root);
            open.Children.Add(folder);
            // A null scan means results are not ready yet, which shows the "still looking" text.
            var scan = ScanFor(p.Id, root);
            var bits = new List<string>();
            if (!exists) bits.Add("可能被移走或改名了");
            else if (scan != null)
            {
                var (total, done) = SessionCounts(p.Id, scan);
                // With 5 sessions and 2 done this reads "2 / 5"; with none done only the total is
                // shown, and a total of zero adds nothing.
                if (total > 0) bits.Add(done > 0 ? $"{done} / {total} 个工程已做完" : $"{total} 个工程");
                if (scan.LastChange is { } changed) bits.Add(FileOps.Ago(changed) + "改过");
            }
            else bits.Add("正在看里面有什么…");
            open.Children.Add(new TextBlock
            {
                Text = "· " + string.Join(" · ", bits),
                FontSize = 11, Foreground = Theme.Text3,
                Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = "文件夹只记在这台电脑上，不同步"
            });
            head.Children.Add(open);
            list.Children.Add(head);
            if (exists)
            {
                // 只有换了项目或路径才建，别每次刷新都重扫整个文件夹
                if (_tree == null || _tree.ProjectId != p.Id
                    || !StringComparer.OrdinalIgnoreCase.Equals(_tree.Root.TrimEnd('\\'),
                        Path.GetFullPath(root).TrimEnd('\\')))
                {
                    // The handler is attached once per new tree and captures this project's id and
                    // root for rescans.
                    _tree = new FolderTree(this, p.Id, root, editable) { Margin = new Thickness(0, 6, 0, 0) };
                    _tree.FilesChanged += () => QueueScan(p.Id, root);   // 文件动了就重扫：工程和「最近工程」才跟得上
                }
                (_tree.Parent as Panel)?.Children.Remove(_tree);
                // The reused tree has just been pulled out of the previous list, because an
                // element can belong to only one panel. It is then refreshed with the newest scan
                // and the sessions-only view preference.
                _tree.Update(scan, ViewPrefs.FolderOnlySessions, editable);
                list.Children.Add(_tree);
                // Hidden entries are listed in FileOps.NaturalOrder, and the toggle button appears
                // only when there is at least one.
                var hidden = App.Marks.Hidden(p.Id).OrderBy(h => h, FileOps.NaturalOrder).ToList();
                if (hidden.Count > 0)
                {
                    var showHidden = new Button
                    {
                        Content = _showingHidden ? $"收起已隐藏的 {hidden.Count} 项" : $"已隐藏 {hidden.Count} 项 ›",
                        Style = (Style)FindResource("Plain"), FontSize = 11,
                        FontWeight = System.Windows.FontWeights.Normal, Foreground = Theme.Text3,
                        HorizontalAlignment = HorizontalAlignment.Left
                    };
                    // Toggling only flips a view flag and rebuilds the folder part; nothing is
                    // saved.
                    showHidden.Click += ToggleShowingHidden_Click;
                    list.Children.Add(showHidden);
                    // Only the expanded view adds one row per hidden entry, each with its own
                    // unhide button.
                    if (_showingHidden)
                        foreach (var item in hidden)
                        {
                            var row = new DockPanel { Margin = new Thickness(12, 3, 0, 3) };
                            var show = new Button { Content = "取消隐藏", Style = (Style)FindResource("Compact") };
                            // Each button captures its own item and unhides it through Edit, so
                            // the action can be undone like other edits.
                            show.Click += (_, _) =>
                                Edit(_ => App.Marks.SetHidden(p.Id, [item], false), label: "取消隐藏");
                            DockPanel.SetDock(show, Dock.Right);
                            row.Children.Add(show);
                            var mark = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                            mark.Children.Add(new TextBlock { Text = "\uED1A", FontFamily = Ui.IconFont, FontSize = 9, Foreground = Theme.Text3, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
                            mark.Children.Add(new TextBlock { Text = item, FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
                            row.Children.Add(mark);
                            list.Children.Add(row);
                        }
                }
            }
        }
        // Links follow the folder part in the order stored on the project.
        foreach (var link in p.Links)
            list.Children.Add(LinkRow(link, editable));
        if (editable)
        {
            // The button offers a folder as well only when none is set; once a folder exists it
            // adds links only.
            var add = new Button
            {
                Content = root == null ? "添加文件夹或链接…" : "添加链接…",
                Style = (Style)FindResource("Plain"), FontSize = 12,
                FontWeight = System.Windows.FontWeights.Normal, Foreground = Theme.Accent,
                HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0)
            };
            add.Click += (_, _) => AddFolderLink(add, root);
            list.Children.Add(add);
        }
        // The whole panel content is replaced on every call, which is why the cached tree is
        // detached and re-added above.
        FilesHost.Content = new Border { Child = list, Padding = new Thickness(10), CornerRadius = new CornerRadius(9), Background = Theme.Bg2 };
    }
}
