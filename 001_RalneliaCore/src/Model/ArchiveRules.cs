/*
 * Pure path and text rules for a project's files, plus its Markdown summary. Destination picks the
 * folder an archive goes to from the chosen mode, Unique finds a free name inside it, and
 * NewFolderPath proposes where a new project folder is created. Clean strips characters the file
 * system rejects before any user text becomes a path segment. Summary renders a project as
 * Markdown and turns stored UTC times into local time through the two formatting helpers. None of
 * the methods keep state; Unique checks the disk by default.
 */
using System.Globalization;
using System.IO;
using System.Linq;

namespace Ralnelia.Core.Model;

/// <summary>保存时放哪儿、文件夹按什么规划。</summary>
public static class ArchiveRules
{
    /// <summary>
    /// Used by Destination whenever the in-place name is null or whitespace.
    /// </summary>
    public const string DefaultInPlaceName = "归档";

    public static string Title(ArchiveDestination d) =>
        d == ArchiveDestination.InPlace ? "就地归档" :
        d == ArchiveDestination.Directory ? "统一归档目录" : "选一个文件夹";

    public static string Title(ArchiveSubfolder s) =>
        s == ArchiveSubfolder.YearMonth ? "按年-月" :
        s == ArchiveSubfolder.Year ? "按年" :
        s == ArchiveSubfolder.Type ? "按类型" : "不分";

    public static string Title(FolderPathRule r) =>
        r == FolderPathRule.Name ? "工作盘\\项目名" :
        r == FolderPathRule.TypeName ? "工作盘\\文件夹\\项目名" : "工作盘\\文件夹\\年\\项目名";

    /// <returns>应当放到的文件夹；给不出地址返回 null——就地归档在这时退回另存为。</returns>
    public static string? Destination(
        string? projectFolder, string typeTitle, ArchiveDestination destination,
        string inPlaceName, string directory, ArchiveSubfolder subfolder,
        string? chosen, DateTime now)
    {
        switch (destination)
        {
            // Trailing separators are trimmed first so GetDirectoryName yields the project
            // folder's parent rather than the folder itself, e.g. D:\Work\Song\ gives D:\Work plus
            // the in-place name; no parent means null.
            case ArchiveDestination.InPlace:
                {
                    if (string.IsNullOrEmpty(projectFolder)) return null;
                    var parent = Path.GetDirectoryName(projectFolder.TrimEnd('\\', '/'));
                    return parent is null ? null : Path.Combine(parent,
                        string.IsNullOrWhiteSpace(inPlaceName) ? DefaultInPlaceName : inPlaceName.Trim());
                }
            case ArchiveDestination.Directory:
                {
                    // Invariant culture keeps the year-month segment as four digits, a hyphen and
                    // two digits on any system locale, and a type title passes through Clean
                    // before becoming a folder name.
                    if (string.IsNullOrEmpty(directory)) return null;
                    return subfolder switch
                    {
                        ArchiveSubfolder.YearMonth => Path.Combine(directory, now.ToString("yyyy-MM", CultureInfo.InvariantCulture)),
                        ArchiveSubfolder.Year => Path.Combine(directory, now.ToString("yyyy", CultureInfo.InvariantCulture)),
                        ArchiveSubfolder.Type => Path.Combine(directory, Clean(typeTitle)),
                        _ => directory,
                    };
                }
            // An empty chosen folder counts as no choice and yields null.
            default: // 另存为
                return string.IsNullOrEmpty(chosen) ? null : chosen;
        }
    }

    /// <summary>文件或文件夹已存在时，补一个不冲突的名字。</summary>
    public static string Unique(string path, Func<string, bool>? exists = null)
    {
        // A caller may pass its own existence test; the default treats an existing file and an
        // existing folder alike as taken.
        exists ??= p => File.Exists(p) || Directory.Exists(p);
        if (!exists(path)) return path;
        string directory = Path.GetDirectoryName(path) ?? "";
        string extension = Path.GetExtension(path);
        string name = Path.GetFileNameWithoutExtension(path);
        // For an existing folder the whole last segment is kept, so a folder named a.b becomes a.b
        // 2 rather than a 2.b; this check always asks the disk.
        if (Directory.Exists(path)) { name = Path.GetFileName(path); extension = ""; }
        // Counting starts at 2 and stops at the first free name with no upper bound: if report.txt
        // is taken the result is report 2.txt, then report 3.txt.
        for (int index = 2; ; index++)
        {
            string candidate = Path.Combine(directory, $"{name} {index}{extension}");
            if (!exists(candidate)) return candidate;
        }
    }

    /// <remarks>
    /// 不在工作盘上时，按类型分文件夹没意义，退回仅按项目名。
    /// </remarks>
    public static string? NewFolderPath(
        string? workDrive, string? lastParent, FolderPathRule rule,
        string name, string? folderTitle, DateTime now)
    {
        // The work drive wins over the last used parent; with neither, no path can be proposed.
        string? parent = string.IsNullOrEmpty(workDrive) ? lastParent : workDrive;
        if (string.IsNullOrEmpty(parent)) return null;
        string projectName = string.IsNullOrEmpty(Clean(name)) ? "新项目" : Clean(name);
        string title = folderTitle is null ? "" : Clean(folderTitle);
        // With no usable folder title, every rule collapses to parent plus project name.
        if (title.Length == 0) return Path.Combine(parent, projectName);

        // For example, lastParent D:\Jobs with TypeYearName still gives D:\Jobs\name, while on the
        // work drive it gives drive\title\year\name.
        var rule2 = string.IsNullOrEmpty(workDrive) ? FolderPathRule.Name : rule;
        return rule2 switch
        {
            FolderPathRule.TypeName => Path.Combine(parent, title, projectName),
            FolderPathRule.TypeYearName => Path.Combine(parent, title, now.Year.ToString(CultureInfo.InvariantCulture), projectName),
            _ => Path.Combine(parent, projectName),
        };
    }

    /// <summary>文件夹名允许中文，只去掉文件系统不让用的字符。</summary>
    public static string Clean(string text)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each invalid character becomes a hyphen, then surrounding whitespace and trailing dots
        // are removed, so "a/b. " becomes "a-b".
        return new string(text.Select(c => invalid.Contains(c) ? '-' : c).ToArray()).Trim().TrimEnd('.');
    }

    // ─── 工程 ───

    // 存成 UTC 的时刻，按本机时区换算后再格式化。
    internal static string FormatLocalTime(DateTime utc) => utc.ToLocalTime().ToString("yyyy/M/d HH:mm", CultureInfo.InvariantCulture);
    internal static string FormatLocalDate(DateTime utc) => utc.ToLocalTime().ToString("yyyy/M/d", CultureInfo.InvariantCulture);

    /// <summary>
    /// 把项目整理成一份 Markdown 摘要：概况、条目表、备注、进度记录，以及工程与交付。
    /// </summary>
    /// <param name="folder">绑定的文件夹路径；没绑定则省略。</param>
    /// <param name="scan">扫一眼结果，仅作<b>展示</b>。</param>
    public static string Summary(Project p, string typeTitle, string? folder, FolderScan? scan)
    {
        // Name, type and creation time are always written; each optional fact below is added only
        // when present.
        var lines = new List<string>
        {
            "# " + p.Name,
            "",
            "- 类型：" + typeTitle,
            "- 创建：" + FormatLocalTime(p.CreatedAt),
        };
        if (p.CompletedAt is DateTime completedAt) lines.Add("- 完成：" + FormatLocalTime(completedAt));
        if (p.Deadline is DateTime deadline) lines.Add("- 截止：" + FormatLocalDate(deadline));
        if (p.CheckIns.Count > 0)
            lines.Add($"- 打卡：{p.CheckInCount} 天" + (p.TotalCheckInMinutes > 0 ? $"，累计 {p.TotalCheckInMinutes} 分钟" : ""));
        if (folder is not null) lines.Add("- 工程文件夹：" + folder);

        // With no items the whole table section is omitted; its heading and done column take their
        // wording from the project's vocabulary.
        if (p.Items.Count > 0)
        {
            StageVocabulary vocab = p.Vocabulary;
            lines.AddRange(new[]
            {
                "",
                $"## {vocab.ItemName}（{Today.CueSummary(p)}）",
                "",
                "| 编号 | 名称 | 时长 | 阶段 | 版本 | 开始 | " + vocab.DoneShort + " |",
                "|---|---|---|---|---|---|---|",
            });
            foreach (Cue item in p.Items)
            {
                var cells = new[]
                {
                    item.Number, item.Title,
                    item.Duration is int duration ? CueTime.Format(duration) : "",
                    Today.StageTitle(p, item), $"v{item.Version}",
                    item.StartDate is DateTime sd ? FormatLocalDate(sd) : "",
                    p.DoneDate(item) is DateTime doneDate ? FormatLocalDate(doneDate) : "",
                };
                // Pipes inside cell text are escaped so a title containing one cannot break the
                // column count.
                lines.Add("| " + string.Join(" | ", cells.Select(c => c.Replace("|", "\\|"))) + " |");
            }
        }

        if (p.Notes.Length > 0) lines.AddRange(new[] { "", "## 备注", "", p.Notes });

        lines.AddRange(new[] { "", "## 进度记录", "" });
        // The log is stored newest first (AddLog inserts at the front), and the summary keeps that
        // order. Progress is a fraction, so 0.375 rounds to 38%.
        lines.AddRange(p.Log.Select(l =>
            $"- {FormatLocalTime(l.Date)}  {l.Text}（{(int)Math.Round(l.Progress * 100)}%）"));

        // A scan with neither sessions nor deliveries adds no project section.
        if (scan is not null && (scan.Sessions.Count > 0 || scan.Deliveries.Count > 0))
        {
            lines.AddRange(new[] { "", "## 工程", "" });
            // Scan times are converted to UTC because FormatLocalDate converts back to local time;
            // the first element of Exports is the one shown as latest.
            foreach (var session in scan.Sessions)
                lines.Add($"- {session.Name}（{session.App}）· {scan.Relative(session.Main.Path)} · {FormatLocalDate(session.Main.Modified.ToUniversalTime())}" +
                          (session.Exports.Count > 0 ? " · 最新导出：" + session.Exports[0].Name : ""));
            if (scan.Deliveries.Count > 0)
                lines.AddRange(new[] { "", "## 交付", "" }.Concat(
                    scan.Deliveries.Select(d => "- " + scan.Relative(d.Path) + " · " + FormatLocalDate(d.Modified.ToUniversalTime()))));
        }
        return string.Join("\n", lines) + "\n";
    }
}
