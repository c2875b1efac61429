using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Ralnelia.Core.Account;
using Ralnelia.Core.Storage;
using Ralnelia.Core.Sync;

namespace Ralnelia.App;

/// <summary>
/// 设置：通用（开机启动、侧边栏模块、桌面小组件和桌面格子）、外观（配色方案）、账号（登录注册、
/// 绑定、退出、删除、反馈）、备份（从备份找回、导出数据）、更新。记住上次开到哪一页。
/// </summary>
public sealed class SettingsWindow : Window
{
    /// <summary>页签的键就是调用方传进来的名字；认不得的名字开「通用」。</summary>
    private static readonly (string Key, string Title)[] Tabs =
        [("general", "通用"), ("appearance", "外观"), ("account", "账号"), ("backup", "备份"), ("update", "更新")];

    private readonly TabControl _tabs = new() { TabStripPlacement = Dock.Left, Padding = new Thickness(0) };
    private string _tab;
    /// <summary>账号页未登录时的表单：0 密码登录，1 验证码登录，2 注册，3 忘记密码。</summary>
    private int _mode;
    /// <summary>账号请求进行中。这时登录状态变了也不重排账号页，等请求自己收尾。</summary>
    private bool _busy;
    private TextBlock? _syncText;

    public SettingsWindow() : this(ViewPrefs.SettingsTab) { }

    public SettingsWindow(string tab)
    {
        // The tab is normalised to a known key here. Build's First lookup depends on _tab always
        // matching a Tabs key.
        _tab = Tabs.Any(t => t.Key == tab) ? tab : "general";
        Title = "设置";
        Width = 660; Height = 620;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        _tabs.SelectionChanged += (_, e) =>
        {
            // 页里的下拉框、列表的 SelectionChanged 也会冒上来，只认页签自己的
            if (e.OriginalSource == _tabs && _tabs.SelectedItem is TabItem { Tag: string key }) ShowTab(key);
        };
        // The pages are built before the event subscriptions below, so the first draw never races
        // a redraw.
        Build();

        // 核心的事件可能在后台线程上来，一律转回界面线程
        Action theme = () => Dispatcher.BeginInvoke(Build);
        // While a Run is in flight the session event is ignored. The request's own ShowTab redraws
        // the page when it finishes.
        Action session = () => Dispatcher.BeginInvoke(() => { if (_tab == "account" && !_busy) ShowTab("account"); });
        Action sync = () => Dispatcher.BeginInvoke(UpdateSyncText);
        Theme.Changed += theme;
        App.Account.SessionChanged += session;
        App.Sync.StatusChanged += sync;
        // Theme, App.Account and App.Sync outlive this window. Without unsubscribing they would
        // keep calling into a closed window.
        Closed += (_, _) =>
        {
            Theme.Changed -= theme;
            App.Account.SessionChanged -= session;
            App.Sync.StatusChanged -= sync;
        };
    }

    /// <summary>换了配色要整个重画：各页的颜色是建的时候从 Theme 取的。</summary>
    private void Build()
    {
        Background = Theme.Bg1;
        // Clearing drops every page's content. Only the selected page is rebuilt now; the others
        // are built when they are first selected.
        _tabs.Items.Clear();
        foreach (var (key, title) in Tabs)
            _tabs.Items.Add(new TabItem { Header = title, Tag = key, MinWidth = 90 });
        Content = _tabs;
        var item = _tabs.Items.OfType<TabItem>().First(t => (string)t.Tag == _tab);
        _tabs.SelectedItem = item;
        // 选中一页通常已经由 SelectionChanged 建好了内容，没建的话这里补上
        if (item.Content is null) ShowTab(_tab);
    }

    /// <summary>每次切到一页都重新建，内容总是当前的状态。</summary>
    private void ShowTab(string key)
    {
        _tab = key;
        // The tab is remembered, so the parameterless constructor reopens the window on this page.
        ViewPrefs.SettingsTab = key;
        var page = new StackPanel { Margin = new Thickness(24, 18, 24, 24) };
        // This is reset on every page switch, so sync events update the label only while the
        // account page that created it is showing.
        _syncText = null;
        switch (key)
        {
            case "appearance": Appearance(page); break;
            case "account": Account(page); break;
            case "backup": Backup(page); break;
            case "update": Update(page); break;
            default: General(page); break;
        }
        // The page goes into the tab whose Tag equals the key. Any other key is drawn by General
        // but attached nowhere.
        if (_tabs.Items.OfType<TabItem>().FirstOrDefault(t => (string)t.Tag == key) is { } item)
            item.Content = new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    // ---------------------------------------------------------------- 通用
    private void General(StackPanel page)
    {
        page.Children.Add(Heading("启动"));
        var launch = new CheckBox { Content = "开机时自动打开 Ralnelia", IsChecked = StartupLaunch.Enabled };
        // 组策略禁写的话写不进去，回读一遍，勾选跟着实际状态走
        launch.Click += (_, _) => { StartupLaunch.Enabled = launch.IsChecked == true; launch.IsChecked = StartupLaunch.Enabled; };
        page.Children.Add(launch);

        page.Children.Add(Heading("侧边栏模块"));
        page.Children.Add(Ui.Muted("收起不用的模块，侧边栏和小组件里就不再显示。里面的项目不受影响。"));
        var note = Note();
        foreach (var module in ViewPrefs.Modules)
        {
            var check = new CheckBox
            {
                Content = ViewPrefs.ModuleTitle(module), IsChecked = !ViewPrefs.IsModuleHidden(module),
                Margin = new Thickness(0, 8, 0, 0),
            };
            check.Click += (_, _) =>
            {
                var hide = check.IsChecked != true;
                ViewPrefs.SetModuleHidden(module, hide);
                // 全部收起会被拒绝（那样就找不到切换入口了），回读一遍
                var hidden = ViewPrefs.IsModuleHidden(module);
                check.IsChecked = !hidden;
                // An empty text clears an earlier warning once a change is accepted.
                Say(note, hidden == hide ? "" : "至少留一个模块", Theme.Yellow);
                (Application.Current.MainWindow as MainWindow)?.ReloadList();
            };
            page.Children.Add(check);
        }
        page.Children.Add(note);

        page.Children.Add(Heading("桌面"));
        var widget = new CheckBox { Content = "桌面小组件", IsChecked = DeskWidgetHost.Shown };
        // Same read-back as the launch option: the checkbox shows the state the host actually
        // ended up in.
        widget.Click += (_, _) => { DeskWidgetHost.SetShown(widget.IsChecked == true); widget.IsChecked = DeskWidgetHost.Shown; };
        page.Children.Add(widget);
        var boxes = new CheckBox { Content = "桌面格子（把文件夹或项目钉在桌面上）", IsChecked = DeskBoxHost.Enabled, Margin = new Thickness(0, 8, 0, 0) };
        // The read-back again keeps the checkbox in step with the host's real state.
        boxes.Click += (_, _) => { DeskBoxHost.SetEnabled(boxes.IsChecked == true); boxes.IsChecked = DeskBoxHost.Enabled; };
        page.Children.Add(boxes);
        page.Children.Add(Ui.Muted("开着其中一个时，关掉主窗口会留在托盘里继续运行。", 11));
    }

    // ---------------------------------------------------------------- 外观
    private void Appearance(StackPanel page)
    {
        page.Children.Add(Heading("配色方案"));
        var grid = new WrapPanel();
        foreach (var scheme in StudioScheme.All)
        {
            var swatch = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            foreach (var hex in new[] { scheme.Bg0, scheme.Bg2, scheme.Shell, scheme.Accent })
                swatch.Children.Add(new Border
                {
                    Width = 22, Height = 22, CornerRadius = new CornerRadius(11), Margin = new Thickness(0, 0, 4, 0),
                    Background = new SolidColorBrush(Theme.C(hex)), BorderBrush = Theme.LineBrush, BorderThickness = new Thickness(1),
                });
            var body = new StackPanel();
            body.Children.Add(swatch);
            body.Children.Add(new TextBlock
            {
                Text = scheme.Name + (scheme.IsDark ? " · 暗" : " · 亮"), FontSize = 12, Foreground = Theme.Text,
            });
            var current = scheme.Id == Theme.Current.Id;
            var button = new Button
            {
                Content = body, Width = 130, Margin = new Thickness(0, 0, 10, 10), Padding = new Thickness(10, 8, 10, 8),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                BorderBrush = current ? Theme.Accent : Theme.LineBrush, BorderThickness = new Thickness(current ? 2 : 1),
            };
            System.Windows.Automation.AutomationProperties.SetName(button, scheme.Name + (current ? "，当前" : ""));
            // Select 会发 Changed，这个窗口跟着整个重画
            button.Click += (_, _) => Theme.Select(scheme);
            grid.Children.Add(button);
        }
        page.Children.Add(grid);
    }

    // ---------------------------------------------------------------- 账号
    private void Account(StackPanel page)
    {
        var founders = Ui.Muted("", 12);
        founders.Foreground = Theme.Accent;
        founders.Opacity = 1;
        page.Children.Add(founders);
        // The task is discarded, so the page appears at once and the founder line fills in after
        // the server replies.
        _ = RefreshFounders(founders);

        // A non-null Session selects the signed-in layout; otherwise the sign-in forms are shown.
        if (App.Account.Session is { } session) SignedIn(page, session);
        else SignedOut(page);

        page.Children.Add(Heading("同步"));
        _syncText = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        page.Children.Add(_syncText);
        UpdateSyncText();
        // The manual sync button exists only while signed in.
        if (App.Account.IsSignedIn)
        {
            var now = new Button { Content = "立即同步", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
            now.Click += async (_, _) =>
            {
                now.IsEnabled = false;
                // The finally re-enables the button even when SyncAsync throws.
                try { await App.Sync.SyncAsync(); }
                finally { now.IsEnabled = true; }
            };
            page.Children.Add(now);
        }

        Feedback(page);
    }

    /// <summary>创始会员名额：先显示上次知道的，再去服务器问一遍。</summary>
    private static async Task RefreshFounders(TextBlock text)
    {
        void Show()
        {
            text.Text = App.Account.IsFounder
                ? $"你是创始会员 · 第 {App.Account.Session?.FounderNo} 位"
                : App.Account.FoundersOpen ? "创始会员名额还有剩余：现在注册的账号就是创始会员。" : "";
            // An empty text collapses the line, so the page has no blank gap above the forms.
            text.Visibility = text.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        Show();
        await App.Account.RefreshFoundersAsync();
        Show();
    }

    private void UpdateSyncText()
    {
        if (_syncText is null) return;
        var summary = App.Sync.Summary;
        // The failure message gets its own line only when it is non-empty and differs from the
        // summary, so the same sentence is never shown twice.
        _syncText.Text = summary.Text + (App.Sync.FailureMessage is { Length: > 0 } why && why != summary.Text ? "\n" + why : "");
        _syncText.Foreground = summary.Tone == SummaryTone.Problem ? Theme.Red : Theme.Text2;
    }

    private void SignedIn(StackPanel page, AccountSession session)
    {
        page.Children.Add(new TextBlock
        {
            Text = "👤 " + session.Username, FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = Theme.Text,
            Margin = new Thickness(0, 4, 0, 4),
        });
        page.Children.Add(Ui.Muted($"手机：{session.Phone ?? "未绑定"}　　邮箱：{session.Email ?? "未绑定"}"));

        page.Children.Add(Heading("绑定手机或邮箱"));
        var note = Note();
        var form = new StackPanel();
        var (target, code) = CodeFields(form, CodePurpose.Bind, "手机号或邮箱", note);
        var bind = Primary("绑定");
        bind.Click += async (_, _) => await Run(form, note, async () =>
        {
            await App.Account.BindAsync(ChannelOf(target.Text), target.Text, code.Text);
            // ShowTab replaces the whole page. Returning null keeps Run from writing into the note
            // of the old form.
            ShowTab("account");
            return null;
        });
        form.Children.Add(bind);
        form.Children.Add(note);
        page.Children.Add(form);

        page.Children.Add(Heading("账号"));
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        var accountNote = Note();
        var logout = new Button { Content = "退出登录", MinWidth = 96 };
        logout.Click += (_, _) =>
        {
            if (MessageBox.Show(this, "退出登录？\n\n本机的项目会留着，重新登录以后接着同步。", "退出登录",
                    MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
            // Logout is synchronous, so the page is redrawn right after it in the signed-out
            // layout.
            App.Account.Logout();
            ShowTab("account");
        };
        var delete = new Button { Content = "删除账号…", MinWidth = 96, Margin = new Thickness(8, 0, 0, 0), Foreground = Theme.Red };
        delete.Click += async (_, _) =>
        {
            if (MessageBox.Show(this, $"删除账号「{session.Username}」？\n\n云端的数据会一起删掉，不能恢复。这台电脑上的项目会留着。",
                    "删除账号", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
            // Run disables the whole button row, so logout cannot be clicked while the delete
            // request runs.
            await Run(row, accountNote, async () =>
            {
                await App.Account.DeleteAccountAsync();
                ShowTab("account");
                return null;
            });
        };
        row.Children.Add(logout);
        row.Children.Add(delete);
        page.Children.Add(row);
        page.Children.Add(accountNote);
    }

    private void SignedOut(StackPanel page)
    {
        page.Children.Add(Ui.Muted("登录以后，项目会同步到云端和你的其他设备。不登录也能用，数据只存在这台电脑上。"));
        // _mode is a field, so the chosen form survives the ShowTab rebuild that every switch
        // triggers.
        var modes = Ui.Segmented(["密码登录", "验证码登录", "注册", "忘记密码"], _mode, i => { _mode = i; ShowTab("account"); });
        modes.Margin = new Thickness(0, 12, 0, 4);
        page.Children.Add(modes);

        var form = new StackPanel();
        var note = Note();
        // 0 and any unexpected value fall to the password login under default.
        switch (_mode)
        {
            case 1:
            {
                var (target, code) = CodeFields(form, CodePurpose.Login, "手机号或邮箱", note);
                var go = Primary("登录");
                go.Click += async (_, _) => await Run(form, note, () => SignedInOrNot(
                    App.Account.LoginWithCodeAsync(ChannelOf(target.Text), target.Text, code.Text)));
                form.Children.Add(go);
                break;
            }
            case 2:
            {
                var (target, code) = CodeFields(form, CodePurpose.Register, "手机号或邮箱", note);
                var password = Password(form, $"密码（至少 {AccountService.MinPasswordLength} 位）");
                var username = Field(form, "用户名（选填，不填就自动起一个）");
                var go = Primary("注册并登录");
                go.Click += async (_, _) =>
                {
                    // 先在本地把密码、用户名的规则对一遍，免得白白用掉一个验证码
                    var name = username.Text.Trim();
                    // The password is checked first. The username is checked only when one was
                    // typed, since an empty one is filled in automatically.
                    if ((AccountService.ValidatePassword(password.Password) ??
                         (name.Length > 0 ? AccountService.ValidateUsername(name) : null)) is { } error)
                    {
                        Say(note, error, Theme.Red);
                        return;
                    }
                    await Run(form, note, () => SignedInOrNot(App.Account.RegisterAsync(
                        ChannelOf(target.Text), target.Text, code.Text, password.Password, name)));
                };
                form.Children.Add(go);
                break;
            }
            case 3:
            {
                var (target, code) = CodeFields(form, CodePurpose.Reset, "注册时用的手机号或邮箱", note);
                var password = Password(form, $"新密码（至少 {AccountService.MinPasswordLength} 位）");
                var go = Primary("重设密码并登录");
                go.Click += async (_, _) =>
                {
                    if (AccountService.ValidatePassword(password.Password) is { } error) { Say(note, error, Theme.Red); return; }
                    await Run(form, note, () => SignedInOrNot(App.Account.ResetPasswordAsync(
                        ChannelOf(target.Text), target.Text, code.Text, password.Password)));
                };
                form.Children.Add(go);
                break;
            }
            default:
            {
                var identity = Field(form, "用户名、手机号或邮箱");
                var password = Password(form, "密码");
                var go = Primary("登录");
                go.Click += async (_, _) => await Run(form, note, () => SignedInOrNot(
                    App.Account.LoginAsync(identity.Text, password.Password)));
                form.Children.Add(go);
                break;
            }
        }
        form.Children.Add(note);
        page.Children.Add(form);
    }

    /// <summary>登录类的请求返回 false 是换账号时选了取消：本机什么都没动。成功就换成已登录的样子。</summary>
    private async Task<string?> SignedInOrNot(Task<bool> signIn)
    {
        // Returning a sentence keeps the form on screen with the message. Success redraws the page
        // and returns null.
        if (!await signIn) return "已取消登录，这台电脑上的数据没有改动";
        ShowTab("account");
        return null;
    }

    /// <summary>手机号或邮箱一栏 + 验证码一栏，验证码旁边是发送按钮，发过以后倒计时。</summary>
    private (TextBox Target, TextBox Code) CodeFields(StackPanel form, CodePurpose purpose, string label, TextBlock note)
    {
        var target = Field(form, label);
        form.Children.Add(Label("验证码"));
        var row = new DockPanel();
        var send = new Button { Content = "发送验证码", MinWidth = 110, Margin = new Thickness(8, 0, 0, 0) };
        DockPanel.SetDock(send, Dock.Right);
        row.Children.Add(send);
        var code = new TextBox { Padding = new Thickness(4, 3, 4, 3) };
        row.Children.Add(code);
        form.Children.Add(row);
        send.Click += async (_, _) =>
        {
            send.IsEnabled = false;
            try
            {
                // wait is the number of seconds before another code may be requested, and it
                // drives the countdown on the button.
                var wait = await App.Account.SendCodeAsync(ChannelOf(target.Text), target.Text, purpose);
                // The channel is read again from the box's current text to pick the wording.
                Say(note, ChannelOf(target.Text) == CodeChannel.Email ? "验证码已发到邮箱" : "验证码已发到手机", Theme.Text3);
                Countdown(send, wait);
            }
            catch (ApiException e)
            {
                Say(note, e.Message, Theme.Red);
                send.IsEnabled = true;
            }
        };
        return (target, code);
    }

    private static void Countdown(Button send, int seconds)
    {
        // Example: 60 shows "60 秒后重发", counts down to 1 once a second, then the next tick stops
        // the timer and re-enables the button. A value of 0 or less re-enables it after the first
        // tick.
        var left = seconds;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        send.Content = $"{left} 秒后重发";
        timer.Tick += (_, _) =>
        {
            if (--left > 0) { send.Content = $"{left} 秒后重发"; return; }
            timer.Stop();
            send.Content = "重新发送";
            send.IsEnabled = true;
        };
        timer.Start();
    }

    /// <summary>带 @ 的是邮箱，其余当手机号。</summary>
    private static CodeChannel ChannelOf(string target) => target.Contains('@') ? CodeChannel.Email : CodeChannel.Sms;

    /// <summary>
    /// 跑一个账号请求：期间整块表单不能点，失败把服务器的话原样显示在表单下面。
    /// work 返回要显示的一句话；返回 null 表示页面已经换了，不用再说。
    /// </summary>
    private async Task Run(FrameworkElement form, TextBlock note, Func<Task<string?>> work)
    {
        form.IsEnabled = false;
        // _busy keeps session events from rebuilding the page under the running request.
        _busy = true;
        Say(note, "请稍候…", Theme.Text3);
        try
        {
            // A null result means the page was already replaced, so nothing more is written to the
            // note.
            if (await work() is { } done) Say(note, done, Theme.Text3);
        }
        catch (ApiException e)
        {
            Say(note, e.Message, Theme.Red);
        }
        finally
        {
            // After a ShowTab the form may already be detached, and re-enabling it changes nothing
            // on screen.
            _busy = false;
            form.IsEnabled = true;
        }
    }

    private void Feedback(StackPanel page)
    {
        page.Children.Add(Heading("意见反馈"));
        page.Children.Add(Ui.Muted("哪里不好用、想要什么功能，都可以写在这里。"));
        var form = new StackPanel();
        var text = new TextBox
        {
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 90, Margin = new Thickness(0, 8, 0, 0),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        form.Children.Add(text);
        var contact = Field(form, "联系方式（选填，方便回复你）");
        var note = Note();
        var send = new Button
        {
            Content = "发送反馈", MinWidth = 96, HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 10, 0, 0), IsEnabled = false,
        };
        // Whitespace-only feedback keeps the send button disabled.
        text.TextChanged += (_, _) => send.IsEnabled = text.Text.Trim().Length > 0;
        send.Click += async (_, _) => await Run(form, note, async () =>
        {
            await App.Account.SendFeedbackAsync(text.Text.Trim(), contact.Text.Trim());
            // The text is cleared only after the server accepted it, so a failed send keeps what
            // was written. Clearing also disables the button again through TextChanged.
            text.Clear();
            return "已收到，谢谢！";
        });
        form.Children.Add(send);
        form.Children.Add(note);
        page.Children.Add(form);
    }

    // ---------------------------------------------------------------- 备份
    private void Backup(StackPanel page)
    {
        page.Children.Add(Heading("自动备份"));
        var backups = Backups.List(App.Repo.Store);
        page.Children.Add(Ui.Muted($"每天第一次打开 Ralnelia 时自动留一份，保留最近 {Backups.Keep} 份；换账号之前也会留一份。" +
            (backups.Count > 0 ? $"\n现在有 {backups.Count} 份，最近一份是 {backups[0].Date:yyyy年M月d日}。" : "\n现在还没有备份。")));
        var recover = new Button
        {
            Content = "从备份找回项目…", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0),
        };
        // The recovery dialog is modal and owned by this window, so it stays on top of the
        // settings.
        recover.Click += (_, _) => new RecoverWindow { Owner = this }.ShowDialog();
        page.Children.Add(recover);

        page.Children.Add(Heading("导出数据"));
        page.Children.Add(Ui.Muted("把全部项目存成一个 JSON 文件，可以自己留底，也可以在「从备份找回」里选它。"));
        var note = Note();
        var export = new Button
        {
            Content = "导出数据…", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0),
        };
        export.Click += (_, _) =>
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "导出数据", Filter = "JSON 文件|*.json", DefaultExt = ".json",
                FileName = $"Ralnelia 数据 {DateTime.Now:yyyyMMdd}.json",
            };
            // Cancelling the dialog writes nothing and leaves the note unchanged.
            if (dialog.ShowDialog(this) != true) return;
            try
            {
                Backups.Export(App.Repo.Store, dialog.FileName);
                Say(note, "已导出到 " + dialog.FileName, Theme.Text3);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Say(note, "导出失败：" + e.Message, Theme.Red);
            }
        };
        page.Children.Add(export);
        page.Children.Add(note);
    }

    // ---------------------------------------------------------------- 更新
    private void Update(StackPanel page)
    {
        page.Children.Add(Heading("版本"));
        page.Children.Add(new TextBlock { Text = $"Ralnelia {AppFlavor.Version}", FontSize = 13, Foreground = Theme.Text });
        if (App.Updates.LastCheck is { } last)
            page.Children.Add(Ui.Muted($"上次检查：{last.ToLocalTime():yyyy年M月d日 HH:mm}"));

        page.Children.Add(Heading("检查更新"));
        var auto = new CheckBox { Content = "自动检查更新（每天一次）", IsChecked = App.Updates.AutoCheck };
        // The setting takes effect on click; there is no separate save step.
        auto.Click += (_, _) => App.Updates.AutoCheck = auto.IsChecked == true;
        page.Children.Add(auto);
        var note = Note();
        var check = new Button { Content = "检查更新", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0) };
        check.Click += async (_, _) =>
        {
            check.IsEnabled = false;
            Say(note, "正在检查…", Theme.Text3);
            // The finally re-enables the button even when the check throws.
            try { Say(note, await UpdatePrompt.CheckNowAsync(this), Theme.Text3); }
            finally { check.IsEnabled = true; }
        };
        page.Children.Add(check);
        page.Children.Add(note);
    }

    // ---------------------------------------------------------------- 小件
    private static TextBlock Heading(string text)
    {
        var title = Ui.SectionTitle(text);
        title.Margin = new Thickness(0, 18, 0, 6);
        return title;
    }

    private static TextBlock Label(string text) => new()
    {
        Text = text, FontSize = 12, Foreground = Theme.Text2, Margin = new Thickness(0, 10, 0, 4),
    };

    private static TextBox Field(StackPanel form, string label)
    {
        form.Children.Add(Label(label));
        var box = new TextBox { Padding = new Thickness(4, 3, 4, 3) };
        form.Children.Add(box);
        return box;
    }

    private static PasswordBox Password(StackPanel form, string label)
    {
        form.Children.Add(Label(label));
        var box = new PasswordBox { Padding = new Thickness(4, 3, 4, 3) };
        form.Children.Add(box);
        return box;
    }

    private Button Primary(string text)
    {
        var button = new Button
        {
            Content = text, MinWidth = 110, IsDefault = true, HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 14, 0, 0),
        };
        // When the accent style is not found, the button keeps the default style.
        if (TryFindResource("AccentButtonStyle") is Style s) button.Style = s;
        return button;
    }

    /// <summary>
    /// A note starts empty and takes up no text until Say fills it.
    /// </summary>
    private static TextBlock Note() => new() { FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

    private static void Say(TextBlock note, string text, Brush tone) { note.Text = text; note.Foreground = tone; }
}
