/*
 * Links a project to a folder on this machine, shows and edits its web links, and handles the
 * schedule, column, archive, trash, account and sync actions of the detail panel. Folder scans are
 * cached in _scans by project id together with the root they read, so a cached scan is used only
 * while that folder is still the linked one. ScanFor serves that cache or hands off to QueueScan,
 * which runs FolderScan.Scan on the pool and uses _scanning and _scanAgain so that one scan runs
 * per project at a time. Its continuation runs on the UI context, stores the result and redraws
 * the folder rows if that project is still selected. Picking a different folder or unlinking drops
 * the project's marks and cached scan before the detail is rebuilt.
 */
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Ralnelia.Core;
using Ralnelia.Core.Account;
using Ralnelia.Core.Model;
using Ralnelia.Core.Sync;

namespace Ralnelia.App;

public partial class MainWindow : Window
{
    /// <summary>This project's folder on this machine, if one has been picked. Never blocks the UI
    /// thread: a network drive can take seconds to answer, so a cold scan runs on the pool and the
    /// rows fill in when it lands.</summary>
    private FolderScan? ScanFor(Guid id, string root)
    {
        // Paths are compared case-insensitively, as on Windows; a scan cached for a previously
        // linked folder counts as a miss.
        if (_scans.TryGetValue(id, out var held) && string.Equals(held.Root, root, StringComparison.OrdinalIgnoreCase))
            return held.Scan;
        // The caller draws the panel without rows for now; the scan's continuation calls
        // RefreshFolder once results exist.
        QueueScan(id, root);
        return null;
    }

    /// <summary>One scan of a folder runs at a time; a switch made while it is running triggers
    /// exactly one more, rather than one per click.</summary>
    private void QueueScan(Guid id, string root)
    {
        // Add returns false when a scan for this id is already in flight, so the request only
        // records that one more is wanted.
        if (!_scanning.Add(id))
        {
            _scanAgain.Add(id);
            return;
        }
        // FromCurrentSynchronizationContext captures the UI context here, so this must be called
        // on the UI thread; the continuation then touches _scans and the flags there without
        // locking.
        Task.Run(() => FolderScan.Scan(root))
            .ContinueWith(task =>
            {
                // Cleared whether the scan succeeded or not, so a failed scan does not block later
                // ones.
                _scanning.Remove(id);
                // A faulted scan caches nothing, so the next ScanFor for this project queues
                // another attempt.
                if (task.IsCompletedSuccessfully)
                {
                    // The root is stored with the result so later lookups can tell whether the
                    // link has moved since.
                    _scans[id] = (root, task.Result);
                    App.Marks.Prune(id, root);
                }
                // This comes after _scanning.Remove; otherwise the Add in the requeued call would
                // fail and only set the rerun flag again, and no scan would ever start. The rerun
                // scans the folder linked now, which a switch may have changed.
                if (_scanAgain.Remove(id) && App.Folders.Get(id) is { } linked)
                    QueueScan(id, linked);
                // A project no longer selected keeps its result cached for when it is shown again.
                if (_selectedId == id)
                    RefreshFolder();
            }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Keys are made relative to the scan root before matching marks. Example: 5 sessions, 1
    /// hidden, 2 of the other 4 marked done gives (4, 2); Done never counts hidden sessions.
    /// </summary>
    private static (int Open, int Done) SessionCounts(Guid id, FolderScan scan)
    {
        var hidden = App.Marks.Hidden(id);
        var done = App.Marks.Done(id);
        var open = scan.Sessions.Where(s => !FolderScan.IsMarked(scan.Relative(s.HideKey), hidden)).ToList();
        return (open.Count, open.Count(s => FolderScan.IsMarked(scan.Relative(s.HideKey), done)));
    }

    private void RefreshFolder()
    {
        if (Selected is { } p)
        {
            // Rows are shown read-only when the repository is read-only or the project is in the
            // trash.
            var canEdit = !App.Repo.IsReadOnly && !p.IsDeleted;
            BuildFiles(p, canEdit);
            UpdateFolderAction(p);
        }
    }

    /// <summary>The newest remaining session, so 打开 starts where the day's filming is.</summary>
    private FolderScan.Session? RecentSession(Guid id)
    {
        // Only reads the cache: with no link, a stale root or no scan yet it returns null and
        // starts nothing.
        var root = App.Folders.Get(id);
        return root != null && _scans.TryGetValue(id, out var held)
            && string.Equals(held.Root, root, StringComparison.OrdinalIgnoreCase)
            ? held.Scan.Openable(App.Marks.Hidden(id), App.Marks.Done(id)).FirstOrDefault()
            : null;
    }

    private FrameworkElement LinkRow(ProjectLink link, bool editable)
    {
        // Layout: link icon, then the title, then the URL in a dimmer face only when it differs
        // from the title.
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(new TextBlock
        {
            Text = "\uE71B", FontFamily = Ui.IconFont, FontSize = 11,
            Foreground = Theme.Text2, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0),
        });
        content.Children.Add(new TextBlock
        {
            Text = link.DisplayTitle, FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 260,
        });
        if (link.DisplayTitle != link.Url)
        {
            content.Children.Add(new TextBlock
            {
                Text = link.Url, FontSize = 11, Foreground = Theme.Text3,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 200,
            });
        }

        var button = new Button
        {
            Content = content, Style = (Style)FindResource("Plain"),
            FontWeight = FontWeights.Normal, HorizontalAlignment = HorizontalAlignment.Left,
            HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(0, 3, 6, 3),
            ToolTip = link.Url,
        };
        // Both the row click and the menu item go through OpenLink, which normalizes the URL
        // first.
        button.Click += (_, _) => OpenLink(link.Url);

        var menu = new ContextMenu();
        var open = new MenuItem { Header = "在浏览器里打开" };
        open.Click += (_, _) => OpenLink(link.Url);
        var copy = new MenuItem { Header = "复制网址" };
        // Clipboard.SetText can throw ExternalException when another process holds the clipboard;
        // the copy is then dropped without a message.
        copy.Click += (_, _) => { try { Clipboard.SetText(link.Url); } catch (System.Runtime.InteropServices.ExternalException) { } };
        menu.Items.Add(open);
        menu.Items.Add(copy);
        // Edit and delete are offered only when the panel is editable.
        if (editable)
        {
            var edit = new MenuItem { Header = "编辑…" };
            edit.Click += (_, _) =>
            {
                // A cancelled dialog returns null and leaves the link unchanged.
                if (LinkDialog.Ask(this, link) is { } answer)
                    Edit(project => project.UpdateLink(link.Id, answer.Url, answer.Title));
            };
            var remove = new MenuItem { Header = "删除" };
            remove.Click += (_, _) => Edit(project => project.RemoveLink(link.Id));
            menu.Items.Add(new Separator());
            menu.Items.Add(edit);
            menu.Items.Add(remove);
        }
        button.ContextMenu = menu;
        return button;
    }

    private void OpenLink(string url)
    {
        // A URL that Normalize rejects is ignored without any message.
        if (ProjectLink.Normalize(url) is { } target)
            try
            {
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // No handler for the scheme: say so rather than crash.
                MessageBox.Show(this, "打不开这个链接", "Ralnelia", MessageBoxButton.OK, MessageBoxImage.None);
            }
    }

    /// <summary>Dragging a URL in from a browser adds a link; everything else is refused so a
    /// dragged file is not silently swallowed.</summary>
    private static string? DroppedUrl(IDataObject data)
    {
        // Formats are tried in this order and the first one that yields a URL wins; the browser's
        // UniformResourceLocatorW arrives as a MemoryStream of UTF-16 padded with NULs.
        foreach (var format in new[] { "UniformResourceLocatorW", DataFormats.UnicodeText, DataFormats.Text })
        {
            if (!data.GetDataPresent(format)) continue;
            var raw = data.GetData(format) switch
            {
                string text => text,
                System.IO.MemoryStream bytes => Encoding.Unicode.GetString(bytes.ToArray()).TrimEnd('\0'),
                _ => null,
            };
            // Only the first non-empty line is used, and it must contain "://" before Normalize is
            // tried, so ordinary dragged text is refused.
            var candidate = raw?.Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim();
            if (candidate != null && candidate.Contains("://", StringComparison.Ordinal)
                && ProjectLink.Normalize(candidate) is { } url)
                return url;
        }
        return null;
    }

    private void Detail_DragOver(object sender, DragEventArgs e)
    {
        // Drags over a text box are left to it, so text can still be dropped into fields.
        if (e.OriginalSource is DependencyObject original && FindParent<TextBox>(original) != null)
            return;
        // Showing None here gives the no-drop cursor for read-only panels and for data without a
        // URL.
        e.Effects = CueGrid.IsReadOnly || DroppedUrl(e.Data) == null ? DragDropEffects.None : DragDropEffects.Copy;
        e.Handled = true;
    }

    private void Detail_Drop(object sender, DragEventArgs e)
    {
        if (e.OriginalSource is DependencyObject original && FindParent<TextBox>(original) != null)
            return;
        if (CueGrid.IsReadOnly || DroppedUrl(e.Data) is not { } url) return;

        // The link is added through Edit like any other change to the project.
        Edit(project => project.AddLinkIfNew(url));
        e.Handled = true;
    }

    /// <summary>The detail panel's content depends on both the mode and the folder, so it is rebuilt
    /// from the db on anything that changes either.</summary>
    private void ShowLocalFolder(Project p) { ReloadDetail(); }

    private void PickFolder_Click(object sender, RoutedEventArgs e)
    {
        // Pending grid edits are committed before the modal dialog opens.
        CommitPendingEdits();
        if (Selected is not { } p) return;

        var dialog = new OpenFolderDialog
        {
            Title = $"选择「{p.Name}」在这台电脑上的文件夹",
            InitialDirectory = App.Folders.Get(p.Id) is { } current && Directory.Exists(current)
                ? current : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        // ShowDialog returns bool?; both false and null mean cancelled.
        if (dialog.ShowDialog(this) != true) return;

        // Marks and the cached scan are dropped only when the folder really changes; re-picking
        // the same one, even with different case, keeps them.
        if (!string.Equals(App.Folders.Get(p.Id), dialog.FolderName, StringComparison.OrdinalIgnoreCase))
        {
            App.Marks.Clear(p.Id);
            _scans.Remove(p.Id);
        }
        App.Folders.Set(p.Id, dialog.FolderName);
        ShowLocalFolder(p);
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        // ArgumentList passes the root as a single argument, so paths with spaces need no quoting.
        if (Selected is { } p && App.Folders.Get(p.Id) is { } root && Directory.Exists(root))
            Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { root } });
    }

    private void UnlinkFolder_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } p) return;
        // Link, marks, cached scan and _tree are all dropped before the detail is rebuilt without
        // a folder.
        App.Folders.Remove(p.Id);
        App.Marks.Clear(p.Id);
        _scans.Remove(p.Id);
        _tree = null;
        ShowLocalFolder(p);
    }

    private void Schedule_Click(object s, RoutedEventArgs e) => EditSchedule();

    private void CueGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only a double-click on a row whose current column is bound to Version opens the version
        // list.
        if (FindParent<DataGridRow>(e.OriginalSource as DependencyObject) == null
            || CueGrid.CurrentColumn is not DataGridTextColumn { Binding: Binding { Path.Path: "Version" } })
            return;
        ShowVersions();
    }

    private void ScheduleCell_Click(object sender, MouseButtonEventArgs e)
    {
        // Clicks with Ctrl or Shift are left to the grid so multi-selection still works.
        if (Keyboard.Modifiers != ModifierKeys.None || sender is not DataGridCell { DataContext: CueRow row } || CueGrid.IsReadOnly)
            return;
        // Marked handled so the grid does not process the click itself.
        e.Handled = true;
        // A double-click selects the row first, and the dialog must open on the clicked row
        // regardless: a multi-select left over from before would send it to the wrong cue or make
        // it vanish entirely, and say nothing.
        CueGrid.SelectedItems.Clear();
        CueGrid.SelectedItem = row;
        // After the selection has been set, so the dialog reads the row that was clicked.
        Dispatcher.BeginInvoke(EditSchedule, DispatcherPriority.Input);
    }

    private void EditSchedule()
    {
        if (CueGrid.IsReadOnly || SelectedCueId is not { } cueId || Selected is not { } p) return;
        // The dialog edits a clone; the project changes only through Edit after the dialog returns
        // with Changed set.
        var cue = p.Items.First(c => c.Id == cueId).Clone();
        var schedule = new ScheduleWindow(cue, cue.Title, new CueColumns(p, TypeOf(p)).Title("schedule"))
        { Owner = this };
        if (schedule.ShowDialog() != true || !schedule.Changed) return;

        // The three schedule fields are copied by cue id into the project instance that Edit
        // passes in, and the label names the cue by title, or by number when the title is empty.
        Edit(project =>
        {
            var c = project.Items.First(x => x.Id == cueId);
            c.ScheduleStart = cue.ScheduleStart;
            c.ScheduleEnd = cue.ScheduleEnd;
            c.ScheduleTimed = cue.ScheduleTimed;
            project.Touch();
        }, label: $"给「{(cue.Title.Length > 0 ? cue.Title : cue.Number)}」排日期");

        // Re-read from the db the edit just wrote: moving one session of a recurring 课 is a
        // different kind of change, and it belongs in its own undo step.
        var saved = App.Repo.Get(p.Id);
        if (saved is not { } current) return;
        var location = current.Items.FirstOrDefault(c => c.Id == cueId);
        // The weekly question is asked only for a timed cue that CourseRules treats as a course
        // lesson.
        if (location is not { ScheduleTimed: true } || !CourseRules.IsCourseLesson(current, location))
            return;
        if (MessageBox.Show(this,
                "以后每周都改成这个时间吗？\n\n" +
                "选「是」：从这节起每周都按新时间上，之前的课不变。\n选「否」：只改这一节。",
                "改上课时间", MessageBoxButton.YesNo, MessageBoxImage.None) != MessageBoxResult.Yes)
            return;
        Edit(project => CourseRules.SplitSlot(project, cueId, null), label: "改上课时间");
    }

    private void Columns_Click(object sender, RoutedEventArgs e)
    {
        // Needs a selected project and a built column set; otherwise the button does nothing.
        if (Selected is not { } p || _columns is not { } columns) return;
        var menu = new ContextMenu { PlacementTarget = sender as UIElement ?? CueGrid, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        var schedulable = p.IsInSchedule(TypeOf(p));
        // "schedule" is listed only when the project's type is scheduled, and "done" is titled
        // with 日期 appended.
        foreach (var key in new[] { "schedule", "duration", "person", "place", "number", "version", "note", "done" })
        {
            if (key == "schedule" && !schedulable) continue;
            var title = key == "done" ? columns.Title("done") + "日期" : columns.Title(key);
            var item = new MenuItem { Header = title, IsCheckable = true, IsChecked = p.Vocabulary.ShownColumns.Contains(key) };
            item.Click += (_, _) => ToggleColumnItem(item, key, title);
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        // Fee and paid share one toggle; its check state follows "fee" alone.
        var money = new MenuItem { Header = $"{p.Vocabulary.FeeLabel}和{p.Vocabulary.PaidLabel}",
            IsCheckable = true, IsChecked = p.Vocabulary.ShownColumns.Contains("fee") };
        money.Click += ToggleFeeColumns_Click;
        menu.Items.Add(money);
        menu.Items.Add(new Separator());

        // Each custom column gets a submenu for showing, renaming and deleting it.
        foreach (var custom in p.CustomColumns)
        {
            var actions = new MenuItem { Header = $"{custom.Name}（{KindName(custom.Kind)}）" };
            var shown = new MenuItem { Header = "显示", IsCheckable = true, IsChecked = p.Vocabulary.ShownColumns.Contains(custom.Key) };
            shown.Click += (_, _) => ToggleCustomColumnItem(custom);
            var rename = new MenuItem { Header = "改名…" };
            rename.Click += (_, _) => RenameCustomColumnItem(custom);
            var remove = new MenuItem { Header = "删除这一列…" };
            remove.Click += (_, _) => DeleteCustomColumnItem(custom);
            actions.Items.Add(shown);
            actions.Items.Add(rename);
            actions.Items.Add(remove);
            menu.Items.Add(actions);
        }

        var add = new MenuItem { Header = "＋ 加一列…" };
        add.Click += AddColumn_Click;
        menu.Items.Add(add);

        var rename2 = new MenuItem { Header = "改常用列的名字" };
        // The rename list includes "fee" and leaves out "done", unlike the toggle list above.
        foreach (var key in new[] { "schedule", "person", "fee", "duration", "place", "number", "version", "note" })
        {
            var item = new MenuItem { Header = columns.Title(key) + "…" };
            item.Click += (_, _) => RenameColumnItem(columns, key);
            rename2.Items.Add(item);
        }
        menu.Items.Add(rename2);
        menu.IsOpen = true;
    }

    /// <summary>
    /// Any unrecognized kind is shown as text.
    /// </summary>
    private static string KindName(string kind) => kind switch
    { "number" => "数字", "date" => "日期", "check" => "勾选", _ => "文字" };

    private void Archive_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } p) return;

        // The one button toggles between archiving and unarchiving.
        if (p.IsArchived)
            Unarchive([p.Id]);
        else
            ArchiveProjects([p.Id]);
    }

    private void Trash_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedId is { } id) DeleteProjects([id]);
    }

    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedId is not { } id) return;

        // Both the list and the detail are reloaded so the restored project leaves the trash view.
        App.Repo.RestoreFromTrash([id]);
        ReloadList();
        ReloadDetail();
    }

    private void Purge_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } p) return;

        var result = MessageBox.Show(this, $"永久删除「{p.Name}」？其他设备上也会删掉，不能恢复。",
            "Ralnelia", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
        // Closing the box counts as cancel and deletes nothing.
        if (result != MessageBoxResult.OK) return;

        App.Repo.DeletePermanently(new HashSet<Guid> { p.Id });
        // The selection is cleared first so the detail reload does not look up the deleted
        // project.
        _selectedId = null;
        ReloadList();
        ReloadDetail();
    }

    private void UpdateAccount()
    {
        _sidebar.SetAccount(App.Account.Session is { } s ? $"👤 {s.Username}" : "登录或注册");
    }

    private void UpdateSyncStatus()
    {
        var summary = App.Sync.Summary;
        // The tone is reduced to a flag: true only for SummaryTone.Normal.
        _sidebar.SetSync(summary.Text, summary.Tone == SummaryTone.Normal, summary.CanRetry, App.Sync.FailureMessage);
    }

    internal async void SyncStatus_Click(object sender, RoutedEventArgs e)
    {
        // When signed out the click does nothing; errors of the sync show through UpdateSyncStatus
        // rather than here.
        if (App.Account.IsSignedIn)
            await App.Sync.SyncAsync();
    }

    internal void Account_Click(object sender, RoutedEventArgs e)
    {
        // A sender tagged "settings" opens the general settings; any other sender opens the window
        // on its account page.
        var settings = sender is FrameworkElement { Tag: "settings" };
        var window = settings ? new SettingsWindow() : new SettingsWindow("account");
        window.Owner = this;
        window.ShowDialog();
    }
}
