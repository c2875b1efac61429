using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Ralnelia.Core.Model;

namespace Ralnelia.App;

/// <summary>
/// 项目架的列表模式：一行一个项目，和磁带一样点一下选中（再点收起），Ctrl 点击多选，右键同一份菜单，
/// 能拖到侧栏。名称列总在；其余几列在列头右键里挑，记在 ViewPrefs.ListColumns。
/// </summary>
public sealed class ProjectTable : UserControl
{
    /// <summary>可挑的列，顺序就是显示顺序。</summary>
    static readonly (string Key, string Title, double Width)[] Optional =
    [
        ("type", "类型", 110), ("progress", "进度", 220), ("deadline", "截止", 120), ("updated", "更新", 90),
    ];

    readonly MainWindow _main;
    readonly StackPanel _rows = new() { Margin = new Thickness(0, 0, 0, 16) };
    List<Project> _projects = [];
    IReadOnlyList<ProjectType> _types = [];

    public ProjectTable(MainWindow main)
    {
        _main = main;
        Content = new ScrollViewer { Content = _rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        AutomationProperties.SetName(this, "项目列表");
    }

    /// <summary>
    /// The shown columns. Nothing stored means the defaults; once chosen, the set always holds
    /// "name", so turning every optional column off is remembered too.
    /// </summary>
    static HashSet<string> Shown() => ViewPrefs.ListColumns is { Count: > 0 } set ? set : ["name", "type", "progress", "deadline"];

    public void Show(List<Project> projects, IReadOnlyList<ProjectType> types)
    {
        _projects = projects;
        _types = types;
        // "name" is not in Optional, so the name column is always drawn, and the optional columns
        // always appear in Optional's order whatever order the stored set has.
        var columns = Optional.Where(c => Shown().Contains(c.Key)).ToList();
        // One timestamp for the whole rebuild, so every row's relative dates are computed against
        // the same moment.
        var now = DateTime.Now;
        _rows.Children.Clear();
        _rows.Children.Add(Header(columns));
        foreach (var p in projects) _rows.Children.Add(Row(p, columns, now));
    }

    static Grid Cells(List<(string Key, string Title, double Width)> columns)
    {
        var grid = new Grid();
        // Column 0 is the name and takes the leftover width, never narrower than 160. The optional
        // columns keep their fixed widths from Optional.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 160 });
        foreach (var c in columns) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(c.Width) });
        return grid;
    }

    static TextBlock Cell(Grid grid, int column, string text, Brush brush, double size = 12)
    {
        var block = new TextBlock
        {
            Text = text, FontSize = size, Foreground = brush, Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(block, column);
        grid.Children.Add(block);
        return block;
    }

    FrameworkElement Header(List<(string Key, string Title, double Width)> columns)
    {
        var grid = Cells(columns);
        Cell(grid, 0, "名称", Theme.Text3, 11).FontWeight = FontWeights.SemiBold;
        for (int i = 0; i < columns.Count; i++)
            Cell(grid, i + 1, columns[i].Title, Theme.Text3, 11).FontWeight = FontWeights.SemiBold;
        var header = new Border { Child = grid, Padding = new Thickness(14, 6, 14, 6), CornerRadius = new CornerRadius(6), ToolTip = "右键挑显示哪些列" };
        header.SetResourceReference(Border.BackgroundProperty, "TableHeader");

        var menu = new ContextMenu();
        foreach (var (key, title, _) in Optional)
        {
            var item = new MenuItem { Header = title, IsCheckable = true, IsChecked = Shown().Contains(key) };
            item.Click += (_, _) =>
            {
                // Remove returns false when the key was absent, so one click toggles the key
                // either way.
                var set = Shown();
                if (!set.Remove(key)) set.Add(key);
                // Adding "name" keeps the stored set non-empty even with every optional column
                // off. Otherwise Shown() would see Count 0 and fall back to the defaults.
                set.Add("name");
                ViewPrefs.ListColumns = set;
                // Rebuilds from the last lists passed to Show, so the new columns appear at once.
                Show(_projects, _types);
            };
            menu.Items.Add(item);
        }
        header.ContextMenu = menu;
        return header;
    }

    FrameworkElement Row(Project p, List<(string Key, string Title, double Width)> columns, DateTime now)
    {
        // A project whose TypeId matches no type falls back to the first type, so _types must hold
        // at least one entry.
        var type = _types.FirstOrDefault(t => t.Id == p.TypeId) ?? _types[0];
        var info = ShelfTile.Info(new TodayProject(p, p.Feature(type), type), now);
        // Selection is read once here. A change in selection shows only after the next Show
        // rebuilds the rows.
        var selected = _main.Selection.Contains(p.Id);

        var grid = Cells(columns);
        var name = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        name.Children.Add(Ui.Bar(info.ColorHex, 14));
        if (info.Focused)
            name.Children.Add(new TextBlock
            {
                Text = "\uE735", FontFamily = Ui.IconFont, FontSize = 10, Foreground = Theme.Accent,
                Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center,
            });
        name.Children.Add(new TextBlock
        {
            Text = info.Name, FontSize = 13, Foreground = Theme.Text, TextTrimming = TextTrimming.CharacterEllipsis,
            FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal, VerticalAlignment = VerticalAlignment.Center,
        });
        grid.Children.Add(name);
        // Cell index is i + 1 because column 0 belongs to the name stack.
        for (int i = 0; i < columns.Count; i++)
        {
            switch (columns[i].Key)
            {
                case "type": Cell(grid, i + 1, info.Kind, Theme.Text2); break;
                case "progress": Cell(grid, i + 1, p.ProgressText, Theme.Text2); break;
                case "deadline": Cell(grid, i + 1, Deadline(p, now), info.Overdue ? Theme.Red : Theme.Text2); break;
                case "updated": Cell(grid, i + 1, FileOps.Ago(p.UpdatedAt.ToLocalTime()), Theme.Text3); break;
            }
        }

        // Clicking, the menu and dragging go through the same MainWindow members as a tape.
        var id = p.Id;
        var button = SidebarView.Plain(grid, selected ? "再点一下收起详情" : "打开详情");
        button.Padding = new Thickness(14, 8, 14, 8);
        AutomationProperties.SetName(button, info.Name + (selected ? "，已选中" : ""));
        button.Click += (_, _) => _main.ClickShelfProject(id);
        button.ContextMenu = _main.ProjectMenu(p);
        // The payload is built when the drag starts. Dragging a selected row carries every
        // selected id, comma-joined; dragging an unselected row carries only its own id.
        SidebarView.DragSource(button, () => new DataObject(SidebarView.ProjectFormat,
            string.Join(",", _main.Selection.Contains(id) ? _main.Selection.ToList() : [id])));

        var frame = new Border
        {
            Child = button, BorderThickness = new Thickness(0, 0, 0, 1),
            Background = selected ? Theme.Hover : Brushes.Transparent, Opacity = p.IsArchived ? 0.6 : 1,
        };
        frame.SetResourceReference(Border.BorderBrushProperty, "RowLine");
        // Hover takes its colour from the theme resource. Leaving restores the selected or
        // transparent background captured when the row was built.
        frame.MouseEnter += (_, _) => frame.SetResourceReference(Border.BackgroundProperty, "RowHover");
        frame.MouseLeave += (_, _) => frame.Background = selected ? Theme.Hover : Brushes.Transparent;
        return frame;
    }

    /// <summary>和磁带上同一套：归档的说哪天归档，进行中的说截止日和还剩几天。</summary>
    static string Deadline(Project p, DateTime now)
    {
        // An archived date takes priority. An archived project with no ArchivedAt falls through to
        // the deadline rule.
        if (p.IsArchived && p.ArchivedAt is { } archived) return $"归档于 {archived.ToLocalTime():M.d}";
        // No deadline, or a project that is not active, gives an empty cell.
        if (p.Deadline is not { } d || !p.IsActive) return "";
        var days = Today.Days(now, d);
        // Example: days -3 gives "逾期 3 天", 0 gives "今天", 1 gives "明天", 5 gives "5 天后".
        return $"{d.ToLocalTime():M.d} · " + (days < 0 ? $"逾期 {-days} 天" : days == 0 ? "今天" : days == 1 ? "明天" : $"{days} 天后");
    }
}
