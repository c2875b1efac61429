/*
 * Shows the repository's deleted projects, most recently deleted first, each with a restore button
 * and a permanent-delete button, plus a button that deletes everything listed. Every action calls
 * the repository and then runs Build, which clears and regenerates the whole panel from repository
 * state instead of editing single rows. Permanent deletes go through a confirmation box first, and
 * a read-only repository disables every action button.
 */
using System.Windows;
using System.Windows.Controls;
using Ralnelia.Core.Model;
using Ralnelia.Core.Storage;

namespace Ralnelia.App;

/// <summary>Recently deleted: restore, or delete permanently now. Everything also
/// expires on the server after 30 days and other devices apply both decisions.</summary>
public sealed class TrashWindow : Window
{
    /// <summary>
    /// The window's only content; Build empties and refills it on every refresh.
    /// </summary>
    private readonly StackPanel _panel = new() { Margin = new Thickness(20) };

    public TrashWindow()
    {
        Title = "最近删除";
        Width = 520; Height = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = Theme.Bg1;
        Content = _panel;
        // First fill; the click handlers later rebuild this same panel.
        Build();
    }

    private void Build()
    {
        _panel.Children.Clear();
        // Only projects with IsDeleted are listed; in the descending sort, those with no DeletedAt
        // come last.
        var projects = App.Repo.AllProjects.Where(p => p.IsDeleted)
            .OrderByDescending(p => p.DeletedAt).ToList();
        _panel.Children.Add(new TextBlock
        {
            Text = "最近删除", FontSize = 15, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 6)
        });
        _panel.Children.Add(Ui.Muted($"删除的项目在这里保留 {ProjectRepository.TrashDays} 天，之后自动永久删除。" +
                                     "登录后其他设备上也会一起恢复或删除。", 11));

        if (projects.Count == 0)
        {
            _panel.Children.Add(new TextBlock
            {
                Text = "最近没有删除的项目", FontSize = 13, Foreground = Theme.Text2,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 60, 0, 60)
            });
        }
        else
        {
            var list = new StackPanel();
            // The last flag compares Ids with the final list entry so that no divider is drawn
            // under the bottom row.
            foreach (var p in projects) list.Children.Add(Row(p, p.Id == projects[^1].Id));
            _panel.Children.Add(new Border
            {
                Background = Theme.Bg2, CornerRadius = new CornerRadius(10),
                Margin = new Thickness(0, 12, 0, 0),
                Child = new ScrollViewer { Content = list, MaxHeight = 300,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
            });
            var all = new Button
            {
                Content = "全部永久删除", HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 10, 0, 0), IsEnabled = !App.Repo.IsReadOnly
            };
            // The lambda captures this build's projects list, so delete-all removes exactly the
            // rows on screen and the count in the prompt matches them.
            all.Click += (_, _) => Purge(projects.Select(p => p.Id).ToHashSet(), $"永久删除 {projects.Count} 个项目？");
            _panel.Children.Add(all);
        }

        // IsDefault and IsCancel let both Enter and Escape trigger this close button.
        var close = new Button
        {
            Content = "完成", IsDefault = true, IsCancel = true, MinWidth = 80,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0)
        };
        close.Click += (_, _) => Close();
        _panel.Children.Add(close);
    }

    private FrameworkElement Row(Project p, bool last)
    {
        var row = new DockPanel { Margin = new Thickness(12, 9, 12, 9) };
        var purge = new Button
        {
            Content = Ui.Glyph("\uE74D", 11), Padding = new Thickness(8, 4, 8, 4),
            Margin = new Thickness(6, 0, 0, 0), IsEnabled = !App.Repo.IsReadOnly, ToolTip = "永久删除"
        };
        System.Windows.Automation.AutomationProperties.SetName(purge, $"永久删除「{p.Name}」");
        purge.Click += (_, _) => Purge(new HashSet<Guid> { p.Id }, $"永久删除「{p.Name}」？");
        var restore = new Button
        {
            Content = "恢复", Padding = new Thickness(10, 3, 10, 3),
            IsEnabled = !App.Repo.IsReadOnly
        };
        // The accent style is used only when that resource is found; otherwise the button keeps
        // its default look.
        if (TryFindResource("AccentButtonStyle") is Style s) restore.Style = s;
        System.Windows.Automation.AutomationProperties.SetName(restore, $"恢复「{p.Name}」");
        // Restoring asks for no confirmation; the rebuild then drops the row from the list.
        restore.Click += (_, _) => { App.Repo.RestoreFromTrash(new[] { p.Id }); Build(); };
        // DockPanel docks children in the order they are added, so purge goes to the far right,
        // restore sits to its left, and the text added last fills the remaining space.
        DockPanel.SetDock(purge, Dock.Right);
        DockPanel.SetDock(restore, Dock.Right);
        row.Children.Add(purge);
        row.Children.Add(restore);

        // Whole elapsed days are truncated before subtracting, and the result is clamped at zero.
        // For example, with TrashDays 30 and a deletion 2.7 days ago, this gives 30 − 2 = 28. A
        // project with no DeletedAt shows the full TrashDays. Because the elapsed time is measured
        // against UtcNow, DeletedAt is treated as UTC.
        var remaining = p.DeletedAt is { } d
            ? Math.Max(ProjectRepository.TrashDays - (int)(DateTime.UtcNow - d).TotalDays, 0) : ProjectRepository.TrashDays;
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = p.Name.Length == 0 ? "未命名项目" : p.Name, FontSize = 13, FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        text.Children.Add(new TextBlock
        {
            Text = $"还剩 {remaining} 天 · {p.Items.Count} 条{p.Vocabulary.ItemName}",
            FontSize = 11, Foreground = Theme.Text3
        });
        row.Children.Add(text);

        var wrap = new StackPanel();
        wrap.Children.Add(row);
        if (!last) wrap.Children.Add(new Border { Height = 1, Background = Theme.LineBrush, Opacity = 0.6 });
        return wrap;
    }

    /// <summary>Purge already confirms; nothing recoverable here.</summary>
    private void Purge(IReadOnlySet<Guid> ids, string question)
    {
        // Only OK goes on; Cancel or closing the box returns with nothing changed.
        if (System.Windows.MessageBox.Show(this, question + "\n\n永久删除后不能恢复，登录时其他设备上也会一起删除。",
                "永久删除", System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Warning)
            != System.Windows.MessageBoxResult.OK) return;
        App.Repo.DeletePermanently(ids);
        // Rebuilding drops the purged rows, or shows the empty message if none are left.
        Build();
    }
}
