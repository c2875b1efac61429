using System.IO;
using System.Windows;
using WinForms = System.Windows.Forms;

namespace Ralnelia.App;

/// Runs beside the hub: the widget window, the background box set, and a tray icon that keeps the
/// process alive while either is on screen.
internal static class DeskWidgetHost
{
    private static DeskWidget? _widget;
    private static WinForms.NotifyIcon? _tray;
    private static bool _quitting, _toldAboutTray, _shuttingDown;

    private static MainWindow? Main => Application.Current.MainWindow as MainWindow;

    public static bool Shown => _widget?.IsVisible ?? false;
    private static bool KeepsRunning => Shown || DeskBoxHost.Enabled;

    /// Owner for dialogs that should read as coming from whatever the user is looking at: the hub while
    /// it exists (tray-hidden means not looking at it), otherwise the widget.
    public static Window DialogOwner => Main is { IsVisible: true } m ? m : _widget!;

    /// <summary>
    /// Switches the app to explicit shutdown, so hiding the hub never ends the process by itself;
    /// every real exit has to come through Quit.
    /// </summary>
    public static void Start(MainWindow main)
    {
        // The hub's close button parks it in the tray instead of ending the session — but only while
        // the widget or the desk boxes are still on. With both gone, closing the hub really does close it.
        Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        main.Closing += (_, e) =>
        {
            // Once Quit has run or the session is ending, or nothing else keeps running, the close
            // goes through and Closed then calls Quit.
            if (_quitting || !KeepsRunning) return;
            e.Cancel = true;
            main.Hide();
            // The tray balloon shows at most once per run, and only when a tray icon exists to
            // point at.
            if (!_toldAboutTray && _tray is not null)
            {
                _toldAboutTray = true;
                _tray.ShowBalloonTip(3000, "Ralnelia",
                    "还在托盘里运行，小组件、桌面格子照常能用。右键托盘图标可以退出。",
                    WinForms.ToolTipIcon.None);
            }
        };
        main.Closed += (_, _) => Quit();
        // When Windows logs off, the hub must really close rather than cancel the close and hide.
        Application.Current.SessionEnding += (_, _) => _quitting = true;

        // Restores the widget from the last run before the box host starts, so the tray reflects
        // both.
        if (ViewPrefs.DeskShown) SetShown(true);
        DeskBoxHost.Start();
    }

    public static void SetShown(bool shown)
    {
        ViewPrefs.DeskShown = shown;
        if (shown)
        {
            // One widget instance is reused across hide and show; it is only created on the first
            // show.
            _widget ??= new DeskWidget();
            _widget.Show();
        }
        else _widget?.Hide();
        UpdateTray();
    }

    /// Shows the tray icon while something keeps running; once nothing does, the hidden hub comes back.
    public static void UpdateTray()
    {
        if (KeepsRunning)
        {
            EnsureTray();
            return;
        }
        RemoveTray();
        // With the tray gone there is no way back to a hidden hub, so it is shown again unless the
        // app is quitting.
        if (!_quitting && Main is { IsVisible: false }) OpenMain();
    }

    /// Brings the hub back from the tray.
    public static void OpenMain(Guid? projectId = null)
    {
        if (Main is not { } main) return;
        if (!main.IsVisible) main.Show();
        if (main.WindowState == WindowState.Minimized) main.WindowState = WindowState.Normal;
        main.Activate();
        if (projectId is { } id) main.OpenProject(id);
    }

    /// Dispatches on the UI thread, for the tray menu's clicks.
    internal static void RunOnUi(Action body) => Application.Current.Dispatcher.BeginInvoke(body);

    public static void Quit()
    {
        // Quit can be reached twice, from the tray menu and again from the hub's Closed handler
        // after Shutdown closes it; the flag makes the second call a no-op.
        if (_shuttingDown) return;
        _shuttingDown = _quitting = true;
        RemoveTray();
        _widget?.Close();
        Application.Current?.Shutdown();
    }

    private static void EnsureTray()
    {
        if (_tray is not null) return;
        var tray = new WinForms.NotifyIcon { Text = "Ralnelia", Visible = true };
        // ExtractAssociatedIcon can throw on a bad path; either failure falls back to the stock
        // application icon below.
        try { tray.Icon = Environment.ProcessPath is { } path ? System.Drawing.Icon.ExtractAssociatedIcon(path) : null; }
        catch (Exception e) when (e is ArgumentException or IOException) { }
        tray.Icon ??= System.Drawing.SystemIcons.Application;
        var menu = new WinForms.ContextMenuStrip();
        menu.Items.Add("打开 Ralnelia", null, (_, _) => OpenMain());
        var widget = new WinForms.ToolStripMenuItem("小组件");
        // Tray menu clicks arrive from Windows Forms, so changes to WPF state are queued onto the
        // WPF dispatcher.
        widget.Click += (_, _) => RunOnUi(() => SetShown(!Shown));
        menu.Items.Add(widget);
        var boxes = new WinForms.ToolStripMenuItem("桌面格子");
        boxes.Click += (_, _) => RunOnUi(() => DeskBoxHost.SetEnabled(!DeskBoxHost.Enabled));
        menu.Items.Add(boxes);
        menu.Items.Add("新建桌面格子", null, (_, _) => RunOnUi(DeskBoxHost.NewBox));
        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.Items.Add("退出 Ralnelia", null, (_, _) => RunOnUi(Quit));
        // Opening is the only moment the check marks matter; no need to listen for changes elsewhere.
        menu.Opening += (_, _) => { widget.Checked = Shown; boxes.Checked = DeskBoxHost.Enabled; };
        tray.ContextMenuStrip = menu;
        tray.MouseClick += (_, e) => { if (e.Button == WinForms.MouseButtons.Left) OpenMain(); };
        _tray = tray;
    }

    private static void RemoveTray()
    {
        if (_tray is null) return;
        // Hiding before Dispose takes the icon out of the notification area at once instead of
        // leaving a stale one there.
        _tray.Visible = false;
        _tray.ContextMenuStrip?.Dispose();
        _tray.Dispose();
        _tray = null;
    }
}
