using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ralnelia.Core.Storage;

/// <summary>
/// Folder boxes that live on the desktop, remembered across runs.
/// </summary>
public static class DeskBoxes
{
    public const string FileName = "desk-boxes.json";

    /// <summary>Boxes line up to this, and stop this far from each other.</summary>
    public const double Grid = 8;

    /// <summary>How close an edge has to come before a box is pulled to it.</summary>
    public const double Stick = Grid * 1.5;

    /// <summary>The boxes that were open last time. Empty when there are none yet.</summary>
    public static List<DeskBox> Load(string directory)
    {
        try
        {
            var path = Path.Combine(directory, FileName);
            // No file yet is the normal first run, not an error: an empty list.
            if (!File.Exists(path)) return [];
            if (JsonNode.Parse(File.ReadAllText(path)) is not JsonObject root
                || root["boxes"] is not JsonArray boxes) return [];

            // Entries that DeskBox.FromJson cannot read come back as null and are dropped here, so
            // one bad box does not cost the others.
            return [.. boxes.Select(DeskBox.FromJson).OfType<DeskBox>()];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        { return []; }
    }

    public static void Save(string directory, IEnumerable<DeskBox> boxes)
    {
        // The array is built before the directory is touched, so an exception from a box's ToJson
        // leaves the old file in place.
        var root = new JsonObject
        {
            ["version"] = 1,
            ["boxes"] = new JsonArray([.. boxes.Select(b => (JsonNode)b.ToJson())]),
        };
        Directory.CreateDirectory(directory);
        // Written through the same temp-then-move path as the library, so a crash mid-save keeps
        // the previous boxes.
        LibraryStore.WriteAtomic(Path.Combine(directory, FileName),
            root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    // ─── What a box shows ───────────────────────────────────────────────

    /// <summary>
    /// Folders first, then files, each run in natural order.
    /// </summary>
    public static int Compare(DeskEntry a, DeskEntry b) =>
        a.IsFolder != b.IsFolder ? a.IsFolder ? -1 : 1
        : NaturalCompare(a.Name, b.Name);

    /// <summary>
    /// Runs of digits are compared as numbers, so 2 A and 2 B read before 10 A instead of
    /// after it. Everything else falls back to the case-insensitive order and, when that
    /// ties, to preferring the shorter digit run — "2 A" still comes before "02 A".
    /// </summary>
    public static int NaturalCompare(string a, string b)
    {
        int i = 0, j = 0, pad = 0;
        for (; i < a.Length && j < b.Length;)
        {
            if (char.IsAsciiDigit(a[i]) && char.IsAsciiDigit(b[j]))
            {
                // End of each digit run, then compare them as numbers without their leading zeros.
                var ia = i;
                var jb = j;
                while (i < a.Length && char.IsAsciiDigit(a[i])) i++;
                while (j < b.Length && char.IsAsciiDigit(b[j])) j++;
                // Leading zeros are trimmed so "007" and "7" compare equal as numbers; an all-zero
                // run trims to empty and still sorts below "1".
                var x = a[ia..i].TrimStart('0');
                var y = b[jb..j].TrimStart('0');
                // With zeros gone, a longer run is a larger number: "10" beats "9" on length
                // alone, without parsing, so runs of any length never overflow.
                if (x.Length != y.Length) return x.Length.CompareTo(y.Length);
                var c = string.CompareOrdinal(x, y);
                if (c != 0) return c;
                // Same value, different zero padding: the first such run is kept to break a tie at
                // the end, where the shorter run wins, so "2 A" reads before "02 A".
                if (pad == 0) pad = (i - ia).CompareTo(j - jb);
            }
            else
            {
                // One character at a time, culture-aware and case-insensitive; only non-digit
                // positions reach here.
                var c = string.Compare(a, i, b, j, 1, StringComparison.CurrentCultureIgnoreCase);
                if (c != 0) return c;
                i++;
                j++;
            }
        }
        // All shared positions tied, so whichever string has less left over sorts first, e.g. "a"
        // before "a1"; the zero padding decides only after that.
        var rest = (a.Length - i).CompareTo(b.Length - j);
        return rest != 0 ? rest : pad;
    }

    /// <summary>
    /// A project's title on its box. The project's name means "the whole folder";
    /// a subfolder gets its own breadcrumb, so a project opened in another folder
    /// does not pretend to BE that project.
    /// </summary>
    public static string ProjectTitle(string projectName, string projectSub) =>
        string.Join(" › ", new[] { projectName }
            .Concat(projectSub.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries)));

    /// <summary>
    /// Where on disk a project shows. The sub-folder is part of it.
    /// </summary>
    public static string? ProjectRoot(string? projectFolder, string projectSub) =>
        projectFolder is null ? null
        : projectSub.Length == 0 ? projectFolder
        : Path.Combine(projectFolder, projectSub);

    /// <summary>
    /// The sub-folders a project can be opened at, as project-relative paths — ordered the
    /// way the desktop orders a folder, folders first. Directly under a folder only: a
    /// project is one level of this, not a new tree.
    /// </summary>
    public static List<string> ProjectSubfolders(string projectFolder) =>
        [.. List(projectFolder).Where(e => e.IsFolder).Select(e => e.Name)];

    /// <summary>
    /// A box shows the desktop itself when it is not a project's box and its folder
    /// is the Desktop.
    /// </summary>
    public static bool ShowsDesktop(DeskBox box, string desktop) =>
        box.ProjectId is null
        && box.Folder is { } f
        && string.Equals(Path.GetFullPath(f).TrimEnd('\\', '/'),
                         Path.GetFullPath(desktop).TrimEnd('\\', '/'),
                         StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The desktop's own icons are hidden only when the switch is on and an open box
    /// shows the desktop itself.
    /// </summary>
    public static bool HideDesktopIcons(bool enabled, IEnumerable<DeskBox> open, string desktop) =>
        enabled && open.Any(b => ShowsDesktop(b, desktop));

    /// <summary>
    /// A box's name: its folder's own name and the part beneath it.
    /// "Work › status › ideas" no matter how deep the folder is on disk, because
    /// long path breadcrumbs bloat and push the pin past the right edge.
    /// A project might be renamed — the caller passes its current name.
    /// </summary>
    public static string Title(DeskBox box, Func<string, string?>? displayName = null)
    {
        // Placeholder title for a box that has no folder chosen yet.
        if (box.Folder is null) return "选一个文件夹";
        // A displayName that returns null falls back to the folder's own last name.
        var name = displayName?.Invoke(box.Folder) ?? FolderName(box.Folder);
        var parts = box.Sub.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
        return string.Join(" › ", new[] { name }.Concat(parts));
    }

    /// <summary>
    /// The last name on a path, trailing separators ignored — or the path itself when it
    /// has no last name, as a drive root does.
    /// </summary>
    public static string FolderName(string path)
    {
        var trimmed = path.TrimEnd('\\', '/');
        var name = Path.GetFileName(trimmed);
        return name.Length > 0 ? name : trimmed;
    }

    /// <summary>
    /// <paramref name="folder"/> as a path relative to the box's folder, the way
    /// <see cref="DeskBox.Sub"/> is stored.
    /// <c>null</c> when the box has no folder or the folder is not beneath it.
    /// </summary>
    public static string? Enter(DeskBox box, string folder)
    {
        if (box.Folder is null) return null;
        // The trailing separator keeps "C:\Work2" from counting as inside "C:\Work"; the box's
        // folder itself also fails the test, since it lacks the final separator.
        var root = Path.GetFullPath(box.Folder).TrimEnd('\\') + '\\';
        var inside = Path.GetFullPath(folder).TrimEnd('\\');
        return inside.StartsWith(root, StringComparison.OrdinalIgnoreCase)
            ? inside[root.Length..]
            : null;
    }

    /// <summary>The parent of a sub-path; <c>null</c> at the box's own folder.</summary>
    public static string? Up(string sub)
    {
        if (sub.Length == 0) return null;
        var parts = sub.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
        // One part gives an empty string, the box's own folder, not null; only an already empty
        // sub gives null.
        return string.Join("\\", parts.Take(parts.Length - 1));
    }

    /// <summary>
    /// Where a moving box ends: rounded to the grid, or pulled against the edges of nearby
    /// boxes and of <paramref name="area"/> when one is closer than <see cref="Stick"/>.
    /// </summary>
    public static (double Left, double Top) Snap(
        double left, double top, double width, double height,
        IEnumerable<(double Left, double Top, double Width, double Height)> others,
        (double Left, double Top, double Width, double Height)? area = null)
    {
        // The grid-rounded spot is the default; an edge only replaces it when it is nearer than
        // Stick to the unrounded position.
        double bx = ToGrid(left), by = ToGrid(top);
        // Starting the best distance at Stick means candidates at Stick or farther are never
        // taken.
        double bestX = Stick, bestY = Stick;

        void TryX(double candidate)
        { var d = Math.Abs(candidate - left); if (d < bestX) { bestX = d; bx = candidate; } }
        void TryY(double candidate)
        { var d = Math.Abs(candidate - top);  if (d < bestY) { bestY = d; by = candidate; } }

        foreach (var o in others)
        {
            // A side is only pulled to a box that is near on the other axis.
            bool verticalOverlap   = top  < o.Top  + o.Height + Stick && o.Top  < top  + height + Stick;
            bool horizontalOverlap = left < o.Left + o.Width  + Stick && o.Left < left + width  + Stick;

            if (verticalOverlap)
            {
                // Grid is added so snapped boxes keep a gap of one grid step instead of touching.
                TryX(o.Left + o.Width + Grid);   // o's right edge meets this one's left
                TryX(o.Left - width - Grid);     // this one's right edge meets o's left
                TryX(o.Left);                    // left edges line up
            }
            if (horizontalOverlap)
            {
                TryY(o.Top + o.Height + Grid);
                TryY(o.Top - height - Grid);
                TryY(o.Top);                     // tops line up
            }
        }
        // The edges of the work area are nearby too, so a box does not have to be dragged
        // exactly to one to land against it.
        if (area is { } a)
        {
            // Area edges are tried after the other boxes and win only when strictly closer.
            TryX(a.Left + Grid);
            TryX(a.Left + a.Width - width - Grid);
            TryY(a.Top + Grid);
            TryY(a.Top + a.Height - height - Grid);
        }
        return (bx, by);
    }

    /// <summary>Rounded to the grid.</summary>
    internal static double ToGrid(double v) => Math.Round(v / Grid) * Grid;

    /// <summary>
    /// A spot for a new box: the first free cell of a grid that starts at the area's
    /// top-right corner, going left column by column and then down row by row.
    /// </summary>
    public static (double Left, double Top) Place(
        double width, double height,
        IReadOnlyList<(double Left, double Top, double Width, double Height)> others,
        (double Left, double Top, double Width, double Height) area)
    {
        for (int row = 0; row < 6; row++)
            for (int col = 0; col < 6; col++)
            {
                // Each cell is width plus two grid steps wide, counted leftward from the right
                // edge: col 0 with width 200 and Grid 8 sits at right − 216.
                var left = area.Left + area.Width - (width + Grid * 2) * (col + 1);
                var top  = area.Top  + Grid * 2 + (height + Grid * 2) * row;
                // Columns that would start left of the area are skipped; the rows after them are
                // still tried.
                if (left < area.Left) continue;
                // A row that runs off the bottom ends that row's columns; later rows are lower
                // still and fail the same way.
                if (top + height > area.Top + area.Height) break;

                // Rectangles are free when separated on either axis; touching edges count as free.
                if (others.All(o => left >= o.Left + o.Width || o.Left >= left + width
                                 || top  >= o.Top  + o.Height || o.Top  >= top  + height))
                    return (left, top);
            }
        // Every spot is taken — offset from the last so they stay separable.
        return (area.Left + area.Width - width - Grid * 2 - 24 * others.Count % 240,
                area.Top + Grid * 2 + 24 * others.Count % 240);
    }

    /// <summary>
    /// Whether the boxes get brought above the desktop icons: always when the desktop is
    /// the foreground; with the taskbar in front only when this very click raised one;
    /// otherwise only when a box is the foreground and this click raised it.
    /// </summary>
    public static bool Raised(string foregroundClass, bool foregroundIsBox, bool raisedNow) => foregroundClass switch
    {
        "Progman" or "WorkerW" => true,
        // The taskbar and its satellites (notification area, secondary taskbar on
        // multi-monitor).
        "Shell_TrayWnd" or "Shell_SecondaryTrayWnd" or "NotifyIconOverflowWindow"
            or "TopLevelWindowForOverflowXamlIsland" => raisedNow,
        _ => foregroundIsBox && raisedNow,
    };

    /// <summary>"1.4 MB" — the shape people expect, in binary units like Explorer's.</summary>
    public static string SizeText(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double v = bytes;
        int u = 0;
        // Stops at TB, so larger sizes show as thousands of TB rather than running past the unit
        // list.
        while (v >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
        // Below 1 KB the exact byte count is shown; from 100 up no decimal, e.g. 153.6 KB shows as
        // "154 KB".
        return u == 0 ? $"{bytes} B"
             : v >= 100 ? $"{v:0} {units[u]}"
             : $"{v:0.#} {units[u]}";
    }

    public static List<DeskEntry> List(string folder)
    {
        var dir = new DirectoryInfo(folder);
        var result = new List<DeskEntry>();

        IEnumerable<FileSystemInfo> items;
        try
        {
            // Enumeration is lazy, so errors can also come during the loop below, which has its
            // own catch.
            items = dir.EnumerateFileSystemInfos("*", new EnumerationOptions
            {
                // Explorer keeps a 0-byte desktop.ini and the like; they have no place in a box.
                IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return result; }

        try
        {
            // A failure midway keeps the entries read so far; the partial list is still sorted and
            // returned.
            foreach (var info in items)
            {
                var isFolder = info is DirectoryInfo;
                result.Add(new DeskEntry(info.FullName, info.Name,
                    isFolder, info.LastWriteTime, isFolder ? 0 : ((FileInfo)info).Length));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        result.Sort(Compare);
        return result;
    }

    /// <summary>
    /// Several folders shown as one. First names win, case-insensitively, so a name
    /// found in more than one folder appears once.
    /// </summary>
    public static List<DeskEntry> List(IEnumerable<string> folders)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Dedup happens before sorting, so the first folder in the given order wins a name clash.
        var result = folders.SelectMany(List).Where(e => seen.Add(e.Name)).ToList();
        result.Sort(Compare);
        return result;
    }
}
