/*
 * Tests for a project's items: numbering, stage moves, ordering with undo, versions, custom
 * columns and edited stage sets. Most work goes through repo.Update, which applies a change, saves
 * it and can take an undo label, then repo.Get or lib.Open re-reads the project to check what was
 * stored. Other tests exercise the static parsers for item numbers, durations, dates, legacy
 * vocabulary JSON and schedule text directly. Stage positions are indexes into the project's
 * vocabulary and are checked with StageIndex.
 */
using Ralnelia.Core.Model;
using Ralnelia.Core.Storage;

namespace Ralnelia.Core.Tests;

public class ItemTests
{
    [Fact]
    public void Items_AddStageAdvanceMoveVersionsColumnsAndStages()
    {
        using var lib = new TempLibrary();
        var repo = lib.Repo;
        var id = NewProject.Create(repo, "work", "专辑", deadlineLocal: DateTime.Today.AddDays(30));
        // The library holds just this project, so its list entry supplies the item type CueColumns
        // needs later.
        var type = lib.Items().Single().Type;
        repo.Update(id, p =>
        {
            p.SetVocabulary(Presets.Work);
            p.AddCue("前奏");
            p.AddCue("");
            // The second item is renumbered by hand; the next AddCue continues from it, giving "第
            // 10 集".
            p.Items[1].Number = "第 09 集";
            p.AddCue("尾声");
        });
        var p = repo.Get(id)!;
        Assert.Equal(["1", "第 09 集", "第 10 集"], p.Items.Select(c => c.Number));
        var (a, b, c) = (p.Items[0].Id, p.Items[1].Id, p.Items[2].Id);

        // Stages: set, advance, several at once; the project starts on the first move.
        var at = new DateTime(2026, 3, 9, 10, 0, 0, DateTimeKind.Utc);
        // a jumps to index 3, b advances one step, then b and c are set to 2 together.
        repo.Update(id, x => { x.SetCueStage(a, 3, at); x.AdvanceCue(b, type); x.SetCuesStage([b, c], 2); });
        p = repo.Get(id)!;
        Assert.Equal([3, 2, 2], p.Items.Select(p.StageIndex));
        // Index 3 is the last stage, so a counts as done on the given date; the first move
        // switches the project to in progress, with one of three done, 33%.
        Assert.Equal((at, "inProgress", "已交付 1/3 条 · 33%"), (p.DoneDate(p.Items[0]), p.Status, p.ProgressText));

        // Move: the last one up front; undo puts it back.
        repo.Update(id, x => Assert.True(x.MoveCues([c], a, after: false)), "换顺序");
        Assert.Equal([c, a, b], repo.Get(id)!.Items.Select(i => i.Id));
        Assert.Equal("换顺序", repo.Undo());
        Assert.Equal([a, b, c], repo.Get(id)!.Items.Select(i => i.Id));

        // Versions: a new version goes to the revision stage; only its note can change.
        repo.Update(id, x => x.AddVersion(a, "客户意见", at.AddDays(1)));
        var v = repo.Get(id)!.Items[0].Versions.Single();
        // The note is trimmed on save.
        repo.Update(id, x => Assert.True(x.SetVersionNote(a, v.Id, " 改低频 ")));
        p = repo.Get(id)!;
        Assert.Equal((2, 2, "改低频", "修改中"), (p.Items[0].Version, p.StageIndex(p.Items[0]), p.Items[0].Versions[0].Note, Today.StageTitle(p, p.Items[0])));

        // Columns: a custom one added, filled, renamed, hidden and shown again, moved, and deleted.
        CustomColumn col = null!;
        repo.Update(id, x =>
        {
            // The title is trimmed and the kind "number" makes later text parse as a number.
            col = x.AddCustomColumn(" 混音师 ", "number");
            Assert.True(x.Items[0].SetCustomText(col, "¥1,200"));
            x.RenameColumn(col.Key, "预算");
            // Built-in columns are renamed by key just like custom ones.
            x.RenameColumn("schedule", "交付日");
            x.RenameColumn("version", "版");
            // Hiding the new column leaves only schedule and version shown.
            x.ToggleColumn(col.Key);
        });
        p = repo.Get(id)!;
        Assert.Equal(["schedule", "version"], p.Vocabulary.ShownColumns);
        // Shows the column again, then reorders using a partial key list; the expected result
        // keeps version between them.
        repo.Update(id, x => { x.ToggleColumn(col.Key); Assert.True(x.ReorderColumns([col.Key, "schedule"])); });
        p = lib.Open().Get(id)!;
        var cols = new CueColumns(p, type);
        Assert.Equal([col.Key, "version", "schedule"], cols.Keys);
        Assert.Equal(["预算", "版", "交付日"], cols.Keys.Select(cols.Title));
        // "¥1,200" was stored as the number 1200.
        Assert.Equal("1200", p.Items[0].CustomText(col.Id));
        // Deleting the column also removes each item's value and its shown key.
        repo.Update(id, x => x.DeleteCustomColumn(col.Id));
        p = repo.Get(id)!;
        Assert.Empty(p.CustomColumns);
        Assert.Null(p.Items[0].CustomValue(col.Id));
        Assert.Equal(["version", "schedule"], p.Vocabulary.ShownColumns);

        // Stages edited: one taken out, one renamed; items on it fall back to the stage before.
        var edited = p.Vocabulary.Clone();
        edited.Stages.RemoveAt(2);
        edited.Stages[1].Name = "在做";
        Assert.True(edited.IsValid(out _));
        // c moves to the last stage first; after the revision stage goes, a and b fall back to
        // index 1 and c stays last at 2.
        repo.Update(id, x => { x.SetCueStage(c, 3); x.SetVocabulary(edited); }, "改阶段设置");
        p = repo.Get(id)!;
        Assert.Equal([1, 1, 2], p.Items.Select(p.StageIndex));
        // The edited set no longer matches a preset, so its name is blank.
        Assert.Equal(("", "在做", "交付 1/3"), (p.Vocabulary.Name, Today.StageTitle(p, p.Items[0]), Today.CueSummary(p)));
    }

    /// <summary>
    /// The last run of digits is incremented keeping its width, growing if needed ("99" to "100");
    /// with no digits the count passed in is used.
    /// </summary>
    [Theory]
    [InlineData("Ep 09 v2", "Ep 09 v3")]
    [InlineData("99", "100")]
    [InlineData("片头", "4")]
    public void NextCueNumber_LastDigitRunKeepsItsWidth(string last, string next) =>
        Assert.Equal(next, Project.NextCueNumber(last, 4));

    [Fact]
    public void Move_DatesOnlyTheTarget_ClearsLaterOnes_BackToStartClearsAll()
    {
        // Work preset; index 9 is past the end and lands on the last stage, 3.
        var p = new Project("片", ProjectType.OtherId) { Vocabulary = Presets.Work };
        var cue = TodayTests.Cue(p, "一");
        cue.StartDate = null;
        var t = new DateTime(2026, 3, 9, 0, 0, 0, DateTimeKind.Utc);
        p.SetCueStage(cue.Id, 1, t);
        p.SetCueStage(cue.Id, 9, t.AddDays(1));
        Assert.Equal((3, t), (p.StageIndex(cue), cue.StartDate!.Value));
        // Only stages actually moved to get a date: 1 and 3, not 2.
        Assert.Equal([t, t.AddDays(1)], cue.StageDates.Values.Order());
        p.SetCueStage(cue.Id, 0, t.AddDays(2));
        // Going back to the first stage clears the stage id and every stage date.
        Assert.Equal((null, 0), (cue.StageId, cue.StageDates.Count));
        // Moving an item relative to itself is refused.
        Assert.False(p.MoveCues([cue.Id], cue.Id, after: true));
    }

    [Fact]
    public void Vocabulary_FromOldFiles_NameListGetsFixedIds_TooFewStagesFallBack()
    {
        // Stages given as plain names get fixed legacy ids by place; a column list holding a
        // number is dropped to null.
        var old = StageVocabulary.FromJson(System.Text.Json.Nodes.JsonNode.Parse(
            """{"name":"x","stages":["a","b","c","d","e"],"columns":["fee",3]}""")!)!;
        Assert.Equal((StageVocabulary.LegacyStageId(1), 2, null), (old.Stages[1].Id, old.RevisionIndex, old.Columns));
        // One stage is too few, so the Generic preset's stages are used.
        var one = StageVocabulary.FromJson(System.Text.Json.Nodes.JsonNode.Parse("""{"stages":["only"]}""")!)!;
        Assert.Equal(Presets.Generic.Stages.Select(s => s.Id), one.Stages.Select(s => s.Id));
        Assert.False(new StageVocabulary { Stages = [new(Guid.NewGuid(), " ")] }.IsValid(out var problem));
        Assert.Equal("至少要 2 个阶段", problem);

        // The oldest item formats map onto the stages by place, 4 always being the last.
        var p = Project.FromJson(System.Text.Json.Nodes.JsonNode.Parse($$"""
            {"id":"{{Guid.NewGuid()}}","name":"旧","vocabulary":{"stages":["a","b","c"]},
             "items":[{"stage":"mixed","mixedAt":"2026-03-09T00:00:00Z"},{"isDone":true}]}
            """))!;
        // The "mixed" stage and isDone both map to the last of three stages; items without numbers
        // get "1" and "2".
        Assert.Equal([(2, "1"), (2, "2")], p.Items.Select(c => (p.StageIndex(c), c.Number)));
        Assert.Single(p.Items[0].StageDates);
        Assert.Null(p.Items[1].StartDate);
    }

    /// <summary>
    /// Bare digits read as minutes and two-digit seconds ("130" is 1:30); seconds of 60 or more
    /// fail.
    /// </summary>
    [Theory]
    [InlineData("1:30", 90)]
    [InlineData("1分30秒", 90)]
    [InlineData("130", 90)]
    [InlineData("1:02:03", 3723)]
    [InlineData("1:60", null)]
    [InlineData("", null)]
    public void CueTime_ParsesMinutesSecondsAndHours(string text, int? seconds) => Assert.Equal(seconds, CueTime.Parse(text));

    /// <summary>
    /// Any separator is accepted; two-digit years become 20xx; impossible dates and five-digit
    /// years fail.
    /// </summary>
    [Theory]
    [InlineData("2024年3月7日", "2024-03-07")]
    [InlineData("24/2/29", "2024-02-29")]
    [InlineData("2023-2-29", null)]
    [InlineData("12345-1-1", null)]
    [InlineData("3", null)]
    public void ParseDay_AnySeparatorTwoDigitYears(string text, string? key) => Assert.Equal(key, Cue.ParseDay(text));

    [Fact]
    public void CustomValues_TypedWhenTheyParse_ClearedWhenBlank()
    {
        var cue = new Cue();
        var date = new CustomColumn(Guid.NewGuid(), "日", "date");
        Assert.True(cue.SetCustomText(date, "2024年3月7日"));
        // Text parsing to the stored date is no change and returns false; unparseable text is kept
        // as text.
        Assert.False(cue.SetCustomText(date, "2024-03-07"));
        Assert.True(cue.SetCustomText(date, "下周"));
        Assert.Equal("下周", cue.CustomText(date.Id));
        // Blank text clears the value and removes the "customValues" key from Extra once empty.
        Assert.True(cue.SetCustomText(date, " "));
        Assert.False(cue.Extra.ContainsKey("customValues"));
    }

    [Fact]
    public void ScheduleText_DaysOrTimes()
    {
        var cue = new Cue();
        // An end before the start collapses to the start day alone.
        cue.SetSchedule(new DateTime(2026, 3, 9), new DateTime(2026, 3, 7));
        Assert.Equal("3.9", cue.ScheduleText);
        cue.SetSchedule(new DateTime(2026, 3, 7), new DateTime(2026, 3, 9));
        Assert.Equal("3.7–3.9", cue.ScheduleText);
        cue.SetTimedSchedule(new DateTime(2026, 3, 7, 19, 0, 0), new DateTime(2026, 3, 7, 21, 30, 0));
        Assert.Equal("3.7 19:00–21:30", cue.ScheduleText);
    }
}
