/*
 * Scans a folder tree and reports the projects it holds, with each project's older versions and
 * its exported media, plus deliveries and stray media. Scan first walks the tree once and collects
 * project entries (by extension, or by a marker file inside a folder) and media entries, while
 * tracking LastChange. It then groups projects by parent directory and version-stripped BaseName
 * into sessions. After that it assigns every media file to a session's exports, to deliveries, or
 * to loose audio. Openable and IsMarked then filter sessions against hidden and done sets, using
 * the relative path of each session's HideKey.
 */
using System.Text.RegularExpressions;

namespace Ralnelia.Core.Model;

/// <summary>
/// 一个文件夹的扫描结果。
///
/// 它回答两件事：这里面有几个可打开的工程，哪些媒体文件跟它们有关。
/// 算法按下面的顺序做决定，之后就不再回头改：
///
/// 1.  先深度优先地走目录，只记下工程文件和媒体文件（不解析任何文件，不算文件夹大小）。
///     工程包本身就是文件夹（剪映、多轨录音机），整个当成一个工程、不往下钻。
/// 2.  把工程按“父目录/文件名主干”分组。同一份工程经常有好几份，
///     v1、v2、“copy”、“副本 3”——保留改动时间最新的一份作为当前版本，其余列为历史版本。
/// 3.  每个分组单独成一条会话。
/// 4.  最后把每个媒体文件归属：
///     工程文件夹里的导出目录（Bounced Files/…），或者（Ableton、Reaper）就在工程旁边的文件，归给那条会话；
///     根目录下交付目录里的文件列为交付；根目录下导出目录里的文件按文件名归给会话；其余的列为零散音频。
/// </summary>
public sealed class FolderScan
{
    public FolderScan(string root)
    {
        // Root is normalized once here, so Relative and the SamePath checks in Scan compare
        // against one consistent form.
        Root = Normalize(root);
    }

    // A drive root keeps its separator: a bare "C:" would mean the current folder on that drive.
    private static string Normalize(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    /// <summary>
    /// Both sides go through GetFullPath first, so relative input and trailing separators do not
    /// affect equality, and case is ignored.
    /// </summary>
    private static bool SamePath(string a, string b) =>
        string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);

    public string Relative(string path) => Relative(Root, path);

    public static string Relative(string root, string path)
    {
        var full = Normalize(path);
        // The trailing separator is trimmed and then re-added so that a drive root "C:\" gives the
        // prefix "C:\" and not "C:\\". For example, root "C:\Music" and path "C:\Music\A\b.wav"
        // give "A/b.wav". A path outside the root gives just its file name.
        var prefix = Normalize(root).TrimEnd('\\') + "\\";
        return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            ? full[prefix.Length..].Replace('\\', '/')
            : Path.GetFileName(full);
    }

    /// <summary>
    /// Lower-case and without the dot; a name with no extension gives "".
    /// </summary>
    private static string Ext(string path) => Path.GetExtension(path).TrimStart('.').ToLowerInvariant();

    /// <summary>
    /// The extension table is checked first; only an unmatched path falls back to the folder marker
    /// check.
    /// </summary>
    public static string? AppFor(string path) =>
        Apps.TryGetValue(Ext(path), out var app) ? app : FolderApp(path);

    private static string? FolderApp(string path)
    {
        // Only existing directories without an extension can be marker-based packages; the first
        // FolderApps marker file found inside decides the app.
        if (Ext(path).Length > 0 || !Directory.Exists(path)) return null;
        foreach (var (marker, app) in FolderApps)
            if (File.Exists(Path.Combine(path, marker))) return app;
        return null;
    }

    /// <summary>应用理解、但自己不是单个文件的工程（束、包）。</summary>
    public static bool IsPackage(string path) => Directory.Exists(path) && AppFor(path) != null;

    public static bool IsMedia(string path) => MediaExtensions.Contains(Ext(path));

    /// <summary>
    /// The first pattern strips a trailing number with optional separators and a "v"/"ver"/"版本"
    /// prefix ("Mix_03" becomes "Mix"). The second strips copy, backup and final words with an
    /// optional number.
    /// </summary>
    private static readonly Regex[] VersionMarks =
    [
        new(@"[ _\-\.]*(v|ver|版本)?\d+$", RegexOptions.IgnoreCase),
        new(@"[ _\-]*(copy|副本|备份|final|定稿)( \d+)?$", RegexOptions.IgnoreCase),
    ];
    /// <summary>
    /// Group 2 is the trailing number when it follows "v", "_", "-" or a space; SortVersions uses
    /// it as the version.
    /// </summary>
    private static readonly Regex VersionNumber = new(@"(v|_|-| )(\d+)$");

    public static string BaseName(string path)
    {
        var name = Path.GetFileNameWithoutExtension(path.TrimEnd('\\', '/'));
        // Two rounds are needed because a mark can hide another. For "Song v2 copy", the first
        // round removes " copy" and the second removes " v2", leaving "Song". The check m.Index >
        // 0 keeps a name that is nothing but a mark, such as "final".
        for (var round = 0; round < 2; round++)
            foreach (var re in VersionMarks)
            {
                var m = re.Match(name);
                if (m.Success && m.Index > 0) name = name[..m.Index];
            }
        return name.Trim();
    }

    public sealed record Entry(string Path, DateTime Modified)
    {
        /// <summary>
        /// Separators are trimmed so that a package folder path still yields its folder name.
        /// </summary>
        public string Name => System.IO.Path.GetFileName(Path.TrimEnd('\\', '/'));
    }

    public sealed record Session(
        string Dir, string App, string Name,
        Entry Main, IReadOnlyList<Entry> Versions, IReadOnlyList<Entry> Exports, bool IsOwnFolder)
    {
        /// <summary>隐藏、做完标记的稳定身份。</summary>
        public string Id => Main.Path;

        /// <summary>
        /// Exports[0] is the first entry in SortVersions order, so the export ranked highest counts
        /// only if it is newer than the main project file.
        /// </summary>
        public DateTime LastChange => Exports.Count > 0 && Exports[0].Modified > Main.Modified
            ? Exports[0].Modified : Main.Modified;

        /// <summary>
        /// 隐藏/做完这一对标记记录在哪一级。
        /// 约定：
        ///   · 一条工程一个文件夹（各有各的名字）：钥匙记在这个文件夹上。
        ///   · 多个工程装在公共文件夹（混音工程、导出散落在一起）：钥匙记在文件上，工程之间互不干扰。
        /// </summary>
        public string HideKey => IsOwnFolder ? Dir : Main.Path;
    }

    /// <summary>扫描的根目录。构造时归一化，Relative 的相对化以此为前提。</summary>
    public System.String Root { get; }

    /// <summary>
    /// 扫描到的工程和媒体文件里最近一次的改动时间。
    /// 什么都没扫到时为 null。
    /// </summary>
    public DateTime? LastChange { get; private set; }

    /// <summary>
    /// This list is replaced wholesale at the end of Scan, once the exports are sorted; Deliveries
    /// and LooseAudio are filled in place.
    /// </summary>
    public List<Session> Sessions { get; private set; } = [];
    public List<Entry> Deliveries { get; } = [];
    public List<Entry> LooseAudio { get; } = [];

    /// <summary>隐藏之后、面向用户的工程列表。Path 是相对路径，有分隔符才分得开“哪个文件夹里的哪条历史”。</summary>
    public List<Session> Openable(IReadOnlySet<string> hidden, IReadOnlySet<string> done) =>
        Sessions.Where(s => !IsMarked(Relative(s.HideKey), hidden) && !IsMarked(Relative(s.HideKey), done)).ToList();

    /// <summary>记在自己上、或记在某个祖先文件夹上。</summary>
    public static bool IsMarked(string relative, IReadOnlySet<string> marks) =>
        marks.Any(m => string.Equals(relative, m, StringComparison.OrdinalIgnoreCase)
                    || relative.StartsWith(m + "/", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A name starting with a dot, or a Hidden or System attribute, excludes the item; for
    /// directories, this also skips the whole subtree.
    /// </summary>
    public static bool IsHidden(FileSystemInfo item)
    {
        if (item.Name.StartsWith('.')) return true;
        return (item.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0;
    }

    /// <summary>
    /// The longest session name that prefixes the file name wins. For sessions "Song" and "Song
    /// Remix", the file "song remix_v2.wav" goes to "Song Remix". Otherwise a single session takes
    /// the file, then a single session that does not have its own folder; with several candidates
    /// the result is null.
    /// </summary>
    private static Session? TopLevelOwner(Entry entry, List<Session> sessions)
    {
        var file = Path.GetFileNameWithoutExtension(entry.Path).ToLowerInvariant();
        var byPrefix = sessions
            .Where(s => file.StartsWith(s.Name.ToLowerInvariant(), StringComparison.Ordinal))
            .MaxBy(s => s.Name.Length);
        if (byPrefix != null) return byPrefix;
        if (sessions.Count == 1) return sessions[0];
        var projects = sessions.Where(s => !s.IsOwnFolder).ToList();
        return projects.Count == 1 ? projects[0] : null;
    }

    /// <summary>
    /// 交付的排序：给自己留出的版本号胜过改动时间。
    /// 一次回传里往往一起到，文件创建时间、复制时间、传输时间全是同一个时刻；
    /// 一旦它们相同就无法区分哪个是这一版的定稿。
    /// 名字根本不同的文件之间，版本号比较没有依据，照旧按时间排。
    /// </summary>
    private static List<Entry> SortVersions(IEnumerable<Entry> entries)
    {
        // Sort is applied to a copy, so the caller's sequence is left untouched.
        var list = entries.ToList();
        list.Sort((a, b) =>
        {
            static int VersionOf(Entry e)
            {
                var name = Path.GetFileNameWithoutExtension(e.Path).ToLowerInvariant();
                // Final-style names get 10000, so they rank above any ordinary version number.
                if (name.Contains("final") || name.Contains("定稿") || name.Contains("终混")) return 10000;
                var m = VersionNumber.Match(name);
                // -1 means the name has no version, which ranks it below every numbered file.
                return m.Success && int.TryParse(m.Groups[2].Value, out var n) ? n : -1;
            }
            // For example, "mix_v12" and "mix_v3" share the base name "mix", so v12 sorts first
            // whatever their times are.
            var va = VersionOf(a);
            var vb = VersionOf(b);
            // 交付：给自己留出版本号胜过改动时间；名字不同时版本号无从比较
            if (va != vb && string.Equals(BaseName(a.Path), BaseName(b.Path), StringComparison.OrdinalIgnoreCase))
                return vb.CompareTo(va);
            // Newest first is the fallback for equal versions or unrelated names.
            return b.Modified.CompareTo(a.Modified);
        });
        return list;
    }

    // ───── 约定 ─────
    // 扩展名 → 应用。目录带这些扩展名时（.logicx、.band 之类的包）当成单个工程，不往下走。
    public static readonly IReadOnlyDictionary<string, string> Apps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["ptx"] = "Pro Tools", ["ptf"] = "Pro Tools", ["pts"] = "Pro Tools",
        ["logicx"] = "Logic", ["logic"] = "Logic",
        ["band"] = "GarageBand",
        ["als"] = "Ableton", ["cpr"] = "Cubase", ["npr"] = "Nuendo", ["song"] = "Studio One",
        ["rpp"] = "Reaper", ["bwproject"] = "Bitwig", ["flp"] = "FL Studio", ["reason"] = "Reason",
        ["cwp"] = "Cakewalk", ["ardour"] = "Ardour", ["tracktionedit"] = "Waveform",
        ["vip"] = "Samplitude", ["xrns"] = "Renoise", ["mmpz"] = "LMMS", ["mmp"] = "LMMS",
        ["mschn"] = "Maschine", ["dawproject"] = "DAWproject",
        ["sesx"] = "Audition", ["ses"] = "Audition",
        ["aup3"] = "Audacity", ["aup"] = "Audacity",
        ["mon"] = "WaveLab", ["rxdoc"] = "RX", ["nhsx"] = "Hindenburg",
        ["wproj"] = "Wwise", ["fspro"] = "FMOD",
        ["sib"] = "Sibelius", ["dorico"] = "Dorico", ["musx"] = "Finale",
        ["mscz"] = "MuseScore", ["gp"] = "Guitar Pro", ["gpx"] = "Guitar Pro", ["gp5"] = "Guitar Pro",
        ["prproj"] = "Premiere", ["drp"] = "DaVinci", ["fcpbundle"] = "Final Cut",
        ["imovielibrary"] = "iMovie", ["avp"] = "Media Composer", ["veg"] = "Vegas",
        ["aep"] = "After Effects", ["aepx"] = "After Effects", ["motn"] = "Motion", ["nk"] = "Nuke",
        ["comp"] = "Fusion",
        ["c4d"] = "Cinema 4D", ["blend"] = "Blender", ["hip"] = "Houdini", ["hipnc"] = "Houdini",
        ["ma"] = "Maya", ["mb"] = "Maya",
    };

    // 包本身就是文件夹的工程格式。名字是硬约定。
    public static readonly IReadOnlyList<(string marker, string app)> FolderApps =
        [("draft_meta_info.json", "剪映")];

    public static readonly IReadOnlySet<string> MediaExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "wav", "aif", "aiff", "mp3", "m4a", "flac", "aac", "ogg",
        "mov", "mp4", "m4v", "mxf",
    };

    /// <summary>工程文件夹里长期存在的区域。进去翻的文件几乎全是噪音：
    /// 素材池、自动保存、缓存——没法区分同一张音频媒体分别用在哪里，
    /// 这些目录的存在本身也不是需要入库的成果。
    /// </summary>
    public static readonly IReadOnlySet<string> SkippedDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        // DAW 自己的素材池和备份
        "audio files", "clip groups", "session file backups", "fade files", "video files", "wavecache",
        "backup", "samples", "ableton project info", "audio", "edits", "images", "auto saves",
        "media", "history", "cache", "recordings",
        // Adobe 自动保存、预览和媒体缓存
        "adobe premiere pro auto-save", "adobe premiere pro video previews", "adobe premiere pro audio previews",
        "media cache files", "media cache",
        // Wwise 自己的生成区
        "originals", "generatedsoundbanks", "actor-mixer hierarchy", "interactive music hierarchy",
        "master-mixer hierarchy", "dynamic dialogue", "game parameters", "conversion settings",
        "mixing sessions", "soundcaster sessions", "control surface sessions", "virtual acoustics",
        "metadata",
    };

    /// <summary>导出区：目录本身说了这是什么，里面的媒体归属上一级文件夹的工程。</summary>
    public static readonly IReadOnlySet<string> ExportDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "bounced files", "bounces", "mixdown", "bounce", "renders", "render",
    };

    /// <summary>交付区（手动定下来的约定）：根目录下这些文件夹里的媒体列为交付。</summary>
    public static readonly IReadOnlySet<string> DeliveryDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "交付", "deliverables", "deliverable", "delivery", "export", "exports", "导出", "成品",
    };

    /// <summary>这些应用把导出直接放在工程旁边：工程自己文件夹里的媒体算它的导出。</summary>
    public static readonly IReadOnlySet<string> ExportsAtRoot = new HashSet<string> { "Ableton", "Reaper" };

    // ───── 扫描 ─────

    public static FolderScan Scan(string root)
    {
        // A missing root yields an empty result with LastChange still null.
        var result = new FolderScan(root);
        if (!Directory.Exists(result.Root)) return result;

        var projectFiles = new List<Entry>();
        var media = new List<Entry>();
        // seen counts only non-directory-walk items. After 5000, stop is set and each enclosing
        // Walk loop returns at its next check, so the whole walk unwinds.
        var seen = 0;
        var stop = false;

        void Walk(string dir, int level)
        {
            List<FileSystemInfo> items;
            // Sorting by name makes grouping and tie order repeatable. A directory that cannot be
            // listed is silently skipped.
            try { items = new DirectoryInfo(dir).EnumerateFileSystemInfos().OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ToList(); }
            catch (Exception) { return; }

            foreach (var item in items)
            {
                if (stop) return;
                if (IsHidden(item)) continue;
                var isDir = item is DirectoryInfo;
                var path = item.FullName;
                var ext = Ext(path);
                var name = item.Name.ToLowerInvariant();
                var modified = item.LastWriteTime;
                // A directory with no app extension but with a known marker file counts as a
                // package project.
                var recognized = isDir && !Apps.ContainsKey(ext) && FolderApp(path) != null;

                if (isDir && !Apps.ContainsKey(ext) && !recognized)
                {
                    // Walk starts at level 1 and recurses only while level <= 4, so level 5 is the
                    // deepest that is listed.
                    if (!SkippedDirs.Contains(name) && level <= 4) Walk(path, level + 1);
                    continue;
                }
                // Reaper backups and auto-save items are dropped before counting, so they neither
                // use up the cap nor set LastChange.
                if (ext == "rpp-bak" || name.Contains("auto-save")) continue;
                seen += 1;
                if (seen > 5000) { stop = true; return; }

                // Other files count toward the cap but never move LastChange.
                if ((Apps.ContainsKey(ext) || recognized || MediaExtensions.Contains(ext))
                    && (result.LastChange is null || modified > result.LastChange))
                    result.LastChange = modified;

                // Package directories land here as projects and are never entered.
                if (Apps.ContainsKey(ext) || recognized) projectFiles.Add(new Entry(path, modified));
                else if (MediaExtensions.Contains(ext)) media.Add(new Entry(path, modified));
            }
        }
        Walk(result.Root, 1);

        // 按父目录 + BaseName 分组：同一工程的 v2、“copy”、“副本 3” 归成一条会话，
        // 最新的一份为当前版本，其余为历史版本。
        // 文件夹里只有这一组工程时，它是这条工程自己的文件夹，会话以文件夹命名。
        var candidates = projectFiles
            .GroupBy(e => ParentDir(e.Path).ToLowerInvariant() + "\n" + BaseName(e.Path).ToLowerInvariant())
            .ToList();
        // The "\n" in each key lets the StartsWith checks below count only the groups in exactly
        // one directory, not those in its subdirectories that share a name prefix.
        var inDir = candidates.Select(g => g.Key).ToList();

        var sessions = new List<Session>();
        foreach (var group in candidates)
        {
            // The newest file becomes Main and the rest become Versions, newest first.
            var sorted = group.OrderByDescending(e => e.Modified).ToList();
            var main = sorted[0];
            var dir = ParentDir(main.Path);
            // A project directly under the root never has its own folder.
            var own = !SamePath(dir, result.Root);
            // The session counts as having its own folder only when its directory holds exactly
            // one group. It is then named after the folder, and HideKey marks the folder.
            var isOwn = own && inDir.Count(k => k.StartsWith(dir.ToLowerInvariant() + "\n", StringComparison.Ordinal)) == 1;
            var name = own && inDir.Count(k => k.StartsWith(dir.ToLowerInvariant() + "\n", StringComparison.Ordinal)) == 1
                ? Path.GetFileName(dir) : BaseName(main.Path);
            // " Project" is 8 characters, so "Song Project" becomes "Song". A name that is only "
            // Project" is kept.
            if (name.EndsWith(" Project", StringComparison.Ordinal) && name.Length > 8)
                name = name[..^8];
            // Root-level sessions use the root string itself as Dir.
            if (!own) dir = result.Root;
            // Exports start empty and are filled in after media assignment.
            sessions.Add(new Session(dir, AppFor(main.Path) ?? "", name, main, [.. sorted.Skip(1)], [], isOwn));
        }

        // 导出归属
        var exports = new Dictionary<string, List<Entry>>();

        void AppendExport(Session session, Entry entry)
        {
            if (!exports.TryGetValue(session.Id, out var list))
                exports[session.Id] = list = [];
            list.Add(entry);
        }

        foreach (var e in media)
        {
            var parent = ParentDir(e.Path);
            var pname = Path.GetFileName(parent).ToLowerInvariant();
            var grand = ParentDir(parent);
            // The first rule covers media in an export folder directly inside an own-folder
            // session's directory. If no session matches, the file falls through to the later
            // rules.
            if (ExportDirs.Contains(pname))
            {
                var owner = sessions.FirstOrDefault(s => s.IsOwnFolder && SamePath(s.Dir, grand));
                if (owner != null) { AppendExport(owner, e); continue; }
            }
            // For Ableton and Reaper, media lying directly beside an own-folder project counts as
            // its export.
            var bounce = sessions.FirstOrDefault(s => s.IsOwnFolder && ExportsAtRoot.Contains(s.App) && SamePath(s.Dir, parent));
            if (bounce != null) { AppendExport(bounce, e); continue; }
            // Only delivery folders that sit directly under the root qualify.
            if (DeliveryDirs.Contains(pname) && SamePath(grand, result.Root))
            { result.Deliveries.Add(e); continue; }
            // Export folders directly under the root are matched by file name through
            // TopLevelOwner; anything still unmatched becomes loose audio.
            if (ExportDirs.Contains(pname) && SamePath(grand, result.Root))
            {
                var owner = TopLevelOwner(e, sessions);
                if (owner != null) { AppendExport(owner, e); continue; }
            }
            result.LooseAudio.Add(e);
        }

        // Records are immutable, so `with` rebuilds each session with its sorted exports. The list
        // is then ordered by LastChange, newest first.
        result.Sessions = sessions
            .Select(s => s with { Exports = SortVersions(exports.GetValueOrDefault(s.Id) ?? []) })
            .OrderByDescending(s => s.LastChange).ToList();
        // Deliveries has no setter, so the sorted copy is written back into the same list.
        var orderedDeliveries = SortVersions(result.Deliveries);
        result.Deliveries.Clear();
        result.Deliveries.AddRange(orderedDeliveries);
        result.LooseAudio.Sort((a, b) => b.Modified.CompareTo(a.Modified));
        return result;
    }

    /// <summary>
    /// Trailing separators are trimmed so that a package folder's parent is the folder containing
    /// it; the result is normalized so that SamePath and the grouping keys agree.
    /// </summary>
    internal static string ParentDir(string path) => Normalize(Path.GetDirectoryName(path.TrimEnd('\\', '/'))!);
}
