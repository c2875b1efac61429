/*
 * Tests for archiving projects. They check where the archive folder goes by rule, how a free
 * folder or file name is picked, the Markdown summary that is written, and restoring a project
 * afterwards. They also check that several archive edits form one undo step and that trash is
 * purged by age. Each test builds a throwaway library with TempLibrary and changes projects
 * through repo.Update. Reopening with lib.Open() then shows what reached the file, not only what
 * sits in memory.
 */
using Ralnelia.Core.Model;
using Ralnelia.Core.Storage;

namespace Ralnelia.Core.Tests;

public class ArchiveTests
{
    [Fact]
    public void Archive_MovesTheFolderUnderAUniqueName_WritesTheSummary_RestoreTakesItBack()
    {
        using var lib = new TempLibrary();
        var repo = lib.Repo;
        var id = NewProject.Create(repo, "work", "单曲 | 夏");
        // The 95-second duration appears in the summary as "01:35". Stage 2 appears there as
        // "已完成".
        repo.Update(id, p => { p.AddCue("主歌"); p.Items[0].Duration = 95; p.SetCueStage(p.Items[0].Id, 2); p.SetStatus("done"); });
        var folders = new LocalFolders(lib.Directory);
        var home = Path.Combine(lib.Directory, "盘", "单曲");
        Directory.CreateDirectory(home);
        File.WriteAllText(Path.Combine(home, "单曲.als"), "");
        folders.Set(id, home);

        // With the YearMonth rule, the month of this time picks the subfolder: March 2026 gives
        // "2026-03".
        var now = new DateTime(2026, 3, 9, 10, 0, 0);
        var destination = ArchiveRules.Destination(folders.Get(id), "项目", ArchiveDestination.Directory, "",
            Path.Combine(lib.Directory, "归档库"), ArchiveSubfolder.YearMonth, null, now)!;
        Assert.Equal(Path.Combine(lib.Directory, "归档库", "2026-03"), destination);
        // A folder named "单曲" is made in the destination first, so Unique must skip the taken name
        // and start numbering at 2.
        Directory.CreateDirectory(Path.Combine(destination, "单曲"));
        // The scan runs before the move, so the summary lists what was found at the project's
        // original place.
        var scan = FolderScan.Scan(home);
        var moved = ArchiveRules.Unique(Path.Combine(destination, Path.GetFileName(home)));
        Assert.Equal(Path.Combine(destination, "单曲 2"), moved);
        Directory.Move(home, moved);
        folders.Set(id, moved);
        repo.Update(id, x => { x.ArchivedAt = DateTime.UtcNow; x.AddLog("归档"); });
        var project = repo.Get(id)!;
        // The note's file name also goes through Clean and Unique, so it cannot overwrite a file
        // already in the moved folder.
        var note = ArchiveRules.Unique(Path.Combine(moved, ArchiveRules.Clean(project.Name + " 归档") + ".md"));
        File.WriteAllText(note, ArchiveRules.Summary(project, "项目", moved, scan));

        var lines = File.ReadAllLines(note);
        Assert.Equal(["# 单曲 | 夏", "", "- 类型：项目"], lines[..3]);
        Assert.Contains("| 1 | 主歌 | 01:35 | 已完成 | v1 | ", lines.Single(l => l.StartsWith("| 1 ")));
        // This skips the "## 进度记录" heading and the line after it, then keeps bullet lines until
        // the list ends.
        var log = lines.SkipWhile(l => l != "## 进度记录").Skip(2).TakeWhile(l => l.StartsWith("- ")).ToList();
        // The last space-separated token of each entry is its percentage, with the newest entry
        // first: the archive log, then the earlier "done" status change.
        Assert.Equal([" 归档（100%）", " 完成（100%）"], log.Select(l => l[l.LastIndexOf(' ')..]));
        Assert.Contains(lines, l => l.StartsWith("- 单曲（Ableton）· "));
        Assert.True(repo.Get(id)!.IsArchived);
        // An archived project no longer shows up in the Today queue.
        Assert.DoesNotContain(Today.Queue(lib.Items(), DateTime.Now), e => e.Item.Project.Id == id);

        // Restore: out of the archive, and the folder back where it was.
        repo.Update(id, x => { x.ArchivedAt = null; x.AddLog("从归档中恢复"); });
        // The restore moves whatever folder is recorded for the project, which is the numbered "单曲
        // 2", back to its original path.
        Directory.Move(folders.Get(id)!, home);
        folders.Set(id, home);
        Assert.False(lib.Open().Get(id)!.IsArchived);
        // The summary note was written inside the project folder, so it comes back along with it.
        Assert.True(File.Exists(Path.Combine(home, Path.GetFileName(note))));
    }

    [Fact]
    public void ArchiveSeveral_OneUndoStepForAll_AnEditThatChangesNothingIsNoStep()
    {
        using var lib = new TempLibrary();
        var repo = lib.Repo;
        var a = NewProject.Create(repo, "work", "甲");
        var b = NewProject.Create(repo, "schedule", "乙");
        // Every Update inside the using block becomes one undo step, under the label given here.
        using (repo.UndoGroup("归档 2 个项目"))
            foreach (var id in new[] { a, b })
                repo.Update(id, x => { x.SetStatus("done"); x.ArchivedAt = DateTime.UtcNow; x.AddLog("归档"); });
        // This update leaves Notes unchanged. The next assertion shows it adds no undo step, or
        // the label would no longer be the group's.
        repo.Update(a, x => x.Notes = x.Notes);
        Assert.Equal("归档 2 个项目", repo.History.UndoLabel);
        Assert.Equal("归档 2 个项目", repo.Undo());
        // One undo reverts both projects to their freshly created state: not archived, status
        // notStarted and an empty log.
        Assert.All(lib.Open().Projects, p => Assert.Equal((false, "notStarted", 0), (p.IsArchived, p.Status, p.Log.Count)));
    }

    [Fact]
    public void Trash_PurgedOnlyPastThirtyDays_TheDeleteIsReported()
    {
        using var lib = new TempLibrary();
        var repo = lib.Repo;
        var now = new DateTime(2026, 3, 31, 12, 0, 0, DateTimeKind.Utc);
        var old = NewProject.Create(repo, "work", "旧");
        var edge = NewProject.Create(repo, "work", "刚好");
        var kept = NewProject.Create(repo, "work", "留着");
        repo.MoveToTrash([old, edge]);
        // "old" is 30 days and 1 second past, and "edge" is exactly 30 days past. Only "old" is
        // purged, so the limit is strictly more than 30 days.
        repo.Update(old, p => p.DeletedAt = now.AddDays(-30).AddSeconds(-1));
        repo.Update(edge, p => p.DeletedAt = now.AddDays(-30));
        IReadOnlySet<Guid>? deleted = null;
        // LocalDeleted reports the set of project ids the purge removed.
        repo.LocalDeleted += ids => deleted = ids;
        repo.PurgeExpiredTrash(now);
        Assert.Equal([old], deleted!);
        // AllProjects still lists the trashed "edge", ahead of the untrashed project in creation
        // order.
        Assert.Equal([edge, kept], lib.Open().AllProjects.Select(p => p.Id));
    }

    [Theory]
    [InlineData(ArchiveDestination.InPlace, "", ArchiveSubfolder.None, "proj/归档")]
    [InlineData(ArchiveDestination.InPlace, " 收好 ", ArchiveSubfolder.None, "proj/收好")]
    [InlineData(ArchiveDestination.Directory, "", ArchiveSubfolder.Year, "lib/2026")]
    [InlineData(ArchiveDestination.Directory, "", ArchiveSubfolder.Type, "lib/客户-甲")]
    [InlineData(ArchiveDestination.Directory, "", ArchiveSubfolder.None, "lib")]
    [InlineData(ArchiveDestination.Choose, "", ArchiveSubfolder.None, null)]
    public void Destination_ByRule(ArchiveDestination rule, string inPlace, ArchiveSubfolder sub, string? expected)
    {
        var root = Path.GetTempPath();
        // The project path ends with a slash. In place, the archive folder sits beside the project
        // folder, named "归档" when the name is blank and the trimmed custom name otherwise. The
        // type "客户/甲" becomes the subfolder "客户-甲". Choose gives null.
        var got = ArchiveRules.Destination(Path.Combine(root, "proj", "歌") + "/", "客户/甲", rule, inPlace,
            Path.Combine(root, "lib"), sub, null, new DateTime(2026, 3, 9));
        // Expected paths are written with '/' and rebuilt with the platform separator.
        Assert.Equal(expected is null ? null : Path.Combine([root, .. expected.Split('/')]), got);
    }

    [Fact]
    public void Unique_NumbersFromTwo_NewFolderPath_ByRule()
    {
        var taken = new HashSet<string> { Path.Combine("a", "Cue.wav"), Path.Combine("a", "Cue 2.wav") };
        // With "Cue.wav" and "Cue 2.wav" taken, the next free name is "Cue 3.wav": the number goes
        // before the extension.
        Assert.Equal(Path.Combine("a", "Cue 3.wav"), ArchiveRules.Unique(Path.Combine("a", "Cue.wav"), taken.Contains));
        var now = new DateTime(2026, 3, 9);
        // Both roots are given and "W" wins. A name made only of spaces and dots falls back to
        // "新项目".
        Assert.Equal(Path.Combine("W", "客户", "2026", "新项目"), ArchiveRules.NewFolderPath("W", "L", FolderPathRule.TypeYearName, " . ", "客户", now));
        Assert.Equal(Path.Combine("L", "歌"), ArchiveRules.NewFolderPath(null, "L", FolderPathRule.TypeName, "歌", "客户", now));
        // An empty type drops the type segment under TypeName. With neither root given, the result
        // is null.
        Assert.Equal(Path.Combine("W", "歌"), ArchiveRules.NewFolderPath("W", null, FolderPathRule.TypeName, "歌", "", now));
        Assert.Null(ArchiveRules.NewFolderPath(null, null, FolderPathRule.Name, "歌", null, now));
        // Clean trims, turns "/" into "-" and drops the trailing dot.
        Assert.Equal("A-B", ArchiveRules.Clean(" A/B. "));
    }
}
