/*
 * Wraps Windows shell and file-system work for the app: opening and revealing entries, renaming,
 * recycling, creating folders, moving or copying, the clipboard, relative-time text and small file
 * icons. Most failures the user should see are shown in a message box owned by the main window and
 * then swallowed, so callers get null or nothing instead of an exception. GroupIntoFolder chains
 * NewFolder and Transfer, and Transfer relies on IsInside so a folder is never copied into itself.
 * Icons are kept in one static dictionary shared by every call.
 */
using Microsoft.VisualBasic.FileIO;
using Ralnelia.Core.Model;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;

namespace Ralnelia.App;

/// <summary>和 Windows 说话的活计。</summary>
internal static class FileOps
{
    /// <summary>比较两个「名字」的字母顺序，像文件资源管理器排文件那样：<c>010</c> 排在 <c>9</c> 之后。</summary>
    public static readonly IComparer<string> NaturalOrder = Comparer<string>.Create(StrCmpLogicalW);

    /// <summary>
    /// StrCmpLogicalW compares runs of digits as numbers, so "file9" sorts before "file010"; this
    /// makes the comparer Windows-only.
    /// </summary>
    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern int StrCmpLogicalW(string a, string b);

    /// <summary>用系统关联的程序打开；包文件夹则在资源管理器里选中它。</summary>
    public static void Open(string path)
    {
        try
        {
            // A package folder is selected in Explorer rather than opened; ordinary folders and
            // files fall through to the shell.
            if (Directory.Exists(path) && FolderScan.IsPackage(path))
            {
                Reveal(path);
                return;
            }
            // UseShellExecute lets the system choose the associated program; a missing association
            // surfaces as Win32Exception and is reported below.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            MessageBox.Show(Application.Current.MainWindow,
                "打不开「" + Path.GetFileName(path) + "」：" + ex.Message,
                "Ralnelia", MessageBoxButton.OK, MessageBoxImage.None);
        }
    }

    /// <summary>在资源管理器里选中它。</summary>
    public static void Reveal(string path)
    {
        try
        {
            // "/select," and the path are separate arguments, so ArgumentList quotes a path
            // containing spaces; a failed Explorer launch is ignored.
            Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { "/select,", path } });
        }
        catch (Win32Exception)
        {
        }
    }

    /// <summary>在资源管理器里打开这个文件夹。</summary>
    public static void OpenFolder(string path)
    {
        try
        {
            Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { path } });
        }
        catch (Win32Exception)
        {
        }
    }

    /// <summary>改名，回新路径；名字没变回原路径，改不成回 null。</summary>
    public static string? Rename(string path, string name)
    {
        name = name.Trim();
        // An empty or unchanged name returns the original path, which means no change rather than
        // failure.
        if (name.Length == 0 || name == Path.GetFileName(path))
        {
            return path;
        }
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            MessageBox.Show(Application.Current.MainWindow,
                "名字里不能有 \\ / : * ? \" < > | 这些字符。",
                "改名", MessageBoxButton.OK, MessageBoxImage.None);
            return null;
        }
        string target = Path.Combine(Path.GetDirectoryName(path)!, name);
        try
        {
            // Without this branch, a case-only change such as "photo.JPG" to "photo.jpg" would
            // fail the existence check below by finding the entry itself.
            if (string.Equals(target, path, StringComparison.OrdinalIgnoreCase))
            {
                // 只改大小写：先挪到一个临时名，再挪回来。
                string temporary = path + ".ralnelia-rename";
                MoveEntry(path, temporary);
                MoveEntry(temporary, target);
            }
            else
            {
                // Both checks are needed because a name taken by a file also blocks a folder, and
                // the reverse.
                if (File.Exists(target) || Directory.Exists(target))
                {
                    MessageBox.Show(Application.Current.MainWindow,
                        "这里已经有「" + name + "」了。",
                        "改名", MessageBoxButton.OK, MessageBoxImage.None);
                    return null;
                }
                MoveEntry(path, target);
            }
            return target;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(Application.Current.MainWindow,
                "改不了名：" + ex.Message,
                "改名", MessageBoxButton.OK, MessageBoxImage.None);
            return null;
        }
    }

    /// <summary>送进回收站；用户取消就停下。</summary>
    public static void Recycle(IEnumerable<string> paths)
    {
        // Each path is handled on its own; one that no longer exists is skipped silently, and an
        // error on one is reported before the next is tried.
        foreach (string path in paths)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    FileSystem.DeleteDirectory(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                }
                else if (File.Exists(path))
                {
                    FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancelling in the shell dialog ends the whole batch and leaves the remaining
                // paths untouched.
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                MessageBox.Show(Application.Current.MainWindow,
                    "删不掉「" + Path.GetFileName(path) + "」：" + ex.Message,
                    "Ralnelia", MessageBoxButton.OK, MessageBoxImage.None);
            }
        }
    }

    /// <summary>建一个「新建文件夹」，重名就往后编号；建不成回 null。</summary>
    public static string? NewFolder(string parent)
    {
        string folder = Path.Combine(parent, "新建文件夹");
        int number = 2;
        // Numbering starts at 2, as in Explorer: if "新建文件夹" and "新建文件夹 (2)" both exist, the loop
        // stops at "新建文件夹 (3)" with number at 4.
        while (Directory.Exists(folder) || File.Exists(folder))
        {
            folder = Path.Combine(parent, $"新建文件夹 ({number})");
            number++;
        }
        try
        {
            Directory.CreateDirectory(folder);
            return folder;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(Application.Current.MainWindow,
                "建不了文件夹：" + ex.Message,
                "Ralnelia", MessageBoxButton.OK, MessageBoxImage.None);
            return null;
        }
    }

    /// <summary>新建一个文件夹，把这些都挪进去。</summary>
    public static string? GroupIntoFolder(IReadOnlyList<string> paths, string parent)
    {
        // Null means NewFolder has already shown its error, so nothing is moved.
        string? folder = NewFolder(parent);
        if (folder == null)
        {
            return null;
        }
        Transfer(paths, folder, true);
        return folder;
    }

    /// <summary>
    /// Relative paths are resolved against the current directory first, and roots compare
    /// case-insensitively, so "c:\x" and "C:\y" match.
    /// </summary>
    public static bool SameDrive(string a, string b)
    {
        return string.Equals(
            Path.GetPathRoot(Path.GetFullPath(a)),
            Path.GetPathRoot(Path.GetFullPath(b)),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>拖放时是移动还是复制：Ctrl 复制，Shift 移动，否则同盘移动、跨盘复制。</summary>
    public static bool ShouldMove(IReadOnlyList<string> paths, string target, DragDropKeyStates keys)
    {
        // Ctrl is checked first, so holding both Ctrl and Shift copies.
        if ((keys & DragDropKeyStates.ControlKey) != 0)
        {
            return false;
        }
        if ((keys & DragDropKeyStates.ShiftKey) != 0)
        {
            return true;
        }
        // Roots are compared as given: dropping "D:\a" and "D:\b\c" onto "D:\t" moves, but a
        // single "C:\" path in the list makes the whole drop a copy.
        string? drive = Path.GetPathRoot(target);
        return paths.All(p => string.Equals(Path.GetPathRoot(p), drive, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>移动或复制到目标文件夹；已在那儿的（移动时）和目标在自己里面的跳过。</summary>
    public static void Transfer(IEnumerable<string> paths, string target, bool move)
    {
        foreach (string path in paths)
        {
            // Trimming separators makes "C:\a\b\" yield the name "b" instead of an empty string.
            string name = Path.GetFileName(path.TrimEnd('\\', '/'));
            string destination = Path.Combine(target, name);
            bool sameFolder = string.Equals(
                Path.GetDirectoryName(path.TrimEnd('\\', '/')),
                target.TrimEnd('\\', '/'),
                StringComparison.OrdinalIgnoreCase);
            // Moving an entry into its current folder is skipped, but a copy into the same folder
            // still goes to the shell; IsInside skips dropping "C:\a" onto "C:\a" or "C:\a\b".
            if ((sameFolder && move) || IsInside(target, path))
            {
                continue;
            }
            try
            {
                if (Directory.Exists(path))
                {
                    if (move)
                    {
                        // AllDialogs shows the shell progress and conflict dialogs; ThrowException
                        // turns a user cancel into OperationCanceledException, which ends the
                        // batch.
                        FileSystem.MoveDirectory(path, destination, UIOption.AllDialogs, UICancelOption.ThrowException);
                    }
                    else
                    {
                        FileSystem.CopyDirectory(path, destination, UIOption.AllDialogs, UICancelOption.ThrowException);
                    }
                }
                else if (File.Exists(path))
                {
                    if (move)
                    {
                        FileSystem.MoveFile(path, destination, UIOption.AllDialogs, UICancelOption.ThrowException);
                    }
                    else
                    {
                        FileSystem.CopyFile(path, destination, UIOption.AllDialogs, UICancelOption.ThrowException);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                MessageBox.Show(Application.Current.MainWindow,
                    $"「{name}」没能{(move ? "移动" : "复制")}：{ex.Message}",
                    "Ralnelia", MessageBoxButton.OK, MessageBoxImage.None);
            }
        }
    }

    /// <summary><paramref name="child"/> 是不是 <paramref name="folder"/> 本身或在它里面。</summary>
    public static bool IsInside(string child, string folder)
    {
        // The trailing backslash keeps "C:\ab" from counting as inside "C:\a", since "C:\ab\" does
        // not start with "C:\a\"; equal paths do count as inside.
        string childPath = Path.GetFullPath(child).TrimEnd('\\') + "\\";
        string folderPath = Path.GetFullPath(folder).TrimEnd('\\') + "\\";
        return childPath.StartsWith(folderPath, StringComparison.OrdinalIgnoreCase);
    }

    public static void CopyToClipboard(IReadOnlyList<string> paths)
    {
        try
        {
            var list = new StringCollection();
            list.AddRange(paths.ToArray());
            // The clipboard being held by another process raises ExternalException, which is
            // ignored, so the copy may silently not happen.
            Clipboard.SetFileDropList(list);
        }
        catch (ExternalException)
        {
        }
    }

    /// <summary>「刚刚」「5 分钟前」「昨天」这样的说法。</summary>
    public static string Ago(DateTime local)
    {
        // Times in the future give negative seconds and fall into "刚刚".
        double seconds = (DateTime.Now - local).TotalSeconds;
        if (seconds < 60d)
        {
            return "刚刚";
        }
        if (seconds < 3600d)
        {
            return $"{(int)(seconds / 60d)} 分钟前";
        }
        // The minute branch comes first, so at 00:10 an item from 23:50 reads "20 分钟前"; at 00:30
        // an item from 23:00 is 90 minutes old, not today, and reads "昨天".
        if (local.Date == DateTime.Today)
        {
            return $"{(int)(seconds / 3600d)} 小时前";
        }
        if (local.Date == DateTime.Today.AddDays(-1d))
        {
            return "昨天";
        }
        return Ui.ShortDate(local);
    }

    /// <summary>
    /// Directories are tested first because File.Move cannot move them; a missing source reaches
    /// File.Move and throws an IOException that Rename reports.
    /// </summary>
    internal static void MoveEntry(string from, string to)
    {
        if (Directory.Exists(from))
        {
            Directory.Move(from, to);
            return;
        }
        File.Move(from, to);
    }

    /// <summary>把文字放上剪贴板；剪贴板被别的程序占着就算了。</summary>
    public static void SafeCopy(string text)
    {
        try
        {
            Clipboard.SetText(text);
        }
        catch (ExternalException)
        {
        }
    }

    #region 图标

    /// <summary>
    /// With the use-file-attributes flag the shell chooses the icon from the name and attribute
    /// alone, so the names passed below need not exist.
    /// </summary>
    private const uint SHGFI_ICON = 0x100, SHGFI_SMALLICON = 0x1, SHGFI_USEFILEATTRIBUTES = 0x10;
    private const uint FILE_ATTRIBUTE_DIRECTORY = 0x10, FILE_ATTRIBUTE_NORMAL = 0x80;

    /// <summary>
    /// 文件树里的小图标（16×16）：文件夹一个，文件按扩展名各一个。只看名字不读盘，所以缓存按扩展名就够。
    /// </summary>
    public static ImageSource? Icon(string path, bool isFolder)
    {
        // "\\" can never be an extension, so the folder entry cannot collide with a file key;
        // files without an extension share the key "", and ".JPG" and ".jpg" share one entry.
        string key = isFolder ? "\\" : Path.GetExtension(path);
        if (Icons.TryGetValue(key, out var cached))
        {
            return cached;
        }
        var info = new ShFileInfo();
        if (SHGetFileInfo(isFolder ? "folder" : "file" + key, isFolder ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL,
                ref info, (uint)Marshal.SizeOf<ShFileInfo>(), SHGFI_ICON | SHGFI_SMALLICON | SHGFI_USEFILEATTRIBUTES) == 0
            || info.Icon == 0)
        {
            // Failures are not cached, so a later call for the same key tries again.
            return null;
        }
        try
        {
            var image = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(info.Icon, Int32Rect.Empty,
                System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            // Freezing makes the bitmap immutable, so one cached instance can be shared by every
            // tree row.
            image.Freeze();
            return Icons[key] = image;
        }
        finally
        {
            // The caller owns the icon handle that SHGetFileInfo returns; it is released once
            // copied into the bitmap, even if the conversion throws.
            DestroyIcon(info.Icon);
        }
    }

    private static readonly Dictionary<string, ImageSource> Icons = new(StringComparer.OrdinalIgnoreCase);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SHGetFileInfo(string path, uint attributes, ref ShFileInfo info, uint size, uint flags);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint icon);

    /// <summary>
    /// The fields and fixed 260- and 80-character buffers must match the native Unicode structure,
    /// since Marshal.SizeOf supplies the size passed to SHGetFileInfo.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileInfo
    {
        public nint Icon;
        public int IconIndex;
        public uint Attributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string DisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string TypeName;
    }

    #endregion
}
