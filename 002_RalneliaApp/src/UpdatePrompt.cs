using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Ralnelia.Core.Sync;

namespace Ralnelia.App;

/// <summary>
/// 检查更新：启动时查一次，开着的时候每小时看一眼到没到该查的时候（一天一次，见 DueForCheck）。
/// 有新版本就弹一个提示：看更新内容、去下载页、跳过这个版本、以后再说。只提示，不下载不安装。
/// </summary>
internal static class UpdatePrompt
{
    private static DispatcherTimer? _timer;
    private static bool _showing;

    public static void Start()
    {
        // 启动时总查一次（自动检查开着的话）：SyncBlocked 只在内存里，重启后要重新知道这个版本能不能同步
        if (App.Updates.AutoCheck) _ = CheckAsync();
        // 只起一个计时器；关掉自动检查以后 DueForCheck 一直是 false，计时器空转也不请求网络
        if (_timer is not null) return;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromHours(1) };
        _timer.Tick += (_, _) => { if (App.Updates.DueForCheck(DateTime.UtcNow)) _ = CheckAsync(); };
        _timer.Start();
    }

    private static async Task CheckAsync()
    {
        // 跳过的版本 CheckAsync 自己会算进去，返回 true 才需要问
        if (await App.Updates.CheckAsync(false)) Show(null);
    }

    /// <summary>设置里的「检查更新」：不管跳过的版本，有新版本就弹同一个提示。返回要在设置里显示的一句话。</summary>
    public static async Task<string> CheckNowAsync(Window owner)
    {
        if (await App.Updates.CheckAsync(true))
        {
            Show(owner);
            return $"有新版本 {App.Updates.Available?.Version}";
        }
        return App.Updates.State switch
        {
            UpdateState.UpToDate => $"已是最新版本（{App.Updates.CurrentVersion}）",
            UpdateState.Checking => "正在检查…",
            _ => "检查更新失败，请检查网络后再试",
        };
    }

    private static void Show(Window? owner)
    {
        // 一天只查一次，但提示开着放一整天的话，下一次检查别再叠一个上去
        if (_showing || App.Updates.Available is not { } release) return;
        owner ??= DeskWidgetHost.DialogOwner;
        if (owner is { IsLoaded: false } or { IsVisible: false }) owner = null;

        var w = new Window
        {
            Title = "检查更新", Width = 440, SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize, ShowInTaskbar = owner == null,
            WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Owner = owner, Background = Theme.Bg1,
        };
        var root = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        root.Children.Add(new TextBlock
        {
            Text = $"Ralnelia {release.Version} 可以更新了", FontSize = 15, FontWeight = FontWeights.SemiBold,
            Foreground = Theme.Text, TextWrapping = TextWrapping.Wrap,
        });
        root.Children.Add(new TextBlock
        {
            Text = $"现在用的是 {App.Updates.CurrentVersion}", FontSize = 12, Foreground = Theme.Text3,
            Margin = new Thickness(0, 2, 0, 0),
        });
        if (App.Updates.SyncBlocked)
            root.Children.Add(new TextBlock
            {
                Text = "这个版本太旧了，更新以后才能继续同步。本机的改动照常保存。", FontSize = 12,
                Foreground = Theme.Red, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0),
            });
        if (release.Notes.Count > 0)
        {
            var notes = new StackPanel { Margin = new Thickness(14, 10, 14, 10) };
            foreach (var note in release.Notes)
                notes.Children.Add(new TextBlock
                {
                    Text = "· " + note, FontSize = 12, Foreground = Theme.Text2, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 2),
                });
            root.Children.Add(new Border
            {
                Background = Theme.Bg2, CornerRadius = new CornerRadius(9), Margin = new Thickness(0, 12, 0, 0),
                Child = new ScrollViewer { Content = notes, MaxHeight = 220, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            });
        }

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0),
        };
        var later = new Button { Content = "以后再说", MinWidth = 80, IsCancel = true };
        later.Click += (_, _) => w.Close();
        var skip = new Button { Content = "跳过这个版本", MinWidth = 96, Margin = new Thickness(8, 0, 0, 0) };
        // 跳过只是不再自动提示这一版；手动检查照样会问
        skip.Click += (_, _) => { App.Updates.SkippedVersion = release.Version; w.Close(); };
        var open = new Button { Content = "前往下载", MinWidth = 96, IsDefault = true, Margin = new Thickness(8, 0, 0, 0) };
        if (w.TryFindResource("AccentButtonStyle") is Style s) open.Style = s;
        open.Click += (_, _) =>
        {
            // 交给系统浏览器打开下载页；feed 只收 https 地址
            try { Process.Start(new ProcessStartInfo(release.Url) { UseShellExecute = true }); }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                MessageBox.Show(w, "打不开浏览器，请手动访问：\n" + release.Url, "检查更新");
                return;
            }
            w.Close();
        };
        buttons.Children.Add(later);
        buttons.Children.Add(skip);
        buttons.Children.Add(open);
        root.Children.Add(buttons);
        w.Content = root;

        _showing = true;
        try { w.ShowDialog(); }
        finally { _showing = false; }
    }
}
