using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ralnelia.Core.Json;
using Ralnelia.Core.Model;

namespace Ralnelia.Core.Storage;

/// <summary>Automated and manual snapshots of the library file: one daily snapshot in the Backups folder, keeping the newest seven, plus the account-switch backups beside projects.json as projects-backup-*.json.</summary>
public static class Backups
{
    public const int Keep = 7;

    public static string DirectoryOf(LibraryStore store) => Path.Combine(store.Directory, "Backups");

    public static string DailyPath(LibraryStore store, DateTime localNow) =>
        Path.Combine(DirectoryOf(store), "projects-" + localNow.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".json");

    /// <summary>Reads a file as a library, null when it is unreadable or not one.</summary>
    public static Library? Read(string path)
    {
        try
        {
            var node = JsonUtil.Parse(File.ReadAllText(path, Encoding.UTF8));
            // A parsed file without a "projects" array is treated as not a library rather than
            // being handed to Library.FromJson.
            return node is JsonObject o && o["projects"] is JsonArray ? Library.FromJson(node) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or FormatException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Copies the current file as today's snapshot unless it already exists; returns the new path. Read-only sessions, absent or unreadable files skip.</summary>
    public static string? SnapshotIfNeeded(LibraryStore store, DateTime? localNow = null)
    {
        // Checking that the current file reads as a library keeps a damaged or foreign file from
        // becoming a snapshot that could push a good one out of the newest seven.
        if (store.IsReadOnly || !File.Exists(store.FilePath) || Read(store.FilePath) is null) return null;
        var path = DailyPath(store, localNow ?? DateTime.Now);
        // Only the first call on a given day copies; later calls that day return null, so the
        // day's snapshot holds the file as it was at that first call.
        if (File.Exists(path)) return null;
        try
        {
            Directory.CreateDirectory(DirectoryOf(store));
            File.Copy(store.FilePath, path);
        }
        catch (IOException) { return null; }
        // Pruning runs only after a new snapshot lands, so the count can stay above seven until
        // the next successful copy.
        Prune(store);
        return path;
    }

    /// <summary>Deletes daily snapshots past the newest seven; account-switch backups stay.</summary>
    public static void Prune(LibraryStore store)
    {
        // List is newest first, so Skip(Keep) leaves the seven most recent daily files;
        // account-switch backups are filtered out before counting and never deleted here.
        foreach (var entry in List(store).Where(e => !e.BeforeAccountSwitch).Skip(Keep))
            try { File.Delete(entry.Path); } catch (IOException) { }
    }

    /// <summary>Every snapshot near the library file, newest first.</summary>
    public static List<Entry> List(LibraryStore store)
    {
        var found = new List<Entry>();
        var backups = DirectoryOf(store);
        if (Directory.Exists(backups))
            foreach (var path in Directory.GetFiles(backups, "projects-*.json"))
                if (DateTime.TryParseExact(Path.GetFileNameWithoutExtension(path)["projects-".Length..], "yyyyMMdd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                    found.Add(new Entry(path, date, false));
        if (Directory.Exists(store.Directory))
            foreach (var path in Directory.GetFiles(store.Directory, "projects-backup-*.json"))
                if (DateTime.TryParseExact(Path.GetFileNameWithoutExtension(path)["projects-backup-".Length..], "yyyyMMdd-HHmmss",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                    found.Add(new Entry(path, date, true));
        return found.OrderByDescending(e => e.Date).ToList();
    }

    public static void Export(LibraryStore store, string target) => File.Copy(store.FilePath, target, overwrite: true);

    /// <summary>Backup projects whose ids are absent from the live library, i.e. what recovery would add.</summary>
    public static List<Project> Missing(Library backup, IEnumerable<Project> current)
    {
        // Matching is by id only; a project that exists in both but differs in content is not
        // counted as missing.
        var existing = current.Select(p => p.Id).ToHashSet();
        return backup.Projects.Where(p => !existing.Contains(p.Id)).ToList();
    }

    /// <summary>The types behind a project set, carried along by an add-only recovery.</summary>
    public static List<ProjectType> TypesFor(Library backup, IEnumerable<Project> projects)
    {
        // Types are taken from the backup, not the live library, so a recovered project keeps the
        // type it was saved with.
        var used = projects.Select(p => p.TypeId).ToHashSet();
        return backup.Types.Where(t => used.Contains(t.Id)).ToList();
    }

    public sealed record Entry(string Path, DateTime Date, bool BeforeAccountSwitch);
}
