/*
 * Tests for library backups. They cover one snapshot per day with old ones pruned, reading a
 * backup file, finding and recovering projects and folders that are gone, and exporting. They also
 * cover two load cases. A library file that cannot be parsed opens read-only and is never
 * overwritten. Entries the code cannot understand are written back unchanged on save.
 */
using System.Text.Json.Nodes;
using Ralnelia.Core.Json;
using Ralnelia.Core.Model;
using Ralnelia.Core.Storage;

namespace Ralnelia.Core.Tests;

public class BackupTests
{
    /// <summary>
    /// Fixing the month and hour lets the day number map straight to the snapshot file name, for
    /// example D(1) to "projects-20260301.json".
    /// </summary>
    static DateTime D(int day) => new(2026, 3, day, 9, 0, 0);

    [Fact]
    public void Backups_SnapshotListReadMissingRecoverAndExport()
    {
        using var lib = new TempLibrary();
        var repo = lib.Repo;
        // Before any project or folder is added, no snapshot is taken.
        Assert.Null(Backups.SnapshotIfNeeded(repo.Store, D(1)));
        var folder = repo.AddFolder("work", "客户");
        var gone = NewProject.Create(repo, "work", "删掉的", folder);
        var trashed = NewProject.Create(repo, "work", "回收站里的");
        repo.MoveToTrash([trashed]);

        var first = Backups.SnapshotIfNeeded(repo.Store, D(1))!;
        Assert.Equal(Path.Combine(lib.Directory, "Backups", "projects-20260301.json"), first);
        // A second call on the same day takes no new snapshot.
        Assert.Null(Backups.SnapshotIfNeeded(repo.Store, D(1).AddHours(5)));
        for (var day = 2; day <= 9; day++) Backups.SnapshotIfNeeded(repo.Store, D(day));
        var manual = repo.Store.Backup()!;
        var list = Backups.List(repo.Store);
        // Days 1 to 9 give nine daily snapshots, plus one manual backup. Eight entries remain: the
        // manual one and seven daily ones, March 3 to 9, so March 1 and 2 were pruned.
        Assert.Equal(8, list.Count);
        // Only the manual Backup() is flagged BeforeAccountSwitch.
        Assert.Equal([(manual, true)], list.Where(e => e.BeforeAccountSwitch).Select(e => (e.Path, e.BeforeAccountSwitch)));
        Assert.Equal(new DateTime(2026, 3, 3), list.Where(e => !e.BeforeAccountSwitch).Min(e => e.Date));

        // Lose a project and a folder, then bring them back from a snapshot.
        repo.DeletePermanently(new HashSet<Guid> { gone, trashed });
        repo.UpdateTypes(types => types.RemoveAll(t => t.Id == folder));
        var backup = Backups.Read(list[^1].Path)!;
        var missing = Backups.Missing(backup, repo.AllProjects);
        // Missing returns the backup's projects that are absent now, including the one that was in
        // the trash.
        Assert.Equal([gone, trashed], missing.Select(p => p.Id));
        // TypesFor returns the root type and the deleted folder those projects need.
        Assert.Equal([ProjectType.RootId("work"), folder], Backups.TypesFor(backup, missing).Select(t => t.Id));
        Assert.Equal(2, repo.RecoverProjects(missing, Backups.TypesFor(backup, missing)));
        // A second recovery of the same projects adds nothing and returns 0.
        Assert.Equal(0, repo.RecoverProjects(missing, []));
        var back = lib.Open();
        Assert.Equal(["删掉的", "回收站里的"], back.Projects.Select(p => p.Name));
        Assert.Equal("客户", back.Types.Single(t => t.Id == folder).Title);

        var target = Path.Combine(lib.Directory, "导出.json");
        File.WriteAllText(target, "旧的");
        // Export overwrites an existing file with the exact text of the library file.
        Backups.Export(back.Store, target);
        Assert.Equal(File.ReadAllText(back.Store.FilePath), File.ReadAllText(target));
    }

    [Theory]
    [InlineData("{\"projects\": [")]
    [InlineData("{\"version\": 2}")]
    [InlineData("[1, 2]")]
    public void Read_NotALibraryIsNull(string text)
    {
        using var lib = new TempLibrary();
        var path = Path.Combine(lib.Directory, "x.json");
        File.WriteAllText(path, text);
        Assert.Null(Backups.Read(path));
        Assert.Null(Backups.Read(Path.Combine(lib.Directory, "none.json")));
    }

    [Fact]
    public void ReadOnly_WhenTheLibraryFileCannotBeRead_NothingIsWrittenOverIt()
    {
        using var lib = new TempLibrary();
        var file = Path.Combine(lib.Directory, "projects.json");
        // "projects" holds a number instead of an array, so the library cannot be read.
        File.WriteAllText(file, "{\"projects\": 3}");
        var repo = lib.Open();
        Assert.True(repo.IsReadOnly);
        // A copy of the unreadable file is kept under a "projects-unreadable-" name.
        Assert.Single(Directory.GetFiles(lib.Directory, "projects-unreadable-*.json"));
        NewProject.Create(repo, "work", "只在内存里");
        // The new project exists in memory only, and the file keeps its original text.
        Assert.Single(repo.Projects);
        Assert.Equal("{\"projects\": 3}", File.ReadAllText(file));
        Assert.Null(Backups.SnapshotIfNeeded(repo.Store, D(1)));
        // Save refuses with InvalidOperationException while read-only.
        Assert.Throws<InvalidOperationException>(() => repo.Store.Save(new Library()));
        repo.Store.Mutate(l => l.Projects.Clear());
        // Reopening the same unreadable file does not add a second copy.
        lib.Open();
        Assert.Single(Directory.GetFiles(lib.Directory, "projects-unreadable-*.json"));

        File.Delete(file);
        // With the file gone, the library opens writable.
        Assert.False(lib.Open().IsReadOnly);
    }

    [Fact]
    public void Library_EntriesItCannotReadAreCarriedThroughASave()
    {
        using var lib = new TempLibrary();
        // This entry has an id that is not a Guid and a field the model does not know.
        var odd = new JsonObject { ["id"] = "不是编号", ["future"] = true };
        File.WriteAllText(Path.Combine(lib.Directory, "projects.json"),
            new JsonObject { ["projects"] = new JsonArray(odd) }.ToJsonString());
        var repo = lib.Open();
        Assert.False(repo.IsReadOnly);
        NewProject.Create(repo, "work", "新");
        var saved = JsonUtil.Parse(File.ReadAllText(repo.Store.FilePath))["projects"]!.AsArray();
        Assert.Equal(2, saved.Count);
        // After the save there are two entries. The odd one is second and unchanged, and the new
        // project is first.
        Assert.True(JsonUtil.DeepEquals(odd, saved[1]));
        // The file has no types, so the defaults are used.
        Assert.Equal(ProjectType.Defaults().Select(t => t.Id), lib.Open().Types.Select(t => t.Id));
    }
}
