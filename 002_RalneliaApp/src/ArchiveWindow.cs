/*
 * Builds the WPF dialog that confirms archiving a list of projects and collects the options for
 * it: whether to move each project's folder, where it goes, and whether to write a summary. Every
 * checkbox or combo change is written straight to ViewPrefs and then Refresh rebuilds the
 * destination row, the per-project previews and the unfinished-projects notice from the current
 * control state. Confirm checks that a move has somewhere to go before it stores Result and closes
 * the dialog. DestinationFor is static so that code outside the dialog can compute the same target
 * path from an Options value.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Ralnelia.Core.Model;

namespace Ralnelia.App
{
    /// <summary>归档选项。</summary>
    internal sealed class ArchiveWindow : Window
    {
        /// <summary>
        /// Kept as passed in; Refresh and Preview read it for the per-project previews and for the
        /// unfinished count.
        /// </summary>
        private readonly List<Project> _projects;
        private readonly CheckBox _move, _summary;
        private readonly ComboBox _destination;
        private readonly StackPanel _destinationRow, _where, _previews;
        private readonly TextBlock _notice;
        /// <summary>
        /// The folder picked for the Choose destination in this dialog only. It stays null until
        /// the user picks a folder or a recent entry, and Current copies it into Options.Chosen.
        /// </summary>
        private string? _chosen;

        /// <summary>
        /// Means "nothing moved, no summary" until Confirm replaces it after validation. Callers
        /// should trust it only when the dialog returned true.
        /// </summary>
        public Options Result { get; private set; } = new(false, false, default, null);

        public ArchiveWindow(List<Project> projects)
        {
            _projects = projects;
            Title = "归档";
            Width = 500;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            Background = Theme.Bg1;

            _move = new CheckBox { Content = "把工程文件夹移走" };
            _move.IsChecked = ViewPrefs.ArchiveMoveFolders;
            // Preferences are saved on every click, so a change persists even if the dialog is
            // then cancelled.
            _move.Click += (_, _) => { ViewPrefs.ArchiveMoveFolders = _move.IsChecked == true; Refresh(); };

            _summary = new CheckBox { Content = "生成归档清单（Markdown，写在项目文件夹里）", Margin = new Thickness(0, 8, 0, 0) };
            _summary.IsChecked = ViewPrefs.ArchiveWriteSummary;
            _summary.Click += (_, _) => { ViewPrefs.ArchiveWriteSummary = _summary.IsChecked == true; Refresh(); };

            _destination = new ComboBox { Width = 180, HorizontalAlignment = HorizontalAlignment.Left };
            foreach (var d in Enum.GetValues<ArchiveDestination>())
                _destination.Items.Add(ArchiveRules.Title(d));
            // The combo index and the enum value are cast into each other both ways. This holds
            // while the items are added in Enum.GetValues order and the values run 0, 1, 2 and so
            // on.
            _destination.SelectedIndex = (int)ViewPrefs.ArchiveDestination;
            // The handler is attached after the initial SelectedIndex is set. Otherwise Refresh
            // would run before _where, _previews and _notice exist.
            _destination.SelectionChanged += (_, _) => { ViewPrefs.ArchiveDestination = (ArchiveDestination)_destination.SelectedIndex; Refresh(); };

            _destinationRow = new StackPanel { Margin = new Thickness(22, 6, 0, 0) };
            var destinationLine = new StackPanel { Orientation = Orientation.Horizontal };
            destinationLine.Children.Add(new TextBlock { Text = "移到", Width = 42, VerticalAlignment = VerticalAlignment.Center, Foreground = Theme.Text2 });
            destinationLine.Children.Add(_destination);
            _destinationRow.Children.Add(destinationLine);

            _where = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            _destinationRow.Children.Add(_where);

            _previews = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
            _notice = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 12, TextWrapping = TextWrapping.Wrap };

            var root = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };

            var head = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
            var icon = new TextBlock { Text = "\uE7B8", FontFamily = Ui.IconFont, FontSize = 30,
                Foreground = Theme.Accent, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(icon, Dock.Left);
            head.Children.Add(icon);
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = $"归档 {projects.Count} 个项目", FontSize = 15, FontWeight = FontWeights.SemiBold });
            text.Children.Add(new TextBlock { Text = "归档只是把项目从日常列表里移走，放进「已归档」，可以随时恢复。", FontSize = 12, Foreground = Theme.Text2, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
            head.Children.Add(text);
            root.Children.Add(head);

            var list = new StackPanel { Margin = new Thickness(12, 6, 12, 6) };
            foreach (var p in projects)
            {
                var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
                // Any status other than "done" gets the yellow mark. Refresh counts the same
                // condition for the notice.
                if (p.Status != "done")
                {
                    var mark = new TextBlock { Text = "未完成", FontSize = 11, Foreground = Theme.Yellow, VerticalAlignment = VerticalAlignment.Center };
                    DockPanel.SetDock(mark, Dock.Right);
                    row.Children.Add(mark);
                }
                row.Children.Add(new TextBlock { Text = p.Name, TextTrimming = TextTrimming.CharacterEllipsis });
                list.Children.Add(row);
            }
            root.Children.Add(new Border
            {
                Background = Theme.Bg2,
                CornerRadius = new CornerRadius(9),
                Child = new ScrollViewer { Content = list, MaxHeight = 150, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            });

            var options = new StackPanel { Margin = new Thickness(4, 8, 0, 0) };
            options.Children.Add(_move);
            options.Children.Add(_destinationRow);
            options.Children.Add(_summary);
            options.Children.Add(_previews);
            var expander = new Expander
            {
                Header = "更多选项：移走工程文件夹、生成清单",
                Content = options,
                Margin = new Thickness(0, 12, 0, 0),
                IsExpanded = ViewPrefs.ArchiveMoveFolders || ViewPrefs.ArchiveWriteSummary,
            };
            root.Children.Add(expander);

            var foot = new DockPanel { Margin = new Thickness(0, 18, 0, 0) };
            var actions = new StackPanel { Orientation = Orientation.Horizontal };
            var cancel = new Button { Content = "取消", MinWidth = 80, IsCancel = true };
            var ok = new Button { Content = "归档", MinWidth = 96, IsDefault = true, Margin = new Thickness(8, 0, 0, 0) };
            // The accent style is applied only if the resource exists; otherwise the button keeps
            // the default style.
            if (TryFindResource("AccentButtonStyle") is Style accent) ok.Style = accent;
            ok.Click += (_, _) => Confirm();
            actions.Children.Add(cancel);
            actions.Children.Add(ok);
            DockPanel.SetDock(actions, Dock.Right);
            foot.Children.Add(actions);
            foot.Children.Add(_notice);
            root.Children.Add(foot);

            Content = root;
            // The first Refresh has to come after every control it touches has been created.
            Refresh();
        }

        /// <summary>
        /// An index of -1 (no selection) is clamped to 0, so it maps to the enum's first value
        /// instead of an undefined one.
        /// </summary>
        private ArchiveDestination Destination => (ArchiveDestination)Math.Max(_destination.SelectedIndex, 0);

        /// <summary>
        /// Takes a fresh snapshot of the controls each time it is read. Preview and Confirm both
        /// use it.
        /// </summary>
        private Options Current => new(_move.IsChecked == true, _summary.IsChecked == true, Destination, _chosen);

        private void Refresh()
        {
            // The destination choice only matters when folders are moved, so its row is hidden
            // otherwise.
            _destinationRow.Visibility = _move.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

            _where.Children.Clear();
            // Only Directory and Choose add controls here. Any other destination leaves _where
            // empty, and the panel is collapsed below.
            switch (Destination)
            {
                case ArchiveDestination.Directory:
                    _where.Children.Add(PathText(ViewPrefs.ArchiveDirectory ?? "未设置"));
                    _where.Children.Add(SmallButton("选择…", () =>
                    {
                        var picked = PickFolder("设为归档目录", ViewPrefs.ArchiveDirectory);
                        if (picked != null) { ViewPrefs.ArchiveDirectory = picked; Refresh(); }
                    }));
                    break;
                case ArchiveDestination.Choose:
                    _where.Children.Add(PathText(_chosen ?? "还没选"));
                    var menu = new ContextMenu();
                    var browse = new MenuItem { Header = "选择或新建文件夹…" };
                    browse.Click += (_, _) =>
                    {
                        var picked = PickFolder("归档到这个文件夹", _chosen);
                        if (picked == null) return;
                        _chosen = picked;
                        // The new pick is put at the front of the recent list; the setter drops its
                        // older repeat and keeps five.
                        ViewPrefs.ArchiveRecent = [picked, .. ViewPrefs.ArchiveRecent];
                        Refresh();
                    };
                    menu.Items.Add(browse);
                    // Recent folders that no longer exist are hidden only from this menu; the
                    // stored list keeps them.
                    var recent = ViewPrefs.ArchiveRecent.Where(Directory.Exists).ToList();
                    if (recent.Count > 0) menu.Items.Add(new Separator());
                    foreach (var path in recent)
                    {
                        var item = new MenuItem { Header = path };
                        item.Click += (_, _) => { _chosen = path; Refresh(); };
                        menu.Items.Add(item);
                    }
                    // The no-op action gives the button its shared styling, and the real behaviour
                    // is attached further down.
                    var choose = SmallButton("选择", () => { });
                    choose.Content = Ui.IconText("\uE70D", "选择", 8);
                    choose.FlowDirection = FlowDirection.LeftToRight;
                    choose.ContextMenu = menu;
                    // A left click opens the context menu anchored to the button, instead of
                    // needing a right click.
                    choose.Click += (_, _) => { menu.PlacementTarget = choose; menu.IsOpen = true; };
                    _where.Children.Add(choose);
                    break;
            }
            _where.Visibility = _where.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            _previews.Children.Clear();
            // Previews appear only when an option changes what happens on disk or writes a file.
            if (_move.IsChecked == true || _summary.IsChecked == true)
                foreach (var p in _projects)
                    _previews.Children.Add(new TextBlock { Text = Preview(p), FontSize = 11, Foreground = Theme.Text3, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });

            var unfinished = _projects.Count(p => p.Status != "done");
            _notice.Foreground = Theme.Text3;
            // Each Refresh resets the colour and text, which also clears any warning left by
            // ShowNotice.
            _notice.Text = unfinished > 0 ? $"{unfinished} 个未完成的项目会一并标记为完成" : "";
        }

        private string Preview(Project p)
        {
            // The checks run in order: with no local folder there is nothing to move, then with
            // moving off the folder stays, and only then is a destination computed.
            var folder = App.Folders.Get(p.Id);
            if (folder == null || !Directory.Exists(folder))
                return $"{p.Name}：没有本机工程文件夹，只标记归档";
            if (_move.IsChecked != true)
                return $"{p.Name}：文件夹不动，只标记归档";
            var destination = DestinationFor(p, Current);
            return destination == null
                ? $"{p.Name}：还没选好去处"
                : $"{p.Name}：会移到 {Path.Combine(destination, Path.GetFileName(folder.TrimEnd('\\')))}";
        }

        /// <summary>这个项目会被移到哪个文件夹；null 表示没法移（没有工程文件夹、没有统一目录）。</summary>
        public static string? DestinationFor(Project p, Options options)
        {
            // An unknown TypeId leaves type null.
            var type = App.Repo.Types.FirstOrDefault(t => t.Id == p.TypeId);
            // A non-root type supplies its own title as the category. A root type uses
            // FeatureTitle of its direction, and a missing type uses FeatureTitle of "work",
            // because the property pattern fails on null.
            string category = type is { IsRoot: false } ? type.Title : ProjectType.FeatureTitle(type?.Direction ?? "work");
            // Reads the in-place name, the directory and the subfolder from ViewPrefs rather than
            // from Options, so the result follows the current preferences. The path rules and the
            // use of the current time are left to ArchiveRules.Destination.
            return ArchiveRules.Destination(
                App.Folders.Get(p.Id), category,
                options.Destination, ViewPrefs.ArchiveInPlaceName, ViewPrefs.ArchiveDirectory, ViewPrefs.ArchiveSubfolder,
                options.Chosen, DateTime.Now);
        }

        private void Confirm()
        {
            var options = Current;
            // These checks apply only when folders are moved. Choose needs a picked folder and
            // Directory needs a saved archive directory; other destinations pass without a check.
            if (options.MoveFolders && options.Destination == ArchiveDestination.Choose && options.Chosen == null)
            { ShowNotice("还没选归档到哪个文件夹"); return; }
            if (options.MoveFolders && options.Destination == ArchiveDestination.Directory && ViewPrefs.ArchiveDirectory == null)
            { ShowNotice("还没设统一归档目录"); return; }
            Result = options;
            // Setting DialogResult closes the modal dialog and makes ShowDialog return true.
            DialogResult = true;
        }

        /// <summary>
        /// The warning stays until the next Refresh overwrites it.
        /// </summary>
        private void ShowNotice(string text) { _notice.Text = "⚠ " + text; _notice.Foreground = Theme.Yellow; }

        private string? PickFolder(string title, string? start)
        {
            var dialog = new OpenFolderDialog { Title = title };
            // The start folder is used only if it still exists; otherwise the dialog opens at its
            // default location.
            if (start != null && Directory.Exists(start)) dialog.InitialDirectory = start;
            // Cancelling returns null, and both callers then leave their state unchanged.
            return dialog.ShowDialog(this) == true ? dialog.FolderName : null;
        }

        private static TextBlock PathText(string text) => new()
        {
            Text = text,
            Foreground = Theme.Text2,
            FontSize = 12,
            MaxWidth = 300,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(42, 0, 8, 0),
            ToolTip = text,
        };

        private Button SmallButton(string text, Action click)
        {
            var button = new Button { Content = text, VerticalAlignment = VerticalAlignment.Center };
            // The compact style is applied only if the resource is found.
            if (TryFindResource("Compact") is Style compact) button.Style = compact;
            button.Click += (_, _) => click();
            return button;
        }

        /// <summary>归档时选了什么。MoveFolders 为真时才算得出最终去处。</summary>
        public sealed record Options(bool MoveFolders, bool WriteSummary, ArchiveDestination Destination, string? Chosen);
    }
}
