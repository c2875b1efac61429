/*
 * Tests for library-level storage: folders as project types, reading an older projects.json, the
 * project lifecycle with undo, redo and trash, and local-day keys. Folders are ProjectType entries
 * of a feature, and a project's TypeId places it in one. Each test edits through lib.Repo and then
 * often calls lib.Open to read the library file again, proving the change reached disk, including
 * JSON keys the model does not know about.
 */
using System.Text.Json.Nodes;
using Ralnelia.Core.Json;
using Ralnelia.Core.Model;
using Ralnelia.Core.Storage;

namespace Ralnelia.Core.Tests;

public class LibraryTests
{
    [Fact]
    public void Folders_AddRenameMoveDelete_AndProjectsMoveIn()
    {
        using var lib = new TempLibrary();
        var repo = lib.Repo;
        // The folder title is trimmed on add.
        var a = repo.AddFolder("work", "  客户 A ");
        var b = repo.AddFolder("work", "客户 B");
        Assert.Equal("客户 A", repo.Types.Single(t => t.Id == a).Title);
        Assert.All(repo.Types.Where(t => t.Id == a || t.Id == b), t => Assert.Equal("folder", t.Symbol));

        repo.UpdateType(a, t => t.Title = "客户甲");
        // Moving b onto a places b before a in the folder order.
        repo.MoveFolder(b, a);
        var folders = repo.Types.Where(t => !t.IsRoot).Select(t => t.Id).ToList();
        Assert.Equal([b, a], folders);

        var id = NewProject.Create(repo, "work", "片子");
        Assert.Equal(ProjectType.RootId("work"), repo.Get(id)!.TypeId);
        repo.MoveToFolder(id, a);
        Assert.Equal(a, repo.Get(id)!.TypeId);
        // A folder of another feature refuses the project.
        repo.MoveToFolder(id, repo.AddFolder("schedule", "演出"));
        Assert.Equal(a, repo.Get(id)!.TypeId);

        // Deleting a folder sends its projects back to the feature root; the project is also
        // expected to carry a colour afterwards.
        repo.DeleteFolder(a);
        Assert.DoesNotContain(repo.Types, t => t.Id == a);
        var moved = repo.Get(id)!;
        Assert.Equal(ProjectType.RootId("work"), moved.TypeId);
        Assert.NotNull(moved.ColorHex);

        var reread = lib.Open();
        Assert.Equal(repo.Types.Select(t => (t.Id, t.Title, t.Feature)), reread.Types.Select(t => (t.Id, t.Title, t.Feature)));
    }

    [Fact]
    public void LibraryFile_KeepsUnknownTypeKeys_AndMapsLegacyKind()
    {
        using var lib = new TempLibrary();
        var folder = new ProjectType { Title = "乐队", Symbol = "folder", Feature = "schedule" }.ToJson();
        // A key the model does not know, added to check it survives a save.
        folder["sortHint"] = 7;
        var old = new JsonObject
        {
            ["projects"] = new JsonArray(new JsonObject
            {
                ["id"] = JsonUtil.FormatGuid(Guid.NewGuid()), ["name"] = "老课", ["kind"] = "course",
            }, new JsonObject
            {
                ["id"] = JsonUtil.FormatGuid(Guid.NewGuid()), ["name"] = "老片", ["kind"] = "something",
            }),
            ["types"] = new JsonArray(ProjectType.Root("work").ToJson(), folder),
        };
        // The legacy file uses "kind" instead of type ids and has no other metadata.
        File.WriteAllText(Path.Combine(lib.Directory, "projects.json"), old.ToJsonString());

        var repo = lib.Open();
        Assert.False(repo.IsReadOnly);
        var course = repo.Projects.Single(p => p.Name == "老课");
        // Kind "course" maps to the course root and the Course preset; an unknown kind goes to the
        // other type.
        Assert.Equal(ProjectType.RootId("course"), course.TypeId);
        Assert.Equal(Presets.Course.Name, course.Vocabulary.Name);
        Assert.Equal(ProjectType.OtherId, repo.Projects.Single(p => p.Name == "老片").TypeId);

        // Any save writes the file again; the unknown key of the folder survives it.
        repo.Update(course.Id, p => p.Notes = "改过");
        // Reads the raw file written by the save to find the unknown key.
        var saved = (JsonObject)JsonUtil.Parse(File.ReadAllText(repo.Store.FilePath));
        var types = saved["types"]!.AsArray().OfType<JsonObject>().ToList();
        Assert.Equal(7, types.Single(t => t.GetString("title") == "乐队").GetInt("sortHint"));
        Assert.Equal("schedule", lib.Open().Types.Single(t => t.Title == "乐队").Direction);
    }

    [Fact]
    public void Project_CreateEditUndoRedoTrashRestore()
    {
        using var lib = new TempLibrary();
        var repo = lib.Repo;
        // The name is trimmed on create.
        var id = NewProject.Create(repo, "work", " 新歌 ");
        Assert.Equal("新歌", repo.Get(id)!.Name);

        repo.Update(id, p => p.Rename("新歌 v2"), "改名");
        Assert.Equal("改名", repo.Undo());
        Assert.Equal("新歌", repo.Get(id)!.Name);
        Assert.Equal("改名", repo.Redo());
        Assert.Equal("新歌 v2", repo.Get(id)!.Name);

        repo.MoveToTrash([id]);
        // A trashed project is still found by Get, flagged deleted, but drops out of Projects.
        Assert.True(repo.Get(id)!.IsDeleted);
        Assert.DoesNotContain(repo.Projects, p => p.Id == id);
        repo.RestoreFromTrash([id]);
        Assert.Contains(lib.Open().Projects, p => p.Id == id && p.Name == "新歌 v2");
    }

    [Fact]
    public void LocalDays_KeysAndDaysAroundLocalMidnight()
    {
        var late = new DateTime(2026, 3, 9, 23, 50, 0, DateTimeKind.Local);
        var early = new DateTime(2026, 3, 10, 0, 10, 0, DateTimeKind.Local);
        Assert.Equal("2026-03-09", LocalDays.KeyOfLocal(late));
        // Key takes a UTC time and gives the local day it falls on.
        Assert.Equal("2026-03-10", LocalDays.Key(early.ToUniversalTime()));
        // Days are counted by local calendar date, so twenty minutes across midnight is one day.
        Assert.Equal(1, LocalDays.DaysBetween(late, early));
        Assert.Equal(0, LocalDays.DaysBetween(late.ToUniversalTime(), late.AddMinutes(5).ToUniversalTime()));
        Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), LocalDays.Today);
    }
}
