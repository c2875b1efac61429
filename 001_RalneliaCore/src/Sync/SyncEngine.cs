using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Ralnelia.Core.Model;
using Ralnelia.Core.Storage;
using Ralnelia.Core.Json;

namespace Ralnelia.Core.Sync;

/// <summary>Keeps the local projects and types in step with the server.</summary>
public sealed class SyncEngine : IDisposable
{
    private const int PageSize = 200;

    private readonly ProjectRepository _repo;
    private readonly Func<SyncSession?> _session;
    private readonly SyncStateFiles _files;
    private readonly object _stateLock = new();
    private SyncState _state;
    private Dictionary<string, Project> _snapshots;
    private int _running;
    private volatile bool _runAgain;
    private CancellationTokenSource? _debounce;
    private CancellationTokenSource? _loop;

    public SyncStatus Status { get; private set; } = SyncStatus.Off;

    /// <summary>How many remote projects were skipped because they use a newer schema.</summary>
    public int UnreadableCount { get; private set; }

    /// <summary>Fires with <see cref="Status"/>; delivered on whichever thread sync ran on.</summary>
    public event Action? StatusChanged;

    /// <summary>
    /// Returns true while syncing must be held off, for instance until the app is updated.
    /// </summary>
    public Func<bool> IsSyncBlocked { get; set; } = () => false;

    /// <summary>
    /// Fires when the server rejects the session.
    /// </summary>
    public Action? SessionExpired { get; set; }

    /// <summary>
    /// Pocketbase keeps one data set per account,
    /// so signing into a different account can only merge or replace. Given the two account
    /// names, and replies <see cref="AccountConflictChoice.Cancel"/> if the choice
    /// could not be made (closed, timed out), in which case the login is abandoned.
    /// </summary>
    public Func<string, string, Task<AccountConflictChoice>>? ResolveAccountConflict { get; set; }

    public SyncEngine(ProjectRepository repo, Func<SyncSession?> session)
    {
        _repo = repo;
        _session = session;
        _files = new SyncStateFiles(repo.Directory);
        _state = _files.LoadState();
        _snapshots = _files.LoadSnapshots();

        _repo.LocalDeleted += RecordLocalDeletes;
    }

    public SyncState StateSnapshot
    {
        get
        {
            lock (_stateLock) return SyncState.FromJson(_state.ToJson());
        }
    }

    /// <summary>
    /// Everything this profile has that the server does not agree
    /// with: projects changed since they were last synced, deletions not yet pushed, and the
    /// shared types. Zero means the server already has it all.
    /// </summary>
    public int PendingCount
    {
        get
        {
            if (_session() is null) return 0;
            var projects = _repo.AllProjects;
            var types = _repo.TypesUpdatedAt;
            lock (_stateLock)
            {
                // A project counts when it has no recorded base or its UpdatedAt differs from it.
                var n = projects.Count(p =>
                    !_state.Bases.TryGetValue(JsonUtil.FormatGuid(p.Id), out var base_) ||
                    !Same(p.UpdatedAt, base_));
                n += _state.PendingDeletes.Count;
                // Local types count as one pending item when they differ from the recorded types
                // base.
                if (types is { } t && !(_state.TypesBase is { } base_t && Same(t, base_t))) n++;
                return n;
            }
        }
    }

    /// <summary>
    /// What the status row should say. Freshness is a property of data and connection, not
    /// of whichever sync happens to have run last, so it is derived rather than stored.
    /// </summary>
    public SyncSummary Summary
    {
        get
        {
            // Signed out, a failure message is still shown so an expired login stays visible.
            if (_session() is null)
                return Status.Kind == SyncStatusKind.Failed
                    ? new(Status.Message ?? "", SummaryTone.Problem, CanRetry: false)
                    : new("已保存到本机", SummaryTone.Normal, CanRetry: false);
            var pending = PendingCount;
            return Status.Kind switch
            {
                SyncStatusKind.Syncing => new SyncSummary("正在同步…", SummaryTone.Working, false),
                SyncStatusKind.Failed => new SyncSummary("同步失败，点此重试", SummaryTone.Problem, true),
                SyncStatusKind.Blocked => new SyncSummary("需要更新才能同步", SummaryTone.Problem, false),
                SyncStatusKind.Synced when UnreadableCount > 0 => new SyncSummary($"有 {UnreadableCount} 个项目要更新 App 才能同步", SummaryTone.Problem, false),
                SyncStatusKind.Synced when pending > 0 => new SyncSummary($"有 {pending} 项等待同步", SummaryTone.Working, false),
                SyncStatusKind.Synced => new SyncSummary($"已同步到云端 · {Status.At!.Value.ToLocalTime():HH:mm}", SummaryTone.Normal, false),
                _ when pending > 0 => new SyncSummary($"已保存到本机 · {pending} 项等待同步", SummaryTone.Working, false),
                _ => new SyncSummary("已保存到本机", SummaryTone.Normal, false),
            };
        }
    }

    /// <summary>The specific reason the last sync failed, for display in Settings.</summary>
    public string? FailureMessage => Status.Kind == SyncStatusKind.Failed ? Status.Message : null;

    public void Start()
    {
        // Start is idempotent; a second call does nothing once the loop exists.
        if (_loop is not null) return;
        _loop = new CancellationTokenSource();
        var token = _loop.Token;
        _repo.LocalEdited += OnLocalEdited;
        // sync once right away, then on the interval. Runs regardless of the window.
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                await SyncAsync().ConfigureAwait(false);
                try { await Task.Delay(TimeSpan.FromSeconds(60), token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }, token);
    }

    private void OnLocalEdited() => ScheduleSoon(2);

    /// <summary>Called when the window comes to the foreground.</summary>
    public void WindowActivated() => ScheduleSoon(0.5);

    public void ScheduleSoon(double delaySeconds = 2)
    {
        if (_loop is null || _session() is null) return;
        var cts = new CancellationTokenSource();
        // Each call cancels the previous pending delay, so a burst of edits yields one sync after
        // the last one.
        Interlocked.Exchange(ref _debounce, cts)?.Cancel();
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(TimeSpan.FromSeconds(delaySeconds), cts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            await SyncAsync().ConfigureAwait(false);
        });
    }

    public void Dispose()
    {
        _loop?.Cancel();
        _debounce?.Cancel();
        _repo.LocalEdited -= OnLocalEdited;
        _repo.LocalDeleted -= RecordLocalDeletes;
    }

    #region Accounts

    /// <summary>
    /// Runs after sign-in, before the first sync, to decide what this data set
    /// belongs to. Returns false when the user cancels, in which case
    /// the caller must not keep the store logged in.
    /// </summary>
    public async Task<bool> PrepareForLoginAsync(string userId, string username)
    {
        string? current;
        string? currentName;
        lock (_stateLock)
        {
            current = _state.UserId;
            currentName = _state.Username;
        }

        // The same account keeps its state; only a first login starts fresh.
        if (current == null || current == userId)
        {
            // first login, or the same account coming back
            if (current == null) ResetState(userId, username);
            return true;
        }

        if (_repo.Projects.Count == 0)
        {
            // nothing to keep, so there is nothing to merge
            ResetState(userId, username);
            return true;
        }

        var choice = ResolveAccountConflict is null
            ? // nobody to ask (CLI, tests): the choice the user was given to start with
              AccountConflictChoice.Merge
            : await ResolveAccountConflict(currentName ?? "另一个账号", username).ConfigureAwait(false);

        switch (choice)
        {
            case AccountConflictChoice.Replace:
                // A backup is taken before local data is cleared for the other account.
                _repo.Store.Backup();
                _repo.ResetForAccountSwitch();
                ResetState(userId, username);
                return true;

            case AccountConflictChoice.Merge:
                // Keep the data, drop the bookkeeping. Everything is dirty against an
                // empty baseline, so the first sync uploads all of it and gets the
                // server's copy of whatever also exists over there.
                ResetState(userId, username);
                return true;

            default:
                return false;
        }
    }

    /// <summary>
    /// Stops any scheduled sync and shows the signed-out state, or the expired-login
    /// message when the session ran out.
    /// </summary>
    public void SignedOut(bool expired = false)
    {
        _debounce?.Cancel();
        SetStatus(expired ? new SyncStatus(SyncStatusKind.Failed, null, "登录已过期，请重新登录") : SyncStatus.Off);
    }

    /// <summary>
    /// The account is gone: none of what the server knows about it matters.
    /// </summary>
    public void AccountDeleted()
    {
        _debounce?.Cancel();
        lock (_stateLock)
        {
            _state = new SyncState();
            _snapshots = new Dictionary<string, Project>();
        }
        SaveState();
        SetStatus(SyncStatus.Off);
    }

    #endregion

    #region Sync

    /// <summary>
    /// One sync. Safe to call at any time; overlapping calls collapse into one (and
    /// a second pass at the end catches anything that arrived in the meantime).
    /// </summary>
    public async Task SyncAsync(CancellationToken cancel = default)
    {
        var session = _session();
        if (session is null)
        {
            if (Status.Kind != SyncStatusKind.Failed) SetStatus(SyncStatus.Off);
            return;
        }
        if (IsSyncBlocked())
        {
            SetStatus(new SyncStatus(SyncStatusKind.Blocked, null, null));
            return;
        }

        // Only one sync runs at a time; _runAgain is set before the test, so a caller that finds one
        // running returns without waiting and its request is seen by the loop or the check below.
        _runAgain = true;
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0) return;
        try
        {
            do
            {
                // Cleared before each pass, so requests arriving during the pass trigger exactly
                // one more.
                _runAgain = false;
                // The session is re-read each pass so a login change mid-loop is picked up; the
                // captured one is the fallback.
                await RunOnceAsync(_session() ?? session, cancel).ConfigureAwait(false);
            } while (_runAgain && _session() is not null);
        }
        finally
        {
            Interlocked.Exchange(ref _running, 0);
        }
        // A request that came after the last loop test, before the release, runs now.
        if (_runAgain && _session() is not null) await SyncAsync(cancel).ConfigureAwait(false);
    }

    private async Task RunOnceAsync(SyncSession session, CancellationToken cancel)
    {
        SetStatus(new SyncStatus(SyncStatusKind.Syncing, null, null));

        // Sync state is per-account; adopting a session for a different account
        // would otherwise inherit the previous account's record ids and deletes.
        lock (_stateLock)
        {
            // A session for a different account wipes bases, record ids and pending deletes before
            // any request uses them.
            if (_state.UserId != session.UserId)
            {
                _state = new SyncState { UserId = session.UserId, Username = session.Username };
                _snapshots = new Dictionary<string, Project>();
            }
        }

        try
        {
            // Pull runs before push so a remote edit is merged into local data before the local
            // copy is uploaded.
            await PullProjectsAsync(session.Api, cancel).ConfigureAwait(false);
            await SyncTypesAsync(session, cancel).ConfigureAwait(false);
            await PushProjectsAsync(session, cancel).ConfigureAwait(false);

            SaveState();
            SetStatus(new SyncStatus(SyncStatusKind.Synced, DateTime.UtcNow, null));
        }
        catch (ApiException http) when (http.Status == 401)
        {
            // State is saved even on failure, so record ids and bases learned before the error are
            // kept.
            SaveState();
            SetStatus(new(SyncStatusKind.Failed, null, "登录已过期，请重新登录"));
            SessionExpired?.Invoke();
        }
        catch (Exception ex)
        {
            SaveState();
            SetStatus(new(SyncStatusKind.Failed, null, ex.Message)); // keep it, let WindowActivated retry
        }
    }

    #endregion

    #region Pull

    private async Task PullProjectsAsync(ApiClient api, CancellationToken cancel)
    {
        string? since;
        lock (_stateLock) since = _state.LastPulled;

        var records = new List<JsonObject>();
        for (var page = 1; ; page++)
        {
            var query = new Dictionary<string, string>
            {
                ["perPage"] = PageSize.ToString(CultureInfo.InvariantCulture),
                ["page"] = page.ToString(CultureInfo.InvariantCulture),
                ["sort"] = "updated,id",
                ["skipTotal"] = "1",
            };
            // The filter uses >= rather than >, so records sharing the last seen timestamp come
            // back again; re-reading them is harmless because matching bases are skipped.
            if (since != null) query["filter"] = $"updated >= '{since}'";

            var response = await api.RequestAsync("GET", "api/collections/projects/records", query, null, cancel)
                .ConfigureAwait(false);
            var items = JsonUtil.GetArray(response, "items")?.OfType<JsonObject>().ToList() ?? [];
            records.AddRange(items);
            // A short page is the last one; a page of exactly PageSize costs one extra, empty
            // request.
            if (items.Count < PageSize) break;
        }

        lock (_repo.SyncRoot)
        lock (_stateLock)
        {
            var downloaded = new List<Project>();
            var deleted = new HashSet<Guid>();
            var unreadable = 0;
            // Timestamps are compared as ordinal strings, which orders correctly only while they
            // share one fixed format.
            string? newHighWater = _state.LastPulled;

            foreach (var record in records)
            {
                var uidText = JsonUtil.GetString(record, "uid");
                if (uidText == null || JsonUtil.ParseGuid(uidText) is not { } id) continue;
                if (JsonUtil.GetString(record, "id") is not { } recordId) continue;

                _state.RecordIds[uidText] = recordId;

                if (JsonUtil.GetString(record, "updated") is { } updated &&
                    string.CompareOrdinal(updated, newHighWater ?? "") > 0)
                    newHighWater = updated;

                // The project as the server has it. Bases are recorded as the whole
                // server version, so inside this call they must be measured against the
                // version as of now rather than the one the user saw - one file can be
                // behind by two versions.
                var remote = downloaded.LastOrDefault(p => p.Id == id)?.Clone()
                          ?? _repo.GetUnlocked(id)?.Clone(); // reference only; read, never modify
                // A deletion seen earlier in this same page set outranks any local copy, so the
                // later record is judged against nothing.
                if (deleted.Contains(id)) remote = null;      // this tombstone came last
                double? base_ = _state.Bases.TryGetValue(uidText, out var recordedBase) ? recordedBase : null;

                var pendingDelete = _state.PendingDeletes.Contains(uidText);
                // hasMine is true when a local copy exists and either was never synced or has
                // moved away from the recorded server version; an unsynced local copy counts as an
                // edit.
                var hasMine = remote != null && (base_ is null || !Same(remote.UpdatedAt, base_.Value));

                if (JsonUtil.GetBool(record, "deleted") == true)
                {
                    // a deletion loses to an edit: as with files, never lose data
                    if (!hasMine)
                    {
                        // Only a project that exists locally is queued for local removal; a
                        // tombstone for something never downloaded just clears bookkeeping.
                        if (remote != null) deleted.Add(id);
                        // A version downloaded earlier in this call is dropped so the tombstone
                        // that follows it in updated order wins.
                        downloaded.RemoveAll(p => p.Id == id);
                        _state.Bases.Remove(uidText);
                        _snapshots.Remove(uidText);
                        _state.PendingDeletes.Remove(uidText);
                    }
                    continue;
                }

                var project = Project.FromJson(record["data"]);
                // Schema versions above 2 are not readable by this build; a null parse is treated
                // the same way.
                if (project is null || project.SchemaVersion > 2)
                {
                    // A project from a newer build that cannot be read here.
                    // Counted rather than silently skipped, because until the next upload
                    // comes down this device is not seeing the account's true data.
                    unreadable++;
                    continue;
                }

                var version = UnixSeconds(project.UpdatedAt);
                // Same is a 0.01 second tolerance, so a version within that of the recorded base
                // counts as already applied.
                if (base_ is { } b && Same(version, b))
                {
                    continue; // we already have it
                }

                if (pendingDelete)
                {
                    // edited the moment we deleted it: the edit wins, and the queued
                    // delete is dropped (it will never match again - the version moved on)
                    _state.PendingDeletes.Remove(uidText);
                    Upsert(downloaded, project);
                    _state.Bases[uidText] = version;
                    _snapshots[uidText] = project.Clone();
                }
                else if (remote is not null && hasMine)
                {
                    // changed locally on a previous run but not yet confirmed: the
                    // original baseline is the common ancestor, so merge, never overwrite
                    _snapshots.TryGetValue(uidText, out var ancestor);
                    // The merged result is based on the server copy, but the base and snapshot
                    // record the server version, so the next push sees the new UpdatedAt and
                    // uploads the merge.
                    ProjectMerge.CarryOver(ancestor, project);
                    var merged = ProjectMerge.Merge(ancestor, remote, project);
                    // Stamping now makes the merged copy differ from the recorded base, which is
                    // what marks it for upload in the push step.
                    merged.UpdatedAt = DateTime.UtcNow;
                    Upsert(downloaded, merged);
                    _state.Bases[uidText] = version;
                    _snapshots[uidText] = project.Clone();
                }
                else
                {
                    ProjectMerge.CarryOver(remote, project);
                    Upsert(downloaded, project);
                    _state.Bases[uidText] = version;
                    _snapshots[uidText] = project.Clone();
                }
            }

            UnreadableCount = unreadable;
            // The high-water mark only advances when every record was readable, so skipped records
            // are fetched again on the next pull.
            if (unreadable == 0) _state.LastPulled = newHighWater;
            // Applied while still holding the repository lock, so local edits cannot slip in
            // between merging and writing.
            _repo.ApplyRemote(downloaded, deleted);
        }
    }

    private static void Upsert(List<Project> list, Project project)
    {
        list.RemoveAll(p => p.Id == project.Id);
        list.Add(project);
    }

    #endregion

    #region Push

    private async Task PushProjectsAsync(SyncSession session, CancellationToken cancel)
    {
        foreach (var project in _repo.AllProjects)
        {
            var uid = JsonUtil.FormatGuid(project.Id);
            var time = UnixSeconds(project.UpdatedAt);

            lock (_stateLock)
                if (_state.Bases.TryGetValue(uid, out var done) && Same(time, done))
                    continue;

            var body = new JsonObject
            {
                ["owner"] = session.UserId,
                ["uid"] = uid,
                ["name"] = project.Name,
                ["data"] = project.ToJson(),
                ["clientUpdated"] = PbDate.Format(project.UpdatedAt),
                ["deleted"] = false,
            };

            var recordId = await UpsertAsync(session.Api, uid, body, cancel).ConfigureAwait(false);
            lock (_stateLock)
            {
                _state.RecordIds[uid] = recordId;
                _state.Bases[uid] = time;
                // The snapshot stores the live project object, not a clone, unlike the pull path.
                _snapshots[uid] = project;
            }
        }

        List<string> pending;
        lock (_stateLock) pending = _state.PendingDeletes.ToList();

        var failed = new List<string>();
        foreach (var uid in pending)
        {
            string? recordId;
            lock (_stateLock) _state.RecordIds.TryGetValue(uid, out recordId);

            if (recordId != null)
            {
                var body = new JsonObject
                {
                    ["deleted"] = true,
                    ["data"] = null,
                    ["clientUpdated"] = PbDate.Format(DateTime.UtcNow),
                };
                try
                {
                    await session.Api.RequestAsync("PATCH", $"api/collections/projects/records/{recordId}", null, body, cancel)
                        .ConfigureAwait(false);
                }
                catch (ApiException gone) when (gone.Status == 404)
                {
                    // the server no longer has it either - another device beat us to it
                }
                catch (ApiException http) when (http.Status != 401)
                {
                    // Only non-401 errors are collected here; a 401 propagates and ends the whole
                    // sync.
                    failed.Add(uid); // keep trying; one bad record should not stall the rest
                    continue;
                }
            }

            // A successful delete, a 404, or a project never known to the server all clear its
            // bookkeeping.
            lock (_stateLock)
            {
                _state.Bases.Remove(uid);
                _snapshots.Remove(uid);
            }
        }

        lock (_stateLock)
        {
            // Deletes queued while this pass was running are kept alongside the failed ones, so
            // none are lost.
            var settled = _state.PendingDeletes.Where(u => !pending.Contains(u));
            _state.PendingDeletes = failed.Concat(settled).Distinct().ToList();
        }
    }

    /// <summary>
    /// Updates the known record, or creates it; a 400 on create means the uid already
    /// exists on the server, so that record is updated instead.
    /// </summary>
    private async Task<string> UpsertAsync(ApiClient api, string uid, JsonObject body, CancellationToken cancel)
    {
        string? recordId;
        lock (_stateLock) _state.RecordIds.TryGetValue(uid, out recordId);

        if (recordId != null)
        {
            try
            {
                await api.RequestAsync("PATCH", $"api/collections/projects/records/{recordId}", null, body, cancel)
                    .ConfigureAwait(false);
                return recordId;
            }
            catch (ApiException gone) when (gone.Status == 404)
            {
                // A 404 on update means the stored record id is stale; it is forgotten and the
                // record is created anew.
                lock (_stateLock) _state.RecordIds.Remove(uid);
            }
        }

        try
        {
            var created = await api
                .RequestAsync("POST", "api/collections/projects/records", null, body, cancel)
                .ConfigureAwait(false);
            // An empty id is returned if the response lacks one.
            return JsonUtil.GetString(created, "id") ?? "";
        }
        catch (ApiException http) when (http.Status == 400)
        {
            // uid is unique: it exists here but this device had never seen it
            var search = await api.RequestAsync(
                "GET", "api/collections/projects/records",
                new Dictionary<string, string> { ["filter"] = $"uid = '{uid}'", ["perPage"] = "1", ["skipTotal"] = "1" },
                null, cancel).ConfigureAwait(false);
            var first = JsonUtil.GetArray(search, "items")?.OfType<JsonObject>().FirstOrDefault();
            var existing = first is null ? null : JsonUtil.GetString(first, "id");
            // If no record with this uid exists, the 400 had another cause and is rethrown.
            if (existing == null) throw;
            await api.RequestAsync("PATCH", $"api/collections/projects/records/{existing}", null, body, cancel)
                .ConfigureAwait(false);
            return existing;
        }
    }

    #endregion

    #region Types

    private async Task SyncTypesAsync(SyncSession session, CancellationToken cancel)
    {
        var api = session.Api;
        var list = await api.RequestAsync(
            "GET", "api/collections/libraries/records",
            new Dictionary<string, string> { ["perPage"] = "1", ["skipTotal"] = "1" }, null, cancel).ConfigureAwait(false);
        var library = JsonUtil.GetArray(list, "items")?.OfType<JsonObject>().FirstOrDefault();
        var base_ = _repo.TypesUpdatedAt;
        double? baseTime = base_ is { } b ? UnixSeconds(b) : null;

        double? recordedBase;
        bool mine;
        lock (_stateLock)
        {
            if (library != null && JsonUtil.GetString(library, "id") is { } libId) _state.LibraryRecordId = libId;
            // With local types, they are mine when they differ from the recorded base; with none,
            // only when the server has no library either.
            mine = baseTime is { } t
                ? _state.TypesBase is not { } base_v || !Same(t, base_v)
                : library is null;
            recordedBase = baseTime;
        }

        if (library != null &&
            PbDate.Parse(JsonUtil.GetString(library, "clientUpdated")) is { } theirTime &&
            library["types"] is JsonArray theirs)
        {
            var theirUnix = UnixSeconds(theirTime);
            bool changed;
            lock (_stateLock) changed = _state.TypesBase is not { } v || !Same(theirUnix, v);
            // When both sides changed, the server copy is taken only if it is newer than the local
            // timestamp.
            if (changed && (!mine || theirUnix > recordedBase)) // if both changed, the newer one wins
            {
                _repo.ApplyRemoteTypes(ProjectType.ListFromJson(theirs), theirTime);
                lock (_stateLock) _state.TypesBase = theirUnix;
                return;
            }
        }

        if (!mine) return;

        // Types with no local timestamp are stamped with the current time before uploading.
        var updatedAt = base_ ?? DateTime.UtcNow;
        var record = new JsonObject
        {
            ["owner"] = session.UserId,
            ["types"] = ProjectType.ListToJson(_repo.Types),
            ["clientUpdated"] = PbDate.Format(updatedAt),
        };
        string? existing;
        lock (_stateLock) existing = _state.LibraryRecordId;
        if (existing != null)
        {
            await api.RequestAsync("PATCH", $"api/collections/libraries/records/{existing}", null, record, cancel)
                .ConfigureAwait(false);
        }
        else
        {
            var created = await api.RequestAsync("POST", "api/collections/libraries/records", null, record, cancel)
                .ConfigureAwait(false);
            lock (_stateLock) _state.LibraryRecordId = JsonUtil.GetString(created, "id");
        }

        // The base is recorded only after the upload succeeded, so a failed upload is retried next
        // sync.
        lock (_stateLock) _state.TypesBase = UnixSeconds(updatedAt);
    }

    #endregion

    #region Local deletions

    private void RecordLocalDeletes(IReadOnlySet<Guid> ids)
    {
        lock (_stateLock)
        {
            // no account, nowhere for a tombstone to go
            if (_state.UserId == null) return;
            foreach (var id in ids)
            {
                var uid = JsonUtil.FormatGuid(id);
                // Only projects the server has a record for need a tombstone; others just vanish
                // locally.
                if (_state.RecordIds.ContainsKey(uid) && !_state.PendingDeletes.Contains(uid))
                    _state.PendingDeletes.Add(uid);
            }
        }
        SaveState();
        ScheduleSoon();
    }

    /// <summary>Drops queued deletions for the given projects.</summary>
    public void CancelPendingDeletes(IEnumerable<Guid> ids)
    {
        var uids = ids.Select(JsonUtil.FormatGuid).ToHashSet();
        lock (_stateLock)
        {
            if (!_state.PendingDeletes.Any(uids.Contains)) return;
            _state.PendingDeletes.RemoveAll(uids.Contains);
        }
        SaveState();
    }

    #endregion

    #region State file

    /// <summary>
    /// Tolerance of 0.01 seconds absorbs rounding when times pass through the server's date format;
    /// e.g. 100.004 and 100.0 count as the same.
    /// </summary>
    internal static bool Same(double a, double b) => Math.Abs(a - b) < 0.01;
    internal static bool Same(DateTime date, double b) => Same(UnixSeconds(date), b);

    internal static double UnixSeconds(DateTime date)
        => (date.ToUniversalTime() - DateTime.UnixEpoch).TotalSeconds;

    private void ResetState(string? userId, string? username)
    {
        lock (_stateLock)
        {
            _state = new SyncState { UserId = userId, Username = username };
            _snapshots = new Dictionary<string, Project>();
        }
        SaveState();
    }

    private void SaveState()
    {
        // This runs from the sync path as well as explicit state changes, so a disk
        // problem must not abort a successful upload/download round.
        // State write fails silently; the next save (after any subsequent sync)
        // picks up any lost bookkeeping.
        SyncState state;
        Dictionary<string, Project> snapshots;
        lock (_stateLock)
        {
            // Copied under the lock so the disk write runs without holding it.
            state = SyncState.FromJson(_state.ToJson()); // snapshot the copy
            snapshots = new Dictionary<string, Project>(_snapshots);
        }
        try { _files.Save(state, snapshots); }
        catch (IOException) { }
    }

    private void SetStatus(SyncStatus status)
    {
        Status = status;
        StatusChanged?.Invoke();
    }

    #endregion
}
