/*
 * Tests for the desk. Desk boxes are saved, loaded, listed, titled, snapped and placed. The
 * DeskBoard builds today, schedule, course and check-in rows from the library's items.
 * NaturalCompare sorts names by number value, and the sidebar handles ordering and the short
 * "when" text. Row tests take the current time as noon of Day, so relative labels such as "今天" and
 * "明天" depend on it.
 */
using System.Text.Json.Nodes;
using Ralnelia.Core.Model;
using Ralnelia.Core.Storage;

namespace Ralnelia.Core.Tests;

public class DeskTests
{
    /// <summary>
    /// Local midnight of the day the tests run, read once for the whole class.
    /// </summary>
    static readonly DateTime Day = DateTime.Today;

    [Fact]
    public void DeskBoxes_SavedLoadedListedSnappedAndPlaced()
    {
        using var lib = new TempLibrary();
        var desk = Path.Combine(lib.Directory, "桌面");
        foreach (var name in new[] { "10 A.txt", "2 B.txt", "02 A.txt", ".hidden" })
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(desk).FullName, name), "12345");
        Directory.CreateDirectory(Path.Combine(desk, "b"));
        Directory.CreateDirectory(Path.Combine(desk, "A"));
        // The hidden dot file is left out. Folders come first, in case-insensitive order. Files
        // sort by number value, with "02" before "2" on a tie.
        Assert.Equal(["A", "b", "02 A.txt", "2 B.txt", "10 A.txt"], DeskBoxes.List(desk).Select(e => e.Name));
        // Size is in bytes: "12345" is 5.
        Assert.Equal(5, DeskBoxes.List(desk)[^1].Size);

        var project = Guid.NewGuid();
        DeskBoxes.Save(lib.Directory, [
            new DeskBox { Folder = desk, Sub = "b" },
            new DeskBox { ProjectId = project, ProjectSub = "混音", Left = 40, Top = 16, Opacity = 0.1, Width = 50 },
        ]);
        var boxes = DeskBoxes.Load(lib.Directory);
        Assert.Equal((false, "桌面 › b", Path.Combine(desk, "b")), (boxes[0].HasPosition, DeskBoxes.Title(boxes[0]), boxes[0].CurrentFolder));
        // Opacity 0.1 loads back as 0.4 and width 50 as 200. The box without Left/Top reports no
        // position.
        Assert.Equal((project, 40d, 0.4, 200d), (boxes[1].ProjectId!.Value, boxes[1].Left, boxes[1].Opacity, boxes[1].Width));
        Assert.Equal("专辑 › 混音", DeskBoxes.ProjectTitle("专辑", boxes[1].ProjectSub));
        // Going up from a single-level subfolder gives "", the box's own folder.
        Assert.Equal("", DeskBoxes.Up("b"));

        // Snap: against the neighbour's edges when near, else to the grid; place: the first free cell.
        var others = new[] { (0d, 200d, 100d, 100d) };
        // Near the neighbour at left 0, width 100, the box snaps to 108, 8 past its right edge,
        // and to its top of 200.
        Assert.Equal((108, 200), DeskBoxes.Snap(110, 205, 200, 120, others));
        // With no neighbour, the grid gives 112, 208.
        Assert.Equal((112, 208), DeskBoxes.Snap(110, 205, 200, 120, []));
        // Inside bounds of width 1000, the box's right edge lands at 992, 8 inside the edge.
        Assert.Equal((792, 208), DeskBoxes.Snap(785, 205, 200, 120, [], (0, 0, 1000, 800)));
        // The first free cell is at the top right: 784 + 200 leaves 16 to the edge. The next one
        // moves left by 216, the width plus a gap of 16.
        Assert.Equal((784, 16), DeskBoxes.Place(200, 120, [], (0, 0, 1000, 800)));
        Assert.Equal((568, 16), DeskBoxes.Place(200, 120, [(784, 16, 200, 120)], (0, 0, 1000, 800)));
    }

    [Theory]
    [InlineData("2 A", "02 A", -1)]
    [InlineData("02 A", "2 B", -1)]
    [InlineData("Take 9", "take 10", -1)]
    [InlineData("a", "a1", -1)]
    [InlineData("007", "7", 1)]
    public void NaturalCompare_NumbersByValue_PaddingOnlyBreaksTies(string a, string b, int sign)
    {
        Assert.Equal(sign, Math.Sign(DeskBoxes.NaturalCompare(a, b)));
        Assert.Equal(-sign, Math.Sign(DeskBoxes.NaturalCompare(b, a)));
    }

    [Fact]
    public void DeskBoxes_BadEntriesDropped_NoFileIsEmpty()
    {
        using var lib = new TempLibrary();
        // With no file, the list is empty.
        Assert.Empty(DeskBoxes.Load(lib.Directory));
        File.WriteAllText(Path.Combine(lib.Directory, DeskBoxes.FileName),
            new JsonObject { ["boxes"] = new JsonArray("坏的", new JsonObject { ["folder"] = "", ["height"] = "高" }) }.ToJsonString());
        var box = Assert.Single(DeskBoxes.Load(lib.Directory));
        // The string entry is dropped. The object is kept: the empty folder loads as null, the
        // non-numeric height as 280, and the title asks for a folder.
        Assert.Equal((null, 280d, "选一个文件夹"), (box.Folder, box.Height, DeskBoxes.Title(box)));
        File.WriteAllText(Path.Combine(lib.Directory, DeskBoxes.FileName), "{");
        // Malformed JSON gives an empty list.
        Assert.Empty(DeskBoxes.Load(lib.Directory));
    }

    [Fact]
    public void DeskBoard_TodayScheduleCourseAndCheckInRows()
    {
        using var lib = new TempLibrary();
        var repo = lib.Repo;
        var now = Day.AddHours(12);
        var film = NewProject.Create(repo, "work", "片子");
        repo.Update(film, p => p.AddCue("甲"));
        var habit = NewProject.Create(repo, "habit", "练琴");
        var run = NewProject.Create(repo, "habit", "跑步");
        repo.Update(habit, p => p.CheckIn(LocalDays.KeyOfLocal(Day.AddDays(-1))));
        repo.Update(run, p => p.CheckIn());
        var show = NewProject.Create(repo, "schedule", "演出");
        repo.Update(show, p =>
        {
            TodayTests.Cue(p, "昨天").SetSchedule(Day.AddDays(-1), Day.AddDays(-1));
            TodayTests.Cue(p, "今晚").SetTimedSchedule(Day.AddHours(19), Day.AddHours(21));
            // Yesterday's all-day item, tonight 19:00–21:00, and a run from yesterday to tomorrow.
            TodayTests.Cue(p, "连演").SetSchedule(Day.AddDays(-1), Day.AddDays(1));
        });
        var course = new Project("钢琴", ProjectType.CourseRootId) { Vocabulary = Presets.Course, Course = new JsonObject() };
        // Hours relative to midnight: 04:00 yesterday, 09:00 today and 06:00 tomorrow.
        foreach (var (from, to) in new[] { (-20.0, -19.0), (9.0, 10.0), (30.0, 31.0) })
            TodayTests.Cue(course, "").SetTimedSchedule(Day.AddHours(from), Day.AddHours(to));
        repo.Add(course);
        var items = DeskBoard.InUse(lib.Items(), _ => false);

        var today = DeskBoard.TodayRows(items, now);
        Assert.Equal([film], today.Where(e => e.Item.Project.Id != show && e.Item.Project.Id != course.Id).Select(e => e.Item.Project.Id));
        var rows = DeskBoard.ScheduleRows(items, now);
        // Yesterday's item is left out, and the run still going is listed before tonight's show.
        Assert.Equal(["连演", "今晚"], rows.Select(r => r.Title));
        Assert.Equal("今天 19:00", rows[1].When);
        // Today's 09:00 lesson is still listed at noon; yesterday's is not.
        Assert.Equal(["今天 09:00", "明天 06:00"], DeskBoard.CourseRows(items, now).Select(r => r.When));

        var checkIns = DeskBoard.CheckInList(items);
        Assert.Equal([habit, run], checkIns.Select(t => t.Project.Id));
        Assert.Equal(run, DeskBoard.CheckInCurrent(checkIns, run, habit)!.Project.Id);
        // The first id wins if it is in the list. When neither id matches, the first check-in row
        // is returned.
        Assert.Equal(habit, DeskBoard.CheckInCurrent(checkIns, null, Guid.NewGuid())!.Project.Id);
        // "habit" maps to Today when the predicate hides it, while "course" maps to Course.
        Assert.Equal(DeskContent.Today, DeskBoard.Current("habit", m => m == "habit"));
        Assert.Equal(DeskContent.Course, DeskBoard.Current("course", _ => false));
        Assert.DoesNotContain(DeskBoard.InUse(lib.Items(), m => m == "habit"), t => t.Feature == "habit");

        // Press on the desk: the row's action still points at the same item, then it advances.
        var row = items.Single(t => t.Project.Id == film);
        var action = Today.PrimaryAction(row, now);
        Assert.True(DeskBoard.StillSame(action, row.Project, action.Cue!.Id, 0));
        repo.Update(film, x => x.AdvanceCue(action.Cue.Id, row.Type));
        row = lib.Items().Single(t => t.Project.Id == film);
        // After the advance, the primary action no longer points at the same item and stage.
        Assert.False(DeskBoard.StillSame(Today.PrimaryAction(row, now), row.Project, action.Cue.Id, 0));
        Assert.Equal(1, DeskBoard.PageIndex(today, e => e.Item.Project.Id, today[1].Item.Project.Id));

        var week = DeskBoard.ThisWeek(now);
        Assert.Equal(7, week.Count);
        Assert.Contains(LocalDays.KeyOfLocal(Day), week);
        // The week's seven local day keys start on Monday and include today.
        Assert.Equal(DayOfWeek.Monday, DateTime.Parse(week[0]).DayOfWeek);
    }

    [Fact]
    public void Sidebar_UnorderedFirstThenTheSavedOrder_WhenText()
    {
        var now = Day.AddHours(12);
        Project P(string name, int updated, bool focus = false) =>
            new(name, ProjectType.OtherId) { UpdatedAt = DateTime.UtcNow.AddMinutes(updated), IsFocused = focus };
        var (a, b, c, d) = (P("a", 1), P("b", 2), P("c", 3), P("d", 0, focus: true));
        // Projects not in the saved order come first: the focused "d" before "a", though "a" was
        // updated later. Then comes the saved order; the unknown id and the duplicate are ignored.
        Assert.Equal(["d", "a", "c", "b"], Sidebar.Ordered([a, b, c, d], [Guid.NewGuid(), c.Id, b.Id, c.Id]).Select(p => p.Name));
        // Dropping c onto a puts c just before a. Dropping onto an id that is not in the list puts
        // the dragged one at the end.
        Assert.Equal([c.Id, a.Id, b.Id], Sidebar.Drop([a.Id, b.Id, c.Id], [c.Id], a.Id));
        Assert.Equal([b.Id, c.Id, a.Id], Sidebar.Drop([a.Id, b.Id, c.Id], [a.Id], d.Id));

        a.Deadline = Day.AddDays(-2).ToUniversalTime();
        var cue = TodayTests.Cue(a, "甲");
        // A deadline two days past reads "截止 过了 2 天" and is flagged.
        Assert.Equal(("截止 过了 2 天", true), Sidebar.When(a, now));
        cue.SetSchedule(Day.AddDays(1), Day.AddDays(1));
        // A scheduled item tomorrow is shown instead of the overdue deadline.
        Assert.Equal(("明天", false), Sidebar.When(a, now));
        b.ProgressMode = "checkIn";
        // In check-in mode with no check-in today, it reads "没打卡". Once checked in, there is
        // nothing to show, as for a project with nothing set.
        Assert.Equal(("没打卡", false), Sidebar.When(b, now));
        b.CheckIn();
        Assert.Null(Sidebar.When(b, now));
        Assert.Null(Sidebar.When(c, now));
    }
}
