/*
 * Wraps Windows shell and file-system calls for a WPF app: undoable file operations, display
 * names, opening and revealing files, file identity, background thumbnails, the system context
 * menu, shell drag-out, drag-over images and clipboard exchange. Transfer, Recycle and Rename all
 * go through FileOp, and Paste reuses Transfer after reading the drop-effect value that
 * CopyToClipboard writes. Thumbnail requests go from Icon through a queue to one STA worker
 * thread, land in a shared cache, and are handed back on the UI dispatcher. ShowMenu and MenuHook
 * share the static _active menu, which is set only while the popup is being tracked.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows;
using System.Windows.Input;
using IDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;
using Interop = System.Windows.Interop;
using Media = System.Windows.Media;
using Point = System.Windows.Point;

namespace Ralnelia.App;

/// <summary>资源管理器外壳服务：图标缩略图、右键菜单与系统文件操作（进度/撤销/跨盘丢弃）。</summary>
internal static partial class ShellKit
{
    /// <summary>
    /// Operation codes for SHFILEOPSTRUCT.wFunc; FileOp passes one of these straight through.
    /// </summary>
    const uint FO_MOVE = 0x0001, FO_COPY = 0x0002, FO_DELETE = 0x0003, FO_RENAME = 0x0004;
    /// <summary>
    /// FOF_ALLOWUNDO is always ORed in by FileOp; FOF_RENAMEONCOLLISION is added only by Transfer
    /// for same-folder copies.
    /// </summary>
    const ushort FOF_RENAMEONCOLLISION = 0x8, FOF_ALLOWUNDO = 0x40;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHFileOperation(ref SHFILEOPSTRUCT op);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern nint SHGetFileInfo(string path, uint attributes, ref SHFILEINFO info, uint size, uint flags);

    /// <summary>
    /// Access 0 with FILE_FLAG_BACKUP_SEMANTICS lets Identity and PathOfId open directories and
    /// drive roots as well as files, only to read metadata.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(string name, uint access, uint share, nint security, uint creation, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetFileInformationByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle handle, out BY_HANDLE_FILE_INFORMATION info);

    /// <summary>
    /// Opens a file by its 64-bit index on the volume that the hint handle belongs to; PathOfId
    /// supplies a drive root handle as the hint.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern Microsoft.Win32.SafeHandles.SafeFileHandle OpenFileById(Microsoft.Win32.SafeHandles.SafeFileHandle volumeHint, ref FILE_ID_DESCRIPTOR id, uint access, uint share, nint security, uint flags);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern uint GetFinalPathNameByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle handle, System.Text.StringBuilder path, uint size, uint flags);

    /// <summary>
    /// PreserveSig = false turns a failing HRESULT into an exception, which Load catches as
    /// COMException.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    static extern void SHCreateItemFromParsingName(string path, nint bindContext, in Guid riid, [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory item);

    [DllImport("gdi32.dll")] static extern int GetObject(nint h, int size, out BITMAP bitmap);
    [DllImport("gdi32.dll")] static extern int GetDIBits(nint hdc, nint bitmap, uint start, uint lines, [Out] byte[] bits, ref BITMAPINFOHEADER info, uint usage);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(nint h);
    [DllImport("user32.dll")] static extern nint GetDC(nint hwnd);
    [DllImport("user32.dll")] static extern int ReleaseDC(nint hwnd, nint hdc);
    /// <summary>
    /// Flag for SHGetFileInfo asking only for the display name, used by DisplayName.
    /// </summary>
    const uint SHGFI_DISPLAYNAME = 0x200;
    const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000, OPEN_EXISTING = 3, FILE_SHARE_ALL = 7;

    /// <summary>
    /// Runs one SHFileOperation on a list of paths and reports success only when the call returns 0
    /// and the user did not abort any part. An empty list returns false without calling the shell.
    /// </summary>
    static bool FileOp(Window owner, uint func, IEnumerable<string> from, string? to, ushort flags)
    {
        // The source is materialized once so it can be counted and joined without enumerating
        // twice.
        var source = from.ToList();
        if (source.Count == 0) return false;
        // pFrom must be a double-null-terminated list: ["a","b"] joins to "a\0b\0", and
        // marshalling the string adds the final terminator. pTo gets the same treatment for its
        // single path.
        var op = new SHFILEOPSTRUCT
        {
            hwnd = owner is null ? nint.Zero : new Interop.WindowInteropHelper(owner).Handle,
            wFunc = func,
            pFrom = string.Join('\0', source) + "\0",
            pTo = to is null ? null : to + "\0",
            fFlags = (ushort)(flags | FOF_ALLOWUNDO),
        };
        // Both checks matter: the call can return 0 even when the user cancelled part of the
        // operation.
        return SHFileOperation(ref op) == 0 && !op.fAnyOperationsAborted;
    }

    /// <summary>复制或移动（自动避免重名）；带撤销。移动到原位置视为取消。</summary>
    public static bool Transfer(Window owner, IReadOnlyList<string> paths, string folder, bool copy)
    {
        // 剪贴板同目录粘贴（剪切源仍在原位）= 复制成副本
        bool same = paths.All(p => string.Equals(Path.GetDirectoryName(p)?.TrimEnd('\\'),
            folder.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));
        // A move whose every source already sits in the target folder changes nothing, so it
        // returns false without showing any UI; Paste then keeps the clipboard. Parents are
        // compared without trailing backslashes, so "C:\a" (parent "C:\") counts as in folder
        // "C:\".
        if (same && !copy) return false;
        // A same-folder copy gets FOF_RENAMEONCOLLISION, so the shell makes a renamed duplicate
        // instead of reporting a conflict. An empty list counts as "same" but still returns false
        // inside FileOp.
        return FileOp(owner, copy ? FO_COPY : FO_MOVE, paths, folder,
            same ? FOF_RENAMEONCOLLISION : (ushort)0);
    }

    /// <summary>丢到回收站（跨盘/不可撤销等放不了时由系统弹确认）。</summary>
    public static bool Recycle(Window owner, IReadOnlyList<string> paths)
        => FileOp(owner, FO_DELETE, paths, null, 0);

    /// <summary>就地重命名（带撤销）。</summary>
    public static bool Rename(Window owner, string path, string newName)
    {
        // The name is trimmed, then rejected when empty or when it holds a character invalid in
        // file names, such as "a/b".
        newName = newName.Trim();
        if (newName.Length == 0 || newName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return false;
        // The destination stays in the same directory; GetDirectoryName is assumed non-null, which
        // fails for a root path.
        string destination = Path.Combine(Path.GetDirectoryName(path)!, newName);
        // The comparison is ordinal, so an unchanged name returns true at once, while a case-only
        // change such as "A.txt" to "a.txt" still goes to the shell.
        if (string.Equals(destination, path, StringComparison.Ordinal)) return true;
        return FileOp(owner, FO_RENAME, [path], destination, 0);
    }

    /// <summary>
    /// Treats two paths as on one volume when their full-path roots match ignoring case: "c:\x" and
    /// "C:\y" both have root "C:\".
    /// </summary>
    public static bool SameVolume(string a, string b)
        => string.Equals(Path.GetPathRoot(Path.GetFullPath(a)), Path.GetPathRoot(Path.GetFullPath(b)),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>系统本地化的显示名（UWP 等无真实扩展名）。</summary>
    public static string DisplayName(string path, string fallback)
    {
        // SHGetFileInfo fills the fixed-size display name buffer; a zero return or an empty name
        // falls through to the fallback.
        var info = new SHFILEINFO();
        try
        {
            // The size argument must match the marshalled layout of SHFILEINFO, including its two
            // inline character buffers.
            if (SHGetFileInfo(path, 0, ref info, (uint)Marshal.SizeOf<SHFILEINFO>(), SHGFI_DISPLAYNAME) != 0 &&
                !string.IsNullOrEmpty(info.szDisplayName)) return info.szDisplayName;
        }
        catch (ArgumentException) { }
        // Used when the shell call fails, returns nothing, or the path is rejected by marshalling
        // with ArgumentException.
        return fallback;
    }

    /// <summary>用系统默认方式打开文件。</summary>
    public static void Open(string path)
    {
        // UseShellExecute makes the shell pick the associated program; launch failures are
        // swallowed, so callers get no signal.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException) { }
    }

    /// <summary>在资源管理器中显示（select 定位到文件）。</summary>
    public static void Reveal(string path, bool select = false)
    {
        try
        {
            // With select, explorer opens the parent folder and highlights the item; otherwise it
            // opens the path itself. The path is quoted so spaces survive.
            string args = select ? $"/select,\"{path}\"" : $"\"{path}\"";
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", args) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception) { }
    }

    /// <summary>
    /// Reads the volume serial number and 64-bit file index for a path, or null when the path
    /// cannot be opened or queried.
    /// </summary>
    static (uint, long)? Identity(string path)
    {
        // The handle is disposed on return, so the identity is read while the file is open and not
        // kept.
        using var handle = CreateFile(path, 0, FILE_SHARE_ALL, nint.Zero, OPEN_EXISTING, FILE_FLAG_BACKUP_SEMANTICS, nint.Zero);
        if (handle.IsInvalid || !GetFileInformationByHandle(handle, out var info)) return null;
        // The index halves combine as high << 32 | low: high 1 and low 2 give 0x0000000100000002.
        return (info.VolumeSerialNumber, ((long)info.FileIndexHigh << 32) | info.FileIndexLow);
    }

    /// <summary>文件系统身份标识（重命名/移动后保持不变且与大小写无关）。</summary>
    public static string? FileId(string path)
    {
        // Formats the identity as 8 and 16 upper-case hex digits separated by a colon, e.g. volume
        // 0x1A2B3C4D and index 5 give "1A2B3C4D:0000000000000005". A negative index prints in
        // two's complement, and PathOfId's hex parse reads it back to the same long.
        if (Identity(path) is not (uint volume, long index)) return null;
        return $"{volume:X8}:{index:X16}";
    }

    /// <summary>把文件系统身份解析回文件的规范绝对路径（可能是新名字），找不到时返回 null。</summary>
    public static string? PathOfId(string? fileId)
    {
        // Any input that does not split into exactly two parts, or whose parts are not hex,
        // returns null; a null id also ends up here.
        var parts = fileId?.Split(':');
        if (parts is not [var volumeHex, var indexHex] ||
            !uint.TryParse(volumeHex, NumberStyles.HexNumber, null, out uint volume) ||
            !long.TryParse(indexHex, NumberStyles.HexNumber, null, out long index))
            return null;
        // Finds the drive whose root reports the same volume serial, then opens the file by index
        // relative to that root.
        foreach (var drive in DriveInfo.GetDrives())
            try
            {
                // Drives that are not ready or that report another serial are skipped.
                if (!drive.IsReady || Identity(drive.RootDirectory.FullName) is not (uint v, _) || v != volume)
                    continue;
                using var volumeHandle = CreateFile(drive.RootDirectory.FullName, 0, FILE_SHARE_ALL,
                    nint.Zero, OPEN_EXISTING, FILE_FLAG_BACKUP_SEMANTICS, nint.Zero);
                // This second root handle serves as the volume hint for OpenFileById.
                if (volumeHandle.IsInvalid) continue;
                // Type 0 selects the 64-bit FileId member of the descriptor; dwSize comes from the
                // marshalled struct, including Padding.
                var id = new FILE_ID_DESCRIPTOR { dwSize = (uint)Marshal.SizeOf<FILE_ID_DESCRIPTOR>(), Type = 0, FileId = index };
                using var h = OpenFileById(volumeHandle, ref id, 0, FILE_SHARE_ALL, nint.Zero, FILE_FLAG_BACKUP_SEMANTICS);
                // Once the matching volume is found, failing to open the id ends the search with
                // null rather than trying other drives.
                if (h.IsInvalid) return null;
                var sb = new System.Text.StringBuilder(1024);
                // Flags 0 asks for the normalized path; a zero return means failure. A path longer
                // than the 1024-character buffer also returns a value other than 0, which this
                // code does not treat differently.
                if (GetFinalPathNameByHandle(h, sb, (uint)sb.Capacity, 0) == 0) return null;
                string result = sb.ToString();
                // Strips the long-path prefix: "\\?\UNC\server\share\f" becomes "\\server\share\f"
                // by keeping result[8..], and "\\?\C:\f" becomes "C:\f".
                return result.StartsWith(@"\\?\UNC\", StringComparison.Ordinal) ? @"\\" + result[8..]
                     : result.StartsWith(@"\\?\", StringComparison.Ordinal) ? result[4..] : result;
            }
            catch (IOException) { }
        // Reached when no ready drive has the volume serial, or when every matching attempt threw
        // IOException.
        return null;
    }

    // ---------------- 图标缩略图（系统区分类型的大图标，后台加载） ----------------
    static readonly ConcurrentDictionary<(string, DateTime, int), Media.Imaging.BitmapSource> Cache = new();
    /// <summary>
    /// FIFO queue of thumbnail jobs drained by the single worker started in the static constructor,
    /// so jobs run one at a time in request order.
    /// </summary>
    static readonly BlockingCollection<Action> Queue = new();

    /// <summary>
    /// The worker is a background thread, so it does not keep the process alive; it blocks on the
    /// queue forever.
    /// </summary>
    static ShellKit()
    {
        var worker = new Thread(() => { foreach (var task in Queue.GetConsumingEnumerable()) task(); })
        { IsBackground = true, Name = "Ralnelia 缩略图" };
        worker.SetApartmentState(ApartmentState.STA);   // 需要 COM
        worker.Start();
    }

    /// <summary>取缩略图（缓存命中立即返回；否则后台生成完调用 done，返回 null）。</summary>
    public static Media.Imaging.BitmapSource? Icon(string path, DateTime modified, int pixels,
        Action<Media.Imaging.BitmapSource> done)
    {
        // The key includes the modified time and pixel size, so a changed file or another size
        // misses the cache. Older entries stay until Forget removes them.
        var key = (path, modified, pixels);
        // A cache hit returns synchronously and done is not called.
        if (Cache.TryGetValue(key, out var cached)) return cached;
        // Captured on the caller's thread so the worker can post the result back to the UI thread;
        // this requires Application.Current to exist.
        var dispatcher = Application.Current.Dispatcher;
        // A second request for the same key before the first load finishes queues another load,
        // and both call their own done.
        Queue.Add(() =>
        {
            var image = Load(path, pixels);
            // On failure nothing is cached and done is never called, so the caller keeps whatever
            // it showed.
            if (image is null) return;
            Cache[key] = image;
            // BeginInvoke is safe with this image because Load freezes it before returning.
            dispatcher.BeginInvoke(() => done(image));
        });
        return null;
    }

    /// <summary>
    /// Asks the shell item image factory for a square bitmap, copies its pixels into a top-down
    /// 32-bit buffer and wraps them in a frozen BitmapSource. Returns null on any expected failure;
    /// the HBITMAP is always deleted in finally.
    /// </summary>
    static Media.Imaging.BitmapSource? Load(string path, int pixels)
    {
        nint hBitmap = nint.Zero;
        try
        {
            var iid = typeof(IShellItemImageFactory).GUID;
            SHCreateItemFromParsingName(path, nint.Zero, in iid, out var item);
            try
            {
                // A non-zero HRESULT or a null bitmap both count as failure; the COM item is
                // released whether or not GetImage succeeded.
                if (item.GetImage(new NativeSize { cx = pixels, cy = pixels }, 0, out hBitmap) != 0 || hBitmap == 0) return null;
            }
            finally { Marshal.ReleaseComObject(item); }
            // GetObject reads the real dimensions, which can differ from the requested size.
            if (GetObject(hBitmap, Marshal.SizeOf<BITMAP>(), out var bmp) == 0) return null;
            // bmHeight can be negative for a top-down bitmap, hence Math.Abs.
            int width = bmp.bmWidth, height = Math.Abs(bmp.bmHeight);
            // A negative biHeight asks GetDIBits for top-down rows, matching BitmapSource.Create's
            // first-row-first layout; without it the image would come out upside down.
            var info = new BITMAPINFOHEADER
            {
                biSize = Marshal.SizeOf<BITMAPINFOHEADER>(), biWidth = width, biHeight = -height,
                biPlanes = 1, biBitCount = 32,
            };
            // Four bytes per pixel in B, G, R, A order; a 2x2 bitmap needs 16 bytes, and its alpha
            // bytes sit at 3, 7, 11 and 15.
            var pixelsBytes = new byte[width * height * 4];
            // GetDIBits needs a device context; the screen DC is borrowed and released right
            // after.
            nint screenDc = GetDC(nint.Zero);
            try
            {
                if (GetDIBits(screenDc, hBitmap, 0, (uint)height, pixelsBytes, ref info, 0) == 0) return null;
            }
            finally { ReleaseDC(nint.Zero, screenDc); }
            // 32 位位图常把未用的 alpha 填 0，得先判断是否真有透明像素
            bool transparent = false;
            // Scans only the alpha bytes; the first non-zero one marks the bitmap as really
            // carrying alpha.
            for (int i = 3; i < pixelsBytes.Length; i += 4)
                if (pixelsBytes[i] != 0) { transparent = true; break; }
            // When every alpha is 0 the image is made opaque; otherwise the bytes are used as-is
            // as premultiplied Pbgra32.
            if (!transparent)
                for (int i = 3; i < pixelsBytes.Length; i += 4) pixelsBytes[i] = 255;
            var image = Media.Imaging.BitmapSource.Create(width, height, 96, 96, Media.PixelFormats.Pbgra32,
                null, pixelsBytes, width * 4);
            // Freezing makes the bitmap usable from the UI thread even though it was built on the
            // worker.
            image.Freeze();
            return image;
        }
        catch (Exception ex) when (ex is COMException or FileNotFoundException or UnauthorizedAccessException or ArgumentException) { return null; }
        finally { if (hBitmap != nint.Zero) DeleteObject(hBitmap); }
    }

    /// <summary>移除某路径的缩略图缓存（外部改动了文件时）。</summary>
    public static void Forget(string path)
    {
        // Matches the path ignoring case, across every modified time and size. The keys are copied
        // with ToList before removal so the dictionary is not changed while the query runs.
        foreach (var key in Cache.Keys.Where(k => string.Equals(k.Item1, path, StringComparison.OrdinalIgnoreCase)).ToList())
            Cache.TryRemove(key, out _);
    }

    // ----------------------------------------------------------- 系统右键菜单

    public sealed record MenuItem(string Text, Action Run, bool Checked = false);

    /// <summary>
    /// Read by MenuHook on the UI thread; non-null only between showing the popup and
    /// TrackPopupMenuEx returning.
    /// </summary>
    static IContextMenu? _active;   // 菜单显示期间保持引用，命令回调才能工作
    const uint CMF_NORMAL = 0x0, CMF_EXPLORE = 0x4, CMF_CANRENAME = 0x10, CMF_EXTENDEDVERBS = 0x100;
    const uint MF_STRING = 0x0, MF_SEPARATOR = 0x800, MF_CHECKED = 0x8, MF_BYPOSITION = 0x400;
    const uint TPM_RETURNCMD = 0x100, TPM_RIGHTBUTTON = 0x2, GCS_VERBW = 0x4;
    const uint CMIC_MASK_UNICODE = 0x4000, CMIC_MASK_PTINVOKE = 0x20000000,
        CMIC_MASK_SHIFT_DOWN = 0x10000000, CMIC_MASK_CONTROL_DOWN = 0x40000000;
    /// <summary>
    /// Shell-menu handlers get ids 1 to 0x7FFF and the app's own items start at 0x8000, so ShowMenu
    /// can tell a chosen id's owner by range alone.
    /// </summary>
    const uint FirstShellId = 1, LastShellId = 0x7FFF, FirstOwnId = 0x8000;

    /// <summary>
    /// Field order and string marshalling must match the native Unicode command-info struct,
    /// because cbSize is taken from this layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct CMINVOKECOMMANDINFOEX
    {
        public int cbSize;
        public uint fMask;
        public nint hwnd;
        /// <summary>
        /// Both verb fields carry an integer command offset instead of a string pointer, as
        /// ShowMenu sets them.
        /// </summary>
        public nint lpVerb;
        [MarshalAs(UnmanagedType.LPStr)] public string lpParameters;
        [MarshalAs(UnmanagedType.LPStr)] public string lpDirectory;
        public int nShow;
        public uint dwHotKey;
        public nint hIcon;
        [MarshalAs(UnmanagedType.LPStr)] public string lpTitle;
        public nint lpVerbW;
        [MarshalAs(UnmanagedType.LPWStr)] public string lpParametersW;
        [MarshalAs(UnmanagedType.LPWStr)] public string lpDirectoryW;
        [MarshalAs(UnmanagedType.LPWStr)] public string lpTitleW;
        /// <summary>
        /// Read by the handler only because ShowMenu sets CMIC_MASK_PTINVOKE.
        /// </summary>
        public int ptX, ptY;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHParseDisplayName(string name, nint bindContext, out nint pidl, uint sfgaoIn, out uint sfgaoOut);
    [DllImport("shell32.dll")] static extern int SHBindToParent(nint pidl, in Guid riid, out nint ppv, out nint pidlLast);
    [DllImport("shell32.dll")] static extern int SHBindToObject(nint shellFolder, nint pidl, nint bindContext, in Guid riid, out nint ppv);
    [DllImport("user32.dll")] static extern nint CreatePopupMenu();
    [DllImport("user32.dll")] static extern bool DestroyMenu(nint menu);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool AppendMenu(nint menu, uint flags, nuint id, string text);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool InsertMenu(nint menu, uint position, uint flags, nuint id, string text);
    [DllImport("user32.dll")] static extern int GetMenuItemCount(nint menu);
    [DllImport("user32.dll")] static extern int TrackPopupMenuEx(nint menu, uint flags, int x, int y, nint hwnd, nint tpm);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("shell32.dll")] static extern int SHDoDragDrop(nint hwnd, IDataObject data, nint dropSource, uint okEffects, out uint effect);
    [DllImport("user32.dll")] static extern bool GetCursorPos(out NativePoint point);
    [DllImport("user32.dll")] static extern bool GetWindowRect(nint hwnd, out NativeRect rect);

    /// <summary>
    /// The menu messages MenuHook forwards; every other message is left to the window.
    /// </summary>
    const int WM_INITMENUPOPUP = 0x0117, WM_DRAWITEM = 0x002B, WM_MEASUREITEM = 0x002C, WM_MENUCHAR = 0x0120;

    /// <summary>
    /// 窗口消息钩子：系统右键菜单开着时，把子菜单展开、自绘（「发送到」「打开方式」的图标）这几条消息
    /// 转给当前的 IContextMenu3 / IContextMenu2，否则这些子菜单是空的。菜单没开就什么都不做。
    /// </summary>
    public static nint MenuHook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Its signature matches a WPF HwndSource hook. It returns 0 and leaves handled untouched
        // when no menu is open or the message is not one of the four.
        if (_active is null || msg is not (WM_INITMENUPOPUP or WM_DRAWITEM or WM_MEASUREITEM or WM_MENUCHAR)) return nint.Zero;
        try
        {
            // The casts query the shell object for the newer interfaces; a handler that has neither
            // leaves the message to the window.
            if (_active is IContextMenu3 menu3)
            {
                // A failing HRESULT leaves the message unhandled; on success the handler's result
                // becomes the window procedure's return value.
                if (menu3.HandleMenuMsg2((uint)msg, wParam, lParam, out nint result) != 0) return nint.Zero;
                handled = true;
                return result;
            }
            // IContextMenu2 has no result output, so WM_MENUCHAR is skipped there; other messages
            // are marked handled only when it returns 0.
            if (_active is IContextMenu2 menu2 && msg != WM_MENUCHAR && menu2.HandleMenuMsg((uint)msg, wParam, lParam) == 0)
                handled = true;
        }
        catch (COMException) { }
        // A COMException from a handler is swallowed and the window processes the message as
        // usual.
        return nint.Zero;
    }

    /// <summary>显示系统右键菜单（含扩展菜单项）；rename 为在本应用内发起就地重命名。</summary>
    public static void ShowMenu(Window owner, string folder, IReadOnlyList<string> paths,
        Point screen, IReadOnlyList<MenuItem> own, Action<string>? rename)
    {
        // Builds either an item menu for paths or a folder-background menu when paths is empty,
        // adds the app's own entries, shows it at the screen point, and then runs the choice.
        // Every native resource acquired is freed in finally, even on an early return.
        nint hwnd = new Interop.WindowInteropHelper(owner).Handle;
        // Absolute PIDLs are kept until the end because each child PIDL from SHBindToParent points
        // into its parent PIDL and must stay valid until GetUIObjectOf has used it.
        var pidls = new List<nint>();
        nint folderShell = nint.Zero, contextMenuPtr = nint.Zero, menuHandle = nint.Zero;
        IContextMenu? contextMenu = null;
        try
        {
            var folderGuid = typeof(IShellFolder).GUID;
            if (paths.Count > 0)
            {
                var items = new List<nint>();
                foreach (var path in paths)
                {
                    // Paths the shell cannot parse are skipped, so the menu can cover fewer items
                    // than were passed.
                    if (SHParseDisplayName(path, nint.Zero, out nint pidl, 0, out _) != 0) continue;
                    pidls.Add(pidl);
                    // Each item rebinds its parent folder and releases the previous one; only the
                    // last parent is used for GetUIObjectOf.
                    if (folderShell != nint.Zero) { Marshal.Release(folderShell); folderShell = nint.Zero; }
                    if (SHBindToParent(pidl, in folderGuid, out folderShell, out nint last) != 0) return;
                    items.Add(last);
                }
                // Nothing is shown when no path parsed.
                if (items.Count == 0 || folderShell == nint.Zero) return;
                var viewGuid = typeof(IContextMenu).GUID;
                ((IShellFolder)Marshal.GetObjectForIUnknown(folderShell))
                    .GetUIObjectOf(hwnd, (uint)items.Count, items.ToArray(), ref viewGuid, nint.Zero, out contextMenuPtr);
            }
            else
            {
                // With no paths the folder itself is bound, and CreateViewObject asks it for its
                // background context menu.
                if (SHParseDisplayName(folder, nint.Zero, out nint pidl, 0, out _) != 0) return;
                pidls.Add(pidl);
                if (SHBindToObject(nint.Zero, pidl, nint.Zero, in folderGuid, out folderShell) != 0) return;
                var viewGuid = typeof(IContextMenu).GUID;
                ((IShellFolder)Marshal.GetObjectForIUnknown(folderShell)).CreateViewObject(hwnd, ref viewGuid, out contextMenuPtr);
            }
            if (contextMenuPtr == nint.Zero) return;
            // The raw pointer is wrapped in a runtime-callable wrapper; both the wrapper and the
            // raw reference are released in finally.
            contextMenu = (IContextMenu)Marshal.GetObjectForIUnknown(contextMenuPtr);
            menuHandle = CreatePopupMenu();
            // Holding Shift while the menu opens adds the extended verbs.
            bool extended = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            // Handlers fill the empty menu from position 0 using ids 1 to 0x7FFF.
            contextMenu.QueryContextMenu(menuHandle, 0, FirstShellId, LastShellId,
                CMF_NORMAL | CMF_EXPLORE | CMF_CANRENAME | (extended ? CMF_EXTENDEDVERBS : 0));
            if (own.Count > 0)
            {
                // Ids advance for every own entry, separators included, so chosen - 0x8000 indexes
                // own directly: for [A, null, B], B gets 0x8002 and maps to own[2].
                uint id = FirstOwnId;
                if (paths.Count == 0)
                {
                    // 文件夹背景菜单（新建）放在菜单顶部
                    uint position = 0;
                    foreach (var item in own)
                    {
                        // A null entry becomes a separator, although the list's element type is
                        // not nullable.
                        if (item is null) InsertMenu(menuHandle, position++, MF_BYPOSITION | MF_SEPARATOR, nuint.Zero, null!);
                        else InsertMenu(menuHandle, position++, MF_BYPOSITION | MF_STRING | (item.Checked ? MF_CHECKED : 0), id, item.Text);
                        id++;
                    }
                    // Background entries are inserted before the shell's items and closed off with
                    // a separator.
                    InsertMenu(menuHandle, position, MF_BYPOSITION | MF_SEPARATOR, nuint.Zero, null!);
                }
                else
                {
                    // For item menus a separator goes between the shell items and the app's own,
                    // but only if the shell added anything.
                    if (GetMenuItemCount(menuHandle) > 0) AppendMenu(menuHandle, MF_SEPARATOR, nuint.Zero, null!);
                    foreach (var item in own)
                    {
                        if (item is null) AppendMenu(menuHandle, MF_SEPARATOR, nuint.Zero, null!);
                        else AppendMenu(menuHandle, MF_STRING | (item.Checked ? MF_CHECKED : 0), id, item.Text);
                        id++;
                    }
                }
            }
            // Set just before tracking so MenuHook can route submenu messages while the popup is
            // open, and cleared once it closes.
            _active = contextMenu;
            // Bringing the owner to the foreground first lets the popup close when the user clicks
            // elsewhere.
            SetForegroundWindow(hwnd);
            // TPM_RETURNCMD makes the call return the chosen id instead of posting a command; 0
            // means the menu was dismissed.
            uint chosen = (uint)TrackPopupMenuEx(menuHandle, TPM_RETURNCMD | TPM_RIGHTBUTTON,
                (int)screen.X, (int)screen.Y, hwnd, nint.Zero);
            _active = null;
            if (chosen == 0) return;
            if (chosen >= FirstOwnId)
            {
                int id = (int)chosen - (int)FirstOwnId;
                // The index check guards against ids beyond the list; a null entry runs nothing.
                if (id < own.Count) own[id]?.Run();
                return;
            }
            // Handlers expect the offset from the first id, so id 5 becomes offset 4.
            uint shellId = chosen - FirstShellId;
            var verb = new System.Text.StringBuilder(256);
            // GetCommandString returns 0 on success; a "rename" verb is handled here instead of by
            // the shell.
            if (contextMenu.GetCommandString(shellId, GCS_VERBW, nint.Zero, verb, verb.Capacity) == 0 &&
                string.Equals(verb.ToString(), "rename", StringComparison.OrdinalIgnoreCase))
            {
                // Rename is handled in-app only for a single path with a callback; in every other
                // case the verb is dropped without running the shell's version.
                if (paths.Count == 1 && rename is not null) rename(paths[0]);
                return;
            }
            // Modifiers are read again at invoke time, so Shift or Ctrl held when clicking reach
            // the handler through the mask bits.
            var modifiers = Keyboard.Modifiers;
            var info = new CMINVOKECOMMANDINFOEX
            {
                cbSize = Marshal.SizeOf<CMINVOKECOMMANDINFOEX>(),
                fMask = CMIC_MASK_UNICODE | CMIC_MASK_PTINVOKE |
                    ((modifiers & ModifierKeys.Shift) != 0 ? CMIC_MASK_SHIFT_DOWN : 0) |
                    ((modifiers & ModifierKeys.Control) != 0 ? CMIC_MASK_CONTROL_DOWN : 0),
                hwnd = hwnd, lpVerb = (nint)shellId, lpVerbW = (nint)shellId,
                lpDirectoryW = folder, nShow = 1,
                ptX = (int)screen.X, ptY = (int)screen.Y,
            };
            // The HRESULT is not checked; errors that throw are swallowed by the catch below.
            contextMenu.InvokeCommand(ref info);
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException or ArgumentException) { }
        finally
        {
            // Cleared again here in case an exception escaped while the menu was tracking.
            _active = null;
            if (menuHandle != nint.Zero) DestroyMenu(menuHandle);
            if (contextMenu is not null) Marshal.ReleaseComObject(contextMenu);
            if (contextMenuPtr != nint.Zero) Marshal.Release(contextMenuPtr);
            if (folderShell != nint.Zero) Marshal.Release(folderShell);
            // PIDLs from SHParseDisplayName are task-allocated, so they are freed with
            // FreeCoTaskMem, after every object built from them has been released.
            foreach (var pidl in pidls) Marshal.FreeCoTaskMem(pidl);
        }
    }

    // ----------------------------------------------------------------- 拖出

    /// <summary>系统拖放（Copy/Move/Link）；失败时退回应用内部拖放。</summary>
    public static DragDropEffects DragOut(DependencyObject source, Window owner, IReadOnlyList<string> paths)
    {
        // Asks the items' parent folder for a shell data object and runs a shell drag with it, so
        // Explorer and other apps see native items. Any step that fails falls back to a WPF
        // file-drop drag.
        nint hwnd = new Interop.WindowInteropHelper(owner).Handle;
        var pidls = new List<nint>();
        nint folderShell = nint.Zero, dataPtr = nint.Zero;
        try
        {
            var folderGuid = typeof(IShellFolder).GUID;
            var dataGuid = new Guid("0000010e-0000-0000-C000-000000000046");   // IDataObject
            var items = new List<nint>();
            foreach (var path in paths)
            {
                if (SHParseDisplayName(path, nint.Zero, out nint pidl, 0, out _) != 0) continue;
                pidls.Add(pidl);
                if (folderShell != nint.Zero) { Marshal.Release(folderShell); folderShell = nint.Zero; }
                // A failed bind stops the loop; the count check below then sends the drag to the
                // fallback.
                if (SHBindToParent(pidl, in folderGuid, out folderShell, out nint last) != 0) break;
                items.Add(last);
            }
            // Unlike ShowMenu, every path must resolve, so a partial shell drag never happens.
            if (items.Count != paths.Count || folderShell == nint.Zero) return Fallback(source, paths);
            ((IShellFolder)Marshal.GetObjectForIUnknown(folderShell))
                .GetUIObjectOf(hwnd, (uint)items.Count, items.ToArray(), ref dataGuid, nint.Zero, out dataPtr);
            if (dataPtr == nint.Zero) return Fallback(source, paths);
            // The as cast yields null when the object does not expose the COM IDataObject
            // interface, which also leads to the fallback.
            var data = Marshal.GetObjectForIUnknown(dataPtr) as IDataObject;
            if (data is null) return Fallback(source, paths);
            // The HRESULT is ignored and the effect is cast directly to DragDropEffects.
            SHDoDragDrop(hwnd, data, nint.Zero, 7, out uint effect);
            // effect keeps its out value even when the drag fails, and that value is what gets
            // cast here.
            return (DragDropEffects)effect;
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException or ArgumentException)
        {
            // The fallback runs inside the catch, after which finally still releases the native
            // objects.
            return Fallback(source, paths);
        }
        finally
        {
            if (dataPtr != nint.Zero) Marshal.Release(dataPtr);
            if (folderShell != nint.Zero) Marshal.Release(folderShell);
            foreach (var pidl in pidls) Marshal.FreeCoTaskMem(pidl);
        }
    }

    /// <summary>
    /// WPF drag with a FileDrop list that offers copy, move and link; it returns the effect the
    /// target chose.
    /// </summary>
    static DragDropEffects Fallback(DependencyObject source, IReadOnlyList<string> paths)
        => System.Windows.DragDrop.DoDragDrop(source,
            new DataObject(DataFormats.FileDrop, paths.ToArray()),
            DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link);

    // ---------------------------------------------------------------- 进入拖入图片

    /// <summary>拖入时显示系统的半透明缩略图预览（IDropTargetHelper）。</summary>
    public sealed class DropImage(Window window)
    {
        /// <summary>
        /// Created lazily on the first enter and reused for the object's lifetime.
        /// </summary>
        IDropTargetHelper? _helper;
        /// <summary>
        /// True while the helper has had DragEnter without a matching DragLeave or Drop.
        /// </summary>
        bool _inside;
        /// <summary>
        /// Bumped by every Over and Dropped, so a deferred Leave can tell whether drag activity
        /// resumed after it was scheduled.
        /// </summary>
        int _ticket;   // 偶发的 DragLeave→DragEnter 抖动抵消用

        /// <summary>
        /// The helper needs screen coordinates, so the cursor position is read directly instead of
        /// taken from the event arguments.
        /// </summary>
        static NativePoint Cursor() { GetCursorPos(out var point); return point; }

        /// <summary>
        /// Handles both enter and over: the first call after leaving sends DragEnter with the drag
        /// data, and later calls send DragOver.
        /// </summary>
        public void Over(DragEventArgs e)
        {
            _ticket++;
            try
            {
                var point = Cursor();
                if (!_inside)
                {
                    // Without the COM IDataObject interface there is nothing to hand the helper,
                    // so no image is shown for that drag.
                    if (e.Data is not IDataObject data) return;
                    _helper ??= (IDropTargetHelper)new DragDropHelper();
                    _helper.DragEnter(new Interop.WindowInteropHelper(window).Handle, data, ref point,
                        (int)e.Effects);
                    _inside = true;
                }
                else _helper?.DragOver(ref point, (int)e.Effects);
            }
            catch (Exception ex) when (ex is COMException or InvalidCastException) { _inside = false; }
        }

        public void Leave()
        {
            // Leave is deferred: it waits until queued input at Input priority has been processed,
            // then acts only if no Over or Dropped came in meanwhile.
            if (!_inside) return;
            // DragEnter↔DragLeave 偶发快速抖动会让文件夹列表闪一下——被下一个 Over 抵消就忽略
            int ticket = ++_ticket;
            window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
            {
                // For example, Leave sets the ticket to 7, an Over arrives and makes it 8, and the
                // deferred check sees 7 != 8 and keeps the image.
                if (ticket != _ticket || !_inside) return;
                _inside = false;
                try { _helper?.DragLeave(); } catch (COMException) { }
            });
        }

        /// <summary>
        /// Ends the preview: hands the drop to the helper, or calls DragLeave when the data has no
        /// COM interface. The ticket bump cancels any pending deferred Leave.
        /// </summary>
        public void Dropped(DragEventArgs e)
        {
            _ticket++;
            if (!_inside) return;
            _inside = false;
            try
            {
                var point = Cursor();
                if (e.Data is IDataObject data) _helper?.Drop(data, ref point, (int)e.Effects);
                else _helper?.DragLeave();
            }
            catch (COMException) { }
        }
    }

    // ---------------------------------------------------------------- 剪贴板

    /// <summary>复制/剪切文件列表到剪贴板（与资源管理器、外部应用互通）。</summary>
    public static void CopyToClipboard(IReadOnlyList<string> paths, bool cut)
    {
        // An empty list leaves the clipboard as it was.
        if (paths.Count == 0) return;
        var list = new System.Collections.Specialized.StringCollection();
        list.AddRange(paths.ToArray());
        var data = new DataObject();
        data.SetFileDropList(list);
        // Preferred DropEffect：Move = 剪切，Copy = 复制（资源管理器/多数应用遵循）
        data.SetData("Preferred DropEffect", new MemoryStream(BitConverter.GetBytes(cut ? 2 : 5)));
        // copy: true asks for the data to stay on the clipboard after the application exits.
        try { Clipboard.SetDataObject(data, copy: true); }
        catch (COMException) { }   // 剪贴板被占用时忽略
    }

    /// <summary>把剪贴板里的文件粘贴到文件夹（DropEffect=Move 视为剪切，成功移动后清空剪贴板）。</summary>
    public static void Paste(Window owner, string folder)
    {
        try
        {
            // Only file lists are handled; other clipboard content is ignored.
            if (!Clipboard.ContainsFileDropList()) return;
            var paths = Clipboard.GetFileDropList().Cast<string>().ToList();
            // A missing effect, a stream shorter than four bytes, or a value without bit 2 counts
            // as copy.
            bool cut = Clipboard.GetData("Preferred DropEffect") is MemoryStream effect
                && effect.Length >= 4 && (BitConverter.ToInt32(effect.ToArray(), 0) & 2) != 0;
            // The clipboard is cleared only after a cut whose move succeeded; a cut pasted into
            // its own folder makes Transfer return false, so the clipboard stays.
            if (Transfer(owner, paths, folder, copy: !cut) && cut) Clipboard.Clear();
        }
        catch (COMException) { }
    }

    // ---------------------------------------------------------------- 原生结构与接口

    struct BITMAP
    {
        /// <summary>
        /// Mirrors the GDI BITMAP layout so GetObject can fill it; Load reads only the width and
        /// height.
        /// </summary>
        public int bmType;
        public int bmWidth;
        public int bmHeight;
        public int bmWidthBytes;
        public ushort bmPlanes;
        public ushort bmBitsPixel;
        public nint bmBits;
    }

    struct BITMAPINFOHEADER
    {
        /// <summary>
        /// Load sets only the size, dimensions, plane count and bit depth; the zero defaults ask
        /// for uncompressed pixels.
        /// </summary>
        public int biSize;
        public int biWidth;
        public int biHeight;
        public short biPlanes;
        public short biBitCount;
        public int biCompression;
        public int biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public int biClrUsed;
        public int biClrImportant;
    }

    struct BY_HANDLE_FILE_INFORMATION
    {
        /// <summary>
        /// Layout matches the native struct; Identity reads only the volume serial and the two
        /// index halves.
        /// </summary>
        public uint FileAttributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastAccessTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWriteTime;
        public uint VolumeSerialNumber;
        public uint FileSizeHigh;
        public uint FileSizeLow;
        public uint NumberOfLinks;
        public uint FileIndexHigh;
        public uint FileIndexLow;
    }

    struct FILE_ID_DESCRIPTOR
    {
        public uint dwSize;
        public int Type;
        public long FileId;
        /// <summary>
        /// Padding keeps the struct the size of the native union, so the dwSize set in PathOfId
        /// matches what the API expects.
        /// </summary>
        public long Padding;
    }

    [ComImport, Guid("000214e4-0000-0000-c000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IContextMenu
    {
        /// <summary>
        /// PreserveSig returns raw HRESULTs; ShowMenu checks only GetCommandString's result.
        /// </summary>
        [PreserveSig] int QueryContextMenu(nint hmenu, uint index, uint first, uint last, uint flags);
        [PreserveSig] int InvokeCommand(ref CMINVOKECOMMANDINFOEX info);
        [PreserveSig] int GetCommandString(nuint command, uint type, nint reserved, [MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder name, int size);
    }

    [ComImport, Guid("000214f4-0000-0000-c000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IContextMenu2
    {
        /// <summary>
        /// COM interop interfaces do not inherit vtable slots, so the base methods are declared
        /// again in order before HandleMenuMsg.
        /// </summary>
        [PreserveSig] int QueryContextMenu(nint hmenu, uint index, uint first, uint last, uint flags);
        [PreserveSig] int InvokeCommand(ref CMINVOKECOMMANDINFOEX info);
        [PreserveSig] int GetCommandString(nuint command, uint type, nint reserved, [MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder name, int size);
        [PreserveSig] int HandleMenuMsg(uint msg, nint wParam, nint lParam);
    }

    [ComImport, Guid("bcfce0a0-ec17-11d0-8d10-00a0c90f2719"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IContextMenu3
    {
        /// <summary>
        /// Repeats the IContextMenu2 slots in order so HandleMenuMsg2 lands at the right vtable
        /// position.
        /// </summary>
        [PreserveSig] int QueryContextMenu(nint hmenu, uint index, uint first, uint last, uint flags);
        [PreserveSig] int InvokeCommand(ref CMINVOKECOMMANDINFOEX info);
        [PreserveSig] int GetCommandString(nuint command, uint type, nint reserved, [MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder name, int size);
        [PreserveSig] int HandleMenuMsg(uint msg, nint wParam, nint lParam);
        [PreserveSig] int HandleMenuMsg2(uint msg, nint wParam, nint lParam, out nint result);
    }

    /// <summary>系统的拖放图像助手（CLSID_DragDropHelper），拿来当 IDropTargetHelper 用。</summary>
    [ComImport, Guid("4657278A-411B-11D2-839A-00C04FD918D0")]
    class DragDropHelper { }

    [ComImport, Guid("4657278B-411B-11D2-839A-00C04FD918D0"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IDropTargetHelper
    {
        /// <summary>
        /// These methods are not PreserveSig, so a failing HRESULT throws COMException, which
        /// DropImage catches.
        /// </summary>
        void DragEnter(nint hwnd, IDataObject data, ref NativePoint point, int effect);
        void DragLeave();
        void DragOver(ref NativePoint point, int effect);
        void Drop(IDataObject data, ref NativePoint point, int effect);
        void Show([MarshalAs(UnmanagedType.Bool)] bool show);
    }

    [ComImport, Guid("000214E6-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellFolder
    {
        /// <summary>
        /// All methods are declared in vtable order, including ones this code never calls, so
        /// GetUIObjectOf and CreateViewObject map to the right slots.
        /// </summary>
        void ParseDisplayName(nint hwnd, nint pbc, [MarshalAs(UnmanagedType.LPWStr)] string name, out uint eaten, out nint pidl, ref uint attributes);
        void EnumObjects(nint hwnd, int flags, out nint enumList);
        void BindToObject(nint pidl, nint pbc, [In] ref Guid riid, out nint ppv);
        void BindToStorage(nint pidl, nint pbc, [In] ref Guid riid, out nint ppv);
        [PreserveSig] int CompareIDs(nint lParam, nint pidl1, nint pidl2);
        void CreateViewObject(nint hwndOwner, [In] ref Guid riid, out nint ppv);
        void GetAttributesOf(uint count, [MarshalAs(UnmanagedType.LPArray)] nint[] pidls, ref uint attributes);
        void GetUIObjectOf(nint hwndOwner, uint count, [MarshalAs(UnmanagedType.LPArray)] nint[] pidls, [In] ref Guid riid, nint reserved, out nint ppv);
        void GetDisplayNameOf(nint pidl, uint flags, nint name);
        void SetNameOf(nint hwnd, nint pidl, [MarshalAs(UnmanagedType.LPWStr)] string name, uint flags, out nint pidlOut);
    }

    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellItemImageFactory
    {
        /// <summary>
        /// Returns the HRESULT so Load can treat non-zero as failure without an exception.
        /// </summary>
        [PreserveSig] int GetImage(NativeSize size, int flags, out nint bitmap);
    }

    public struct NativePoint
    {
        /// <summary>
        /// Screen coordinates in pixels, as GetCursorPos fills them and the drop helper reads them.
        /// </summary>
        public int X;
        public int Y;
    }

    struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    struct NativeSize
    {
        /// <summary>
        /// Requested bitmap size, passed by value to GetImage; Load uses the same value for both
        /// sides.
        /// </summary>
        public int cx;
        public int cy;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct SHFILEINFO
    {
        public nint hIcon;
        public int iIcon;
        public uint dwAttributes;
        /// <summary>
        /// Fixed inline buffers, so Marshal.SizeOf includes them and DisplayName passes the full
        /// struct size.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct SHFILEOPSTRUCT
    {
        public nint hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        /// <summary>
        /// Marshalled as a 4-byte BOOL to match the native field; FileOp reads it after the call to
        /// detect a cancellation.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
        public nint hNameMappings;
        public string lpszProgressTitle;
    }
}
