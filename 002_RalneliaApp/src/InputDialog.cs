/*
 * Shows a modal dialog built in code that asks for one line or block of text, with an optional
 * drop-down choice, and returns both, or null if the user cancels.
 */
using System.Windows;
using System.Windows.Controls;

namespace Ralnelia.App;

/// <summary>顶部菜单栏和右键菜单用的文字输入框。回车即确定。</summary>
public static class InputDialog
{
    /// 成功返回输入的文字和选中的下标，取消返回 null。choices 没有就没有下拉框；multiline 把文字框改成能换行、拉高的大框。
    public static (string Value, int Choice)? Ask(
        Window owner, string title, string label, string initial = "", string? choiceLabel = null,
        IReadOnlyList<string>? choices = null, bool multiline = false)
    {
        var w = new Window
        {
            Title = title, Width = 360, SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = owner,
        };
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) });
        var box = new TextBox { Text = initial, Margin = new Thickness(0, 0, 0, 12) };
        // A multi-line box takes Enter as a new line and makes the window wider.
        if (multiline)
        {
            box.AcceptsReturn = true;
            box.TextWrapping = TextWrapping.Wrap;
            box.MinHeight = 90;
            box.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            w.Width = 420;
        }
        panel.Children.Add(box);
        ComboBox? combo = null;
        // A null or empty choices list leaves out both the drop-down and its label.
        if (choices is { Count: > 0 })
        {
            panel.Children.Add(new TextBlock { Text = choiceLabel ?? "", Margin = new Thickness(0, 0, 0, 4) });
            combo = new ComboBox { ItemsSource = choices, SelectedIndex = 0, Margin = new Thickness(0, 0, 0, 12) };
            panel.Children.Add(combo);
        }
        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        // IsCancel lets Esc close the dialog without setting DialogResult to true, so Ask returns
        // null.
        var cancel = new Button { Content = "取消", MinWidth = 80, Margin = new Thickness(0, 0, 8, 0), IsCancel = true };
        var ok = new Button { Content = "确定", MinWidth = 96, IsDefault = true };
        // Setting DialogResult closes the modal window and makes ShowDialog return true.
        ok.Click += (_, _) => { w.DialogResult = true; };
        buttons.Children.Add(cancel);
        buttons.Children.Add(ok);
        panel.Children.Add(buttons);
        w.Content = panel;
        // Focus and select-all wait until Loaded, so typing replaces the initial text at once.
        w.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        // Closing by the title bar also returns null; with no drop-down the choice is 0.
        return w.ShowDialog() == true ? (box.Text, combo?.SelectedIndex ?? 0) : null;
    }
}
