/*
 * Tests for project links, local folder bindings, folder scanning and folder marks, each test
 * working in a disposable TempLibrary. Put writes one-character files whose modified times are
 * hour offsets from the fixed instant T, so the expected session order, export order and
 * LastChange can be predicted exactly. The folder test binds a project to a directory with
 * LocalFolders, scans it with FolderScan, then marks entries through FolderMarks. It builds fresh
 * LocalFolders and FolderMarks instances from the library directory to show that bindings and
 * marks are read back from disk.
 */
using Ralnelia.Core.Model;
using Ralnelia.Core.Storage;

namespace Ralnelia.Core.Tests;

public class FilesTests
{
    /// <summary>
    /// A fixed local-kind instant; every file time is T plus some hours, so the test's LastChange
    /// is expected to equal T.AddHours(6).
    /// </summary>
    static readonly DateTime T = new(2026, 3, 9, 12, 0, 0, DateTimeKind.Local);

    /// <summary>Writes a file under the root with its modified time <paramref name="hours"/> after T.</summary>
    static string Put(string root, string relative, double hours = 0)
    {
        var path = Path.Combine(root, relative);
        // Creates any missing parent folders so one call can place nested paths such as
        // "Film/Renders/cut v1.mp4".
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "x");
        // The time is stamped after the write, because writing the content would otherwise give
        // the file the current time.
        File.SetLastWriteTime(path, T.AddHours(hours));
        return path;
    }

    [Fact]
    public void Links_NormalizeAddUpdateRemove()
    {
        using var lib = new TempLibrary();
        var repo = lib.Repo;
        var id = NewProject.Create(repo, "work", "片子");
        repo.Update(id, p =>
        {
            Assert.True(p.AddLink(" example.com/brief ", " 需求 "));
            Assert.False(p.AddLink("不是 链接"));
            // AddLinkIfNew compares against normalized URLs, so this differs from the stored link
            // only in spelling and is refused.
            Assert.False(p.AddLinkIfNew("https://example.com/brief"));
            // A localhost URL is accepted here, although Normalize rejects a dotless intranet host
            // in the theory below.
            Assert.True(p.AddLinkIfNew("http://localhost:3000"));
        });
        // Open reads the library again from disk, so these links must have been saved by Update.
        var links = lib.Open().Get(id)!.Links;
        Assert.Equal([("https://example.com/brief", "需求"), ("http://localhost:3000", "")], links.Select(l => (l.Url, l.Title)));
        // DisplayTitle falls back to the host when the title is blank.
        Assert.Equal(["需求", "localhost"], links.Select(l => l.DisplayTitle));
        repo.Update(id, p => Assert.True(p.UpdateLink(links[1].Id, "docs.example.org", "文档")));
        // An ftp scheme fails normalization, so UpdateLink returns false and the link keeps its
        // https URL.
        repo.Update(id, p => Assert.False(p.UpdateLink(links[1].Id, "ftp://docs.example.org", "")));
        repo.Update(id, p => p.RemoveLink(links[0].Id));
        Assert.Equal(("https://docs.example.org", "文档"), (repo.Get(id)!.Links.Single().Url, repo.Get(id)!.Links.Single().Title));
        repo.Update(id, p => p.RemoveLink(links[1].Id));
        // Removing the last link drops the "links" key from Extra instead of leaving an empty
        // list.
        Assert.False(repo.Get(id)!.Extra.ContainsKey("links"));
    }

    /// <summary>
    /// Normalize needs an http or https scheme and a dotted host, returns an accepted URL with its
    /// case unchanged, and returns null for blank text.
    /// </summary>
    [Theory]
    [InlineData("example", null)]
    [InlineData("http://intranet/x", null)]
    [InlineData("HTTPS://Example.com", "HTTPS://Example.com")]
    [InlineData("  ", null)]
    public void Link_NeedsHttpAndARealHost(string text, string? url) => Assert.Equal(url, ProjectLink.Normalize(text));

    [Fact]
    public void Folders_ScanMarksAndLocalBindings()
    {
        using var lib = new TempLibrary();
        var repo = lib.Repo;
        var id = NewProject.Create(repo, "work", "专辑");
        var root = Path.Combine(lib.Directory, "work");
        // Song A holds two Ableton versions and a bounce; Film holds a Premiere project with
        // renders and raw media; the 交付 folder holds a delivery; .trash and notes.txt are noise.
        Put(root, "Song A/Song A.als", 1);
        Put(root, "Song A/Song A v2.als", 2);
        Put(root, "Song A/mix.wav", 3);
        Put(root, "Film/Film.prproj", 4);
        Put(root, "Film/Renders/cut v1.mp4", 6);
        Put(root, "Film/Renders/cut v2.mp4", 5);
        Put(root, "Film/Media/clip.mov", 9);
        Put(root, "交付/final.wav");
        Put(root, "stray.mp3");
        Put(root, ".trash/old.als", 10);
        Put(root, "Song A/notes.txt", 8);

        var folders = new LocalFolders(lib.Directory);
        folders.Set(id, root);
        var scan = FolderScan.Scan(folders.Get(id)!);
        // Film is listed first, ahead of Song A with its older files; Song A's older .als counts
        // as one earlier version.
        Assert.Equal([("Film", "Premiere", 0), ("Song A", "Ableton", 1)], scan.Sessions.Select(s => (s.Name, s.App, s.Versions.Count)));
        // cut v2 comes first although its file is an hour older than cut v1, so exports are not
        // ordered by time alone.
        Assert.Equal(["cut v2.mp4", "cut v1.mp4"], scan.Sessions[0].Exports.Select(e => e.Name));
        // The newest .als becomes Main, and mix.wav is that session's single export.
        Assert.Equal(("Song A v2.als", "mix.wav"), (scan.Sessions[1].Main.Name, scan.Sessions[1].Exports.Single().Name));
        Assert.Equal(["final.wav"], scan.Deliveries.Select(e => e.Name));
        Assert.Equal(["stray.mp3"], scan.LooseAudio.Select(e => e.Name));
        // Expected at +6 h (cut v1.mp4), so the media clip at +9, notes.txt at +8 and the .trash
        // file at +10 do not count toward LastChange.
        Assert.Equal(T.AddHours(6), scan.LastChange);
        // A drive root is scanned as itself, not as a bare drive name.
        Assert.Equal(Path.GetPathRoot(root), new FolderScan(Path.GetPathRoot(root)!).Root);

        // Marks: the finished film leaves the openable list, and survives a restart.
        var marks = new FolderMarks(lib.Directory);
        // Changed passes the project id; three calls follow but two events are expected, so
        // SetExpanded is expected not to raise it.
        var changed = new List<Guid>();
        marks.Changed += changed.Add;
        marks.SetDone(id, ["Film"], true);
        marks.SetHidden(id, ["stray.mp3", "gone.wav"], true);
        marks.SetExpanded(id, "Film", true);
        Assert.Equal([id, id], changed);
        // A fresh instance reads the marks back from disk.
        marks = new FolderMarks(lib.Directory);
        Assert.Equal(["Song A"], scan.Openable(marks.Hidden(id), marks.Done(id)).Select(s => s.Name));
        // Prune drops marks for entries no longer under root, so "gone.wav" goes while "stray.mp3"
        // stays hidden.
        marks.Prune(id, root);
        Assert.Equal(["stray.mp3"], new FolderMarks(lib.Directory).Hidden(id));
        marks.Clear(id);
        Assert.Empty(new FolderMarks(lib.Directory).Expanded(id));

        // The binding goes when the project is deleted for good.
        Assert.True(folders.Exists(id));
        // A trashed project still appears in AllProjects, so this Prune keeps the binding.
        repo.MoveToTrash([id]);
        folders.Prune(repo.AllProjects.Select(p => p.Id));
        Assert.Equal(root, new LocalFolders(lib.Directory).Get(id));
        // Purging as if 31 days had passed removes the project, and only then does Prune drop its
        // binding.
        repo.PurgeExpiredTrash(DateTime.UtcNow.AddDays(31));
        folders.Prune(repo.AllProjects.Select(p => p.Id));
        Assert.Null(new LocalFolders(lib.Directory).Get(id));
    }

    [Fact]
    public void Scan_RootExportsGoByName_PackagesAreOneProject_OnlyOneSessionTakesTheRest()
    {
        using var lib = new TempLibrary();
        var root = Path.Combine(lib.Directory, "mix");
        // Two Pro Tools sessions sit at the root; bounces in a subfolder are matched to sessions
        // by name.
        Put(root, "Song.ptx", 1);
        Put(root, "Song Remix.ptx", 2);
        // Matches "Song Remix" despite different case, the underscore and the version suffix, so
        // Song is left with no exports.
        Put(root, "Bounces/song remix_v2.wav", 3);
        Put(root, "Bounces/other.wav", 4);
        // The draft_meta_info.json file makes this folder one package, so the mp4 inside is not
        // counted as its export.
        Put(root, "剪辑/draft_meta_info.json", 5);
        Put(root, "剪辑/素材/a.mp4", 6);
        // Set after the files inside are written, since those writes would otherwise change the
        // folder's time; +9 puts the package first.
        Directory.SetLastWriteTime(Path.Combine(root, "剪辑"), T.AddHours(9));
        var scan = FolderScan.Scan(root);
        Assert.Equal([("剪辑", "剪映", 0), ("Song Remix", "Pro Tools", 1), ("Song", "Pro Tools", 0)],
            scan.Sessions.Select(s => (s.Name, s.App, s.Exports.Count)));
        Assert.Equal(["other.wav"], scan.LooseAudio.Select(e => e.Name));
        // A folder that does not exist yields an empty scan rather than an exception.
        Assert.Empty(FolderScan.Scan(Path.Combine(root, "没有")).Sessions);
    }

    /// <summary>
    /// Trailing version marks are peeled repeatedly ("Mix v2 copy" loses both), but a name made
    /// only of a mark ("v2") is kept.
    /// </summary>
    [Theory]
    [InlineData("Mix v2 copy", "Mix")]
    [InlineData("Mix copy 2", "Mix")]
    [InlineData("Song_03", "Song")]
    [InlineData("v2", "v2")]
    [InlineData("混音 副本", "混音")]
    public void BaseName_PeelsVersionMarks(string name, string baseName) => Assert.Equal(baseName, FolderScan.BaseName(name + ".als"));

    /// <summary>
    /// Matching is case-insensitive and covers the entry or any ancestor folder, but not a folder
    /// whose name merely starts with the marked name.
    /// </summary>
    [Theory]
    [InlineData("Film", true)]
    [InlineData("Film/cut.mp4", true)]
    [InlineData("FILM/cut.mp4", true)]
    [InlineData("Film 2/cut.mp4", false)]
    public void IsMarked_OnItselfOrAnAncestor(string relative, bool marked) =>
        Assert.Equal(marked, FolderScan.IsMarked(relative, new HashSet<string> { "film" }));
}
