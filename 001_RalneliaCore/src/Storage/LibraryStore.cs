using System.Text;
using Ralnelia.Core.Json;

namespace Ralnelia.Core.Storage;

/// <summary>
/// Reads and writes the project library. A save goes to a temporary file first and only
/// then replaces the old one, so a crash at any point leaves the previous file intact.
/// </summary>
public sealed class LibraryStore
{
    public string Directory { get; }
    public string FilePath => Path.Combine(Directory, "projects.json");

    public bool IsReadOnly { get; private set; }

    private readonly object _lock = new();

    public LibraryStore(string? directory = null)
    {
        Directory = directory ?? DefaultDirectory;
    }

    public static string DefaultDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Ralnelia");

    /// <summary>
    /// Reads the library. A file that cannot be read does not crash startup — but it also
    /// puts the store into read-only mode, so the next save cannot overwrite the bad data.
    /// </summary>
    public Library Load()
    {
        lock (_lock)
        {
            // A missing file is a fresh start and clears any earlier read-only state.
            if (!File.Exists(FilePath))
            {
                IsReadOnly = false;
                return new Library();
            }

            try
            {
                var root = JsonUtil.Parse(File.ReadAllText(FilePath, Encoding.UTF8));
                var library = Library.FromJson(root);
                IsReadOnly = false;
                return library;
            }
            catch (Exception)
            {
                // Read-only is set before the backup copy, so a failing copy cannot leave saves
                // enabled.
                IsReadOnly = true;
                BackupUnreadable();
                return new Library();
            }
        }
    }

    /// <summary>Replaces the library atomically.</summary>
    public void Save(Library library)
    {
        lock (_lock)
        {
            if (IsReadOnly)
                throw new InvalidOperationException("数据文件读不出来，现在是只读模式，不能保存");
            WriteAtomic(FilePath, JsonUtil.Serialize(library.ToJson()));
        }
    }

    /// <summary>
    /// Read-modify-write under the lock, so two writers in one process cannot overwrite each
    /// other's changes with their own stale copy. Does nothing when the file is read-only.
    /// </summary>
    public void Mutate(Action<Library> body)
    {
        lock (_lock)
        {
            // Load re-enters the same lock, which Monitor allows on one thread, and picks up the
            // latest file before the change.
            var library = Load();
            // A file that just turned unreadable makes the mutation a silent no-op, not an
            // exception.
            if (IsReadOnly) return;
            body(library);
            Save(library);
        }
    }

    /// <summary>Copies the current file next to itself.</summary>
    public string? Backup()
    {
        lock (_lock)
        {
            if (!File.Exists(FilePath)) return null;
            // Timestamped to the second; a second backup within the same second makes File.Copy
            // throw because the name is taken.
            var path = Path.Combine(Directory, $"projects-backup-{DateTime.Now:yyyyMMdd-HHmmss}.json");
            File.Copy(FilePath, path);
            return path;
        }
    }

    private void BackupUnreadable()
    {
        // Keyed to the file's own timestamp, not the wall clock — so re-reading the same bad file
        // finds the existing copy and stops, instead of adding another every time.
        try
        {
            var stamp = new DateTimeOffset(File.GetLastWriteTimeUtc(FilePath)).ToUnixTimeSeconds();
            var path = Path.Combine(Directory, $"projects-unreadable-{stamp}.json");
            // The same damaged file, unchanged, is backed up only once.
            if (File.Exists(path)) return;
            File.Copy(FilePath, path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    public static void WriteAtomic(string path, string content)
    {
        var dir = Path.GetDirectoryName(path)!;
        System.IO.Directory.CreateDirectory(dir);
        // The temp file sits in the same directory so the final move stays on one volume; a fresh
        // Guid and CreateNew keep concurrent writers apart.
        var tmp = Path.Combine(dir, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        using (var sw = new StreamWriter(fs, new UTF8Encoding(false)))
        {
            sw.Write(content);
            sw.Flush();
            // Flushed to disk before the move, so the replacing file is complete even if power is
            // lost just after.
            fs.Flush(flushToDisk: true);
        }
        // The old file is replaced only after the new one is fully written.
        File.Move(tmp, path, overwrite: true);
    }
}
