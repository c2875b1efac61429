/*
 * Shows a project folder as a flat, indented list of rows, with selection, keyboard navigation,
 * rename, context menus and drag and drop in both directions. Folder listings are cached per
 * folder in _children, and only the root and expanded folders are read. Flat walks that cache
 * depth-first, and Rebuild turns each visible entry into a Border row, recording the rows in _rows
 * in screen order. Selection, anchor, rename and drag state live in fields that all the handlers
 * share, and most changes end in a full Rebuild. A FileSystemWatcher marks changed parent folders
 * dirty, and a 300 ms dispatcher timer rereads them in one batch and then raises FilesChanged.
 */
using System.IO;
using Path = System.IO.Path;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Ralnelia.Core.Model;

// Ralnelia 里那个「工程的文件夹」：选中、方向键、拖放、改名都在这里。
// 底下有文件系统监视器，文件一动就更新。
namespace Ralnelia.App;

internal sealed class FolderTree : UserControl
{
	/// <summary>
	/// One directory entry. IsFolder is false for a package folder, so a package is shown as a leaf
	/// with no disclosure button.
	/// </summary>
	sealed record Node(string Path, string Name, bool IsFolder, DateTime Modified);

	/// <summary>
	/// A visible row, with its depth and the Border built for it. The order of _rows is screen
	/// order, which Selection, Shift ranges and the arrow keys depend on.
	/// </summary>
	sealed record Row(Node Node, int Depth, FrameworkElement Element);

	readonly MainWindow _main;
	bool _editable;
	FolderScan? _scan;
	bool _onlySessions;
	/// <summary>
	/// Cached listings keyed by full folder path, compared without case. A key exists only for
	/// folders that have been read, and Reload rereads only dirty folders that are already keys
	/// here.
	/// </summary>
	readonly Dictionary<string, List<Node>> _children = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Full paths of open folders. A path can stay in this set while its parent is collapsed, so
	/// reopening the parent shows it open again.
	/// </summary>
	readonly HashSet<string> _expanded = new(StringComparer.OrdinalIgnoreCase);
	readonly HashSet<string> _selected = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// The row a Shift range starts from and the row the arrow keys move from. Left and Right
	/// expand or collapse it.
	/// </summary>
	string? _anchor;
	List<Row> _rows = [];
	readonly StackPanel _panel = new();
	/// <summary>
	/// Hit testing is off so that clicks pass through the marquee layer to the rows underneath.
	/// </summary>
	readonly Canvas _overlay = new() { IsHitTestVisible = false };
	readonly Rectangle _marquee = new() { Visibility = Visibility.Collapsed, StrokeThickness = 1 };
	readonly Grid _host = new() { Background = Brushes.Transparent };
	FileSystemWatcher? _watcher;
	/// <summary>
	/// Parent folders touched by watcher events since the last reload. They are filled on the UI
	/// thread and emptied by Reload.
	/// </summary>
	readonly HashSet<string> _dirty = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Debounce timer: each event restarts it, so a burst of changes causes a single Reload 300 ms
	/// after the last event.
	/// </summary>
	readonly System.Windows.Threading.DispatcherTimer _reload = new() { Interval = TimeSpan.FromMilliseconds(300) };

	public Guid ProjectId { get; }
	public string Root { get; }
	public event Action? FilesChanged;

	public FolderTree(MainWindow main, Guid projectId, string root, bool editable)
	{
		_main = main;
		ProjectId = projectId;
		// Trailing backslashes are trimmed so that Root matches the keys in _children and the
		// results of Path.GetDirectoryName. Watcher parents and Walk(Root) look up those same
		// keys. A drive root keeps its backslash, as Path.GetDirectoryName gives it.
		Root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
		_editable = editable;
		Focusable = true;
		FocusVisualStyle = null;     // 连选它本身的虚线框
		AllowDrop = true;
		AutomationProperties.SetName(this, "项目文件夹");
		_marquee.Fill = Ui.Tint(Theme.Current.Accent, 38);
		_marquee.Stroke = Ui.Tint(Theme.Current.Accent, 179);
		_overlay.Children.Add(_marquee);
		_host.Children.Add(_panel);
		_host.Children.Add(_overlay);
		Content = _host;
		// Expanded folders are stored relative with '/' separators. Any that no longer exist on
		// disk are dropped here.
		foreach (var rel in App.Marks.Expanded(projectId))
		{
			var dir = Path.Combine(Root, rel.Replace('/', '\\'));
			if (Directory.Exists(dir)) _expanded.Add(dir);
		}
		Load(Root);
		foreach (var dir in _expanded.ToList()) Load(dir);  // 上次开着的夹，重启还是开着
		_reload.Tick += (_, _) => Reload();
		// The watcher exists only while the control is loaded, so a tree that is not on screen
		// holds no watcher.
		Loaded += (_, _) => StartWatching();
		Unloaded += (_, _) => StopWatching();
		Rebuild();
	}

	public void Update(FolderScan? scan, bool onlySessions, bool editable)
	{
		_scan = scan; _onlySessions = onlySessions; _editable = editable;
		Rebuild();
	}

	/// <summary>
	/// Folders sort before files because OrderByDescending puts true first, and each group is in
	/// natural name order. Hidden entries are skipped. An unreadable folder gives an empty list
	/// rather than an exception, so it looks empty.
	/// </summary>
	static List<Node> ListDir(string dir)
	{
		var list = new List<Node>();
		try
		{
			foreach (var f in new DirectoryInfo(dir).EnumerateFileSystemInfos())
			{
				if (FolderScan.IsHidden(f)) continue;
				bool folder = f is DirectoryInfo;
				list.Add(new Node(f.FullName, f.Name, folder && !FolderScan.IsPackage(f.FullName), f.LastWriteTime));
			}
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
		return list.OrderByDescending(n => n.IsFolder).ThenBy(n => n.Name, FileOps.NaturalOrder).ToList();
	}

	void Load(string dir) => _children[dir] = ListDir(dir);

	void StartWatching()
	{
		if (_watcher != null || !Directory.Exists(Root)) return;
		try
		{
			_watcher = new FileSystemWatcher(Root)
			{
				IncludeSubdirectories = true,
				NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite,
				InternalBufferSize = 64 * 1024,
			};
			// Only the parent folder of a changed path is reloaded. A Renamed event marks both the
			// old and the new parent.
			FileSystemEventHandler h = (_, e) => Touched(e.FullPath);
			_watcher.Created += h; _watcher.Deleted += h; _watcher.Changed += h;
			_watcher.Renamed += (_, e) => { Touched(e.OldFullPath); Touched(e.FullPath); };
			// After a buffer overflow or another watcher error, individual events may be lost, so
			// every cached folder is marked dirty.
			_watcher.Error += (_, _) =>
			{
				// 事件丢了就整棵重读一遍
				Dispatcher.BeginInvoke(() =>
				{
					foreach (var d in _children.Keys) _dirty.Add(d);
					_reload.Stop(); _reload.Start();
				});
			};
			_watcher.EnableRaisingEvents = true;
		}
		catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException)
		{
			_watcher = null;   // 网络盘之类没法监视，就不监视
		}
	}

	void StopWatching()
	{
		_watcher?.Dispose(); _watcher = null;
		_reload.Stop();
	}

	void Touched(string path)
	{
		string? parent = Path.GetDirectoryName(path);
		// The parent is computed on the watcher thread. Marking it and restarting the timer happen
		// on the UI thread.
		Dispatcher.BeginInvoke(() =>
		{
			if (parent != null) _dirty.Add(parent);
			_reload.Stop();
			_reload.Start();
		});
	}

	void Reload()
	{
		_reload.Stop();
		// Dirty folders that were never loaded are skipped; they are read fresh when expanded. A
		// folder that has vanished loses both its cache entry and its expanded state.
		foreach (var d in _dirty.Where(_children.ContainsKey).ToList())
		{
			if (Directory.Exists(d)) Load(d);
			else { _children.Remove(d); _expanded.Remove(d); }
		}
		_dirty.Clear();
		// Selected paths that no longer exist are dropped, so the menus and keys never act on
		// them.
		_selected.RemoveWhere(p => !File.Exists(p) && !Directory.Exists(p));
		Rebuild();
		FilesChanged?.Invoke();
	}

	string Relative(string path) => FolderScan.Relative(Root, path);

	/// <summary>
	/// Builds the visible list of (node, depth) pairs, depth-first. Children of a folder are added
	/// only when the folder is open and has a cached listing.
	/// </summary>
	List<(Node, int)> Flat()
	{
		var hidden = App.Marks.Hidden(ProjectId);
		var keep = _onlySessions ? SessionPaths() : null;     // 只看工程时只剩工程
		var rows = new List<(Node, int)>();
		void Walk(string dir, int depth)
		{
			foreach (var node in _children.GetValueOrDefault(dir) ?? [])
			{
				// A hidden entry is skipped together with everything under it, because the walk
				// never descends into it.
				if (FolderScan.IsMarked(Relative(node.Path), hidden)) continue;
				// In sessions-only mode, a row stays if it is a session path, contains one, or
				// lies inside one. For example, with a session file at Root\a\b.prj, the rows a
				// and a\b.prj remain and their siblings go. With no scan loaded, keep is empty and
				// nothing is shown.
				if (keep != null && !keep.Any(k => Same(node.Path, k) || FileOps.IsInside(k, node.Path) || FileOps.IsInside(node.Path, k))) continue;
				rows.Add((node, depth));
				if (node.IsFolder && _expanded.Contains(node.Path)) Walk(node.Path, depth + 1);
			}
		}
		Walk(Root, 0);
		return rows;
	}

	/// <summary>
	/// Compares paths without case and ignores trailing backslashes, so "C:\P\a\" equals "c:\p\A".
	/// </summary>
	static bool Same(string a, string b) => string.Equals(a.TrimEnd('\\'), b.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// A session that has its own folder is matched by that folder, and any other session by its
	/// main file.
	/// </summary>
	List<string> SessionPaths() => _scan?.Sessions.Select(s => s.IsOwnFolder ? s.Dir : s.Main.Path).ToList() ?? [];

	(FolderScan.Session Session, bool Own)? SessionOf(Node node)
	{
		if (_scan == null) return null;
		if (node.IsFolder)
		{
			var own = _scan.Sessions.FirstOrDefault(s => s.IsOwnFolder && Same(s.Dir, node.Path));
			if (own != null) return (own, true);
		}
		var file = _scan.Sessions.FirstOrDefault(s => s.Versions.Prepend(s.Main).Any(e => Same(e.Path, node.Path)));
		return file == null ? null : (file, false);
	}

	/// <summary>
	/// Throws away all rows and rebuilds them from Flat. This refreshes backgrounds, accessible
	/// names, rename boxes and disclosure glyphs together, and replaces every Border in _rows.
	/// </summary>
	void Rebuild()
	{
		_panel.Children.Clear();
		_rows = [];
		var flat = Flat();
		// The empty message depends on whether the root is missing, sessions-only mode hid
		// everything, or the folder really has nothing visible.
		if (flat.Count == 0)
			_panel.Children.Add(new TextBlock
			{
				Text = !Directory.Exists(Root) ? "找不到这个文件夹了" : _onlySessions ? "这里没认出工程" : "文件夹是空的",
				FontSize = 11,
				Foreground = Theme.Text3,
				Margin = new Thickness(4, 4, 0, 4),
			});
		var doneMarks = App.Marks.Done(ProjectId);
		foreach (var (node, depth) in flat)
		{
			var row = RowView(node, depth, doneMarks);
			_rows.Add(new Row(node, depth, row));
			_panel.Children.Add(row);
		}
		// 最底下再留一条能对准的窄口，好让鼠标把内容拽到最后
		_panel.Children.Add(new Border { Height = 20, Background = Brushes.Transparent });
	}

	/// <summary>
	/// Builds one row: trailing session label and Open button on the right, then indent, disclosure
	/// button, icon, name or rename box, and the done and fresh marks. The Border's Tag holds the
	/// node, which is how context menu and drop handling recognise rows.
	/// </summary>
	Border RowView(Node node, int depth, IReadOnlySet<string> doneMarks)
	{
		bool sel = _selected.Contains(node.Path);
		var session = SessionOf(node);
		bool done = FolderScan.IsMarked(Relative(node.Path), doneMarks);
		bool skip = node.IsFolder && FolderScan.SkippedDirs.Contains(node.Name);
		bool openable = FolderScan.AppFor(node.Path) != null;
		// "Fresh" means a media file written within the last 48 hours of the current clock.
		bool fresh = FolderScan.IsMedia(node.Path) && node.Modified > DateTime.Now.AddDays(-2);
		bool expanded = _expanded.Contains(node.Path);
		var onSel = sel ? Theme.OnAccent : Theme.Text;

		var dock = new DockPanel { LastChildFill = true };
		var trailing = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
		if (session is { } ss && ss.Own)
			trailing.Children.Add(new TextBlock
			{
				Text = ss.Session.App + (ss.Session.Exports.Count > 0 ? $" · {ss.Session.Exports.Count} 个导出" : ""),
				FontSize = 10,
				Foreground = sel ? Theme.OnAccent : Theme.Text3,
				VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness(6, 0, 6, 0),
			});
		// Open appears for any session row and for files that have an associated app. The click is
		// marked handled so that it does not also select the row.
		if (session != null || openable)
		{
			var open = new Button
			{
				Content = "打开",
				Style = (Style)FindResource("Compact"),
				Padding = new Thickness(8, 2, 8, 2),
				Focusable = false,
			};
			AutomationProperties.SetName(open, $"打开「{node.Name}」");
			open.Click += (_, e) => { e.Handled = true; OpenNode(node); };
			trailing.Children.Add(open);
		}
		DockPanel.SetDock(trailing, Dock.Right);
		dock.Children.Add(trailing);

		// Each level of depth indents the row by 16 px. Files get a 14 px spacer in place of the
		// disclosure button so their names line up with folder names.
		var line = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(depth * 16, 0, 0, 0) };
		if (node.IsFolder)
		{
			var twist = new Button
			{
				Content = Ui.Disclosure(expanded),
				Style = (Style)FindResource("Plain"),
				Width = 14,
				Height = 18,
				Focusable = false,
				Foreground = sel ? Theme.OnAccent : Theme.Text3,
				ToolTip = expanded ? "收起" : "展开",
			};
			((TextBlock)twist.Content).FontSize = 8;
			((TextBlock)twist.Content).Opacity = 1;
			AutomationProperties.SetName(twist, $"{(expanded ? "收起" : "展开")}「{node.Name}」");
			twist.Click += (_, e) => { e.Handled = true; Toggle(node.Path); };
			line.Children.Add(twist);
		}
		else line.Children.Add(new Border { Width = 14 });

		line.Children.Add(new System.Windows.Controls.Image { Source = FileOps.Icon(node.Path, node.IsFolder), Width = 16, Height = 16, Margin = new Thickness(2, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
		if (_renaming == node.Path)
		{
			var box = new TextBox { Text = node.Name, FontSize = 12, MinWidth = 160, Padding = new Thickness(2, 0, 2, 0), VerticalAlignment = VerticalAlignment.Center };
			AutomationProperties.SetName(box, "新名字");
			// 默认选中扩展名之前的部分
			box.Loaded += (_, _) =>
			{
				box.Focus();
				// Only the part before the last dot is selected. For "clip.final.mp4" the dot is
				// at 10, so "clip.final" is selected. Folders, and names like ".env" where the dot
				// is at 0, select the whole name.
				int dot = node.IsFolder ? -1 : node.Name.LastIndexOf('.');
				box.Select(0, dot > 0 ? dot : node.Name.Length);
			};
			box.KeyDown += (_, e) =>
			{
				if (e.Key == Key.Enter) { e.Handled = true; CommitRename(box.Text); }
				else if (e.Key == Key.Escape) { e.Handled = true; _renaming = null; Rebuild(); Focus(); }
			};
			// Leaving the box commits the name. The check stops a second commit when
			// CommitRename's own Rebuild takes focus away.
			box.LostKeyboardFocus += (_, _) => { if (_renaming == node.Path) CommitRename(box.Text); };
			line.Children.Add(box);
		}
		else line.Children.Add(new TextBlock
		{
			Text = node.Name,
			FontSize = 12,
			Foreground = onSel,
			VerticalAlignment = VerticalAlignment.Center,
			TextTrimming = TextTrimming.CharacterEllipsis,
			FontWeight = session is { Own: true } ? FontWeights.Medium : FontWeights.Normal,
		});
		if (done) line.Children.Add(new TextBlock
		{
			Text = "\uE73E", FontFamily = Ui.IconFont,
			FontSize = 8, FontWeight = FontWeights.Bold, Foreground = sel ? Theme.OnAccent : Theme.Text3,
			Margin = new Thickness(5, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
		});
		if (fresh) line.Children.Add(new Ellipse { Width = 5, Height = 5, Fill = sel ? Theme.OnAccent : Theme.Accent, Margin = new Thickness(5, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, ToolTip = "两天内的新导出" });

		dock.Children.Add(line);
		var row = new Border
		{
			Child = dock, Tag = node,
			CornerRadius = new CornerRadius(5), Padding = new Thickness(4, 3, 4, 3),
			Background = sel ? Ui.Tint(Theme.Current.Accent, 217) : Brushes.Transparent,
			Opacity = done || skip ? 0.45 : 1,
			AllowDrop = true,
		};
		// 窗口读屏该念出的是这一行叫什么、在没在挑选中，不是「边框、容器、静态文本」这种字
		AutomationProperties.SetName(row, node.Name + (sel ? "，已选中" : "") + (done ? "，已做完" : ""));
		row.MouseLeftButtonDown += (_, e) => RowDown(node, e);
		// 右击这里只管选中，菜单由这一行自己的 ContextMenu 弹出；
		// 容器那边见到源头是行就不再另开一份，免得「右击弹两个菜单」。
		row.MouseRightButtonDown += (_, _) =>
		{
			Focus();
			if (!_selected.Contains(node.Path)) Select(new[] { node.Path }, node.Path);
		};
		row.ContextMenu = new ContextMenu();
		// The menu is filled each time it opens, so it reflects the selection at that moment.
		row.ContextMenuOpening += (_, _) => FillItemMenu(row.ContextMenu, node);
		return row;
	}

	Border? RowElement(string path) => _rows.FirstOrDefault(r => Same(r.Node.Path, path))?.Element as Border;

	void Toggle(string path) => SetExpanded(path, !_expanded.Contains(path));

	/// <summary>
	/// Does nothing when the state would not change or the folder is gone. Opening rereads the
	/// folder from disk, and collapsing deselects entries below it, leaving the folder itself
	/// selected. The state is also written to the stored marks.
	/// </summary>
	void SetExpanded(string path, bool open)
	{
		if (open == _expanded.Contains(path) || !Directory.Exists(path)) return;
		if (open) { _expanded.Add(path); Load(path); }
		else { _expanded.Remove(path); _selected.RemoveWhere(p => FileOps.IsInside(p, path) && !Same(p, path)); }
		App.Marks.SetExpanded(ProjectId, Relative(path), open);
		Rebuild();
	}

	void Select(IEnumerable<string> paths, string? anchor)
	{
		_selected.Clear();
		foreach (var p in paths) _selected.Add(p);
		_anchor = anchor;
		Rebuild();
	}

	/// <summary>
	/// Selected paths in screen order. Selected paths that are not visible, for example inside a
	/// hidden entry, are left out.
	/// </summary>
	List<string> Selection() => _rows.Select(r => r.Node.Path).Where(_selected.Contains).ToList();

	/// <summary>
	/// Handling the press here keeps it from reaching the control's own handler, which would start
	/// a marquee.
	/// </summary>
	void RowDown(Node node, MouseButtonEventArgs e)
	{
		e.Handled = true;
		Focus();
		// While another row is being renamed, a press elsewhere only takes focus.
		if (_renaming != null && _renaming != node.Path) return;
		// The first click of a double-click has already run the selection code below. The second
		// click opens an own-session folder, toggles any other folder, and opens a file.
		if (e.ClickCount == 2)
		{
			var session = SessionOf(node);
			if (session is { Own: true }) OpenNode(node);
			else if (node.IsFolder) Toggle(node.Path);
			else OpenNode(node);
			return;
		}
		var keys = Keyboard.Modifiers;
		var flat = _rows.Select(r => r.Node.Path).ToList();
		if (keys.HasFlag(ModifierKeys.Shift) && _anchor != null && flat.Contains(_anchor, StringComparer.OrdinalIgnoreCase))
		{
			// The range covers both ends. With the anchor at row 5 and a click on row 2, it skips
			// 2 and takes 4, giving rows 2 to 5. With Control also held, the range is added to the
			// current selection.
			int a = flat.FindIndex(p => Same(p, _anchor)), b = flat.FindIndex(p => Same(p, node.Path));
			var range = flat.Skip(Math.Min(a, b)).Take(Math.Abs(a - b) + 1);
			if (keys.HasFlag(ModifierKeys.Control)) range = range.Concat(_selected);
			Select(range.ToList(), _anchor);
		}
		else if (keys.HasFlag(ModifierKeys.Control))
		{
			if (!_selected.Remove(node.Path)) _selected.Add(node.Path);
			_anchor = node.Path;
			Rebuild();
		}
		else if (_selected.Contains(node.Path) && _selected.Count > 1)
			_collapseOnUp = node.Path;   // 先留着，松开时才收成这一项；拖起来就保留多选
		else
			Select([node.Path], node.Path);
		// The press point and node are kept so that OnMouseMove can start a file drag once the
		// pointer moves far enough.
		_pressAt = e.GetPosition(this);
		_pressNode = node;
	}

	Point? _pressAt;
	Node? _pressNode;
	string? _collapseOnUp;
	string? _renaming;

	/// <summary>
	/// Only presses on empty space get here, because row presses are already handled. They start a
	/// marquee selection, and Control keeps the current selection as its base.
	/// </summary>
	protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
	{
		base.OnMouseLeftButtonDown(e);
		if (e.Handled) return;
		Focus();
		if (_renaming != null) return;
		_marqueeBase = Keyboard.Modifiers.HasFlag(ModifierKeys.Control)
			? new HashSet<string>(_selected, StringComparer.OrdinalIgnoreCase)
			: new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		// 空白地方不是只清掉选中——要画框先得让别的勾掉，不然画出来是一片蓝
		if (_marqueeBase.Count == 0 && _selected.Count > 0) Select([], null);
		_marqueeStart = e.GetPosition(_host);
		// Capturing the mouse keeps move and release events coming while the marquee is dragged
		// past the control's edge.
		CaptureMouse();
		e.Handled = true;
	}

	Point? _marqueeStart;
	HashSet<string> _marqueeBase = new(StringComparer.OrdinalIgnoreCase);

	protected override void OnMouseMove(MouseEventArgs e)
	{
		base.OnMouseMove(e);
		// When the button is released outside the control, the pending drag press is dropped.
		if (e.LeftButton != MouseButtonState.Pressed) { _pressAt = null; return; }
		if (_marqueeStart is { } start)
		{
			var now = e.GetPosition(_host);
			// Rect normalises the two corners, so dragging up or left gives a positive size.
			var r = new Rect(start, now);
			Canvas.SetLeft(_marquee, r.X);
			Canvas.SetTop(_marquee, r.Y);
			_marquee.Width = r.Width;
			_marquee.Height = r.Height;
			_marquee.Visibility = Visibility.Visible;
			var hit = _rows.Where(row => Bounds(row.Element).IntersectsWith(r)).Select(row => row.Node.Path);
			var set = new HashSet<string>(_marqueeBase.Concat(hit), StringComparer.OrdinalIgnoreCase);
			// The selection becomes the base set plus every row the box touches, and rows are
			// repainted only when that set changes.
			if (!set.SetEquals(_selected))
			{
				_selected.Clear();
				foreach (var p in set) _selected.Add(p);
				RepaintSelection();
			}
		}
		else if (_pressAt is { } at && _pressNode is { } node)
		{
			var d = e.GetPosition(this) - at;
			// No drag starts until the pointer moves past the system drag distance on either axis.
			if (Math.Abs(d.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(d.Y) < SystemParameters.MinimumVerticalDragDistance) return;
			_pressAt = null;
			_collapseOnUp = null;
			if (!_selected.Contains(node.Path)) Select([node.Path], node.Path);
			// DoDragDrop does not return until the drag ends, so the deferred single selection is
			// cancelled beforehand to keep a multi-row drag intact.
			DragOut(Selection());
		}
	}

	protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
	{
		base.OnMouseLeftButtonUp(e);
		if (_marqueeStart != null)
		{
			_marqueeStart = null;
			_marquee.Visibility = Visibility.Collapsed;
			ReleaseMouseCapture();
			// Marquee moves repaint only backgrounds, so a full rebuild here brings the accessible
			// names ("已选中") up to date.
			Rebuild();
		}
		// A plain click inside a multi-selection that did not become a drag collapses the
		// selection to that row on release.
		if (_collapseOnUp is { } path) Select([path], path);
		_collapseOnUp = null;
		_pressAt = null;
	}

	Rect Bounds(FrameworkElement element)
	{
		// An element that is no longer under _host cannot be transformed and counts as empty, so
		// it never intersects the marquee.
		try { return element.TransformToAncestor(_host).TransformBounds(new Rect(0, 0, element.ActualWidth, element.ActualHeight)); }
		catch (InvalidOperationException) { return Rect.Empty; }
	}

	void RepaintSelection()
	{
		// 改底色就够，不必整棵重建——圈选时每动一下都来一趟，屏幕会闪
		foreach (var row in _rows)
		{
			if (row.Element is Border b)
				b.Background = _selected.Contains(row.Node.Path) ? Ui.Tint(Theme.Current.Accent, 217) : Brushes.Transparent;
		}
	}

	protected override void OnKeyDown(KeyEventArgs e)
	{
		base.OnKeyDown(e);
		if (e.Handled || _renaming != null) return;
		// Actions take the selection in screen order. Keys other than those listed fall to default
		// and stay unhandled.
		var selected = Selection();
		bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
		bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
		var flat = _rows.Select(r => r.Node.Path).ToList();
		switch (e.Key)
		{
			case Key.Enter:
				foreach (var p in selected)
					if (_rows.FirstOrDefault(r => Same(r.Node.Path, p)) is { } row) OpenNode(row.Node);
				break;
			case Key.Escape:
				Select([], null);
				break;
			case Key.Space:
				if (selected.Count == 1) OpenNode(_rows.First(r => Same(r.Node.Path, selected[0])).Node);
				break;
			case Key.Left or Key.Right:
				// Acts only on the anchor, and only when it is a real folder that is not a
				// package. Right opens it and Left closes it.
				if (_anchor is { } dir && Directory.Exists(dir) && !FolderScan.IsPackage(dir)) SetExpanded(dir, e.Key == Key.Right);
				break;
			case Key.Down or Key.Up:
				if (flat.Count == 0) break;
				int cur = _anchor == null ? -1 : flat.FindIndex(p => Same(p, _anchor));
				// With no anchor, Down starts at the first row and Up at the last. Otherwise the
				// anchor moves one row and is clamped, so Down on the last row stays there.
				int next = Math.Clamp(cur < 0 ? (e.Key == Key.Down ? 0 : flat.Count - 1) : cur + (e.Key == Key.Up ? -1 : 1), 0, flat.Count - 1);
				// Shift only adds rows, so moving back over a selected row does not deselect it.
				if (shift && _anchor != null) { _selected.Add(flat[next]); _anchor = flat[next]; Rebuild(); }
				else Select([flat[next]], flat[next]);
				RowElement(flat[next])?.BringIntoView();
				break;
			case Key.Delete:
				// The tree is not reloaded here. The rows change when the watcher reports the
				// files as gone.
				if (selected.Count > 0 && _editable) FileOps.Recycle(selected);
				break;
			case Key.F2:
				if (selected.Count == 1 && _editable) StartRename(selected[0]);
				break;
			case Key.A when ctrl:
				Select(flat, flat.FirstOrDefault());
				break;
			case Key.C when ctrl:
				if (selected.Count > 0) FileOps.CopyToClipboard(selected);
				break;
			case Key.O when ctrl:
				foreach (var p in selected)
					if (_rows.FirstOrDefault(r => Same(r.Node.Path, p)) is { } row) OpenNode(row.Node);
				break;
			default: return;
		}
		e.Handled = true;
	}

	/// <summary>
	/// The rename box exists only after the Rebuild. It takes focus in its Loaded handler.
	/// </summary>
	void StartRename(string path)
	{
		_selected.Clear();
		_selected.Add(path);
		_anchor = path;
		_renaming = path;        // 先记上——留给失焦链
		Rebuild();
	}

	void CommitRename(string name)
	{
		string? path = _renaming;
		if (path == null) return;
		_renaming = null;    // 先清——重建会让焦点离开，失焦那边会再进来一次
		// A null result means the rename did not happen; the old row is simply rebuilt without the
		// box.
		string? newPath = FileOps.Rename(path, name);
		if (newPath != null)
		{
			string parent = Path.GetDirectoryName(newPath)!;
			Load(parent);
			// An expanded folder that was renamed stays expanded under its new path, with the expanded
			// folders inside it, on screen and in the stored marks.
			foreach (var old in _expanded.Where(p => FileOps.IsInside(p, path)).ToList())
			{
				// The prefix is replaced by the new path. For example, with C:\P\a renamed to
				// C:\P\b, the open folder C:\P\a\x becomes C:\P\b\x and is reread from disk.
				var moved = newPath + old[path.Length..];
				_expanded.Remove(old); _expanded.Add(moved); Load(moved);
				App.Marks.SetExpanded(ProjectId, Relative(old), false);
				App.Marks.SetExpanded(ProjectId, Relative(moved), true);
			}
			Select([newPath], newPath);
		}
		else
		{
			Rebuild();
		}
		Focus();
	}

	void FillItemMenu(ContextMenu menu, Node node)
	{
		menu.Items.Clear();
		// A right-click on a selected row acts on the whole selection in screen order. A
		// right-click elsewhere acts only on that row.
		var paths = _selected.Contains(node.Path) ? Selection() : [node.Path];
		bool single = paths.Count == 1;

		void item(string header, Action act, bool enabled = true, string? gesture = null)
		{
			var mi = new MenuItem { Header = header, IsEnabled = enabled, InputGestureText = gesture ?? "" };
			mi.Click += (_, _) => act();
			menu.Items.Add(mi);
		}

		// An "open project" entry is added first only for a single own-session folder.
		if (single && SessionOf(node) is { Own: true })
		{
			item("打开工程", () => OpenNode(node));
			menu.Items.Add(new Separator());
		}
		item("打开", () =>
		{
			foreach (var p in paths)
				if (_rows.FirstOrDefault(r => Same(r.Node.Path, p)) is { } row) OpenNode(row.Node);
		}, gesture: "Enter");
		item("在资源管理器中显示", () => FileOps.Reveal(paths[0]));
		item("复制", () => FileOps.CopyToClipboard(paths), gesture: "Ctrl+C");
		item(single ? "复制路径" : $"复制 {paths.Count} 个路径", () =>
		{
			try { System.Windows.Clipboard.SetText(string.Join(Environment.NewLine, paths)); }
			catch (ExternalException) { }
		});
		menu.Items.Add(new Separator());
		item("重命名", () => StartRename(node.Path), _editable && single, gesture: "F2");
		item($"用所选的 {paths.Count} 项新建文件夹", () =>
		{
			// The new folder is made in the clicked row's parent. Its parent listing is reread so
			// the row exists before renaming starts on it.
			var dir = FileOps.GroupIntoFolder(paths, Path.GetDirectoryName(node.Path));
			if (dir is null) return;
			Load(Path.GetDirectoryName(dir)!);
			StartRename(dir);
		}, _editable);
		item("删除（移到回收站）", () => { FileOps.Recycle(paths); }, _editable, "Delete");
		menu.Items.Add(new Separator());
		var rels = paths.Select(Relative).ToList();
		var doneMarks = App.Marks.Done(ProjectId);
		// The menu item unmarks only when every chosen path is already done. A mixed set is marked
		// done.
		bool allDone = rels.All(r => FolderScan.IsMarked(r, doneMarks));
		item(allDone ? "取消做完" : "标为做完", () => App.Marks.SetDone(ProjectId, rels, !allDone));
		item("在 Ralnelia 中隐藏", () =>
		{
			App.Marks.SetHidden(ProjectId, rels, true);
			_selected.Clear();
			// The toast's action undoes the hide for the same relative paths.
			_main?.ShowToast($"已在 Ralnelia 中隐藏 {rels.Count} 项，可以在卡片底部找回", () => App.Marks.SetHidden(ProjectId, rels, false));
		});
	}

	protected override void OnContextMenuOpening(ContextMenuEventArgs e)
	{
		base.OnContextMenuOpening(e);
		if (e.Handled) return;
		// 右击的是某一行就交给那一行自己的菜单，别在这儿再开一份，不然按一下弹两个菜单
		for (var d = e.OriginalSource as DependencyObject; d != null && d != this; d = VisualTreeHelper.GetParent(d))
			if (d is Border { Tag: Node }) return;
		var menu = new ContextMenu();
		var newFolder = new MenuItem { Header = "新建文件夹", IsEnabled = _editable };
		newFolder.Click += (_, _) =>
		{
			// A null path means no folder was created.
			var path = FileOps.NewFolder(Root);
			if (path is null) return;
			Load(Root);
			StartRename(path);
		};
		var open = new MenuItem { Header = "在资源管理器中打开" };
		open.Click += (_, _) => FileOps.OpenFolder(Root);
		menu.Items.Add(newFolder);
		menu.Items.Add(open);
		menu.PlacementTarget = this;
		menu.IsOpen = true;
		e.Handled = true;
	}

	/// <summary>
	/// An own-session folder opens the session's main file. Every other row opens its own path.
	/// </summary>
	void OpenNode(Node node)
	{
		var session = SessionOf(node);
		if (session is { Own: true }) FileOps.Open(session.Value.Session.Main.Path);
		else FileOps.Open(node.Path);
	}

	void DragOut(List<string> paths)
	{
		if (paths.Count == 0) return;
		// The drag carries full paths in the file drop format, so other applications receive real
		// files.
		var data = new DataObject(DataFormats.FileDrop, paths.ToArray());
		try { DragDrop.DoDragDrop(this, data, DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link); }
		catch (COMException) { }
	}

	// 落在文件夹那一行上就往那儿搬；别的地方就是工程的文件夹
	(string folder, Border? row) DropTarget(DragEventArgs e)
	{
		// Finds the nearest row Border above the hit element. A folder row is the target. A file
		// row or empty space drops into Root with no row highlighted.
		DependencyObject? d = e.OriginalSource as DependencyObject;
		while (d != null && d is not Border { Tag: Node })
			d = VisualTreeHelper.GetParent(d);
		if (d is Border { Tag: Node { IsFolder: true } node } row)
			return (node.Path, row);
		return (Root, null);
	}

	static string[]? Dropped(DragEventArgs e)
		=> e.Data.GetDataPresent(DataFormats.FileDrop) ? e.Data.GetData(DataFormats.FileDrop) as string[] : null;

	protected override void OnDragOver(DragEventArgs e)
	{
		base.OnDragOver(e);
		var paths = Dropped(e);
		if (paths is not { Length: > 0 }) return;
		e.Handled = true;
		var (folder, row) = DropTarget(e);
		HighlightDrop(row);
		// A drop is refused when the tree is read-only or the target folder lies inside one of the
		// dragged paths, for example a folder dropped into its own subfolder.
		if (!_editable || paths.Any(p => FileOps.IsInside(folder, p)))
		{
			e.Effects = DragDropEffects.None;
			return;
		}
		e.Effects = FileOps.ShouldMove(paths, folder, e.KeyStates) ? DragDropEffects.Move : DragDropEffects.Copy;
		// 停在折合了的文件夹上片刻就张开，半路改主意也行
		if (row != null && !_expanded.Contains(folder))
		{
			// The 800 ms spring timer restarts only when the hovered folder changes. Removing and
			// re-adding Spring keeps exactly one subscription to the timer.
			if (_springPath != folder)
			{
				_springPath = folder;
				_spring.Stop();
				_spring.Tick -= Spring;
				_spring.Tick += Spring;
				_spring.Start();
			}
		}
		else { _spring.Stop(); _springPath = null; }
	}

	readonly System.Windows.Threading.DispatcherTimer _spring = new() { Interval = TimeSpan.FromMilliseconds(800) };
	string? _springPath;
	bool _dragInside;

	/// <summary>
	/// Fires once, 800 ms after hovering starts on a collapsed folder row, and opens that folder.
	/// </summary>
	void Spring(object? sender, EventArgs e)
	{
		_spring.Stop();
		if (_springPath is { } path) SetExpanded(path, true);
		_springPath = null;
	}

	protected override void OnDragLeave(DragEventArgs e)
	{
		base.OnDragLeave(e);
		_dragInside = false;
		HighlightDrop(null);
		_spring.Stop();
		_springPath = null;
	}

	protected override void OnDrop(DragEventArgs e)
	{
		base.OnDrop(e);
		// No DragLeave follows a drop, so the drag ends here too.
		_dragInside = false;
		HighlightDrop(null);
		_spring.Stop();
		var paths = Dropped(e);
		if (paths is not { Length: > 0 } || !_editable) return;
		e.Handled = true;
		var (folder, _) = DropTarget(e);
		// The same check as in DragOver runs again here, since a drop can arrive without a
		// matching DragOver result.
		if (paths.Any(p => FileOps.IsInside(folder, p))) return;
		bool move = FileOps.ShouldMove(paths, folder, e.KeyStates);
		// The transfer is queued so that the drop handler returns before any files are copied or
		// moved. The target is reread at once instead of waiting for the watcher.
		Dispatcher.BeginInvoke(() =>
		{
			FileOps.Transfer(paths, folder, move);
			Load(folder);
			Rebuild();
		});
	}

	Border? _dropRow;

	void HighlightDrop(Border? row)
	{
		// DragOver fires repeatedly over the same row. Returning early avoids repainting unchanged
		// backgrounds; the empty area (no row) goes on, so the host's tint follows _dragInside.
		if (row != null && ReferenceEquals(_dropRow, row)) return;
		// The previous drop row gets back its selection colour, or becomes transparent.
		if (_dropRow is { Tag: Node prev }) _dropRow.Background = _selected.Contains(prev.Path) ? Ui.Tint(Theme.Current.Accent, 217) : Brushes.Transparent;
		_dropRow = row;
		if (row != null) row.Background = Ui.Tint(Theme.Current.Accent, 46);
		// 落在空白处，是落进工程自己的文件夹，也得看得出来
		_host.Background = row == null && _dragInside ? Ui.Tint(Theme.Current.Accent, 20) : Brushes.Transparent;
	}

	protected override void OnDragEnter(DragEventArgs e)
	{
		base.OnDragEnter(e);
		// The empty-area tint is shown only for drags that carry files.
		_dragInside = Dropped(e) is { Length: > 0 };
	}
}
