/*
 * Restores projects from a backup file and leaves the projects that exist now unchanged. Build
 * clears the panel and shows the backup chooser while _backup is null, or the list of missing
 * projects once Load has read a backup. Load sets _backup, _missing and _picked together, and
 * every missing project starts picked. The check boxes add and remove ids in _picked, and
 * UpdateButton refreshes the button's count and enabled state. Recover cancels pending deletes for
 * the chosen ids, passes the projects and their types to the repository, and ends the dialog.
 */
using System.Windows;
using Ralnelia.Core.Model;
using Ralnelia.Core.Storage;
using Controls = System.Windows.Controls;

namespace Ralnelia.App;

/// <summary>
/// 从备份找回
///
/// 用法：换账号之前留下的备份，或者每天自动留的那份行军记录，是用来把项目找回来的。
/// 只做一件事，把备份里有、现在没有了的项目放回去，原来已经有的一个都不动。
/// </summary>
public sealed class RecoverWindow : Window
{
    private readonly Controls.StackPanel _panel;
    /// <summary>
    /// Build uses this to pick the page: null shows the chooser, and any other value shows the
    /// project list.
    /// </summary>
    private Library? _backup;
    private string _backupName = "";               // 看的是哪份备份，在界面上标出来
    private List<Project> _missing = new();        // 没有读到备份之前是空的
    /// <summary>
    /// Holds the ids of the ticked missing projects. Recover takes only the projects in _missing
    /// whose ids are here.
    /// </summary>
    private readonly HashSet<Guid> _picked = new();
    /// <summary>
    /// Stays null until the project list is first built, so UpdateButton does nothing before then.
    /// </summary>
    private Controls.Button? _recover;

    public RecoverWindow()
    {
        _panel = new Controls.StackPanel { Margin = new Thickness(22) };
        Title = "从备份找回";
        Width = 520;
        Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        // 内容放进滚动条，同一个窗口既能显示备份列表又能显示找到的项目，多长都看得见
        Content = new Controls.ScrollViewer { Content = _panel, VerticalScrollBarVisibility = Controls.ScrollBarVisibility.Auto };
        // The window opens on the chooser because _backup starts null.
        Build();
    }

    private void Build()
    {
        // Clearing first lets every page change call Build again without stacking the old
        // controls.
        _panel.Children.Clear();
        _panel.Children.Add(new Controls.TextBlock
        {
            Text = "从备份找回", FontSize = 18, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 6),
        });
        if (_backup is null) ChooseBackup();
        else ProjectList();
    }

    // ---------------------------------------------------------------- 选备份
    private void ChooseBackup()
    {
        _panel.Children.Add(Ui.Muted(Lang_Statement, 13));

        var backups = Backups.List(App.Repo.Store);
        if (backups.Count == 0)
            _panel.Children.Add(Ui.Muted("还没有自动备份。每天第一次打开 Ralnelia 时会留一份。", 13));

        foreach (var entry in backups)
        {
            // Backups left before an account switch show the hour and minute as well as the date.
            // Daily backups show only the date.
            string title = entry.BeforeAccountSwitch
                ? $"{entry.Date:yyyy年M月d日 HH:mm} · 换账号前留的"
                : $"{entry.Date:yyyy年M月d日} 的自动备份";
            var button = new Controls.Button { Content = title, HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
            // Each button loads its own entry's path, and its title becomes the name shown above
            // the project list.
            button.Click += (_, _) => Load(entry.Path, title);
            _panel.Children.Add(button);
        }

        var other = new Controls.Button
        {
            Content = "选一个文件…",
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 14, 0, 0),
        };
        other.Click += (_, _) =>
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "JSON 文件|*.json", Title = "选一份导出的数据或备份" };
            // ShowDialog returns a nullable bool, so only an explicit true loads the file. The
            // file name without its folder becomes the shown name.
            if (dlg.ShowDialog(this) == true) Load(dlg.FileName, System.IO.Path.GetFileName(dlg.FileName));
        };
        _panel.Children.Add(other);
    }

    private const string Lang_Statement = "只会把备份里有、现在没有了的项目加回来，现有的项目一个都不改。";

    private void Load(string path, string name)
    {
        var backup = Backups.Read(path);
        // A failed read changes no state, so the window stays on the chooser.
        if (backup is null)
        {
            MessageBox.Show(this, "这个文件读不出来，不是 Ralnelia 的数据文件。", "从备份找回");
            return;
        }
        _backup = backup;
        _backupName = name;
        _missing = Backups.Missing(backup, App.Repo.AllProjects);
        _picked.Clear();
        // Every missing project starts picked, which matches IsChecked = true on each check box.
        _picked.UnionWith(_missing.Select(p => p.Id));
        Build();
    }

    // ---------------------------------------------------------------- 选项目
    private void ProjectList()
    {
        _panel.Children.Add(Ui.Muted(_backupName, 13));

        if (_missing.Count == 0)
        {
            _panel.Children.Add(new Controls.TextBlock
            {
                Text = "这份备份里的项目现在都在，没有要找回的。",
                Margin = new Thickness(0, 12, 0, 0),
            });
        }

        // Backup types come first, so FirstOrDefault prefers the backup's type when both lists
        // hold the same id. A type found in neither list falls back to the root "work" type.
        var types = _backup!.Types.Concat(App.Repo.Types).ToList();
        foreach (var p in _missing)
        {
            var type = types.FirstOrDefault(t => t.Id == p.TypeId) ?? ProjectType.Root("work");
            // Archived wins over done, and only projects that are neither show their feature
            // title.
            string route = p.IsArchived ? "已归档" : p.Status == "done" ? "已完成"
                         : ProjectType.FeatureTitle(p.Feature(type));

            var row = new Controls.DockPanel();
            var routeText = new Controls.TextBlock
            {
                Text = route, Opacity = 0.6, Margin = new Thickness(12, 0, 0, 0),
            };
            // The route text docks right and the dot docks left by default, so the last child, the
            // name, fills the space between them.
            Controls.DockPanel.SetDock(routeText, Controls.Dock.Right);
            row.Children.Add(routeText);
            var dot = Ui.Dot(p.ColorHexFor(type), 8);
            dot.Margin = new Thickness(0, 0, 8, 0);
            row.Children.Add(dot);
            row.Children.Add(new Controls.TextBlock { Text = p.Name.Length == 0 ? "未命名项目" : p.Name });

            var check = new Controls.CheckBox
            {
                Content = row,
                IsChecked = true,
                Margin = new Thickness(0, 8, 0, 0),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            };
            // NVDA 读这个名字，不要把屏幕上画出来的那一大段手动拼一遍
            System.Windows.Automation.AutomationProperties.SetName(check, p.Name + "，" + route);
            var id = p.Id;
            // Each handler changes only this project's id in _picked and then refreshes the button
            // text.
            check.Checked += (_, _) => { _picked.Add(id); UpdateButton(); };
            check.Unchecked += (_, _) => { _picked.Remove(id); UpdateButton(); };
            _panel.Children.Add(check);
        }

        var bottom = new Controls.DockPanel { Margin = new Thickness(0, 18, 0, 0), LastChildFill = false };
        var change = new Controls.Button { Content = "换一份备份" };
        // Clearing _backup sends Build back to the chooser. _picked is reset by the next Load.
        change.Click += (_, _) => { _backup = null; _missing = new List<Project>(); Build(); };
        bottom.Children.Add(change);

        // 按钮排在右边，先关闭再找回
        _recover = new Controls.Button { MinWidth = 120 };
        // The accent style is applied only when a resource of that name is found. Otherwise the
        // button keeps its default look.
        if (TryFindResource("AccentButtonStyle") is Style s) _recover.Style = s;
        _recover.Click += (_, _) => Recover();
        Controls.DockPanel.SetDock(_recover, Controls.Dock.Right);
        bottom.Children.Add(_recover);

        var cancel = new Controls.Button
        {
            Content = "关闭", IsCancel = true, Margin = new Thickness(0, 0, 8, 0),
        };
        // Docked right after _recover, so it sits to the left of _recover. LastChildFill = false
        // keeps it from stretching.
        Controls.DockPanel.SetDock(cancel, Controls.Dock.Right);
        bottom.Children.Add(cancel);
        _panel.Children.Add(bottom);

        UpdateButton();
    }

    private void UpdateButton()
    {
        if (_recover is null) return;
        _recover.Content = $"找回 {_picked.Count} 个项目";
        // The button is disabled when nothing is picked or when the repository is read-only.
        _recover.IsEnabled = _picked.Count > 0 && !App.Repo.IsReadOnly;
    }

    private void Recover()
    {
        if (_backup is null) return;
        // This keeps the order of _missing and takes only the ticked projects.
        var chosen = _missing.Where(p => _picked.Contains(p.Id)).ToList();

        // 找回的项目可能正好是刚删掉、还在撤销窗口里的，不摘掉的话这些项目先消失、撤销窗口来了又传回去，
        // 在别的设备上看就像不是真推送
        App.Sync.CancelPendingDeletes(chosen.Select(p => p.Id));

        // The types passed in come from the backup for the chosen projects. The message shows the
        // count the repository returns, not the number chosen.
        int count = App.Repo.RecoverProjects(chosen, Backups.TypesFor(_backup, chosen));
        MessageBox.Show(this, $"找回了 {count} 个项目，已经放回原来的方向。登录了账号的话会同步到其他设备。", "从备份找回");
        // Setting DialogResult to true closes the dialog and reports success to the caller of
        // ShowDialog.
        DialogResult = true;
    }
}
