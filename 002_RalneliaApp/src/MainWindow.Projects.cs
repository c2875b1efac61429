/*
 * Project actions in the main window: creating projects, sizing the browse list and detail drawer,
 * the multi-select panel, toasts, undo and redo, the row context menu, and the commands that mark
 * done, archive, restore, star and delete. Most commands first commit pending edits, then collect
 * the affected projects from App.Repo by id. They wrap the changes in one App.Repo.UndoGroup, show
 * a toast, and reload the list and detail. Folder moves on the same drive happen at once, while
 * cross-drive moves go through MoveFoldersInBackground, which reports back on the dispatcher. The
 * members share _selection, _nav, _detailExpanded, _toastUndo and _toastTimer.
 */
using System.Windows.Media;
using System.IO;
using System.Windows;
using Ralnelia.Core.Model;
using System.Runtime.InteropServices;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace Ralnelia.App;

public partial class MainWindow
{
    /// <summary>
    /// Points navigation at the feature, opens the new-project dialog and then shows the result. A
    /// habit opens its feature page and anything else is revealed by id. A cancelled dialog, or one
    /// with no CreatedId, only reloads the list.
    /// </summary>
    internal void NewProjectIn(string? feature)
    {
        CommitPendingEdits();
        // A null feature keeps the current page, and a type page already inside the same feature
        // is kept, so the new project lands in that folder.
        if (feature != null && (_nav.Kind != "type" || _nav.Feature != feature))
            _nav = NavItem.ForFeature(feature);
        // The dialog gets a preset feature only when the current page is a feature or type page;
        // the type id is passed as it is.
        var project = new NewProjectWindow(
                _nav.Kind is "feature" or "type" ? _nav.Feature : null,
                _nav.TypeId)
            { Owner = this };
        // The property pattern both rejects a null CreatedId and binds the value to id.
        if (project.ShowDialog() != true || project.CreatedId is not { } id)
        {
            ReloadList();
            return;
        }

        if (project.CreatedFeature == "habit")
        {
            Navigate(NavItem.ForFeature("habit"));
        }
        else
            Reveal(id);
    }

    /// <summary>在某个文件夹里新建：先走到那个文件夹，新项目就落在它里面。</summary>
    internal void NewProjectIn(string feature, Guid typeId)
    {
        // An unknown typeId leaves _nav unchanged, so the call below falls back to the current
        // page for that feature.
        if (App.Repo.Types.FirstOrDefault(t => t.Id == typeId) is { } folder)
            _nav = NavItem.Folder(folder);
        NewProjectIn(feature);
    }

    /// <summary>
    /// Only a feature page passes its feature; every other page passes null, which keeps _nav as it
    /// is.
    /// </summary>
    void NewProject_Click(object sender, RoutedEventArgs e) =>
        NewProjectIn(_nav.Kind == "feature" ? _nav.Feature : null);

    /// <summary>
    /// Run after the selection changes. Detail shows whenever Selected resolves. The multi panel is
    /// rebuilt only for two or more ids. Widths are recomputed because HasDrawer may have flipped.
    /// </summary>
    void UpdateDrawer()
    {
        var p = Selected;
        var multi = _selection.Count > 1;
        Detail.Visibility = p is null ? Visibility.Collapsed : Visibility.Visible;
        MultiPanel.Visibility = multi ? Visibility.Visible : Visibility.Collapsed;
        if (multi)
            BuildMultiPanel();
        UpdateLayoutWidths();
    }

    /// <summary>
    /// One selected id counts only if it still resolves to a project; any two or more ids always
    /// open the drawer.
    /// </summary>
    bool HasDrawer => _selection.Count > 1 || (_selection.Count == 1 && Selected is not null);

    /// <summary>The narrow-window cascade. Widen to get everything
    /// side by side; the sidebar goes first (72px), then an open drawer
    /// covers the browse list.</summary>
    void UpdateLayoutWidths()
    {
        var width = RootGrid.ActualWidth;
        // ActualWidth is 0 before the first layout pass, and the arithmetic below would give
        // nonsense widths.
        if (width <= 0)
            return;
        // A null preference means automatic: below 1000 pixels wide the sidebar collapses.
        var narrow = ViewPrefs.SidebarCollapsed ?? width < 1000d;
        _sidebar!.Collapsed = narrow;
        var sidebar = narrow ? SidebarView.CompactWidth : SidebarView.ExpandedWidth;
        SidebarColumn.Width = new GridLength(sidebar);

        var drawerMode = HasDrawer;
        // The least width the browse list needs before the drawer starts to cover it: 380 on
        // today, 420 on the schedule feature, 300 elsewhere.
        var browseMin = _nav.Kind == "today" ? 380
            : _nav is { Kind: "feature", Feature: "schedule" } ? 420
            : 300;
        // The 1 pixel is the divider column between the list and the drawer.
        var available = width - sidebar - 1;
        // Docking happens when the list and a 440-pixel drawer can't both fit. With available 700
        // and browseMin 300, 700 < 741 docks, while 900 does not.
        var dock = drawerMode && available < browseMin + 1 + 440;
        // && binds before ||, so the drawer fills the window when docked or when the user expanded
        // it with a drawer open.
        var expanded = drawerMode && _detailExpanded || dock;
        // The drawer gets what the list leaves, clamped to 440..600. With available 900 and
        // browseMin 300, that is max(599, 440) = 599, capped at 600.
        var drawer = Math.Min(Math.Max(available - browseMin - 1, 440), 600);
        ContentArea.Visibility = expanded ? Visibility.Collapsed : Visibility.Visible;
        ContentColumn.Width = expanded ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        DrawerLineColumn.Width = new GridLength(drawerMode && !expanded ? 1 : 0);
        DrawerColumn.Width = !drawerMode ? new GridLength(0)
            : expanded ? new GridLength(1, GridUnitType.Star)
            : new GridLength(drawer);
        DrawerHost.Visibility = drawerMode ? Visibility.Visible : Visibility.Collapsed;

        BackButton.Visibility = dock ? Visibility.Visible : Visibility.Collapsed;
        // The content is rebuilt on every call so the label follows the current page title.
        BackButton.Content = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Children =
            {
                new TextBlock { Text = "\uE76B", FontFamily = Ui.IconFont, FontSize = 10, Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { Text = SidebarView.NavTitle(_nav), VerticalAlignment = VerticalAlignment.Center },
            },
        };
        // When docked, Back is the only way out, so expand and close are hidden.
        ExpandButton.Visibility = CloseDrawerButton.Visibility = dock ? Visibility.Collapsed : Visibility.Visible;
        ExpandButton.Content = _detailExpanded ? "\uE73F" : "\uE740";
        ExpandButton.ToolTip = _detailExpanded ? "收起" : "展开，表格看得更全";
        AutomationProperties.SetName(ExpandButton, _detailExpanded ? "收起详情" : "展开详情");
    }

    /// <summary>
    /// Empties the selection, which removes the drawer, and refreshes both views; the clear link in
    /// the multi panel reuses it.
    /// </summary>
    void CloseDrawer_Click(object sender, RoutedEventArgs e)
    {
        CommitPendingEdits();
        SetSelection([]);
        ReloadList();
        ReloadDetail();
    }

    void Expand_Click(object sender, RoutedEventArgs e)
    {
        // The flag only matters while a drawer is open; see the expanded calculation above.
        _detailExpanded = !_detailExpanded;
        UpdateLayoutWidths();
    }

    /// <summary>The drawer's multi-select arrangement: a stack of up to three
    /// cassettes, the count, the action bar and a link that clears the selection.</summary>
    void BuildMultiPanel()
    {
        // The panel is rebuilt from scratch on each UpdateDrawer, so old cassettes and buttons are
        // dropped first.
        MultiPanel.Children.Clear();
        var types = App.Repo.Types;
        var projects = App.Repo.Projects.Where(p => _selection.Contains(p.Id)).ToList();
        // Both buttons act on this set, captured when the panel is built. Archived projects are
        // left out, and an all-archived selection disables them.
        var archivable = projects.Where(p => !p.IsArchived).Select(p => p.Id).ToHashSet();
        var stack = new Grid { Height = 200, Margin = new Thickness(0, 0, 0, 24) };
        // At most three projects are drawn as a fanned stack; the count below still covers all of
        // them.
        var sample = projects.Take(3).ToList();
        for (var i = 0; i < sample.Count; i++)
        {
            var p = sample[i];
            var type = TypeOf(p, types);
            var box = new CassetteTape(ShelfTile.Info(new TodayProject(p, p.Feature(type), type), DateTime.Now))
            {
                Width = 230,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                RenderTransformOrigin = new(0.5, 0.5),
            };
            var rotation = (i - 1) * 5; // -5, 0, 5
            box.RenderTransform = new TransformGroup
            {
                Children =
                {
                    new RotateTransform(rotation),
                    new TranslateTransform(0, (i - 1) * 14),
                },
            };
            stack.Children.Add(box);
        }
        MultiPanel.Children.Add(stack);
        MultiPanel.Children.Add(new TextBlock
        {
            Text = $"已选择 {projects.Count} 个项目",
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        });

        var actions = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 16, 0, 0),
        };
        var markDone = new Button { Content = "标记为完成", Margin = new Thickness(0, 0, 8, 0), IsEnabled = archivable.Count > 0 };
        markDone.Click += (_, _) => MarkDone(archivable);
        var archive = new Button { Content = "归档…", IsEnabled = archivable.Count > 0 };
        // The accent style is applied only when the resource exists; otherwise the default button
        // look stays.
        if (TryFindResource("AccentButtonStyle") is Style accent)
            archive.Style = accent;
        archive.Click += (_, _) => ArchiveProjects(archivable);
        actions.Children.Add(markDone);
        actions.Children.Add(archive);
        MultiPanel.Children.Add(actions);
        var clear = SidebarView.Plain(new TextBlock { Text = "取消选择", FontSize = 12, Foreground = Theme.Text3 }, "");
        clear.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        clear.Margin = new Thickness(0, 12, 0, 0);
        // Clearing through the close handler commits edits and reloads, exactly like the drawer's
        // close button.
        clear.Click += (_, _) => CloseDrawer_Click(clear, new());
        MultiPanel.Children.Add(clear);
    }

    internal void ShowUndoToast(string message) => ShowToast(message, undo: true);

    /// <summary>
    /// The bool overload clears _toastUndo, so the callback has to be stored after calling it.
    /// </summary>
    internal void ShowToast(string message, Action undo)
    {
        ShowToast(message, undo: true);
        _toastUndo = undo;
        ToastUndo.Visibility = Visibility.Visible;
    }

    internal void ShowToast(string message, bool undo = false)
    {
        _toastUndo = null;
        ToastText.Text = message;
        // In a read-only repository the undo button is hidden even when asked for.
        ToastUndo.Visibility = undo && !App.Repo.IsReadOnly ? Visibility.Visible : Visibility.Collapsed;
        Toast.Visibility = Visibility.Visible;
        _toastTimer.Stop();
        // Toasts with undo stay 5 seconds and plain ones 2.5; restarting the timer resets the
        // countdown for a replaced message.
        _toastTimer.Interval = TimeSpan.FromSeconds(undo ? 5 : 2.5);
        _toastTimer.Start();
    }

    void HideToast()
    {
        _toastTimer.Stop();
        Toast.Visibility = Visibility.Collapsed;
    }

    /// <summary>Steps the repository's history back or forward and says what changed.</summary>
    void UndoOrRedo(bool undo)
    {
        // Pending edits are committed first, so they become part of the history before it moves.
        CommitPendingEdits();
        if (App.Repo.IsReadOnly)
            return;
        var label = undo ? App.Repo.Undo() : App.Repo.Redo();
        // A null label means there was nothing to undo or redo, so the view is left as it is.
        if (label == null)
            return;
        // Forget the column layout so the list lays itself out again.
        _columnLayout = null;
        ReloadList();
        ReloadDetail();
        ShowToast((undo ? "已撤销：" : "已重做：") + label);
    }

    /// <summary>A right-click acts on the whole selection if the clicked row is
    /// part of it (so it matches what the drawer shows), otherwise just on it.</summary>
    HashSet<Guid> Targets(Project p) => _selection.Contains(p.Id) ? [.. _selection] : [p.Id];

    /// <summary>A context menu for a project row: mark complete, archive,
    /// star, delete. Built on open so it can follow the selection at that moment.</summary>
    internal ContextMenu ProjectMenu(Project p)
    {
        // The items are rebuilt on every Opened, so they reflect the selection and project state
        // at the moment of the right-click.
        var menu = new ContextMenu();
        menu.Opened += (_, _) =>
        {
            var ids = Targets(p);
            var all = App.Repo.Projects.Where(x => ids.Contains(x.Id)).ToList();
            // "active" is what can still be marked done; "live" is everything not archived.
            var active = all.Where(x => x.Status != "done" && !x.IsArchived).ToList();
            var live = all.Where(x => !x.IsArchived).ToList();
            // Starred only when every live target is focused, so a mixed set offers adding the
            // star to all.
            var starred = live.Count > 0 && live.All(x => x.IsFocused);

            void Add(string text, string glyph, Action run)
            {
                var item = new MenuItem
                {
                    Header = new StackPanel
                    {
                        Orientation = System.Windows.Controls.Orientation.Horizontal,
                        Children =
                        {
                            new TextBlock { Text = glyph, FontFamily = Ui.IconFont, FontSize = 12, Margin = new Thickness(0, 0, 9, 0), VerticalAlignment = VerticalAlignment.Center, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black) },
                            new TextBlock { Text = text },
                        },
                    },
                };
                item.Click += (_, _) => run();
                menu.Items.Add(item);
            }

            // Removes the placeholder item added before the menu is returned, along with any items
            // from a previous opening.
            menu.Items.Clear();
            if (active.Count > 0)
                Add("标记为完成", "\uE8FB", () => MarkDone(ids));
            if (live.Count > 0)
                Add(starred ? "去掉星标" : "加星标", Ui.IconStar, () => SetStarred(ids, !starred));
            // Restore appears only when every target is archived; otherwise archive appears if at
            // least one is live.
            if (all.All(x => x.IsArchived))
                Add("从归档中恢复", "\uE81C", () => Unarchive(ids));
            else if (live.Count > 0)
                Add("归档…", "\uE7B8", () => ArchiveProjects(ids));
            // Folder commands only make sense for a single project whose folder exists on this
            // computer.
            if (all.Count == 1)
            {
                var folder = App.Folders.Get(p.Id);
                if (folder is not null && Directory.Exists(folder))
                {
                    Add("打开文件夹", Ui.IconFolder, () => FileOps.OpenFolder(folder));
                    Add("复制路径", "\uE8C8", () => FileOps.SafeCopy(folder));
                    Add("改个名…", "\uE713", () => RenameFolder(p, folder));
                }
            }
            // The separator is added only when something sits above it; delete is always the last
            // item.
            if (menu.Items.Count > 0)
                menu.Items.Add(new Separator());
            Add(all.Count == 1 ? "删除" : $"删除 {all.Count} 个", "\uE74D", () => DeleteProjects(ids));
        };
        // Keep something in it; empty menus render as a bare white sliver.
        menu.Items.Add(new MenuItem());
        return menu;
    }

    /// <summary>给项目在这台电脑上的文件夹改名，关联跟着新名字走。</summary>
    void RenameFolder(Project p, string folder)
    {
        // Trailing separators are trimmed first, otherwise GetFileName of "Alpha\" would be empty
        // rather than "Alpha".
        var old = Path.GetFileName(folder.TrimEnd('\\', '/'));
        // A null answer means the dialog was cancelled; Item1 carries the typed name.
        if (InputDialog.Ask(this, "文件夹改名", "名称", old, null, null, false) is not { } answer)
            return;
        // Rename returns the old path for a blank or unchanged name and null when it failed and
        // has already said why.
        if (FileOps.Rename(folder, answer.Item1) is not { } renamed || renamed == folder)
            return;
        // The link moves to the new path, and the cached folder scan is dropped so the detail
        // rescans it.
        App.Folders.Set(p.Id, renamed);
        _scans.Remove(p.Id);
        ReloadDetail();
    }

    /// <summary>Mark every applicable project complete, as one undo step.</summary>
    void MarkDone(IReadOnlyCollection<Guid> ids)
    {
        CommitPendingEdits();
        // Done and archived projects are skipped, so repeated or mixed selections only touch what
        // changes.
        var list = App.Repo.Projects
            .Where(p => ids.Contains(p.Id) && p.Status != "done" && !p.IsArchived)
            .ToList();
        if (list.Count == 0)
            return;
        // All updates share one undo group, so a single undo reverts the whole batch; the label
        // names the project when there is only one.
        using (App.Repo.UndoGroup(list.Count == 1 ? $"「{list[0].Name}」标记完成" : $"{list.Count} 个项目标记完成"))
        {
            foreach (var p in list)
                App.Repo.Update(p.Id, x => x.SetStatus("done"));
        }
        ShowUndoToast(list.Count == 1 ? $"「{list[0].Name}」已标记完成" : $"{list.Count} 个项目已标记完成");
        ReloadDetail();
    }

    /// <summary>Archive after asking how: mark the projects done and, if chosen,
    /// move their folders and write a summary note into each.</summary>
    internal void ArchiveProjects(IReadOnlyCollection<Guid> ids)
    {
        CommitPendingEdits();
        // Already archived projects are filtered out, and the dialog sees only the rest.
        var list = App.Repo.Projects.Where(p => ids.Contains(p.Id) && !p.IsArchived).ToList();
        if (list.Count == 0)
            return;
        var window = new ArchiveWindow(list) { Owner = this };
        if (window.ShowDialog() != true || window.Result is not { } options)
            return;

        var problems = new List<string>();
        // Cross-drive moves need a copy; do them off the UI thread
        // afterwards. Same-drive moves are instant.
        var moves = new List<(Guid Id, string Old, string New)>();
        // Same-drive moves already done, kept so the toast's undo can move them back.
        var movedHere = new List<(Guid Id, string Old, string New)>();
        // One timestamp, so every project archived in this batch gets the same ArchivedAt.
        var now = DateTime.UtcNow;
        var undoLabel = list.Count == 1 ? $"归档「{list[0].Name}」" : $"归档 {list.Count} 个项目";
        using (App.Repo.UndoGroup(undoLabel))
        {
        foreach (var p in list)
        {
            var folder = App.Folders.Get(p.Id);
            // No folder, or a path that no longer exists, means nothing to move or summarise for
            // this project.
            string? fromHere = folder is not null && Directory.Exists(folder) ? folder : null;
            // The scan runs against the folder before any move.
            var scan = fromHere is not null && options.WriteSummary ? FolderScan.Scan(fromHere) : null;
            if (options.MoveFolders && fromHere is not null)
            {
                // A null destination from the options skips the move, but the project is still
                // archived.
                var destination = ArchiveWindow.DestinationFor(p, options);
                if (destination is not null)
                {
                    try
                    {
                        Directory.CreateDirectory(destination);
                        var newFolder = ArchiveRules.Unique(Path.Combine(destination, Path.GetFileName(fromHere.TrimEnd('\\'))));
                        // Remember where it was before the disk changes, so
                        // restoring can offer to put it back.
                        ViewPrefs.SetArchivedFrom(p.Id, fromHere);
                        // On the same drive the move happens now. fromHere then follows the
                        // folder, so the summary below is written into its new location.
                        if (FileOps.SameDrive(fromHere, destination))
                        {
                            Directory.Move(fromHere, newFolder);
                            App.Folders.Set(p.Id, newFolder);
                            movedHere.Add((p.Id, fromHere, newFolder));
                            fromHere = newFolder;
                        }
                        else
                            moves.Add((p.Id, fromHere, newFolder));
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        problems.Add($"「{p.Name}」移动文件夹失败：{ex.Message}");
                    }
                }
            }
            // The archive itself is recorded even when the folder move failed.
            App.Repo.Update(p.Id, x =>
            {
                if (x.Status != "done")
                    x.SetStatus("done");
                x.ArchivedAt = now;
                x.AddLog("归档");
            });
            if (options.WriteSummary && fromHere is not null)
            {
                // The project is read again so the summary sees the done status and archive log
                // just applied.
                var project = App.Repo.Get(p.Id);
                if (project is not null)
                {
                    try
                    {
                        var path = ArchiveRules.Unique(Path.Combine(fromHere, ArchiveRules.Clean(p.Name + " 归档") + ".md"));
                        File.WriteAllText(path, ArchiveRules.Summary(project, TypeTitle(project), fromHere, scan));
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        problems.Add($"「{p.Name}」写入清单失败：{ex.Message}");
                    }
                }
            }
        }
        }
        // Every requested id is dropped from the selection, including ones that were already
        // archived.
        SetSelection(_selection.Where(id => !ids.Contains(id)));
        ReloadList();
        ReloadDetail();
        if (problems.Count > 0)
            MessageBox.Show(this, "有些文件没处理好\n\n" + string.Join("\n", problems), "归档", MessageBoxButton.OK, MessageBoxImage.Warning);
        // With background moves pending, their completion message replaces the undo toast, so that
        // batch offers no undo.
        if (moves.Count > 0)
            MoveFoldersInBackground(moves, "已移到归档的去处");
        else
            ShowToast(list.Count == 1 ? $"「{list[0].Name}」已归档" : $"{list.Count} 个项目已归档",
                undo: () =>
                {
                    // The undo puts the projects back; the folders need
                    // to go with them or the app would look for missing paths.
                    foreach (var (id, old, @new) in movedHere)
                    {
                        try
                        {
                            // Folders go back before the repository undo, so restored projects
                            // find their old paths.
                            Directory.Move(@new, old);
                            App.Folders.Set(id, old);
                            ViewPrefs.SetArchivedFrom(id, null);
                        }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                        {
                            // Best effort.
                        }
                    }
                    // The archive was one undo group, so one undo restores every project in it.
                    UndoOrRedo(undo: true);
                });
    }

    /// <summary>
    /// Root types and missing types fall back to the feature title for their direction, "work" when
    /// the type is missing.
    /// </summary>
    static string TypeTitle(Project p)
    {
        var type = App.Repo.Types.FirstOrDefault(t => t.Id == p.TypeId);
        return type is null || type.IsRoot ? ProjectType.FeatureTitle(type?.Direction ?? "work") : type.Title;
    }

    /// <summary>Copy-then-delete: each folder is copied to a hidden temporary
    /// folder first, and the original only goes once the copy is in place.</summary>
    void MoveFoldersInBackground(List<(Guid Id, string Old, string New)> moves, string doneMessage)
    {
        // Runs the copies on a worker thread, so the window stays responsive while large folders
        // cross drives.
        ShowToast($"正在复制 {moves.Count} 个文件夹到另一块盘，完成前不要动它们…");
        System.Threading.Tasks.Task.Run(() =>
        {
            var done = new List<(Guid Id, string New)>();
            var failed = new List<string>();
            foreach (var (id, old, dest) in moves)
            {
                // A hidden sibling of the destination. A leftover one from an earlier attempt is
                // deleted first, so the copy starts empty.
                var temp = Path.Combine(Path.GetDirectoryName(dest)!, "." + Path.GetFileName(dest) + ".ralnelia-copying");
                try
                {
                    if (Directory.Exists(temp))
                        Directory.Delete(temp, recursive: true);
                    // Copies into the temporary folder, so a half-finished copy never sits under
                    // the final name.
                    Microsoft.VisualBasic.FileIO.FileSystem.CopyDirectory(old, temp);
                    Directory.Move(temp, dest);
                    // The original is removed only after the copy has been renamed into place, and
                    // from then on the project points at the copy. If the copy or rename throws,
                    // the source is untouched; if the delete throws, the message says what is left.
                    done.Add((id, dest));
                    Directory.Delete(old, recursive: true);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
                {
                    try
                    {
                        if (Directory.Exists(temp))
                            Directory.Delete(temp, recursive: true);
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                    // The message tells whether the copy was already in place, by checking done
                    // for this id.
                    failed.Add(Path.GetFileName(old) + (done.Any(d => d.Id == id) ? "：已移到新位置，原文件夹没删干净：" : "：原文件夹没动：") + ex.Message);
                }
            }
            // Folder paths and the UI are updated back on the dispatcher, and only for folders
            // whose copy is in place. The others keep pointing at their old location.
            Dispatcher.BeginInvoke(() =>
            {
                // Paths change only for copies that reached their destination; failed ones keep
                // the old location.
                foreach (var (id, dest) in done)
                    App.Folders.Set(id, dest);
                ReloadDetail();
                if (failed.Count == 0)
                    ShowToast($"{done.Count} 个文件夹{doneMessage}");
                else
                    MessageBox.Show(this, $"有 {failed.Count} 个文件夹没移完\n\n" + string.Join("\n", failed),
                        "移动文件夹", MessageBoxButton.OK, MessageBoxImage.Warning);
            });
        });
    }

    /// <summary>
    /// Clears ArchivedAt in one undo group, then offers, one project at a time, to move folders
    /// this app archived back where they came from.
    /// </summary>
    void Unarchive(IReadOnlyCollection<Guid> ids)
    {
        var list = App.Repo.Projects.Where(p => ids.Contains(p.Id) && p.IsArchived).ToList();
        if (list.Count == 0)
            return;
        using (App.Repo.UndoGroup(list.Count == 1 ? $"恢复「{list[0].Name}」" : $"恢复 {list.Count} 个项目"))
        {
        foreach (var p in list)
            App.Repo.Update(p.Id, x =>
            {
                x.ArchivedAt = null;
                x.AddLog("从归档中恢复");
            });
        }
        ShowUndoToast(list.Count == 1 ? $"「{list[0].Name}」已恢复" : $"{list.Count} 个项目已恢复");
        ReloadDetail();

        // Only projects that were archived by this app record a source.
        foreach (var p in list)
        {
            // Projects without a linked folder have nothing to put back.
            var from = App.Folders.Get(p.Id);
            if (from is null)
                continue;
            var home = ViewPrefs.ArchivedFrom(p.Id);
            // No recorded source, or a folder already at home, means nothing to do.
            if (home is null || string.Equals(from, home, StringComparison.OrdinalIgnoreCase))
                continue;
            // The archived folder must exist, and home must be free, or the move would clash.
            if (!Directory.Exists(from) || Directory.Exists(home))
                continue;
            var parent = Path.GetDirectoryName(home);
            // Putting it back needs the original parent directory to still exist.
            if (parent is null || !Directory.Exists(parent))
                continue;
            if (MessageBox.Choose(this, $"把「{p.Name}」的文件夹放回原处吗？",
                    $"归档时它被移到了归档目录。放回：{home}", ["放回原处", "留在归档目录"]) != 0)
                continue;
            // The record is cleared once the user chooses to put it back, before the move is
            // tried.
            ViewPrefs.SetArchivedFrom(p.Id, null);
            // The drive is checked against the parent because home itself does not exist yet.
            if (FileOps.SameDrive(from, parent))
            {
                try
                {
                    Directory.Move(from, home);
                    App.Folders.Set(p.Id, home);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // The link still points at the archived folder, since Set only runs after a
                    // successful move.
                    MessageBox.Show(this, "没能放回原处\n\n" + ex.Message, "恢复", MessageBoxButton.OK, MessageBoxImage.None);
                }
            }
            else
            {
                // Cross-drive returns use the same copy-then-delete path as archiving, with their
                // own completion message.
                MoveFoldersInBackground([(p.Id, from, home)], "已放回原处");
            }
        }
        ReloadDetail();
    }

    /// <summary>
    /// Sets or clears the star on every id as one undo step; projects already in the wanted state
    /// are left untouched.
    /// </summary>
    void SetStarred(IReadOnlyCollection<Guid> ids, bool on)
    {
        using (App.Repo.UndoGroup(on ? "加星标" : "去掉星标"))
        {
            foreach (var id in ids)
                App.Repo.Update(id, p =>
                {
                    if (p.IsFocused != on)
                    {
                        p.IsFocused = on;
                        p.Touch();
                    }
                });
        }
        ReloadDetail();
    }

    void DeleteProjects(IReadOnlyCollection<Guid> ids)
    {
        CommitPendingEdits();
        // Any targeted project is deleted, archived or not, after one confirmation.
        var list = App.Repo.Projects.Where(p => ids.Contains(p.Id)).ToList();
        if (list.Count == 0)
            return;
        var message = list.Count == 1 ? $"删除「{list[0].Name}」？" : $"删除 {list.Count} 个项目？";
        if (MessageBox.Show(this, message + "\n\n会移到「最近删除」，30 天内可以恢复。",
                "删除", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            return;
        // Projects go to the trash rather than being removed, and deleted ids leave the selection
        // so the drawer closes for them.
        App.Repo.MoveToTrash(list.Select(p => p.Id));
        _selection.ExceptWith(list.Select(p => p.Id));
        ShowUndoToast(list.Count == 1 ? $"「{list[0].Name}」已移到最近删除" : $"{list.Count} 个项目已移到最近删除");
        ReloadList();
        ReloadDetail();
    }

    /// <summary>
    /// The trash dialog is modal; both views reload after it closes, since it may have restored
    /// projects.
    /// </summary>
    internal void ShowTrash()
    {
        CommitPendingEdits();
        new TrashWindow { Owner = this }.ShowDialog();
        ReloadList();
        ReloadDetail();
    }
}
