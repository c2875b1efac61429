using System.IO;
using System.Runtime.InteropServices;
using Ralnelia.Core.Storage;
using static Ralnelia.Core.Storage.DeskBoxes;

namespace Ralnelia.App;

/// <summary>The desk boxes: frameless panels on the wallpaper, each showing a live
/// project or the week. Their list is stored and loaded here, their windows opened and
/// closed, and the desktop icons and foreground tracking follow them.</summary>
static class DeskBoxHost
{
    static readonly List<DeskBox> Boxes = [];
    static readonly Dictionary<Guid, DeskBoxWindow> Windows = [];
    static bool _loaded;

    /// <summary>The shape of the callback SetWinEventHook calls.</summary>
    delegate void WinEventProc(nint hook, uint eventType, nint hwnd, int idObject,
        int idChild, uint thread, uint time);

    /// <summary>GetForegroundWindow says what is on top; this is how you are told the
    /// moment that changes, without asking ten times a second.</summary>
    const uint EVENT_SYSTEM_FOREGROUND = 3;

    /// <summary>The call hands this events from other programs, and would have to live
    /// inside their process to reach us. Out of context is the way that is meant to be
    /// used from one program about another.</summary>
    const uint WINEVENT_OUTOFCONTEXT = 0;

    static nint _hook;
    /// <summary>
    /// The native hook holds only a pointer to this delegate, so it is kept in a static field. A
    /// delegate created inline at the call would be garbage collected, and later events would call
    /// into freed memory.
    /// </summary>
    static readonly WinEventProc Proc = OnForeground;
    static bool _raised;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern nint FindWindow(string cls, string? title);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern nint FindWindowEx(nint parent, nint after, string cls, string? title);

    [DllImport("user32.dll")]
    static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll")]
    static extern nint SendMessage(nint hwnd, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    static extern nint SetWinEventHook(
        uint min, uint max, nint module, WinEventProc proc, uint process, uint thread, uint flags);

    [DllImport("user32.dll")]
    static extern bool UnhookWinEvent(nint hook);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetClassName(nint hwnd, System.Text.StringBuilder name, int size);

    public static bool Enabled => ViewPrefs.DeskBoxesOn;

    /// <summary>Whether the desk boxes are up at all. It remembers across restarts, and
    /// when it is on the boxes it was showing come back.</summary>
    public static void Start()
    {
        // Turning on also loads the stored boxes, opens them and starts the foreground watch.
        if (Enabled) SetEnabled(true);
        else
            // Icons left hidden by an earlier run come back when the boxes are off.
            UpdateDesktopIcons();
        // At sign-off or a normal quit the icons are given back, since the
        // preference may still say they were hidden.
        System.Windows.Application.Current.Exit += (_, _) => RestoreDesktopIcons();
        // Sign-off does not raise Exit, so the restore is hooked on both.
        System.Windows.Application.Current.SessionEnding += (_, _) => RestoreDesktopIcons();
    }

    /// <summary>On is the stored boxes, or one started fresh where there is room if
    /// there are none; off closes their windows but remembers the boxes, so the next
    /// time brings them back where they were left.</summary>
    public static void SetEnabled(bool on)
    {
        ViewPrefs.DeskBoxesOn = on;
        if (on)
        {
            EnsureLoaded();
            // With no stored boxes, turning on still shows one. It is placed around the frames
            // already open.
            if (Boxes.Count == 0) Boxes.Add(NewPlaced());
            foreach (var box in Boxes) Open(box);
            // Saved after opening, so a box placed by Open because its old spot was off-screen
            // keeps its new position.
            Save();
        }
        else
        {
            // A copy is enumerated, so the loop does not depend on the dictionary staying
            // unchanged while windows close. Clearing afterwards leaves no handle behind.
            foreach (var w in Windows.Values.ToList()) w.Close();
            Windows.Clear();
        }
        WatchForeground(on);
        UpdateDesktopIcons();
        // The tray follows whether the desk is on.
        DeskWidgetHost.UpdateTray();
    }

    /// <summary>The desktop folder, whatever it is called.</summary>
    public static string DesktopFolder =>
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    static nint DesktopView()
    {
        var icons = FindWindowEx(FindWindow("Progman", null), nint.Zero, "SHELLDLL_DefView", null);
        var last = nint.Zero;
        // The icon view is usually a child of Progman. When it is not, it sits under one of the
        // top-level WorkerW windows, so these are walked in order until one holds it. If none
        // does, the result stays zero.
        while (icons == nint.Zero)
        {
            last = FindWindowEx(nint.Zero, last, "WorkerW", null);
            if (last == nint.Zero) break;
            icons = FindWindowEx(last, nint.Zero, "SHELLDLL_DefView", null);
        }
        return icons;
    }

    /// <summary>Null when there is no desktop view to ask.</summary>
    static bool? DesktopIconsShown()
    {
        var view = DesktopView();
        if (view == nint.Zero) return null;
        var list = FindWindowEx(view, nint.Zero, "SysListView32", null);
        return list != nint.Zero && IsWindowVisible(list);
    }

    /// <summary>Only when the icons are known to be the other way round; with no desktop
    /// view to ask, nothing is sent.</summary>
    static void SetDesktopIcons(bool show)
    {
        // The command toggles the icons rather than setting them. Sending it when they already
        // match would flip them the wrong way, and with no view to ask nothing is sent.
        if (DesktopIconsShown() is not { } shown || shown == show) return;
        const uint command = 0x0111;
        var view = DesktopView();
        // 29698 is the command that switches the icons off and on and nothing else.
        SendMessage(view, command, 29698, nint.Zero);
    }

    /// <summary>Hides the icons while a box shows the desktop's files, and gives them
    /// back once none does.</summary>
    public static void UpdateDesktopIcons()
    {
        var show = DeskBoxes.HideDesktopIcons(Enabled, Windows.Values.Select(w => w.Box), DesktopFolder);
        if (show && !ViewPrefs.DeskIconsHidden)
        {
            // They are hidden only when they are known to be showing. If they are already hidden
            // by the user, the flag stays false, so turning the boxes off does not show icons the
            // user had hidden.
            if (DesktopIconsShown() != true) return;
            // That they are down is recorded rather than read back later, so the
            // restore still happens after a restart.
            ViewPrefs.DeskIconsHidden = true;
            SetDesktopIcons(false);
        }
        else if (!show && ViewPrefs.DeskIconsHidden)
        {
            SetDesktopIcons(true);
            // The flag is cleared after the send. The stored preference goes false only once the
            // show has been asked for.
            ViewPrefs.DeskIconsHidden = false;
        }
    }

    /// <summary>The one restore, by whichever route: switch off, and at quit or
    /// sign-off, where nothing else runs because only the boxes' own window closes.</summary>
    public static void RestoreDesktopIcons()
    {
        if (!ViewPrefs.DeskIconsHidden) return;
        SetDesktopIcons(true);
        ViewPrefs.DeskIconsHidden = false;
    }

    /// <summary>Not a timer: the system says what came to the top, and the check of
    /// whether that is one of our windows happens then.</summary>
    static void WatchForeground(bool on)
    {
        if (on && _hook == nint.Zero)
            _hook = SetWinEventHook(EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_FOREGROUND,
                nint.Zero, Proc, 0, 0, WINEVENT_OUTOFCONTEXT);
        else if (!on && _hook != nint.Zero)
        {
            UnhookWinEvent(_hook);
            _hook = nint.Zero;
            // The next hook starts from not raised, matching windows freshly opened.
            _raised = false;
        }
    }

    static void OnForeground(nint hook, uint eventType, nint hwnd, int idObject,
        int idChild, uint thread, uint time)
    {
        var cls = new System.Text.StringBuilder(256);
        GetClassName(hwnd, cls, cls.Capacity);
        // A box window coming to the top is recognised by its handle, so clicking a box is not
        // treated as another program taking focus.
        var ours = Windows.Values.Any(w => w.WindowHandle == hwnd);
        // The rule is decided in one place (see DeskBoxes.Raised).
        var raised = DeskBoxes.Raised(cls.ToString(), ours, _raised);
        // Every foreground change on the system arrives here. When the state is unchanged, the
        // windows are not touched.
        if (raised == _raised) return;
        _raised = raised;
        foreach (var w in Windows.Values) w.SetRaised(raised);
    }

    /// <summary>A new blank box, started where nothing else is, and the desk brought
    /// up if it was away.</summary>
    public static void NewBox()
    {
        EnsureLoaded();
        var box = NewPlaced();
        Boxes.Add(box);
        Save();
        // SetEnabled opens every stored box, including the one just added. Open is called directly
        // only when the desk is already up.
        if (!Enabled) SetEnabled(true);
        else Open(box);
    }

    /// <summary>Whether this project is already lined up in a desk box while the desk
    /// is up.</summary>
    public static bool ContainsProject(Guid projectId)
    {
        // While the desk is off, stored boxes count as not lined up.
        if (!Enabled) return false;
        EnsureLoaded();
        return Boxes.Any(b => b.ProjectId == projectId);
    }

    /// <summary>The project's own box toggles: a project already up on the desk goes,
    /// otherwise it opens a box, bringing the desk up first if it was away. Other boxes
    /// already up stay put.</summary>
    public static void ToggleProject(Guid projectId)
    {
        EnsureLoaded();
        if (Enabled)
        {
            var existing = Boxes.FirstOrDefault(b => b.ProjectId == projectId);
            // The project's box is closed instead of a second one being added. When the desk is
            // off, a stored box for it is ignored and a new one is added.
            if (existing != null) { Close(existing.Id); return; }
        }
        var box = NewPlaced();
        box.ProjectId = projectId;
        Boxes.Add(box);
        Save();
        if (!Enabled) SetEnabled(true);
        else Open(box);
    }

    public static void Close(Guid id)
    {
        // The window is taken out of the dictionary before closing, so the icon check below sees
        // only the boxes still open.
        if (Windows.Remove(id, out var w)) w.Close();
        Boxes.RemoveAll(b => b.Id == id);
        Save();
        // The last one going away turns the desk off too; otherwise the icons
        // follow what is left.
        if (Boxes.Count == 0) SetEnabled(false);
        else UpdateDesktopIcons();
    }

    /// <summary>Writes the boxes to the data folder; a failed write is skipped.</summary>
    public static void Save()
    {
        // Until the stored boxes have been read, writing would replace them with
        // an empty list.
        if (!_loaded) return;
        try { DeskBoxes.Save(AppFlavor.DataDirectory, Boxes); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Where every box actually sits, visible ones only. The window's screen
    /// position is used rather than its remembered fields: once a box has been moved by
    /// hand those are stale, so only this is what a new box should be fitted around.</summary>
    public static List<(double left, double top, double width, double height)>
        Frames(Guid? except = null) =>
        Windows.Values.Where(w => w.Box.Id != except && w.IsVisible)
            .Select(w => (w.Left, w.Top, w.ActualWidth, w.ActualHeight)).ToList();

    /// <summary>Reads the stored boxes once.</summary>
    static void EnsureLoaded()
    {
        if (_loaded) return;
        // The flag is set before reading, so the read happens at most once per run.
        _loaded = true;
        Boxes.AddRange(DeskBoxes.Load(AppFlavor.DataDirectory));
    }

    static DeskBox NewPlaced()
    {
        var box = new DeskBox();
        var work = System.Windows.SystemParameters.WorkArea;
        (box.Left, box.Top) = Place(box.Width, box.Height, Frames(),
            (work.Left, work.Top, work.Width, work.Height));
        return box;
    }

    static void Open(DeskBox box)
    {
        // A box already open keeps its one window.
        if (Windows.ContainsKey(box.Id)) return;
        // A saved position is a promise about a screen; one that no longer reaches any
        // would put the box off every screen.
        var screen = new System.Windows.Rect(System.Windows.SystemParameters.VirtualScreenLeft,
            System.Windows.SystemParameters.VirtualScreenTop,
            System.Windows.SystemParameters.VirtualScreenWidth,
            System.Windows.SystemParameters.VirtualScreenHeight);
        // The point 40 by 16 in from the saved corner must lie on some screen. That way the title
        // area stays reachable, not just a sliver of the box. A box without a position is placed
        // the same way as a new one.
        if (!box.HasPosition
            || !screen.Contains(new System.Windows.Point(box.Left + 40, box.Top + 16)))
        {
            var work = System.Windows.SystemParameters.WorkArea;
            (box.Left, box.Top) = Place(box.Width, box.Height, Frames(),
                (work.Left, work.Top, work.Width, work.Height));
        }
        var w = new DeskBoxWindow(box);
        Windows[box.Id] = w;
        w.Show();
    }
}
