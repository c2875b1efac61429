using System.Windows;
using System.Windows.Controls;
using Ralnelia.Core.Sync;

namespace Ralnelia.App;

/// <summary>
/// 换账号登录：本机已经有另一个账号的项目时问一声。一个账号在云端只有一份数据，
/// 所以只能二选一：用新账号的数据替换本机的，或者把本机的项目并进新账号。
/// </summary>
public static class AccountConflictDialog
{
    /// 关掉窗口、按 Esc 都算取消，这次登录就放弃。
    public static AccountConflictChoice Ask(string previousUser, string newUser)
    {
        var choice = AccountConflictChoice.Cancel;
        // 登录多半是从设置窗口发起的，挂在正在看的那个窗口上；还没显示出来的窗口当不了主人。
        Window? owner = System.Windows.Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                        ?? System.Windows.Application.Current?.MainWindow;
        if (owner is { IsLoaded: false } or { IsVisible: false }) owner = null;

        var w = new Window
        {
            Title = "换账号登录", Width = 460, SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize, ShowInTaskbar = owner == null,
            WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Owner = owner, Background = Theme.Bg1,
        };
        var root = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        root.Children.Add(new TextBlock
        {
            Text = $"这台电脑上是「{previousUser}」的项目，现在要登录「{newUser}」",
            FontSize = 14, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Foreground = Theme.Text,
        });
        root.Children.Add(new TextBlock
        {
            Text = "一个账号在云端只有一份数据，请选择本机的项目怎么办：",
            FontSize = 12, Foreground = Theme.Text2, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 8),
        });

        // 每个选项一行：按钮在右，说明在左，说清楚点了以后本机的数据会怎样
        void Option(string title, string help, AccountConflictChoice value, bool isDefault = false, bool isCancel = false)
        {
            var row = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
            var button = new Button
            {
                Content = title, MinWidth = 150, IsDefault = isDefault, IsCancel = isCancel,
                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(12, 0, 0, 0),
            };
            if (isDefault && button.TryFindResource("AccentButtonStyle") is Style s) button.Style = s;
            button.Click += (_, _) => { choice = value; w.Close(); };
            DockPanel.SetDock(button, Dock.Right);
            row.Children.Add(button);
            row.Children.Add(new TextBlock
            {
                Text = help, FontSize = 12, Foreground = Theme.Text2, TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
            });
            root.Children.Add(row);
        }

        Option("合并到新账号", $"把这台电脑上的项目并进「{newUser}」，和它云端已有的项目放在一起，两边都保留。",
            AccountConflictChoice.Merge, isDefault: true);
        Option("用新账号的数据替换", $"清掉这台电脑上「{previousUser}」的项目，换成「{newUser}」云端的数据。" +
            "清掉之前会留一份备份，可以在 设置 › 备份 里找回。", AccountConflictChoice.Replace);
        Option("取消登录", $"什么都不改，继续用「{previousUser}」的数据，这次不登录。",
            AccountConflictChoice.Cancel, isCancel: true);

        w.Content = root;
        w.ShowDialog();
        return choice;
    }
}
