using Ralnelia.Core.Model;
using Ralnelia.Core.Storage;

namespace Ralnelia.Core.Tests;

/// <summary>A data folder of its own and the repository over it, as App.OnStartup joins them.</summary>
public sealed class TempLibrary : IDisposable
{
    public string Directory { get; } = Path.Combine(Path.GetTempPath(), "ralnelia-test-" + Guid.NewGuid().ToString("N"));
    public ProjectRepository Repo { get; private set; }

    public TempLibrary()
    {
        System.IO.Directory.CreateDirectory(Directory);
        Repo = Open();
    }

    /// <summary>A fresh repository over the same folder, as the next start would read it.</summary>
    public ProjectRepository Open() => Repo = new ProjectRepository(new LibraryStore(Directory));

    /// <summary>The today rows of the projects not deleted, each with its type (MainWindow.TodayItems).</summary>
    public List<TodayProject> Items()
    {
        var types = Repo.Types;
        return [.. Repo.AllProjects.Where(p => !p.IsDeleted).Select(p =>
        {
            var type = types.FirstOrDefault(t => t.Id == p.TypeId) ?? types[0];
            return new TodayProject(p, p.Feature(type), type);
        })];
    }

    public void Dispose()
    {
        try { System.IO.Directory.Delete(Directory, recursive: true); } catch (IOException) { }
    }
}
