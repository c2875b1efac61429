/*
 * Tests ProjectSearch: a trimmed query matches project names, item titles and people, project hits
 * first with archived ones flagged inactive, and Texts builds the title and subtitle for a hit. A
 * blank query returns nothing.
 */
using Ralnelia.Core.Model;
using Ralnelia.Core.Storage;

namespace Ralnelia.Core.Tests;

public class ProjectSearchTests
{
    [Fact]
    public void Search_FindsProjectsPeopleAndItems_FlagsArchived_IgnoresBlank()
    {
        using var lib = new TempLibrary();
        var repo = lib.Repo;
        var film = NewProject.Create(repo, "work", "雨夜配乐");
        Guid cue = Guid.Empty;
        repo.Update(film, p => { cue = p.AddCue("片头雨声"); p.Items[0].Person = "王导"; });
        var old = NewProject.Create(repo, "work", "旧雨新知");
        repo.Update(old, p => p.ArchivedAt = DateTime.UtcNow);

        var found = ProjectSearch.Search(" 雨", lib.Items());
        // Project hits come before item hits; the archived project is still found but marked
        // inactive.
        Assert.Equal([(film, null, "项目", false), (old, null, "项目", true), (film, cue, "条目", false)],
            found.Select(r => (r.ProjectId, r.CueId, r.Section, r.Inactive)));
        var project = repo.Get(film);
        // The subtitle joins the project name and its status.
        Assert.Equal(("片头雨声", "雨夜配乐 · 未开始"), ProjectSearch.Texts(found[2], project, null));

        var person = Assert.Single(ProjectSearch.Search("王导", lib.Items()));
        Assert.Equal((film, cue, "人员"), (person.ProjectId, person.CueId, person.Section));
        Assert.Empty(ProjectSearch.Search("  ", lib.Items()));
    }
}
