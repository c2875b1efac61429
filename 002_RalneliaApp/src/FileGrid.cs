/*
 * A WPF list box that shows one folder's entries, either as wrapped icon tiles or as a vertical
 * list, and turns mouse, keyboard and drag-and-drop input into ShellKit calls. Show reuses item
 * containers by path or rebuilds them. Each container's Tag holds its DeskEntry, and its Content
 * is a Grid holding an image, a name TextBlock tagged "name" and a hidden TextBox for in-place
 * rename. The press, move and release handlers share _pressAt, _pressItem and _selectOnUp to tell
 * a click from a drag-out. The drag-in handlers share cached drag data, the highlighted drop item
 * and a leave ticket. Actions that may change the folder raise Touched so the owner can call Show
 * again.
 */
using System.Windows.Automation;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Ralnelia.Core.Storage;

namespace Ralnelia.App;

/// <summary>悬浮层里的文件区：图标 / 列表两种平铺样式，可以选中再打开。</summary>
internal sealed class FileGrid : ListBox
{
    /// <summary>
    /// Sizes are in device-independent units. Visual multiplies them by the DPI scale to get the
    /// pixel size it asks ShellKit for.
    /// </summary>
    private const double IconSize = 48;
    private const double ListIconSize = 18;              // 列表里用小图标，不拿大图压缩
    /// <summary>
    /// Show reads this flag and clears it. While it is set, old containers are thrown away even for
    /// the same folder, because their Grid was laid out for the other mode.
    /// </summary>
    private bool _rebuild;                               // 从图标切到列表时，面板换了，逐项容器要重做

    /// <summary>
    /// Invoked only when a right-click lands outside every item. Its items are appended to the
    /// shell menu as the tail.
    /// </summary>
    public Func<IReadOnlyList<ShellKit.MenuItem>>? BlankMenu;   // 空白处右键：站点菜单
    private Point? _pressAt;                             // 按下那点，用来区分「拖一下」和「点一下」
    private ListBoxItem? _pressItem;
    private bool _selectOnUp;                            // 准备开拖时记住：松手再换总选中
    /// <summary>
    /// Set by a right-click on blank space. Show consumes it when exactly one new path appears;
    /// otherwise the two-second timer in OnRightClick drops it.
    /// </summary>
    private HashSet<string>? _beforeNew;                 // 新建前的名字，用来找出新冒出来的那一个

    public FileGrid()
    {
        // Extended mode gives the Ctrl and Shift multi-selection that OnPress, OnMove and OnKey
        // work with.
        SelectionMode = SelectionMode.Extended;
        Background = Brushes.Transparent;
        BorderThickness = new Thickness(0);
        Padding = new Thickness(0);
        AllowDrop = true;
        FocusVisualStyle = null;
        ScrollViewer.SetHorizontalScrollBarVisibility(this, ScrollBarVisibility.Disabled);
        // Scrolls by pixels rather than by whole items.
        ScrollViewer.SetCanContentScroll(this, false);
        ItemContainerStyle = ItemStyle();
        // IconsMode already starts as true, so this call only installs the WrapPanel and leaves
        // _rebuild false.
        SetMode(true);
        // Preview events run before ListBoxItem's own mouse handling, so OnPress can mark the
        // press handled and keep a multi-selection intact.
        PreviewMouseLeftButtonDown += OnPress;
        PreviewMouseMove += OnMove;
        PreviewMouseLeftButtonUp += OnRelease;
        // 右键在抬起时处理：空白处弹站点菜单，点在项上弹文件菜单
        MouseRightButtonUp += OnRightClick;
        PreviewKeyDown += OnKey;
        DragOver += OnDragOver;
        // DragEnter uses the same handler so the effect and highlight are right from the first
        // moment of entry.
        DragEnter += OnDragOver;
        DragLeave += OnDragLeave;
        Drop += OnDrop;
        AutomationProperties.SetName(this, "文件");
    }

    public string Folder { get; private set; } = "";
    public bool IconsMode { get; private set; } = true;
    public event Action<string>? OpenFolder;             // 双击文件夹：交给外层换一张站点
    public event Action? Touched;                        // 列表可能变了（重命名、删除、外部拖入）

    /// <summary>
    /// Changing mode only swaps the panel and flags _rebuild. Existing items keep their old visuals
    /// until the next Show call rebuilds them.
    /// </summary>
    public void SetMode(bool icons)
    {
        if (icons != IconsMode)
        {
            _rebuild = true;
        }
        IconsMode = icons;
        ItemsPanel = new(new FrameworkElementFactory(icons ? typeof(WrapPanel) : typeof(StackPanel)));
    }

    public void Show(string folder, IReadOnlyList<DeskEntry> entries)
    {
        // The selection is recorded by path before any container is replaced, so it can be
        // restored onto new containers in the same folder.
        HashSet<string> selected = SelectedItems.Cast<ListBoxItem>()
            .Select(i => ((DeskEntry)i.Tag!).Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (Items.Cast<ListBoxItem>().FirstOrDefault(i => i.Content is Grid g &&
                g.Children.OfType<TextBox>().Any(t => t.Visibility == Visibility.Visible)) is not null
            && string.Equals(folder, Folder, StringComparison.OrdinalIgnoreCase))
        {
            return;                                       // 正在原地改名，别把输入框拆掉
        }
        HashSet<string>? before = _beforeNew;
        // These are entries absent from the snapshot taken before the blank-area menu opened. For
        // example, a snapshot of {a, b} and entries {a, b, c} give one new entry, c.
        List<DeskEntry>  newOnes = before != null
            ? entries.Where(e => !before.Contains(e.Path)).ToList() : [];
        bool same = string.Equals(folder, Folder, StringComparison.OrdinalIgnoreCase);
        Folder = folder;
        // 同一目录下沿用已有的项，只补上新出现的、去掉消失的；内容没变就什么都不动
        Dictionary<string, ListBoxItem> old = same && !_rebuild
            ? Items.Cast<ListBoxItem>().GroupBy(i => ((DeskEntry)i.Tag!).Path, StringComparer.OrdinalIgnoreCase)
                  .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase)
            : new(StringComparer.OrdinalIgnoreCase);
        _rebuild = false;
        List<ListBoxItem> list = entries.Select(entry =>
            old.TryGetValue(entry.Path, out var hit) && hit.Tag is DeskEntry again && again == entry ? hit : NewItem(entry)).ToList();
        // When every reused container sits at its old index, Items is left untouched, and so are
        // selection and focus.
        if (list.Count == Items.Count && list.Select((item, i) => ReferenceEquals(item, Items[i])).All(x => x))
        {
            return;
        }
        // Clearing Items drops the selection. The loop puts it back, but only when the folder is
        // unchanged.
        Items.Clear();
        foreach (var item in list)
        {
            Items.Add(item);
            if (same && selected.Contains(((DeskEntry)item.Tag!).Path))
            {
                item.IsSelected = true;
            }
        }
        // 右键新建后冒出的唯一一项直接进入重命名；等容器生成后再装输入框
        if (newOnes.Count == 1)
        {
            // The snapshot is consumed so later refreshes cannot start a rename again. With zero
            // or several new entries it stays until its timer clears it.
            _beforeNew = null;
            ListBoxItem item = Items.Cast<ListBoxItem>().First(i => ((DeskEntry)i.Tag!).Path == newOnes[0].Path);
            SelectedItems.Clear();
            item.IsSelected = true;
            // Background priority lets the container be generated and laid out before BeginRename
            // focuses its TextBox.
            Dispatcher.BeginInvoke(new Action(() => BeginRename(item)),
                System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    // 悬停提示：文件看大小和修改时间，文件夹没有大小，看修改时间
    private static string Tip(DeskEntry e) => e.IsFolder
        ? $"{e.Name}\n修改时间：{e.Modified:yyyy-MM-dd HH:mm}"
        : $"{e.Name}\n大小：{DeskBoxes.SizeText(e.Size)}\n修改时间：{e.Modified:yyyy-MM-dd HH:mm}";

    /// <summary>
    /// Every other method casts Tag to DeskEntry and expects Content to be the Grid from Visual, so
    /// items must be created here.
    /// </summary>
    private ListBoxItem NewItem(DeskEntry entry)
    {
        var item = new ListBoxItem
        {
            Content = Visual(entry),
            Tag = entry,
            ToolTip = Tip(entry),
        };
        // 辅助技术报的是项目本身：内部装的是图标和文字，双方都报就成了重复
        AutomationProperties.SetName(item, ShellKit.DisplayName(entry.Path, entry.Name));
        // Handling the double-click stops it from reaching the ListBox after the entry is opened.
        item.MouseDoubleClick += (_, e) =>
        {
            if (e.ChangedButton == MouseButton.Left && item.Tag is DeskEntry target)
            {
                Activate(target);
                e.Handled = true;
            }
        };
        return item;
    }

    /// <summary>已选的路径，当下取，菜单和拖出都用这一份。</summary>
    private List<string> SelectedPaths => SelectedItems.Cast<ListBoxItem>()
        .Select(i => ((DeskEntry)i.Tag!).Path).ToList();

    /// <summary>
    /// The layout depends on IconsMode at call time, which is why a mode change forces new
    /// containers. For example, at a DPI scale of 1.25, list mode asks for ceil(18 × 1.25) = 23 px
    /// and icon mode for 60 px.
    /// </summary>
    private FrameworkElement Visual(DeskEntry entry)
    {
        double scale = VisualTreeHelper.GetDpi(this).DpiScaleX;
        double size = IconsMode ? IconSize : ListIconSize;
        var image = new Image { Width = size, Height = size, Stretch = Stretch.Uniform, SnapsToDevicePixels = true };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        int px = (int)Math.Ceiling(size * scale);
        // ShellKit.Icon returns a source to show now. The callback can replace it later with a
        // different image.
        image.Source = ShellKit.Icon(entry.Path, entry.Modified, px, img => image.Source = img);
        // The "name" tag is how BeginRename tells this TextBlock apart from the list mode's
        // metadata TextBlock.
        var name = new TextBlock { Text = ShellKit.DisplayName(entry.Path, entry.Name), Tag = "name", FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = Theme.Text };
        // Show checks whether this box is visible to tell that a rename is in progress.
        var edit = new TextBox { Text = entry.Name, Visibility = Visibility.Collapsed, FontSize = 12, Padding = new Thickness(1), MinWidth = 60 };
        var g = new Grid();
        if (IconsMode)
        {
            // A fixed tile width keeps WrapPanel columns aligned whatever the name length.
            g.Width = 84;
            g.RowDefinitions.Add(new() { Height = GridLength.Auto });
            g.RowDefinitions.Add(new() { Height = GridLength.Auto });
            image.Margin = new Thickness(0, 4, 0, 4);
            g.Children.Add(image);
            name.TextWrapping = TextWrapping.Wrap;
            name.TextAlignment = TextAlignment.Center;
            name.MaxHeight = 34;                         // 两行
            name.Margin = new Thickness(2, 0, 2, 4);
            edit.TextWrapping = TextWrapping.Wrap;
            edit.TextAlignment = TextAlignment.Center;
            Grid.SetRow(name, 1);
            Grid.SetRow(edit, 1);
        }
        else
        {
            // There are three columns: the icon, the name taking the remaining width, and the
            // size/time column.
            g.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            image.Margin = new Thickness(4, 2, 8, 2);
            g.Children.Add(image);
            name.VerticalAlignment = VerticalAlignment.Center;
            edit.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(name, 1);
            Grid.SetColumn(edit, 1);
            // Folders have no size, so only the time is shown.
            var meta = new TextBlock { Text = entry.IsFolder ? entry.Modified.ToString("MM-dd HH:mm") : $"{DeskBoxes.SizeText(entry.Size)}   {entry.Modified:MM-dd HH:mm}", FontSize = 11, Opacity = 0.6, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 4, 0), Foreground = Theme.Text };
            Grid.SetColumn(meta, 2);
            g.Children.Add(meta);
        }
        g.Children.Add(name);
        g.Children.Add(edit);
        return g;
    }


    // 容器样式：悬停和选中各画自己的底色
    private Style ItemStyle()
    {
        var template = new ControlTemplate(typeof(ListBoxItem));
        // The name "Bd" lets the trigger setters below target this Border.
        var border = new FrameworkElementFactory(typeof(Border), "Bd");
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        border.SetValue(Border.PaddingProperty, new Thickness(2));
        // The Border takes the item's Background, so the drop highlight that Highlight sets on the
        // item shows through.
        border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        border.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        template.VisualTree = border;
        // The selected trigger is added after the hover trigger, so when both match the later one,
        // the selection colour, wins.
        Trigger hot = new() { Property = UIElement.IsMouseOverProperty, Value = true };
        hot.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(24, 128, 128, 128)), "Bd"));
        template.Triggers.Add(hot);
        Trigger picked = new() { Property = ListBoxItem.IsSelectedProperty, Value = true };
        picked.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(64, 96, 156, 255)), "Bd"));
        template.Triggers.Add(picked);
        Style style = new(typeof(ListBoxItem));
        style.Setters.Add(new Setter(ListBoxItem.TemplateProperty, template));
        style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(2)));
        // The default is transparent, matching the brush that Highlight restores when the drop
        // highlight moves away.
        style.Setters.Add(new Setter(BackgroundProperty, Brushes.Transparent));
        style.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, null));
        style.Setters.Add(new Setter(HorizontalContentAlignmentProperty, System.Windows.HorizontalAlignment.Stretch));
        return style;
    }

    /// <summary>
    /// Folders are only reported through OpenFolder. If nothing subscribes, opening a folder does
    /// nothing.
    /// </summary>
    private void Activate(DeskEntry entry)
    {
        if (entry.IsFolder)
        {
            OpenFolder?.Invoke(entry.Path);
        }
        else
        {
            ShellKit.Open(entry.Path);
        }
    }

    /// <summary>按路径找到对应的项，没有就是 null。</summary>
    private ListBoxItem? ItemOf(string path) => Items.Cast<ListBoxItem>()
        .FirstOrDefault(i => string.Equals(((DeskEntry)i.Tag!).Path, path, StringComparison.OrdinalIgnoreCase));

    /// <summary>按路径开始重命名；菜单里建完就进重命名用这一条。</summary>
    public void BeginRename(string path)
    {
        if (ItemOf(path) is { } item)
        {
            BeginRename(item);
        }
    }

    /// <summary>
    /// When the display name hides an extension, only the shown part is edited and the hidden tail
    /// is appended on commit. For example, with name "report.txt" shown as "report", the hidden
    /// tail is ".txt", and typing "draft" renames to "draft.txt". If "report.txt" is shown in full,
    /// cut is 6 and only "report" is preselected.
    /// </summary>
    private void BeginRename(ListBoxItem item)
    {
        if (item.Content is not Grid g)
        {
            return;
        }
        DeskEntry entry = (DeskEntry)item.Tag!;
        TextBlock name = g.Children.OfType<TextBlock>().First(t => t.Tag as string == "name");
        TextBox edit = g.Children.OfType<TextBox>().First();
        name.Visibility = Visibility.Collapsed;
        edit.Visibility = Visibility.Visible;
        string shown = name.Text;                         // 隐藏扩展名时，显示名少了的那段留着，改完补回去
        string hidden = !entry.IsFolder && shown != entry.Name && entry.Name.StartsWith(shown, StringComparison.Ordinal)
            ? entry.Name[shown.Length..] : "";
        string editing = hidden.Length > 0 ? shown : entry.Name;
        edit.Text = editing;
        edit.Focus();
        int cut = entry.IsFolder || hidden.Length > 0 ? -1 : entry.Name.LastIndexOf('.');
        // A dot at index 0, as in ".gitignore", fails cut > 0, so the whole name is selected.
        edit.Select(0, cut > 0 ? cut : editing.Length);
        // Enter calls Finish, and the Focus() call inside it makes the box lose keyboard focus,
        // which calls Finish again. This flag makes the second call return.
        bool done = false;
        void Finish(bool commit)
        {
            if (done)
            {
                return;
            }
            done = true;
            edit.Visibility = Visibility.Collapsed;
            name.Visibility = Visibility.Visible;
            string final = edit.Text.Trim() + hidden;
            // A blank or unchanged name skips the rename, but the box is still swapped back for
            // the label.
            if (commit && edit.Text.Trim().Length > 0 && final != entry.Name)
            {
                ShellKit.Rename(Window.GetWindow(this), entry.Path, final);
                Touched?.Invoke();
            }
            Focus();
        }
        edit.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                Finish(true);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                Finish(false);
                e.Handled = true;
            }
        };
        // Clicking or tabbing away commits, just like Enter.
        edit.LostKeyboardFocus += (_, _) => Finish(true);
    }

    /// <summary>Enter / F2 / Delete 和 Ctrl 快捷键直接落到列表上。</summary>
    private void OnKey(object sender, KeyEventArgs e)
    {
        // Keys typed in the rename box stay with the box.
        if (e.OriginalSource is TextBox)
        {
            return;
        }
        bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        Window? owner = Window.GetWindow(this);
        switch (e.Key)
        {
            case Key.Enter when SelectedItems.Count > 0:
                // The selection is copied first, because Activate can raise OpenFolder, and the
                // owner may then refill Items.
                foreach (DeskEntry entry in SelectedItems.Cast<ListBoxItem>().Select(i => (DeskEntry)i.Tag!).ToList())
                {
                    Activate(entry);
                }
                e.Handled = true;
                break;
            case Key.F2 when SelectedItems.Count == 1:
                BeginRename((ListBoxItem)SelectedItems[0]!);
                e.Handled = true;
                break;
            case Key.Delete when SelectedItems.Count > 0:
                ShellKit.Recycle(owner, SelectedPaths);
                Touched?.Invoke();
                e.Handled = true;
                break;
            case Key.C when ctrl:
                ShellKit.CopyToClipboard(SelectedPaths, cut: false);
                e.Handled = true;
                break;
            case Key.X when ctrl:
                ShellKit.CopyToClipboard(SelectedPaths, cut: true);
                e.Handled = true;
                break;
            // Paste needs an owner window. Without one, Ctrl+V is left unhandled.
            case Key.V when ctrl && owner is not null:
                ShellKit.Paste(owner, Folder);
                Touched?.Invoke();
                e.Handled = true;
                break;
            case Key.A when ctrl:
                SelectAll();
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// 右键：点在已选的项上就对整批弹菜单；点在没选的项上先只选它；
    /// 点在空白处清掉选区，菜单里带上站点菜单。
    /// </summary>
    private void OnRightClick(object sender, MouseButtonEventArgs e)
    {
        Window? owner = Window.GetWindow(this);
        // No menu is shown without a window or before any folder has been shown.
        if (owner is null || Folder.Length == 0)
        {
            return;
        }
        // ContainerFromElement walks up from the clicked element to its ListBoxItem and returns
        // null for blank space.
        ListBoxItem? item = ItemsControl.ContainerFromElement(this, (DependencyObject)e.OriginalSource) as ListBoxItem;
        if (item is null)
        {
            SelectedItems.Clear();
        }
        else if (!item.IsSelected)
        {
            SelectedItems.Clear();
            item.IsSelected = true;
        }
        // A blank-area click passes no paths, so the menu applies to the folder itself.
        List<string> selected = item is null ? [] : SelectedPaths;
        Point at = PointToScreen(e.GetPosition(this));
        IReadOnlyList<ShellKit.MenuItem> tail = item is null ? (BlankMenu?.Invoke() ?? Array.Empty<ShellKit.MenuItem>()) : [];
        if (item is null)
        {
            // Current paths are snapshotted before the menu runs, so Show can spot the single
            // entry a New command creates.
            _beforeNew = Items.Cast<ListBoxItem>().Select(i => ((DeskEntry)i.Tag!).Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        // The last argument lets the menu ask for an in-place rename by path.
        ShellKit.ShowMenu(owner, Folder, selected, at, tail, path => BeginRename(path));
        // 记下的名字只留两秒，过期就不再当作新建
        if (_beforeNew is not null)
        {
            var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            var snapshot = _beforeNew;
            // Only this menu's snapshot expires; a newer menu's stays for its own two seconds.
            t.Tick += (_, _) => { t.Stop(); if (ReferenceEquals(_beforeNew, snapshot)) _beforeNew = null; };
            t.Start();
        }
        e.Handled = true;
    }

    /// <summary>
    /// 按下时记住点中的项和位置，移动够远就开拖。
    /// 在已选的多项之一上单击时先不动选区：松手而没有开拖时才把选区改为只含被点的那一项，拖出时保持选区不变。
    /// 点在空白处清掉选区。
    /// </summary>
    private void OnPress(object sender, MouseButtonEventArgs e)
    {
        // _pressAt is set only when an item is pressed, so dragging from blank space never starts
        // a drag-out.
        _pressItem = ItemsControl.ContainerFromElement(this, (DependencyObject)e.OriginalSource) as ListBoxItem;
        _pressAt = _pressItem is not null ? e.GetPosition(this) : null;
        _selectOnUp = false;
        // For example, with three items selected, a plain single click on one of them defers the
        // selection change until release.
        if (_pressItem?.IsSelected == true && Keyboard.Modifiers == ModifierKeys.None && SelectedItems.Count > 1 && e.ClickCount == 1)
        {
            _selectOnUp = true;
            // Marking the press handled also skips the item's own focus handling, so focus is
            // moved to the item by hand.
            e.Handled = true;                              // 要等松开看是点击还是开拖
            _pressItem.Focus();
        }
        // Presses whose source is a TextBox never clear the selection.
        if (_pressItem is null && e.OriginalSource is not TextBox)
        {
            SelectedItems.Clear();
            Focus();
        }
    }

    /// <summary>松手时没开拖：选区换成只含点中的那一项。</summary>
    private void OnRelease(object sender, MouseButtonEventArgs e)
    {
        // Reached only when no drag began, because OnMove clears _selectOnUp once it starts a
        // drag-out.
        if (_selectOnUp && _pressItem is not null)
        {
            SelectedItems.Clear();
            _pressItem.IsSelected = true;
        }
        _selectOnUp = false;
        _pressAt = null;
    }

    private void OnMove(object sender, MouseEventArgs e)
    {
        // Movement counts only after a press on an item and while the left button is still held.
        if (_pressAt is not Point at || _pressItem is null || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }
        Vector drag = e.GetPosition(this) - at;
        // Below both system drag thresholds, the gesture is still treated as a click.
        if (Math.Abs(drag.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(drag.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }
        // Clearing the press state makes one press start at most one drag-out, and keeps the
        // release from collapsing the selection.
        _pressAt = null;
        _selectOnUp = false;
        // Dragging an unselected item drags just that item.
        if (!_pressItem.IsSelected)
        {
            SelectedItems.Clear();
            _pressItem.IsSelected = true;
        }
        List<string> selected = SelectedPaths;
        if (selected.Count == 0 || Window.GetWindow(this) is not { } owner)
        {
            return;
        }
        // This set keeps dragged folders from being offered as drop targets if the drag comes back
        // over this grid.
        _draggingOut = selected.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (ListBoxItem picked in SelectedItems.Cast<ListBoxItem>())
        {
            picked.Opacity = 0.45;                       // 拖出中的项变淡
        }
        try
        {
            ShellKit.DragOut(this, owner, selected);     // 同步阻塞到拖放结束
        }
        finally
        {
            _draggingOut = null;
            // Opacity is reset on every item, not only the ones dimmed, since the selection may
            // differ by now.
            foreach (ListBoxItem item in Items.Cast<ListBoxItem>())
            {
                item.Opacity = 1;
            }
            Touched?.Invoke();                            // 对方真拖走了就刷新一次
        }
    }

    private HashSet<string>? _draggingOut;               // 正往外拖着的路径：自己落回自己身上不算
    /// <summary>
    /// The IDataObject of the drag being tracked. A different reference means a new drag.
    /// </summary>
    private object? _dragData;                           // 同一次拖动里不反复取
    private string[]? _dragFiles;
    private ListBoxItem? _dropItem;
    /// <summary>
    /// Caches, per target, whether every dragged file shares the target's volume. It is cleared
    /// whenever a new drag is seen.
    /// </summary>
    private readonly Dictionary<string, bool> _sameVolume = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>本次拖动带的路径，同一次拖动只取一次；拖的不是文件时为 null。</summary>
    private string[]? FilesOf(DragEventArgs e)
    {
        if (!ReferenceEquals(e.Data, _dragData))
        {
            _dragData = e.Data;
            _sameVolume.Clear();
            try
            {
                _dragFiles = e.Data.GetDataPresent(DataFormats.FileDrop)
                    ? e.Data.GetData(DataFormats.FileDrop) as string[] : null;
            }
            catch (COMException)
            {
                _dragFiles = null;
            }
        }
        return _dragFiles;
    }

    // 松手：把拖进来的文件复制或移动到目标文件夹
    private void OnDrop(object? sender, DragEventArgs e)
    {
        string[]? files = FilesOf(e);
        Highlight(null);
        // Reset so the next drag re-reads its data and recomputes the volume cache.
        _dragData = null;
        if (files is null || TargetOf(e, files) is not { } hit)
        {
            return;
        }
        // The effect is worked out again at drop time from the current key state.
        DragDropEffects effect = EffectFor(e, files, hit.target);
        e.Effects = effect;
        e.Handled = true;
        if (effect == DragDropEffects.None)
        {
            return;
        }
        Window? owner = Window.GetWindow(this);
        // The transfer is queued to run after this handler returns.
        Dispatcher.BeginInvoke(() =>
        {
            ShellKit.Transfer(owner, files, hit.target, effect == DragDropEffects.Copy);
            Touched?.Invoke();
        });
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Bumping the ticket cancels any pending leave callback, so a DragLeave followed at once
        // by DragOver (moving between child elements) does not flicker the highlight.
        _leaveTicket++;
        string[]? files = FilesOf(e);
        (string target, ListBoxItem? item)? hit = files is not null ? TargetOf(e, files) : null;
        // No files or no valid target gives None, which also turns the highlight off.
        e.Effects = hit is { } h ? EffectFor(e, files!, h.target) : DragDropEffects.None;
        Highlight(e.Effects == DragDropEffects.None ? null : hit?.item);
        e.Handled = true;
    }

    /// <summary>离开文件区时取消高亮；挪到别人家时新那边的 OnDragOver 紧跟着会亮起来。</summary>
    private int _leaveTicket;
    private void OnDragLeave(object sender, DragEventArgs e)
    {
        // The callback runs at Input priority, after any DragOver already queued has had the
        // chance to bump the ticket.
        int ticket = ++_leaveTicket;
        Dispatcher.BeginInvoke(() =>
        {
            if (ticket != _leaveTicket)
            {
                return;                                   // 期间又进入过：当前高亮仍是有效的
            }
            Highlight(null);
            _dragData = null;                             // 挪去别人家：下次进来是新的一次
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Returning early for the same item avoids creating a new brush on every DragOver.
    /// </summary>
    private void Highlight(ListBoxItem? item)
    {
        if (ReferenceEquals(item, _dropItem))
        {
            return;
        }
        if (_dropItem is not null)
        {
            _dropItem.Background = Brushes.Transparent;
        }
        _dropItem = item;
        if (item is not null)
        {
            // Its alpha of 85 is stronger than the selection's 64, so the drop target stands out
            // among selected items.
            item.Background = new SolidColorBrush(Color.FromArgb(85, 96, 156, 255));
        }
    }

    /// <summary>
    /// 悬在谁上面就进谁：文件夹里可以放；文件不行，就往当前文件夹送。
    /// </summary>
    private (string target, ListBoxItem? item)? TargetOf(DragEventArgs e, string[] files)
    {
        ListBoxItem? item = ItemsControl.ContainerFromElement(this, (DependencyObject)e.OriginalSource) as ListBoxItem;
        // An item is a target only if it is a folder that is not itself being dragged out of this
        // grid.
        ListBoxItem? folder = item?.Tag is DeskEntry { IsFolder: true } && _draggingOut?.Contains(((DeskEntry)item.Tag!).Path) != true
            ? item : null;
        // Dropping on a file or on blank space targets the folder being shown.
        string? target = folder?.Tag is DeskEntry hit ? hit.Path : Folder;
        // 落到被拖的文件夹自己或它的子孙上不能放
        return target.Length == 0 || files.Any(f => string.Equals(f, target, StringComparison.OrdinalIgnoreCase)
            || target.StartsWith(f.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            ? null : (target, folder);
    }

    /// <summary>
    /// 按键和目标盘决定效果：Ctrl 复制，Shift 移动；都没按时同盘（<see cref="ShellKit.SameVolume"/>）移动、跨盘复制。
    /// 对方不许这个效果时退回复制，复制也不许就不放。
    /// </summary>
    private DragDropEffects EffectFor(DragEventArgs e, string[] files, string target)
    {
        DragDropEffects wanted = e.AllowedEffects;
        // Ctrl wins over Shift. With neither held, the cached all-files SameVolume check picks
        // Move or Copy.
        DragDropEffects pressed = e.KeyStates.HasFlag(DragDropKeyStates.ControlKey) ? DragDropEffects.Copy
            : e.KeyStates.HasFlag(DragDropKeyStates.ShiftKey) ? DragDropEffects.Move
            : (_sameVolume.TryGetValue(target, out bool same) ? same : _sameVolume[target] = files.All(f => ShellKit.SameVolume(f, target)))
                ? DragDropEffects.Move : DragDropEffects.Copy;
        // 移动到原来所在的文件夹里是空操作
        if (pressed == DragDropEffects.Move && files.All(f =>
            string.Equals(Path.GetDirectoryName(f), target.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)))
        {
            return DragDropEffects.None;
        }
        // For example, if the source allows only Copy and Move was chosen, Copy is used; if it
        // allows only Move and Copy was chosen, the result is None.
        return (wanted & pressed) != 0 ? pressed : (wanted & DragDropEffects.Copy) != 0 ? DragDropEffects.Copy : DragDropEffects.None;
    }
}
