/*
 * Shows one desktop box: a borderless tool window pinned to the bottom of the Z-order that lists
 * either a plain folder through FileGrid or a project's folder tree through FolderTree, all driven
 * by the DeskBox model it was built with. Reload is the single entry point that decides the body,
 * walking Box.ProjectId, Box.Folder and Box.Sub, and it also retargets the FileSystemWatchers
 * whose events come back through a debounce timer into Reload again. User actions (menus, title
 * clicks, drops, move or resize ends) change Box first, then call Changed to persist through
 * DeskBoxHost.Save, then Reload and RebuildTitle to redraw. The Win32 hook keeps the window at the
 * bottom unless SetRaised has lifted it, and Attach must run once the handle exists before any of
 * that applies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using Microsoft.Win32;
using Ralnelia.Core.Model;
using Ralnelia.Core.Storage;

namespace Ralnelia.App;

internal sealed class DeskBoxWindow : Window
{
    /// <summary>
    /// Height of the title strip; it is also the whole window height while collapsed and the band
    /// at the top where a folder drop rebinds an already bound box.
    /// </summary>
    const double TitleHeight = 34;

    const int GWL_EXSTYLE = -20;
    const int WS_EX_TOOLWINDOW = 0x80;
    const int WS_EX_APPWINDOW = 0x40000;
    const uint SWP_NOSIZE = 0x1;
    const uint SWP_NOMOVE = 0x2;
    const uint SWP_NOZORDER = 0x4;
    const uint SWP_NOACTIVATE = 0x10;
    const int WM_WINDOWPOSCHANGING = 0x0046;
    const int WM_EXITSIZEMOVE = 0x0232;

    static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");
    static readonly nint HwndBottom = 1;
    static readonly nint HwndTopmost = -1;
    static readonly nint HwndNotTopmost = -2;

    readonly Border _root = new() { CornerRadius = new CornerRadius(10) };
    readonly DockPanel _layout = new();
    readonly FileGrid _grid = new();
    readonly ContentControl _body = new();
    /// <summary>
    /// Debounce for watcher events: each event restarts the timer, so a burst of changes ends in
    /// one Reload 80 ms after the last event.
    /// </summary>
    readonly DispatcherTimer _reload = new() { Interval = TimeSpan.FromMilliseconds(80) };
    readonly DockPanel _title = new() { Height = TitleHeight, Background = Brushes.Transparent, LastChildFill = true };
    readonly Grid _emptyLayer = new();
    readonly TextBlock _emptyHint = new()
    {
        FontSize = 12,
        Opacity = 0.55,
        TextAlignment = TextAlignment.Center,
        TextWrapping = TextWrapping.Wrap,
        LineHeight = 20,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(16),
        IsHitTestVisible = false,
    };
    /// <summary>
    /// Built in the constructor with this window; it receives every drag event, even ones already
    /// handled, through the handlers registered with handledEventsToo.
    /// </summary>
    readonly ShellKit.DropImage _dropImage;

    FileSystemWatcher? _watcher;
    FileSystemWatcher? _publicWatcher;
    bool _acrylic;
    /// <summary>
    /// True while SetRaised has made the window topmost; while false, Hook forces every Z-order
    /// change to the bottom.
    /// </summary>
    bool _raised;
    FolderTree? _tree;
    ScrollViewer? _treeScroll;
    FolderScan? _scan;
    /// <summary>
    /// _scanning and _scanAgain let only one background FolderScan run at a time; a request during
    /// a scan is folded into one follow-up scan.
    /// </summary>
    bool _scanning;
    bool _scanAgain;
    /// <summary>
    /// Cache for BindsOnDrop, keyed by reference to the drag's data object, so the file-drop list
    /// is read once per drag instead of on every DragOver.
    /// </summary>
    object? _dragData;
    string? _dragFolder;

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    [DllImport("user32.dll")]
    static extern int GetWindowLong(nint hwnd, int index);

    [DllImport("user32.dll")]
    static extern int SetWindowLong(nint hwnd, int index, int value);

    [DllImport("user32.dll")]
    static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);

    public DeskBox Box { get; }

    /// <summary>
    /// Only sets up the window and wiring; content is first built on Loaded, and the native setup
    /// waits for SourceInitialized because it needs the window handle.
    /// </summary>
    public DeskBoxWindow(DeskBox box)
    {
        Box = box;

        Title = "Ralnelia 桌面格子";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.CanResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Background = Brushes.Transparent;
        MinWidth = DeskBox.MinWidth;
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = 0,
            ResizeBorderThickness = new Thickness(6),
            GlassFrameThickness = new Thickness(-1),
            CornerRadius = new CornerRadius(0),
            UseAeroCaptionButtons = false,
        });

        Width = box.Width;
        // A collapsed box opens at title height while Box.Height keeps the expanded size for when
        // it is opened again.
        Height = box.Collapsed ? TitleHeight : box.Height;
        if (box.Collapsed || box.Locked) ResizeMode = ResizeMode.NoResize;
        Left = box.Left;
        Top = box.Top;

        Content = _root;
        _root.Child = _layout;
        _layout.Children.Add(TitleBar());
        _layout.Children.Add(_body);

        TextElement.SetForeground(_root, Theme.Text);

        _grid.OpenFolder += path =>
        {
            // A null from DeskBoxes.Enter leaves the box where it is; otherwise the new Sub is
            // saved and the body reloaded.
            if (DeskBoxes.Enter(Box, path) is not { } child) return;
            Box.Sub = child;
            Changed();
            Reload();
        };
        _grid.BlankMenu = () =>
        [
            new ShellKit.MenuItem("图标", () => SetIcons(true), Box.Icons),
            new ShellKit.MenuItem("列表", () => SetIcons(false), !Box.Icons),
            null,
            new ShellKit.MenuItem("在资源管理器中打开", RevealFolder, false),
        ];
        _grid.SetMode(box.Icons);
        // Touched from the grid is sent straight to Reload, so anything the grid changes on disk
        // is shown again at once.
        _grid.Touched += Reload;
        _dropImage = new(this);
        // The timer stops itself before reloading so it fires once per burst rather than every 80
        // ms.
        _reload.Tick += (_, _) => { _reload.Stop(); Reload(); };

        AllowDrop = true;
        DragEnter += OnDragOverBox;
        DragOver += OnDragOverBox;
        Drop += OnDropBox;

        // These handlers are added with handledEventsToo so the drop image keeps tracking even
        // when the grid or OnDragOverBox has marked the event handled.
        AddHandler(DragEnterEvent, new DragEventHandler((_, e) => _dropImage.Over(e)), true);
        AddHandler(DragOverEvent, new DragEventHandler((_, e) => _dropImage.Over(e)), true);
        AddHandler(DragLeaveEvent, new DragEventHandler((_, _) => _dropImage.Leave()), true);
        AddHandler(DropEvent, new DragEventHandler((_, e) => _dropImage.Dropped(e)), true);

        SourceInitialized += (_, _) => Attach();
        // The app-wide events may fire off the UI thread, so each handler re-enters through
        // Dispatcher.BeginInvoke before touching controls.
        Action restyle = () => Dispatcher.BeginInvoke(Restyle);
        // Repository changes matter only to project boxes, whose title and tree come from
        // repository data; folder boxes ignore them.
        Action<bool> repoChanged = _ => Dispatcher.BeginInvoke(() => { if (Box.ProjectId is not null) { RebuildTitle(); Reload(); } });
        // Only marks for this box's own project refresh the tree, and it is updated in place with
        // the current scan instead of rebuilt.
        Action<Guid> marksChanged = id => Dispatcher.BeginInvoke(() => { if (id == Box.ProjectId) _tree?.Update(_scan, false, !App.Repo.IsReadOnly); });
        Theme.Changed += restyle;
        App.Repo.Changed += repoChanged;
        App.Marks.Changed += marksChanged;
        Closed += (_, _) =>
        {
            _watcher?.Dispose();
            _publicWatcher?.Dispose();
            // The app-wide events would otherwise keep the closed window alive and reloading.
            Theme.Changed -= restyle;
            App.Repo.Changed -= repoChanged;
            App.Marks.Changed -= marksChanged;
        };
        // Restyle runs again here because Attach, which also calls it, happens before layout and
        // needs the handle, while this pass sets the first content.
        Loaded += (_, _) => { Restyle(); Reload(); };

        AutomationProperties.SetName(this, "桌面格子");
    }

    // ================================================================ 贴桌面

    IntPtr Handle => new WindowInteropHelper(this).Handle;

    /// <summary>
    /// Called once the handle exists: makes the window a tool window, hooks its messages, decides
    /// whether the backdrop is available and drops it to the bottom of the Z-order.
    /// </summary>
    void Attach()
    {
        var window = Handle;

        // Adding WS_EX_TOOLWINDOW and removing WS_EX_APPWINDOW keeps the window out of the taskbar
        // and Alt+Tab, matching ShowInTaskbar false.
        SetWindowLong(window, GWL_EXSTYLE, (GetWindowLong(window, GWL_EXSTYLE) | WS_EX_TOOLWINDOW) & ~WS_EX_APPWINDOW);

        var source = HwndSource.FromHwnd(window);
        source.AddHook(Hook);
        source.CompositionTarget.BackgroundColor = Colors.Transparent;

        int corner = 2;
        DwmSetWindowAttribute(window, 33, ref corner, 4);

        int backdrop = 3;
        // _acrylic is true only when the build check passes and the DWM call returns zero; Restyle
        // then thins the fill and drops the border.
        _acrylic = Environment.OSVersion.Version.Build >= 22621 && DwmSetWindowAttribute(window, 38, ref backdrop, 4) == 0;
        if (!_acrylic)
            WindowChrome.GetWindowChrome(this).GlassFrameThickness = new Thickness(0);

        SetWindowPos(window, HwndBottom, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);
        // A box on the desktop is never left minimized; any switch to Minimized is turned straight
        // back into Normal.
        StateChanged += (_, _) => { if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal; };
        Restyle();
    }

    public nint WindowHandle => Handle;

    /// <summary>
    /// Lifts the box above other windows or puts it back on the bottom; repeated calls with the
    /// same value and calls before the handle exists do nothing.
    /// </summary>
    public void SetRaised(bool raised)
    {
        if (raised == _raised || Handle == IntPtr.Zero) return;
        // _raised is set before SetWindowPos because Hook reads it: raising first so the topmost
        // request is not rewritten to the bottom.
        _raised = raised;
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        if (raised)
        {
            SetWindowPos(Handle, HwndTopmost, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);
            return;
        }
        // With _raised already false, Hook rewrites both of these requests to HwndBottom, since
        // neither passes SWP_NOZORDER.
        SetWindowPos(Handle, HwndNotTopmost, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);
        SetWindowPos(Handle, HwndBottom, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);
    }

    /// <summary>
    /// Window procedure hook; every message, handled here or not, is passed on to
    /// ShellKit.MenuHook, whose result is returned.
    /// </summary>
    IntPtr Hook(IntPtr window, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        switch (msg)
        {
            case WM_WINDOWPOSCHANGING when !_raised:
            {
                var pos = Marshal.PtrToStructure<WINDOWPOS>(lParam);
                // Rewrites the request when it changes Z-order at all or when its insert-after
                // handle is not HwndBottom. Example: a move sent with SWP_NOZORDER and
                // insert-after 0 still fails the second test, so it is changed to insert at the
                // bottom with NOZORDER cleared; while not raised the window can't rise through any
                // path.
                if ((pos.flags & SWP_NOZORDER) == 0 || pos.hwndInsertAfter != HwndBottom)
                {
                    pos.hwndInsertAfter = HwndBottom;
                    pos.flags &= ~SWP_NOZORDER;
                    // The edited struct is written back into the same message buffer so the system
                    // uses the new values.
                    Marshal.StructureToPtr(pos, lParam, false);
                }
                break;
            }
            case WM_EXITSIZEMOVE:
                EndMoveOrResize();
                break;
        }

        return ShellKit.MenuHook(window, msg, wParam, lParam, ref handled);
    }

    /// <summary>
    /// Runs once a drag or resize ends, not on every step, so snapping and saving happen once per
    /// gesture.
    /// </summary>
    void EndMoveOrResize()
    {
        var area = SystemParameters.WorkArea;
        var near = DeskBoxHost.Frames(Box.Id);

        (double Left, double Top) snap = DeskBoxes.Snap(Left, Top, Width, Height, near, (area.Left, area.Top, area.Width, area.Height));
        Left = Box.Left = snap.Left;
        Top = Box.Top = snap.Top;
        Box.Width = Width;
        // While collapsed the window height is TitleHeight, so storing it would lose the expanded
        // height kept in Box.Height.
        if (!Box.Collapsed)
            Box.Height = Height;
        Changed();
    }

    // ================================================================ 外观

    void Restyle()
    {
        // Falls back to a fixed dark colour when the theme background is not a solid brush.
        var color = Theme.Bg1 is SolidColorBrush bg ? bg.Color : Color.FromRgb(32, 32, 36);
        // The backdrop shows through, so the fill is thinned further. Example: Box.Opacity 0.8
        // gives 0.624 with the backdrop, alpha byte 159; without it alpha is 204.
        double opacity = _acrylic ? Box.Opacity * 0.78 : Box.Opacity;

        _root.Background = new SolidColorBrush(Color.FromArgb((byte)(opacity * 255), color.R, color.G, color.B));
        _root.BorderBrush = Theme.LineBrush;
        _root.BorderThickness = _acrylic ? new Thickness(0) : new Thickness(1);

        TextElement.SetForeground(_root, Theme.Text);
        // Before Attach there is no handle, so the dark-mode attribute is only set once the window
        // exists; Attach calls Restyle again for that reason.
        if (Handle != IntPtr.Zero)
        {
            int dark = Theme.Current.IsDark ? 1 : 0;
            DwmSetWindowAttribute(Handle, 20, ref dark, 4);
        }
        RebuildTitle();
    }

    UIElement TitleBar()
    {
        DockPanel.SetDock(_title, Dock.Top);
        _title.MouseLeftButtonDown += (_, e) =>
        {
            // A double click toggles collapse and is marked handled so it doesn't also start a
            // drag; a locked box is never dragged by its title.
            if (e.ClickCount == 2) { SetCollapsed(!Box.Collapsed); e.Handled = true; return; }
            if (Box.Locked) return;
            // DragMove throws InvalidOperationException if the left button is no longer down,
            // which can happen on a quick click, so that case is ignored.
            try { DragMove(); }
            catch (InvalidOperationException) { }
        };
        _title.AllowDrop = true;
        return _title;
    }

    /// <summary>
    /// Rebuilds the whole title strip from Box each time; it is called after any change that
    /// affects the buttons, the name or the project due text.
    /// </summary>
    void RebuildTitle()
    {
        _title.Children.Clear();

        var right = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 4, 0) };
        DockPanel.SetDock(right, Dock.Right);
        // Project boxes get only the reveal button, and only when the project root path resolves;
        // folder boxes add a toggle between icons and list.
        if (Box.ProjectId is not null)
        {
            if (ProjectRootPath is not null)
                right.Children.Add(IconButton("\uE8DA", "在资源管理器中打开", RevealFolder));
        }
        else if (Box.Folder is not null)
        {
            right.Children.Add(IconButton(Box.Icons ? "\uE8FD" : "\uF0E2", Box.Icons ? "换成列表" : "换成图标", () => SetIcons(!Box.Icons)));
            right.Children.Add(IconButton("\uE8DA", "在资源管理器中打开", RevealFolder));
        }
        Button more = IconButton("\uE712", "更多", () => { });
        more.Click += (_, _) => MoreMenu(more);
        right.Children.Add(more);
        // The right panel is added before the left one because the DockPanel fills the remaining
        // space with its last child.
        _title.Children.Add(right);

        var left = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // A back button appears only inside a subfolder; a null from DeskBoxes.Up falls back to
        // the box's root, the empty Sub.
        if (Box.Sub.Length > 0)
        {
            left.Children.Add(IconButton("\uE72B", "返回上一层", () =>
            {
                Box.Sub = DeskBoxes.Up(Box.Sub) ?? "";
                Changed();
                Reload();
            }));
        }

        var label = new StackPanel { Orientation = Orientation.Horizontal };
        var project = Project;
        if (project is not null)
        {
            var dot = Ui.Dot(Ui.ColorOf(project, App.Repo.Types), 9);
            dot.Margin = new Thickness(4, 0, 7, 0);
            dot.VerticalAlignment = VerticalAlignment.Center;
            label.Children.Add(dot);
        }
        // Three cases: a live project uses its name and subfolder, a project id whose project is
        // gone or deleted gets a fixed notice, and a folder box uses DeskBoxes.Title with
        // DisplayName.
        string title = project is not null
            ? DeskBoxes.ProjectTitle(project.Name, Box.ProjectSub)
            : Box.ProjectId is not null
                ? "项目已经不在了"
                : DeskBoxes.Title(Box, DisplayName);
        if (project is null)
        {
            label.Children.Add(new TextBlock
            {
                Text = "\uE8B7",
                FontFamily = IconFont,
                FontSize = 13,
                Margin = new Thickness(4, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Opacity = 0.8,
            });
        }
        label.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        });
        label.Children.Add(new TextBlock
        {
            Text = "\uE70D",
            FontFamily = IconFont,
            FontSize = 9,
            Margin = new Thickness(6, 2, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0.6,
        });

        Button picker = Plain(label, "换文件夹");
        // The tooltip shows the full path being displayed, or a prompt when there is none.
        picker.ToolTip = (project is not null ? ProjectRootPath : Box.CurrentFolder) ?? "选一个文件夹";
        picker.Click += (_, _) => FolderMenu(picker);
        left.Children.Add(picker);

        // Sidebar.When is read as a text and a flag; the flag switches the text to red at full
        // opacity.
        if (project is not null && Sidebar.When(project, DateTime.Now) is { } when)
        {
            left.Children.Add(new TextBlock
            {
                Text = when.Item1,
                FontSize = 11,
                Margin = new Thickness(2, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = when.Item2 ? Theme.Red : Theme.Text,
                Opacity = when.Item2 ? 1 : 0.55,
            });
        }
        _title.Children.Add(left);
    }

    // ================================================================ 项目

    Project? Project =>
        Box.ProjectId is { } id && App.Repo.Get(id) is { IsDeleted: false } project ? project : null;

    string? ProjectRootPath =>
        Box.ProjectId is { } id ? DeskBoxes.ProjectRoot(App.Folders.Get(id), Box.ProjectSub) : null;

    /// <summary>
    /// Switches the box to a project, clearing every folder field so Reload takes the project
    /// branch, and dropping the old tree and scan so ProjectContent builds fresh ones.
    /// </summary>
    public void BindProject(Guid id, string sub)
    {
        Box.ProjectId = id;
        Box.ProjectSub = sub;
        Box.Folder = null;
        Box.FolderId = null;
        Box.Sub = "";
        _tree = null;
        _scan = null;
        Changed();
        Reload();
        RebuildTitle();
        DeskBoxHost.UpdateDesktopIcons();
    }

    /// <summary>
    /// Returns a hint for a deleted project, an unlinked project or a missing folder, and otherwise
    /// the project tree inside a reused ScrollViewer.
    /// </summary>
    UIElement ProjectContent()
    {
        if (Project is null)
            return Hint("这个项目已经删掉了，点左上角换一个");

        string? root = ProjectRootPath;
        if (root is null || !Directory.Exists(root))
        {
            return Hint(App.Folders.Get(Box.ProjectId!.Value) is null
                ? "这个项目在这台电脑上还没关联文件夹，去详情里关联一个"
                : "这个项目的文件夹找不到了，可能被移走或改名了");
        }

        // The tree is rebuilt only when its root differs from the current one, compared without
        // trailing backslashes and ignoring case: "D:\Proj\" and "d:\proj" count as the same root.
        if (_tree is null || !string.Equals(_tree.Root.TrimEnd('\\'), Path.GetFullPath(root).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
        {
            _tree = new FolderTree(null, Box.ProjectId!.Value, root, !App.Repo.IsReadOnly) { Margin = new Thickness(8, 2, 8, 8) };
            // Edits made through the tree trigger a new scan of the root captured here.
            _tree.FilesChanged += () => Rescan(root);
            _scan = null;
            Rescan(root);
        }
        // Drawn at once with whatever scan is cached, possibly null; the scan started above calls
        // Update again when it finishes.
        _tree.Update(_scan, false, !App.Repo.IsReadOnly);

        _treeScroll ??= new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
        };
        if (_treeScroll.Content != _tree)
            _treeScroll.Content = _tree;
        return _treeScroll;
    }

    /// <summary>
    /// Must be called on the UI thread, since the continuation is scheduled on the current
    /// synchronization context and reads and writes the same fields as the UI.
    /// </summary>
    void Rescan(string root)
    {
        if (_scanning)
        {
            _scanAgain = true;
            return;
        }
        _scanning = true;
        Task.Run(() => FolderScan.Scan(root)).ContinueWith(task =>
        {
            _scanning = false;
            // A failed scan leaves the old _scan in place, and a result for a root that is no
            // longer shown is dropped.
            if (task.IsCompletedSuccessfully && _tree is not null
                && string.Equals(_tree.Root.TrimEnd('\\'), Path.GetFullPath(root).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            {
                _scan = task.Result;
                _tree.Update(_scan, false, !App.Repo.IsReadOnly);
            }
            if (_scanAgain)
            {
                _scanAgain = false;
                // The folder shown now, which a switch during the scan may have changed.
                Rescan(_tree?.Root ?? root);
            }
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    // ================================================================ 小部件

    static string DisplayName(string path)
    {
        // Trailing backslashes are removed on both sides, so "C:\Users\x\Desktop\" matches the
        // known folder path.
        static string Known(Environment.SpecialFolder folder) => Environment.GetFolderPath(folder).TrimEnd('\\');

        string trimmed = path.TrimEnd('\\');
        if (string.Equals(trimmed, Known(Environment.SpecialFolder.DesktopDirectory), StringComparison.OrdinalIgnoreCase))
            return "桌面";
        if (string.Equals(trimmed, Known(Environment.SpecialFolder.MyDocuments), StringComparison.OrdinalIgnoreCase))
            return "文档";
        if (string.Equals(trimmed, DownloadsFolder.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            return "下载";
        return DeskBoxes.FolderName(path);
    }

    /// <summary>
    /// Built from the user profile plus "Downloads" instead of asked from the system, so a moved
    /// Downloads folder is not matched here.
    /// </summary>
    static string DownloadsFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

    static Button Plain(UIElement content, string name)
    {
        var template = new ControlTemplate(typeof(Button));
        // The border is named "Bd" so the hover trigger below can target its background.
        var border = new FrameworkElementFactory(typeof(Border), "Bd");
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        border.SetValue(Border.PaddingProperty, new Thickness(6, 3, 6, 3));
        border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        border.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        template.VisualTree = border;

        var hover = new Trigger { Property = IsMouseOverProperty, Value = true };
        // Hover shows a faint grey fill at alpha 40 over the transparent background.
        hover.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(40, 128, 128, 128)), "Bd"));
        template.Triggers.Add(hover);

        var button = new Button
        {
            Content = content,
            Template = template,
            Cursor = System.Windows.Input.Cursors.Hand,
            FocusVisualStyle = null,
            VerticalAlignment = VerticalAlignment.Center,
            Focusable = false,
        };
        AutomationProperties.SetName(button, name);
        return button;
    }

    static Button IconButton(string glyph, string name, Action click)
    {
        var icon = new TextBlock { Text = glyph, FontFamily = IconFont, FontSize = 13, Opacity = 0.8 };
        var button = Plain(icon, name);
        // The same name serves as the tooltip and, through Plain, as the automation name.
        button.ToolTip = name;
        button.Click += (_, _) => click();
        return button;
    }

    // ================================================================ 菜单

    void FolderMenu(FrameworkElement anchor)
    {
        var menu = new ContextMenu { PlacementTarget = anchor, Placement = PlacementMode.Bottom };

        void Add(string text, string path)
        {
            // A shortcut is checked only for a folder box whose folder matches it, ignoring
            // trailing backslashes and case; project boxes show none checked.
            bool current = Box.ProjectId is null && Box.Folder is { } folder
                && string.Equals(folder.TrimEnd('\\'), path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
            var item = new MenuItem { Header = text, IsCheckable = true, IsChecked = current };
            item.Click += (_, _) => Bind(path);
            menu.Items.Add(item);
        }

        Add("桌面", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        Add("下载", DownloadsFolder);
        Add("文档", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        menu.Items.Add(new Separator());
        var choose = new MenuItem { Header = "选择文件夹…" };
        choose.Click += (_, _) => ChooseFolder();
        menu.Items.Add(choose);
        AddProjects(menu);
        menu.IsOpen = true;
    }

    void AddProjects(ContextMenu menu)
    {
        var types = App.Repo.Types;
        // Only active projects whose linked folder exists on this computer are listed; with none,
        // no separator or heading is added.
        var projects = Sidebar.ActiveSorted(App.Repo.Projects.Where(p => p.IsActive))
            .Select(p => (Project: p, Folder: App.Folders.Get(p.Id)))
            .Where(x => x.Folder is not null && Directory.Exists(x.Folder))
            .ToList();
        if (projects.Count == 0) return;

        menu.Items.Add(new Separator());
        menu.Items.Add(new MenuItem { Header = "项目的工程文件", IsEnabled = false });

        foreach (var (project, folder) in projects)
        {
            var header = new StackPanel { Orientation = Orientation.Horizontal };
            var dot = Ui.Dot(Ui.ColorOf(project, types), 8);
            dot.Margin = new Thickness(0, 0, 8, 0);
            dot.VerticalAlignment = VerticalAlignment.Center;
            header.Children.Add(dot);
            header.Children.Add(new TextBlock { Text = project.Name });

            var item = new MenuItem { Header = header, IsChecked = Box.ProjectId == project.Id };
            var id = project.Id;

            // Each project submenu offers the whole project with sub "" and one entry per
            // subfolder, and checks the one this box is bound to.
            void Add(string text, string sub)
            {
                var choice = new MenuItem
                {
                    Header = text,
                    IsCheckable = true,
                    IsChecked = Box.ProjectId == id && Box.ProjectSub == sub,
                };
                choice.Click += (_, _) => BindProject(id, sub);
                item.Items.Add(choice);
            }

            Add("整个项目", "");
            var subs = DeskBoxes.ProjectSubfolders(folder);
            if (subs.Count > 0)
                item.Items.Add(new Separator());
            foreach (var sub in subs)
                Add(sub, sub);
            menu.Items.Add(item);
        }
    }

    void MoreMenu(FrameworkElement anchor)
    {
        var menu = new ContextMenu { PlacementTarget = anchor, Placement = PlacementMode.Bottom };

        var opacity = new MenuItem { Header = "透明度" };
        // Header shows the percentage: 0.9 becomes "90%".
        foreach (double v in new[] { 1, 0.9, 0.8, 0.7, 0.6, 0.5, 0.4 })
        {
            var item = new MenuItem
            {
                Header = $"{v * 100:0}%",
                IsCheckable = true,
                IsChecked = Math.Abs(Box.Opacity - v) < 0.05,
            };
            item.Click += (_, _) =>
            {
                Box.Opacity = v;
                Changed();
                Restyle();
            };
            opacity.Items.Add(item);
        }
        menu.Items.Add(opacity);

        var locked = new MenuItem { Header = "锁定位置", IsCheckable = true, IsChecked = Box.Locked };
        locked.Click += (_, _) =>
        {
            Box.Locked = !Box.Locked;
            // Resizing is off while either lock or collapse is on, the same rule as SetCollapsed
            // and the constructor.
            ResizeMode = Box.Locked || Box.Collapsed ? ResizeMode.NoResize : ResizeMode.CanResize;
            Changed();
        };
        menu.Items.Add(locked);

        var collapse = new MenuItem { Header = Box.Collapsed ? "展开" : "收成一条" };
        collapse.Click += (_, _) => SetCollapsed(!Box.Collapsed);
        menu.Items.Add(collapse);

        menu.Items.Add(new Separator());

        var create = new MenuItem { Header = "新建格子" };
        create.Click += (_, _) => DeskBoxHost.NewBox();
        menu.Items.Add(create);

        var close = new MenuItem { Header = "关掉这个格子" };
        close.Click += (_, _) => DeskBoxHost.Close(Box.Id);
        menu.Items.Add(close);

        menu.IsOpen = true;
    }

    // ================================================================ 状态

    void Changed() => DeskBoxHost.Save();

    void SetIcons(bool icons)
    {
        Box.Icons = icons;
        _grid.SetMode(icons);
        Changed();
        Reload();
        RebuildTitle();
    }

    /// <summary>
    /// Saves the current height before collapsing only when expanded. Example: at 300 collapsing
    /// stores 300 and shrinks to 34; expanding restores 300.
    /// </summary>
    void SetCollapsed(bool collapsed)
    {
        if (!Box.Collapsed)
            Box.Height = Height;
        Box.Collapsed = collapsed;
        Height = collapsed ? TitleHeight : Box.Height;
        ResizeMode = collapsed || Box.Locked ? ResizeMode.NoResize : ResizeMode.CanResize;
        // The body is hidden directly here; Reload also sets this visibility after replacing
        // content.
        _body.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
        Changed();
    }

    void RevealFolder()
    {
        // Opens the project root for project boxes and the current subfolder for folder boxes, and
        // does nothing when that folder no longer exists.
        string? folder = Box.ProjectId is not null ? ProjectRootPath : Box.CurrentFolder;
        if (folder is not null && Directory.Exists(folder))
            ShellKit.Reveal(folder, false);
    }

    void ChooseFolder()
    {
        var dialog = new OpenFolderDialog { Title = "这个格子显示哪个文件夹" };
        string? folder = Box.Folder;
        // The dialog opens at the current folder only when it still exists.
        if (folder is not null && Directory.Exists(folder))
            dialog.InitialDirectory = folder;
        if (dialog.ShowDialog() == true)
            Bind(dialog.FolderName);
    }

    /// <summary>
    /// Silently ignores a folder that doesn't exist; otherwise stores the full path and its file
    /// id, so Reload can find the folder again after it is moved or renamed.
    /// </summary>
    public void Bind(string folder)
    {
        if (!Directory.Exists(folder)) return;
        Box.ProjectId = null;
        Box.ProjectSub = "";
        _tree = null;
        Box.Folder = Path.GetFullPath(folder);
        Box.FolderId = ShellKit.FileId(Box.Folder);
        Box.Sub = "";
        Changed();
        Reload();
        RebuildTitle();
        DeskBoxHost.UpdateDesktopIcons();
    }

    /// <summary>
    /// Chooses the body: the project tree, an unbound prompt, a missing-folder hint or the file
    /// grid, and retargets the watchers to match.
    /// </summary>
    public void Reload()
    {
        if (Box.ProjectId is not null)
        {
            // Project boxes use the tree's own rescans, so both folder watchers are released.
            Watch(null);
            _body.Content = ProjectContent();
            _body.Visibility = Box.Collapsed ? Visibility.Collapsed : Visibility.Visible;
            return;
        }

        // When the stored path is gone but the saved file id resolves to an existing folder, the
        // box follows the folder to its new path and saves it.
        if (Box.Folder is { } folder && !Directory.Exists(folder)
            && ShellKit.PathOfId(Box.FolderId) is { } moved && Directory.Exists(moved))
        {
            Box.Folder = moved;
            Changed();
            RebuildTitle();
        }

        // Each pass climbs one level with DeskBoxes.Up until the subfolder exists again or the box
        // is back at its root.
        while (Box.Sub.Length > 0 && Box.CurrentFolder is { } missing && !Directory.Exists(missing))
            Box.Sub = DeskBoxes.Up(Box.Sub) ?? "";

        string? current = Box.CurrentFolder;
        if (current is null)
        {
            _body.Content = Empty();
            Watch(null);
            return;
        }
        if (!Directory.Exists(current))
        {
            _body.Content = Hint("这个文件夹找不到了，点左上角重新选一个");
            Watch(null);
            return;
        }

        var entries = ListOf(current);
        _grid.Show(current, entries);
        // An empty folder stacks the hint under the grid in one Grid; the hint ignores hit
        // testing, so blank clicks and drops still reach the grid.
        if (entries.Count == 0)
        {
            _emptyHint.Text = "这个文件夹是空的";
            // The grid can have only one parent, so it is taken out of _body before it is added to
            // the layer.
            if (_body.Content == _grid) _body.Content = null;
            _emptyLayer.Children.Clear();
            _emptyLayer.Children.Add(_emptyHint);
            _emptyLayer.Children.Add(_grid);
            _body.Content = _emptyLayer;
        }
        else
        {
            // The reverse case: the grid is removed from the empty layer before it becomes the
            // body's content again.
            if (_grid.Parent is Grid parent)
                parent.Children.Remove(_grid);
            _body.Content = _grid;
        }
        _body.Visibility = Box.Collapsed ? Visibility.Collapsed : Visibility.Visible;
        Watch(current);
        RebuildTitle();
    }

    static string PublicDesktop => Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);

    static bool IsDesktop(string folder) =>
        string.Equals(folder.TrimEnd('\\'), DeskBoxHost.DesktopFolder.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

    static List<DeskEntry> ListOf(string folder)
    {
        // Only the user's desktop also lists the public desktop, and only when that path is set
        // and exists; other folders list alone.
        if (!IsDesktop(folder) || PublicDesktop.Length <= 0 || !Directory.Exists(PublicDesktop))
            return DeskBoxes.List(folder);
        return DeskBoxes.List(new[] { folder, PublicDesktop });
    }

    // ================================================================ 监视

    void Watch(string? folder)
    {
        // Both watchers are retargeted; the public desktop one exists only while the user's
        // desktop is shown.
        _watcher = Rewatch(_watcher, folder);
        _publicWatcher = Rewatch(_publicWatcher, folder is not null && IsDesktop(folder) ? PublicDesktop : null);
    }

    /// <summary>
    /// Keeps the old watcher when it already watches this path, ignoring case; otherwise disposes
    /// it and returns a new one, or null when the folder is null, missing or can't be watched.
    /// </summary>
    FileSystemWatcher? Rewatch(FileSystemWatcher? old, string? folder)
    {
        string? watched = old?.Path;
        if (watched is not null && string.Equals(watched, folder, StringComparison.OrdinalIgnoreCase))
            return old;
        old?.Dispose();
        if (folder is null || !Directory.Exists(folder))
            return null;

        try
        {
            var watcher = new FileSystemWatcher(folder)
            {
                IncludeSubdirectories = false,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Attributes
                    | NotifyFilters.Size | NotifyFilters.LastWrite,
            };
            watcher.Created += OnFolderChanged;
            watcher.Deleted += OnFolderChanged;
            watcher.Changed += OnFolderChanged;
            watcher.Renamed += (s, e) =>
            {
                // The old path of a renamed entry is forgotten as well; the handler then forgets
                // the new path and schedules the reload.
                ShellKit.Forget(e.OldFullPath);
                OnFolderChanged(s, e);
            };
            // On a watcher error both watchers are dropped and Reload creates new ones for
            // whatever folder is then shown.
            watcher.Error += (_, _) => Dispatcher.BeginInvoke(() =>
            {
                _watcher?.Dispose();
                _watcher = null;
                _publicWatcher?.Dispose();
                _publicWatcher = null;
                Reload();
            });
            watcher.EnableRaisingEvents = true;
            return watcher;
        }
        catch (Exception e) when (e is ArgumentException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    void OnFolderChanged(object sender, FileSystemEventArgs e)
    {
        // Watcher events arrive on a thread-pool thread; the path is forgotten there and only the
        // timer restart is moved to the UI thread.
        ShellKit.Forget(e.FullPath);
        Dispatcher.BeginInvoke(() =>
        {
            _reload.Stop();
            _reload.Start();
        });
    }

    // ================================================================ 空状态

    UIElement Empty()
    {
        var panel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12),
        };
        panel.Children.Add(new TextBlock
        {
            Text = "这个格子还没绑定文件夹",
            FontSize = 12.5,
            Opacity = 0.75,
            HorizontalAlignment = HorizontalAlignment.Center,
        });

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 10, 0, 8),
        };
        // These buttons bind directly to the user's desktop or downloads folder through Bind.
        var desktop = new Button { Content = "桌面", Margin = new Thickness(0, 0, 6, 0), Focusable = false };
        desktop.Click += (_, _) => Bind(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        var downloads = new Button { Content = "下载", Margin = new Thickness(0, 0, 6, 0), Focusable = false };
        downloads.Click += (_, _) => Bind(DownloadsFolder);
        var choose = new Button { Content = "选择文件夹…", Focusable = false };
        choose.Click += (_, _) => ChooseFolder();
        buttons.Children.Add(desktop);
        buttons.Children.Add(downloads);
        buttons.Children.Add(choose);
        panel.Children.Add(buttons);

        panel.Children.Add(new TextBlock
        {
            Text = "也可以把一个文件夹拖进来，或者点左上角选一个项目的工程",
            FontSize = 11,
            Opacity = 0.5,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        return panel;
    }

    static UIElement Hint(string text) => new TextBlock
    {
        Text = text,
        FontSize = 12,
        Opacity = 0.65,
        TextWrapping = TextWrapping.Wrap,
        TextAlignment = TextAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(16),
    };

    // ================================================================ 拖放

    bool BindsOnDrop(DragEventArgs e, out string folder)
    {
        folder = "";
        if (!ReferenceEquals(e.Data, _dragData))
        {
            _dragData = e.Data;
            try
            {
                _dragFolder = e.Data.GetDataPresent(DataFormats.FileDrop)
                    && e.Data.GetData(DataFormats.FileDrop) is string[] { Length: 1 } files
                    && Directory.Exists(files[0])
                        ? files[0]
                        : null;
            }
            catch (COMException)
            {
                _dragFolder = null;
            }
        }
        if (_dragFolder is null) return false;

        bool onTitle = e.GetPosition(this).Y <= TitleHeight;
        if (Box.Folder is not null && !onTitle) return false;
        folder = _dragFolder;
        return true;
    }

    void OnDragOverBox(object sender, DragEventArgs e)
    {
        // A handled event means an inner element such as the grid has taken the drag, so the box
        // leaves its effect alone.
        if (e.Handled) return;
        // Link is the only effect offered, shown only where a drop would rebind the box.
        e.Effects = BindsOnDrop(e, out _) ? DragDropEffects.Link : DragDropEffects.None;
        e.Handled = true;
    }

    void OnDropBox(object sender, DragEventArgs e)
    {
        // The same test as during the drag decides the drop, so the cursor feedback and the result
        // agree.
        if (e.Handled || !BindsOnDrop(e, out var folder)) return;
        e.Handled = true;
        Bind(folder);
    }

    /// <summary>
    /// Mirrors the Win32 WINDOWPOS layout field by field so Hook can read and rewrite the message's
    /// lParam in place.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct WINDOWPOS
    {
        public nint hwnd;
        public nint hwndInsertAfter;
        public int x;
        public int y;
        public int cx;
        public int cy;
        public uint flags;
    }
}
