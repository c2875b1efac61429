/*
 * Tests for three-way merging of a project edited on two devices. Merge takes the common base, the
 * local copy and the remote copy; a field changed on one side keeps that change, a field changed
 * on both takes the copy with the newer UpdatedAt, ties going to local, and a null base counts as
 * both changed. Items deleted on one side go unless the other side edited them, check-ins and
 * Extra keys are combined, and CarryOver first copies into a downloaded copy the local data it
 * lacks.
 */
using System.Text.Json.Nodes;
using Ralnelia.Core.Model;
using Ralnelia.Core.Storage;
using Ralnelia.Core.Sync;

namespace Ralnelia.Core.Tests;

public class MergeTests
{
    [Fact]
    public void Merge_ThreeWay_EachSidesEditsKept_DeletesUnlessEdited()
    {
        using var lib = new TempLibrary();
        var repo = lib.Repo;
        var id = NewProject.Create(repo, "work", "专辑");
        // The base state: three items, one check-in and an Extra key both sides keep.
        repo.Update(id, p => { p.AddCue("a"); p.AddCue("b"); p.AddCue("c"); p.CheckIn("2026-03-01"); p.Extra["old"] = 1; });
        var ancestor = repo.Get(id)!;

        // This device: rename b, move c first, notes, a check-in, a link, a colour.
        repo.Update(id, p =>
        {
            p.Items[1].Title = "b2";
            p.MoveCues([p.Items[2].Id], p.Items[0].Id, after: false);
            p.Notes = "本机";
            p.CheckIn("2026-03-03");
            p.AddLink("example.com");
            p.SetColorPreset("sage");
        });
        var local = repo.Get(id)!;

        // The other device, later: renamed, a deleted, d added, done, a check-in, a key of its own.
        var remote = ancestor.Clone();
        remote.Rename("专辑（终）");
        remote.Items.RemoveAt(0);
        remote.AddCue("d");
        remote.CheckIn("2026-03-02");
        remote.SetStatus("done");
        remote.Extra["future"] = "x";
        // Remote is a minute newer, so its status, name and UpdatedAt carry into the merge.
        remote.UpdatedAt = local.UpdatedAt.AddMinutes(1);

        ProjectMerge.CarryOver(ancestor, remote);
        var merged = ProjectMerge.Merge(ancestor, local, remote);
        Assert.Equal(("专辑（终）", "本机", "done", "sage"), (merged.Name, merged.Notes, merged.Status, merged.ColorPreset));
        // c moved first and b renamed locally, a deleted remotely and unedited locally, d
        // appended.
        Assert.Equal(["c", "b2", "d"], merged.Items.Select(c => c.Title));
        // Check-ins from both sides are merged by day in order.
        Assert.Equal(["2026-03-01", "2026-03-02", "2026-03-03"], merged.CheckIns.Select(c => c.Day));
        // Only the remote's status change produces a log entry here.
        Assert.Equal(["完成"], merged.Log.Select(l => l.Text));
        Assert.Equal(["https://example.com"], merged.Links.Select(l => l.Url));
        Assert.Equal(("x", 1), (merged.Extra["future"]!.GetValue<string>(), merged.Extra["old"]!.GetValue<int>()));
        Assert.Equal(remote.UpdatedAt, merged.UpdatedAt);

        // Merging again with the merge as the base on one side changes nothing.
        Assert.True(Json.JsonUtil.DeepEquals(merged.ToJson(), ProjectMerge.Merge(merged, merged, merged.Clone()).ToJson()));
    }

    [Fact]
    public void Merge_BothChangedOrNoBase_NewerWins_TiesGoLocal()
    {
        var b = new Project("原", ProjectType.OtherId);
        var l = b.Clone();
        var r = b.Clone();
        l.Notes = "本机";
        r.Notes = "远端";
        r.UpdatedAt = l.UpdatedAt.AddSeconds(1);
        Assert.Equal("远端", ProjectMerge.Merge(b, l, r).Notes);
        // With no base both notes count as changed, so the newer remote wins again.
        Assert.Equal("远端", ProjectMerge.Merge(null, l, r).Notes);
        r.UpdatedAt = l.UpdatedAt;
        Assert.Equal("本机", ProjectMerge.Merge(b, l, r).Notes);
    }

    [Fact]
    public void Merge_EditedItemSurvivesADelete_ItemOnARemovedStageStartsOver()
    {
        var b = new Project("片", ProjectType.OtherId) { Vocabulary = Presets.Work };
        b.AddCue("一");
        b.AddCue("二");
        var l = b.Clone();
        var r = b.Clone();
        l.Items[0].Note = "改过";
        l.SetCueStage(l.Items[1].Id, 2);
        r.Items.RemoveAt(0);
        var v = r.Vocabulary.Clone();
        // The remote drops stage index 2, the stage local just put item 二 on.
        v.Stages.RemoveAt(2);
        r.SetVocabulary(v);
        r.UpdatedAt = l.UpdatedAt.AddSeconds(1);
        var merged = ProjectMerge.Merge(b, l, r);
        // 一 was edited locally so survives the remote delete, placed after 二.
        Assert.Equal(["二", "一"], merged.Items.Select(c => c.Title));
        Assert.Equal("改过", merged.Items[1].Note);
        // Its stage no longer exists, so the item starts over with no stage.
        Assert.Null(merged.Items[0].StageId);
    }

    [Fact]
    public void CarryOver_KeepsTheCourseAndSlotDaysTheDownloadLacks()
    {
        var local = new Project("课", ProjectType.CourseRootId) { Course = new JsonObject { ["span"] = "term" } };
        local.AddCue("一");
        local.Items[0].SlotDate = "2026-03-04";
        local.Items[0].Extra["mine"] = true;
        var remote = local.Clone();
        remote.Course = null;
        remote.Items[0].SlotDate = null;
        remote.Items[0].Extra.Remove("mine");
        // The remote lacks the course settings, slot date and an item Extra key; CarryOver copies
        // them across.
        ProjectMerge.CarryOver(local, remote);
        Assert.Equal(("term", "2026-03-04", true), (remote.Course!["span"]!.GetValue<string>(), remote.Items[0].SlotDate, remote.Items[0].Extra.ContainsKey("mine")));
    }
}
