/*
 * Keeps one in-memory Library loaded from a LibraryStore, hands callers clones of its projects and
 * types, and saves the whole document after each change while holding SyncRoot. Project edits go
 * through Update, which runs a caller's delegate on a clone, skips edits that leave the content
 * unchanged, and records before/after snapshots in UndoHistory. A change is recorded as its own
 * step, merged into one step inside UndoGroup, or left out inside WithoutUndo. Local changes raise
 * LocalEdited and Changed(false); the internal remote and account-switch methods raise only
 * Changed(true). Folder operations are edits to the type list, made through UpdateTypes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralnelia.Core.Json;
using Ralnelia.Core.Model;

namespace Ralnelia.Core.Storage;

/// <summary>项目库仓储：操作共享的 <see cref="LibraryStore"/>。</summary>
/// <remarks>
/// 封装对项目的增删改查与种类的增改，持久化统一交给 <see cref="LibraryStore"/>。
/// 修改项目时拿 <see cref="Project.Clone"/> 后的副本改，再通过这里写回。
/// </remarks>
public sealed class ProjectRepository
{
    // 回收站的“30 天后彻底删除”
    public const int TrashDays = 30;

    private readonly LibraryStore _store;
    /// <summary>
    /// Guards _library, the undo grouping counters and every History call made here; events are
    /// raised only after it is released.
    /// </summary>
    public object SyncRoot { get; } = new();

    public ProjectRepository(LibraryStore store)
    {
        _store = store;
        // Loaded once here; no member reloads from the store afterwards.
        _library = store.Load();
    }

    public LibraryStore Store => _store;

    public bool IsReadOnly => _store.IsReadOnly;

    public string Directory => _store.Directory;

    // 撤销记录
    public UndoHistory History { get; } = new();

    // 数据变了：参数为 true 表示来自云端或账户切换
    public event Action<bool>? Changed;

    // 一个操作，一条撤销步骤
    private UndoHistory.Step? _group;
    /// <summary>
    /// Counts nested UndoGroup scopes; only the outermost one creates and records the step.
    /// </summary>
    private int _groupDepth;
    /// <summary>
    /// Counter rather than a flag, so nested WithoutUndo scopes each undo only their own increment.
    /// </summary>
    private int _suppressUndo;

    // ---- 查询 ----

    /// <summary>所有项目，含已删除的（回收站用）。</summary>
    public IReadOnlyList<Project> AllProjects
    {
        // Clones are returned, so changing a returned project never touches the stored one;
        // changes must come back through Update.
        get { lock (SyncRoot) return _library.Projects.Select(p => p.Clone()).ToList(); }
    }

    /// <summary>所有项目（只含未删除的）。</summary>
    public IReadOnlyList<Project> Projects
    {
        get { lock (SyncRoot) return _library.Projects.Where(p => !p.IsDeleted).Select(p => p.Clone()).ToList(); }
    }

    public Project? Get(Guid id)
    {
        // Searches deleted projects too, and returns null when the Id is absent.
        lock (SyncRoot) return _library.Projects.FirstOrDefault(p => p.Id == id)?.Clone();
    }

    // ---- 种类（保存在根）----

    /// <summary>项目种类列表（克隆）。</summary>
    public IReadOnlyList<ProjectType> Types { get { lock (SyncRoot) return _library.Types.Select(Clone).ToList(); } }

    /// <summary>种类最后修改时间；同步时用它决定哪一边的种类更新。</summary>
    public DateTime? TypesUpdatedAt { get { lock (SyncRoot) return _library.TypesUpdatedAt; } }

    // ---- 增删改 ----

    public Guid Add(Project project)
    {
        lock (SyncRoot)
        {
            // A clone is stored, so later changes to the caller's object do not leak into the
            // library.
            _library.Projects.Add(project.Clone());
            Save();
        }
        // Raised after the lock is released, so handlers run without holding SyncRoot.
        LocalEdited?.Invoke();
        Changed?.Invoke(false);
        return project.Id;
    }

    /// <summary>把备份里这台机器没有的项目放进库里（已有的 Id 不动），返回放进了几个。</summary>
    public int RecoverProjects(IEnumerable<Project> projects, IEnumerable<ProjectType> types)
    {
        int added;
        lock (SyncRoot)
        {
            var now = DateTime.UtcNow;
            // Ids present before any additions; only these block a backup project from being
            // added.
            var existing = _library.Projects.Select(p => p.Id).ToHashSet();
            // 只加本地没有的种类（按 Id）
            var newTypes = types.Where(t => !_library.Types.Any(x => x.Id == t.Id)).ToList();
            if (newTypes.Count > 0)
            {
                _library.Types.AddRange(newTypes.Select(Clone));
                // Stamping the time makes sync treat the merged type list as the newer one.
                _library.TypesUpdatedAt = now;
            }
            added = 0;
            foreach (var p in projects.Where(p => !existing.Contains(p.Id)))
            {
                var clone = p.Clone();
                // A fresh UpdatedAt makes recovered projects count as newer than any copy
                // elsewhere.
                clone.UpdatedAt = now;
                clone.DeletedAt = null;             // 回收站里的也一并还原
                _library.Projects.Add(clone);
                added++;
            }
            // Nothing new in the backup: no save and no events.
            if (added == 0 && newTypes.Count == 0) return 0;
            Save();
        }
        LocalEdited?.Invoke();
        Changed?.Invoke(false);
        return added;
    }

    /// <summary>按 Id 修改一个项目：拿克隆交给 body 改。</summary>
    /// <remarks>内容没变不落盘；body 没动修改时间时在这里刷新。</remarks>
    public void Update(Guid id, Action<Project> body, string? label = null)
    {
        lock (SyncRoot)
        {
            var i = _library.Projects.FindIndex(p => p.Id == id);
            // An unknown Id is ignored without error.
            if (i < 0) return;
            var before = _library.Projects[i];
            var after = before.Clone();
            body(after);
            // Compares serialized JSON, so an edit that sets a field to its existing value saves
            // nothing, records no undo and raises no events.
            if (Ralnelia.Core.Json.JsonUtil.DeepEquals(before.ToJson(), after.ToJson())) return;
            // A body that sets UpdatedAt itself, as MoveToTrash does, keeps its value; otherwise
            // the current time is stamped.
            if (after.UpdatedAt == before.UpdatedAt) after.UpdatedAt = DateTime.UtcNow;
            // The stored object is replaced, not mutated, so `before` stays an accurate snapshot
            // for undo.
            _library.Projects[i] = after;
            Save();
            RecordUndo(id, before, after, label);
        }
        LocalEdited?.Invoke();
        Changed?.Invoke(false);
    }

    private void RecordUndo(Guid id, Project before, Project after, string? label)
    {
        // WithoutUndo 范围内的修改不记撤销
        if (_suppressUndo > 0) return;
        // Inside a group, Step.Add merges repeated edits to one project: the first Before is kept
        // and After is replaced.
        if (_group != null) { _group.Add(id, before.Clone(), after.Clone()); return; }
        // The label falls back to a generic default when none is given.
        var step = new UndoHistory.Step { Label = label ?? "修改" };
        step.Add(id, before.Clone(), after.Clone());
        History.Record(step);
    }

    /// <summary>把包围的几次修改记成一条撤销（放垃圾桶是逐个写的）。</summary>
    public IDisposable UndoGroup(string label)
    {
        lock (SyncRoot)
            if (_groupDepth++ == 0) _group = new UndoHistory.Step { Label = label };
        return new Scope(() =>
        {
            lock (SyncRoot)
                if (--_groupDepth <= 0 && _group is { } step)
                {
                    _group = null;
                    History.Record(step);
                }
        });
    }

    /// <summary>范围内的修改不进撤销（如删除文件夹时搬走项目）。</summary>
    public IDisposable WithoutUndo()
    {
        lock (SyncRoot) _suppressUndo++;
        // Each scope's Dispose runs once at most, so the counter cannot go below where it started.
        return new Scope(() => { lock (SyncRoot) _suppressUndo--; });
    }

    /// <summary>撤销一步，返回步骤说明；没有可撤销的返回 null。</summary>
    public string? Undo() => Apply(History.PopUndo, before: true);

    /// <summary>恢复一步撤销，返回步骤说明；没有可恢复的返回 null。</summary>
    public string? Redo() => Apply(History.PopRedo, before: false);

    /// <summary>
    /// `before` is true for undo, which writes Before snapshots in reverse order; redo writes After
    /// snapshots in recorded order.
    /// </summary>
    private string? Apply(Func<UndoHistory.Step?> pop, bool before)
    {
        UndoHistory.Step? step;
        var changed = false;
        lock (SyncRoot)
        {
            // Popped under the lock that edits record their steps and a reset clears history under.
            if ((step = pop()) == null) return null;
            var now = DateTime.UtcNow;
            // 一条步骤里的多个项目也要倒着放回去：它们可能先后编辑过同一块地方
            foreach (var change in before ? step.Changes.AsEnumerable().Reverse() : step.Changes)
            {
                var i = _library.Projects.FindIndex(p => p.Id == change.ProjectId);
                // A project deleted since the step was recorded is skipped; the step still counts
                // as popped.
                if (i < 0) continue;                // 项目已经不在库里
                var clone = (before ? change.Before : change.After).Clone();
                clone.UpdatedAt = now;              // 放回去也要刷新时间，不然同步会把它当成旧的
                _library.Projects[i] = clone;
                changed = true;
            }
            // If every project in the step is gone, nothing is saved and no events fire.
            if (changed) Save();
        }
        if (changed) { LocalEdited?.Invoke(); Changed?.Invoke(false); }
        // The label is returned even when no project could be restored.
        return step.Label;
    }

    // ---- 回收站 ----

    /// <summary>放进回收站（软删除）。</summary>
    public void MoveToTrash(IEnumerable<Guid> ids)
    {
        // One timestamp for the whole batch, so every trashed project gets the same DeletedAt and
        // ages out together.
        var now = DateTime.UtcNow;
        // One undo step for the whole batch, even though each project is updated separately.
        using (UndoGroup("放进最近删除"))
            foreach (var id in ids) Update(id, p => { p.DeletedAt = now; p.UpdatedAt = now; }, null);
    }

    /// <summary>从回收站还原。</summary>
    public void RestoreFromTrash(IEnumerable<Guid> ids)
    {
        using (UndoGroup("从最近删除恢复"))
            foreach (var id in ids) Update(id, p => { p.DeletedAt = null; p.Touch(); }, null);
    }

    /// <summary>从库里彻底删除。</summary>
    public void DeletePermanently(IReadOnlySet<Guid> ids)
    {
        // An empty set does nothing: no event and no save.
        if (ids.Count == 0) return;
        // Raised before removal and outside the lock. Permanent deletion records no undo; later
        // undo steps that refer to these projects skip them.
        LocalDeleted?.Invoke(ids);
        lock (SyncRoot)
        {
            _library.Projects.RemoveAll(p => ids.Contains(p.Id));
            Save();
        }
        Changed?.Invoke(false);
    }

    /// <summary>清空已超过 <see cref="TrashDays"/> 天的回收站。</summary>
    public void PurgeExpiredTrash(DateTime? now = null)
    {
        // The cutoff is now minus 30 days: with now at day 40 the limit is day 10, and only
        // projects deleted strictly before day 10 are purged.
        var limit = (now ?? DateTime.UtcNow).AddDays(-TrashDays);
        HashSet<Guid> expired;
        lock (SyncRoot)
            expired = _library.Projects.Where(p => p.DeletedAt is { } d && d < limit)
                .Select(p => p.Id).ToHashSet();
        // The expired set is collected under the lock; DeletePermanently takes the lock again for
        // the removal.
        DeletePermanently(expired);
    }

    // ---- 种类 CRUD ----

    // 改种类：整批内存里改完落盘一次
    public void UpdateTypes(Action<List<ProjectType>> body)
    {
        lock (SyncRoot)
        {
            // The body edits a cloned list that replaces the stored one whole, so a body that
            // throws leaves the stored types untouched.
            var list = _library.Types.Select(Clone).ToList();
            body(list);
            // 列表一空界面就没分类可用了：兜回默认种类
            _library.Types = list.Count == 0 ? ProjectType.Defaults() : list;
            // Stamped and saved on every call, even when the body changed nothing.
            _library.TypesUpdatedAt = DateTime.UtcNow;
            Save();
        }
        LocalEdited?.Invoke();
        Changed?.Invoke(false);
    }

    /// <summary>确保某方向的根存在且方向正确，返回根的 Id。</summary>
    public Guid EnsureRoot(string feature)
    {
        var id = ProjectType.RootId(feature);
        // Types reads a clone under its own lock, so the check and the later UpdateTypes run in
        // separate lock sections.
        var root = Types.FirstOrDefault(t => t.Id == id);
        // A missing root is added; an existing root with the wrong Feature has that field
        // corrected.
        if (root == null) UpdateTypes(list => list.Add(ProjectType.Root(feature)));
        else if (root.Feature != feature) UpdateTypes(list => list.First(t => t.Id == id).Feature = feature);
        return id;
    }

    /// <summary>在某方向根下新建文件夹（标题去首尾空白），返回新文件夹的 Id。</summary>
    public Guid AddFolder(string feature, string title)
    {
        EnsureRoot(feature);
        var folder = new ProjectType { Title = title.Trim(), Symbol = "folder", Feature = feature };
        UpdateTypes(list =>
        {
            // The colour cycles through the palette by list size: with 7 types and a palette of 5,
            // index 7 % 5 = 2 is used.
            folder.ColorHex = ProjectType.Palette[list.Count % ProjectType.Palette.Length];
            list.Add(folder);
        });
        return folder.Id;
    }

    /// <summary>把文件夹挪到目标文件夹的前面或后面（根不动）；只能在同方向的文件夹之间挪。</summary>
    public void MoveFolder(Guid id, Guid target, bool after = false)
    {
        // The checks run on a snapshot; UpdateTypes then looks up both entries again in its own
        // copy.
        var list = Types;
        if (id == target) return;
        var folder = list.FirstOrDefault(t => t.Id == id);
        if (folder == null || folder.IsRoot) return;
        var dest = list.FirstOrDefault(t => t.Id == target);
        if (dest == null || dest.IsRoot || folder.Direction != dest.Direction) return;
        UpdateTypes(l =>
        {
            var item = l.First(t => t.Id == id);
            l.Remove(item);
            // The index is computed after removal. With [R, A, B, C], moving A after C gives [R,
            // B, C] and index 2 + 1 = 3, so [R, B, C, A]; moving C before A gives [R, A, B] and
            // index 1, so [R, C, A, B].
            int index = l.FindIndex(t => t.Id == target) + (after ? 1 : 0);
            l.Insert(index, item);
        });
    }

    /// <summary>
    /// An unknown Id leaves the list as it is, but UpdateTypes still stamps the time, saves and
    /// raises events.
    /// </summary>
    public void UpdateType(Guid id, Action<ProjectType> body) =>
        UpdateTypes(list =>
        {
            var type = list.FirstOrDefault(t => t.Id == id);
            if (type != null) body(type);
        });

    /// <summary>删除文件夹：里面的项目回到所属方向的根，文件夹本身消失。根不能删。</summary>
    public void DeleteFolder(Guid id)
    {
        var folder = Types.FirstOrDefault(t => t.Id == id);
        if (folder == null || folder.IsRoot) return;
        var root = EnsureRoot(folder.Direction);
        // Moving projects out of the folder is left out of undo; type-list changes are never
        // recorded in History.
        using (WithoutUndo())
        {
            // AllProjects includes trashed projects, so they are rehomed too.
            foreach (var project in AllProjects.Where(p => p.TypeId == id))
                Update(project.Id, p =>
                {
                    // `??=` keeps a colour the project already has.
                    p.ColorHex ??= folder.ColorHex;         // 搬走前先把色落进项目里
                    p.TypeId = root;
                    p.Touch();
                }, null);
            // The folder is removed only after its projects point at the root.
            UpdateTypes(list => list.RemoveAll(t => t.Id == id));
        }
    }

    /// <summary>把项目放进某个种类（颜色属于项目，搬走前先落进去）；项目不存在、种类不存在、目标种类不属于项目方向或项目已经在此种类里时不改。</summary>
    /// <remarks>把项目移进目标方向种类下的某文件夹；跨方向拒绝。</remarks>
    public void MoveToFolder(Guid projectId, Guid typeId)
    {
        var types = Types;
        var dest = types.FirstOrDefault(t => t.Id == typeId);
        if (dest == null) return;
        var project = Get(projectId);
        if (project == null) return;
        // When the project's type is missing, the first type in the list stands in for it.
        var current = types.FirstOrDefault(t => t.Id == project.TypeId) ?? types[0];
        // A move into a type of a different direction, or into the current type, is rejected
        // without change.
        if (project.TypeId == typeId || project.Feature(current) != dest.Direction) return;
        Update(projectId, p => { p.ColorHex ??= current.ColorHex; p.TypeId = typeId; p.Touch(); }, null);
    }

    /// <summary>
    /// Takes no lock and returns the stored instance, not a clone; callers must already hold
    /// SyncRoot.
    /// </summary>
    internal Project? GetUnlocked(Guid id) =>
        _library.Projects.FirstOrDefault(p => p.Id == id);

    // 本地修改（编辑落盘、改名、改种类……）事后推送；云端刚拉下来的改动没有这个事件
    public event Action? LocalEdited;
    /// <summary>本地彻底删除（已经确认过）：云端也要删。</summary>
    public event Action<IReadOnlySet<Guid>>? LocalDeleted;

    /// <summary>把云端拉到的项目写进本地：有的替换，没有的加上，再删掉云端删除的。</summary>
    internal void ApplyRemote(IReadOnlyList<Project> upserts, IReadOnlySet<Guid> deletes)
    {
        lock (SyncRoot)
        {
            // Both lists empty means no save and no event.
            if (upserts.Count == 0 && deletes.Count == 0) return;
            foreach (var project in upserts)
            {
                var i = _library.Projects.FindIndex(p => p.Id == project.Id);
                // Existing Ids are replaced and new ones appended, both as clones.
                if (i >= 0) _library.Projects[i] = project.Clone(); else _library.Projects.Add(project.Clone());
            }
            // Deletes run after upserts, so an Id in both lists ends up removed.
            _library.Projects.RemoveAll(p => deletes.Contains(p.Id));
            Save();
        }
        // No LocalEdited is raised, so remote changes are not pushed back.
        Changed?.Invoke(true);
    }

    /// <summary>把云端种类写进本地；TypesUpdatedAt 是云端的时间，不要顺手刷新。</summary>
    internal void ApplyRemoteTypes(IReadOnlyList<ProjectType> types, DateTime updatedAt)
    {
        lock (SyncRoot)
        {
            _library.Types = types.Count == 0 ? ProjectType.Defaults()
                                              : types.Select(Clone).ToList();
            // The remote timestamp is kept, so the next sync does not see local types as newer.
            _library.TypesUpdatedAt = updatedAt;
            Save();
        }
        Changed?.Invoke(true);
    }

    /// <summary>切换账户：清空项目，种类回到默认，撤销历史一并清空。</summary>
    internal void ResetForAccountSwitch()
    {
        lock (SyncRoot)
        {
            _library.Projects.Clear();
            _library.UnreadableProjects.Clear();
            _library.Types = ProjectType.Defaults();
            _library.TypesUpdatedAt = null;
            Save();
            // History is cleared because its steps refer to the previous account's projects.
            History.Clear();
        }
        Changed?.Invoke(true);
    }

    private void Save()
    {
        // With a read-only store, changes stay in memory only.
        if (!_store.IsReadOnly) _store.Save(_library);
    }

    /// <summary>
    /// A JSON round trip gives a deep copy of the type.
    /// </summary>
    private static ProjectType Clone(ProjectType t) => ProjectType.FromJson(t.ToJson());

    /// <summary>内存里的文档（只在 <see cref="SyncRoot"/> 内访问）。</summary>
    private Library _library;

    /// <summary>
    /// Runs its end action on the first Dispose only; later calls do nothing.
    /// </summary>
    private sealed class Scope : IDisposable
    {
        private Action? _end;

        public Scope(Action end) => _end = end;

        public void Dispose()
        {
            _end?.Invoke();
            _end = null;
        }
    }
}

/// <summary>
/// Undo and redo stacks of steps, each step holding before/after project snapshots. It takes no
/// lock; ProjectRepository calls it while holding SyncRoot.
/// </summary>
public sealed class UndoHistory
{
    public const int Limit = 100;
    private readonly List<Step> _undo = new();
    private readonly List<Step> _redo = new();
    public event Action? Changed;

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public string? UndoLabel => _undo.Count > 0 ? _undo[^1].Label : null;
    public string? RedoLabel => _redo.Count > 0 ? _redo[^1].Label : null;

    internal void Record(Step step)
    {
        // An empty step is ignored and does not clear redo.
        if (step.Changes.Count == 0) return;
        _undo.Add(step);
        // Past 100 steps the oldest is dropped, so step 101 pushes out step 1.
        if (_undo.Count > Limit) _undo.RemoveAt(0);
        // A new edit makes the old redo steps invalid, so they are cleared.
        _redo.Clear();
        Changed?.Invoke();
    }

    internal Step? PopUndo()
    {
        if (_undo.Count == 0) return null;
        var step = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        // A popped undo step moves to the redo stack, so Redo can apply the same step again.
        _redo.Add(step);
        Changed?.Invoke();
        return step;
    }

    internal Step? PopRedo()
    {
        if (_redo.Count == 0) return null;
        var step = _redo[^1];
        _redo.RemoveAt(_redo.Count - 1);
        // A redone step goes back onto undo without the Limit check that Record applies.
        _undo.Add(step);
        Changed?.Invoke();
        return step;
    }

    public void Clear()
    {
        if (_undo.Count == 0 && _redo.Count == 0) return;
        _undo.Clear();
        _redo.Clear();
        Changed?.Invoke();
    }

    public sealed class Step
    {
        public required string Label { get; init; }
        public List<Change> Changes { get; } = new();

        internal void Add(Guid id, Project before, Project after)
        {
            var existing = Changes.FirstOrDefault(c => c.ProjectId == id);
            // A repeat edit to the same project updates only After, so undoing the step goes back
            // to the state before the first edit.
            if (existing != null) { existing.After = after; return; }
            Changes.Add(new Change { ProjectId = id, Before = before, After = after });
        }
    }

    public sealed class Change
    {
        public required Guid ProjectId { get; init; }
        public required Project Before { get; init; }
        /// <summary>
        /// Settable so that Step.Add can merge later edits into this change.
        /// </summary>
        public required Project After { get; set; }
    }
}
