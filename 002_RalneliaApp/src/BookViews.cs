using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Ralnelia.Core.Model;

namespace Ralnelia.App;

/// <summary>
/// 课程本、日程本这类「本子」页的项目一览：和项目架同一个磁带 / 列表开关（ViewPrefs.Shelf），
/// 点一本就在右边打开它的详情。
/// </summary>
internal static class BookViews
{
    /// <summary>列表 / 磁带开关；切了就记下，再让页面重画。</summary>
    public static Border ModeToggle(Action refresh) =>
        Ui.ModeToggle(ViewPrefs.Shelf, tape => { ViewPrefs.Shelf = tape; refresh(); });

    /// <summary>一组本子：磁带或一行行。detail 是每本下面那行小字；finished 的本子淡一些，排在哪由调用方定。</summary>
    public static UIElement Projects(FrameworkElement owner, List<Project> projects, Func<Project, string> detail,
        Func<Project, bool>? finished = null)
    {
        var types = App.Repo.Types;
        var selection = Ui.MainOf(owner)?.Selection;
        var tapes = ViewPrefs.Shelf;
        Panel panel = tapes ? new WrapPanel() : new StackPanel();
        foreach (var p in projects)
        {
            var type = types.FirstOrDefault(t => t.Id == p.TypeId) ?? types[0];
            var t = new TodayProject(p, p.Feature(type), type);
            var selected = selection?.Contains(p.Id) == true;
            var id = p.Id;
            void Open() => Ui.MainOf(owner)?.OpenProject(id);
            FrameworkElement item;
            if (tapes)
            {
                var card = new StackPanel();
                var tape = ShelfTile.Make(t, 220, selected, false, Open);
                tape.Margin = new Thickness(0);
                card.Children.Add(tape);
                card.Children.Add(new TextBlock
                {
                    Text = detail(p), FontSize = 11, Foreground = Theme.Text3, Width = 229,
                    TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(6, 4, 4, 0),
                });
                card.Margin = new Thickness(0, 0, 14, 16);
                item = card;
            }
            else
            {
                var row = new DockPanel();
                row.Children.Add(Ui.Bar(p.ColorHexFor(type)));
                var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                text.Children.Add(new TextBlock
                {
                    Text = (p.IsFocused ? "★ " : "") + (p.Name.Length == 0 ? "未命名项目" : p.Name), FontSize = 13,
                    FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal, TextTrimming = TextTrimming.CharacterEllipsis,
                });
                text.Children.Add(new TextBlock { Text = detail(p), FontSize = 11, Foreground = Theme.Text3, TextTrimming = TextTrimming.CharacterEllipsis });
                row.Children.Add(text);
                var button = Ui.FlatButton(row, p.Name + (selected ? "，已选中" : ""));
                button.Background = selected ? Theme.Hover : Brushes.Transparent;
                button.Click += (_, _) => Open();
                item = button;
            }
            if (finished?.Invoke(p) == true) item.Opacity = 0.6;
            panel.Children.Add(item);
        }
        AutomationProperties.SetName(panel, "本子");
        return panel;
    }
}
