/*
 * Borderless search popup built entirely in code. Every text change reruns ProjectSearch.Search
 * over today's items from App.Repo and rebuilds the list. Each run of results sharing a Section
 * gets a disabled header item, and each result row carries its ProjectSearch.Result in Tag.
 * Window-level key handling moves the highlight among result rows only. Enter or a left click
 * records Chosen and closes the window. Esc or losing activation closes it with Chosen left null.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Ralnelia.Core.Model;

namespace Ralnelia.App;

// 搜索窗口：选中的结果放在 Chosen 里，关窗后由调用方处理。
public sealed class SearchWindow : Window
{
    private readonly TextBox _query;
    private readonly ListBox _list;
    private readonly TextBlock _empty;
    private List<ProjectSearch.Result> _results;
    /// <summary>
    /// Set once Closing starts, so the Deactivated handler does not call Close a second time on a
    /// closing window.
    /// </summary>
    private bool _closing;

    /// 用户选中的结果；关掉就是 null
    public (Guid ProjectId, Guid? CueId)? Chosen { get; private set; }

    public SearchWindow()
    {
        _query = new TextBox
        {
            FontSize = 16, BorderThickness = new Thickness(0),
            Background = Brushes.Transparent, VerticalContentAlignment = VerticalAlignment.Center,
        };
        _list = new ListBox
        {
            BorderThickness = new Thickness(0), Background = Brushes.Transparent, MaxHeight = 420,
        };
        _empty = new TextBlock { Opacity = 0.6, Margin = new Thickness(16, 10, 16, 14), Visibility = Visibility.Collapsed };
        _results = new List<ProjectSearch.Result>();

        Title = "搜索";
        Width = 560;
        SizeToContent = SizeToContent.Height;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        // WPF requires WindowStyle.None for AllowsTransparency. Together with the transparent
        // background, only the rounded Border and its drop shadow are drawn. The Border's 12
        // margin leaves room for the shadow.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.Manual;

        var stack = new DockPanel();
        var searchBar = new DockPanel { Margin = new Thickness(16, 10, 16, 10) };
        DockPanel.SetDock(searchBar, Dock.Top);
        var magnifier = new TextBlock { Text = "🔍", FontSize = 15, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
        magnifier.Opacity = 0.7;
        searchBar.Children.Add(magnifier);
        var escape = new TextBlock { Text = "Esc 关闭", FontSize = 11 };
        escape.Opacity = 0.5;
        escape.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(escape, Dock.Right);
        searchBar.Children.Add(escape);
        AutomationProperties.SetName(_query, "搜索项目、人员、条目");
        searchBar.Children.Add(_query);
        stack.Children.Add(searchBar);

        var separator = new Border { Height = 1, Background = new SolidColorBrush(Color.FromArgb(48, 128, 128, 128)) };
        DockPanel.SetDock(separator, Dock.Top);
        stack.Children.Add(separator);

        DockPanel.SetDock(_empty, Dock.Top);
        stack.Children.Add(_empty);
        AutomationProperties.SetName(_list, "搜索结果");
        // The list is the only child without a dock set. As the DockPanel's last child it takes
        // the space left below the search bar, separator and empty message.
        stack.Children.Add(_list);

        Content = new Border
        {
            Child = stack, CornerRadius = new CornerRadius(14), BorderThickness = new Thickness(1),
            Margin = new Thickness(12), Background = Theme.Bg2, BorderBrush = Theme.LineBrush,
            Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 6, Opacity = 0.30 },
        };

        _query.TextChanged += (_, _) => Update();
        // PreviewKeyDown fires on the window before the focused TextBox handles the key. Up and
        // Down can therefore move the list highlight while the user keeps typing.
        PreviewKeyDown += OnKey;
        _list.MouseUp += (_, e) =>
        {
            if (e.ChangedButton != MouseButton.Left) return;
            // Header items are disabled and carry no Result tag, so only a real result row opens.
            if (_list.SelectedItem is ListBoxItem { Tag: ProjectSearch.Result _ }) Open();
        };
        Closing += (_, _) => _closing = true;   // 关窗时也会失焦，别再关一次
        Deactivated += (_, _) => { if (!_closing) Close(); };  // 失焦即关
        Loaded += (_, _) =>
        {
            // 贴着主窗口顶部居中，而不是贴屏幕顶
            var owner = Owner;
            if (owner != null)
            {
                Left = owner.Left + (owner.ActualWidth - ActualWidth) / 2;
                // The popup is placed 90 units below the owner's top edge and centred horizontally
                // on the owner. Example: an owner 1200 wide at Left 100 with this window 560 wide
                // gives Left 420.
                Top = owner.Top + 90;
            }
            _query.Focus();
        };
        // Fills the list for the initial empty query. The "not found" text stays hidden because
        // nothing has been typed yet.
        Update();
    }

    /// 重新搜索并重排列表
    private void Update()
    {
        var items = MainWindow.TodayItems(App.Repo.Projects, App.Repo.Types);
        _results = ProjectSearch.Search(_query.Text, items);
        _list.Items.Clear();

        string section = null;
        foreach (var r in _results)
        {
            // A header is added whenever the section differs from the previous result's section.
            // Results from one section that are not adjacent in the list would get a repeated
            // header.
            if (r.Section != section)
            {
                section = r.Section;
                _list.Items.Add(new ListBoxItem
                {
                    Content = new TextBlock { Text = section, FontSize = 11, FontWeight = FontWeights.SemiBold, Opacity = 0.55 },
                    IsEnabled = false, Focusable = false,
                    Padding = new Thickness(14, 6, 8, 2),
                });
            }
            var project = items.FirstOrDefault(t => t.Project.Id == r.ProjectId)?.Project;
            var (title, subtitle) = ProjectSearch.Texts(r, project, items.FirstOrDefault(t => t.Project.Id == r.ProjectId)?.Type);
            var row = new DockPanel();
            var hint = new TextBlock { Text = subtitle, Opacity = 0.6, FontSize = 12, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(hint, Dock.Right);
            row.Children.Add(hint);
            // A result whose project is not among today's items gets the grey dot "8E8E93".
            // Otherwise the matching item's Type decides the colour.
            var dot = Ui.Dot(project == null ? "8E8E93" : project.ColorHexFor(items.FirstOrDefault(t => t.Project.Id == r.ProjectId).Type), 8);
            dot.Margin = new Thickness(0, 0, 10, 0);
            row.Children.Add(dot);
            row.Children.Add(new TextBlock { Text = title, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
            var listItem = new ListBoxItem
            {
                Content = row, Tag = r, Padding = new Thickness(14, 6, 14, 6),
                Opacity = r.Inactive ? 0.6 : 1, HorizontalContentAlignment = HorizontalAlignment.Stretch,
            };
            AutomationProperties.SetName(listItem, $"{r.Section}：{title}，{subtitle}");
            _list.Items.Add(listItem);
        }
        // The first real result is preselected so Enter opens it immediately. When there are no
        // results this sets the selection to null.
        _list.SelectedItem = _list.Items.OfType<ListBoxItem>().FirstOrDefault(i => i.Tag is ProjectSearch.Result);
        _list.Visibility = _results.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        bool searching = _query.Text.Trim().Length > 0;
        _empty.Text = $"没有找到「{_query.Text.Trim()}」";
        // The "not found" message appears only for a non-blank query with zero results.
        _empty.Visibility = searching && _results.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// 上下移动高亮（跳过分区标题）
    private void Move(int step)
    {
        var selectables = _list.Items.OfType<ListBoxItem>().Where(i => i.Tag is ProjectSearch.Result).ToList();
        if (selectables.Count == 0) return;
        // IndexOf gives -1 when nothing is selected. Down gives -1+1=0 (the first row), and Up
        // gives -2, which is clamped to 0. At the last row, Down stays there.
        int i = Math.Clamp(selectables.IndexOf(_list.SelectedItem as ListBoxItem) + step, 0, selectables.Count - 1);
        _list.SelectedItem = selectables[i];
        _list.ScrollIntoView(selectables[i]);
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Down: Move(1); break;
            case Key.Up: Move(-1); break;
            case Key.Enter: Open(); break;
            case Key.Escape: Close(); break;
            // Other keys return without setting Handled, so typed characters still reach the
            // TextBox.
            default: return;
        }
        e.Handled = true;
    }

    private void Open()
    {
        // With no result selected, Enter does nothing and the popup stays open.
        if (_list.SelectedItem is not ListBoxItem { Tag: ProjectSearch.Result r }) return;
        Chosen = (r.ProjectId, r.CueId);
        Close();
    }
}
