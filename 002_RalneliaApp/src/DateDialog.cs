using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Ralnelia.App;

/// <summary>问一个日期（加入日程时的交付日、截止日）。日期可以不填。</summary>
public static class DateDialog
{
    /// <summary>Confirmed 为假是取消了；确定时 Value 为 null 表示不填日期。</summary>
    public sealed record Answer(bool Confirmed, DateTime? Value);

    public static Answer Ask(Window owner, string title, string label, string help, DateTime? initial)
    {
        var w = new Window
        {
            Title = title, Width = 360, SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = owner, ShowInTaskbar = false, Background = Theme.Bg1,
        };
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) });
        var picker = new DatePicker { SelectedDate = initial?.Date, Margin = new Thickness(0, 0, 0, 8) };
        AutomationProperties.SetName(picker, label);
        panel.Children.Add(picker);
        if (help.Length > 0) panel.Children.Add(Ui.Muted(help));

        var buttons = new DockPanel { Margin = new Thickness(0, 16, 0, 0), LastChildFill = false };
        // 清掉日期不关窗：确定以后就是「不填」。
        var clear = new Button { Content = "不填日期", MinWidth = 80 };
        clear.Click += (_, _) => picker.SelectedDate = null;
        buttons.Children.Add(clear);
        var ok = new Button { Content = "确定", MinWidth = 96, IsDefault = true, Margin = new Thickness(8, 0, 0, 0) };
        if (w.TryFindResource("AccentButtonStyle") is Style accent) ok.Style = accent;
        ok.Click += (_, _) => { w.DialogResult = true; };
        var cancel = new Button { Content = "取消", MinWidth = 80, IsCancel = true };
        DockPanel.SetDock(ok, Dock.Right);
        DockPanel.SetDock(cancel, Dock.Right);
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        panel.Children.Add(buttons);
        w.Content = panel;
        w.Loaded += (_, _) => picker.Focus();
        // Only the date part is handed back; the caller decides how a local day is stored.
        return w.ShowDialog() == true ? new Answer(true, picker.SelectedDate?.Date) : new Answer(false, null);
    }
}
