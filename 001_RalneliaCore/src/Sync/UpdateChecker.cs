/*
 * Checks a JSON release feed for a newer Windows version and decides whether to show a prompt and
 * whether to block pushing. CheckAsync sends a GET request, and Parse turns the response into an
 * AppRelease. IsNewer compares dotted version numbers to set Available, SyncBlocked and State. The
 * auto-check flag, the skipped version and the time of the last check live in
 * update-settings.json. That file is read again on every access and rewritten on each change.
 * DueForCheck uses the stored time to limit automatic checks to one every 24 hours.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Ralnelia.Core.Json;
using Ralnelia.Core.Storage;

namespace Ralnelia.Core.Sync;

/// <summary>latest-windows.json 的结构。</summary>
public sealed record AppRelease(string Version, string Url, System.Collections.Generic.IReadOnlyList<string> Notes, string? MinimumVersion);

/// <summary>
/// Windows 更新检查：读公开静态文件，不改记录、不推送、不安装。
/// 当前版本低于 minimumVersion 时封锁推送。
/// </summary>
public sealed class UpdateChecker
{
    public static readonly Uri DefaultFeed =
        new("https://downloads.example/latest-windows.json");

    private readonly Uri _feed;
    private readonly HttpClient _http;
    private readonly string _settingsPath;
    public string CurrentVersion { get; }

    public UpdateState State { get; private set; } = UpdateState.Idle;
    public AppRelease? Available { get; private set; }

    /// <summary>为真时禁止推送。</summary>
    public bool SyncBlocked { get; private set; }

    public UpdateChecker(string currentVersion, string directory, Uri? feed = null, HttpMessageHandler? handler = null)
    {
        CurrentVersion = currentVersion;
        _feed = feed ?? DefaultFeed;
        // A handler passed in is not disposed along with this client, so the caller still owns it.
        _http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        // A timeout surfaces as TaskCanceledException, which CheckAsync catches and reports as
        // Failed.
        _http.Timeout = TimeSpan.FromSeconds(15);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("Ralnelia-Windows/" + currentVersion);
        _settingsPath = Path.Combine(directory, "update-settings.json");
    }

    /// <summary>
    /// If the key is missing or unreadable, automatic checking is on.
    /// </summary>
    public bool AutoCheck { get => JsonUtil.GetBool(Settings(), "autoCheck") ?? true; set => SaveSetting("autoCheck", value); }
    public string? SkippedVersion { get => JsonUtil.GetString(Settings(), "skipped"); set => SaveSetting("skipped", value); }
    public DateTime? LastCheck => JsonUtil.GetDate(Settings(), "lastCheck");

    public bool DueForCheck(DateTime now)
    {
        if (!AutoCheck) return false;
        // With no recorded check it is due. The test is strictly greater, so a check 25 hours ago
        // is due and one exactly 24 hours ago is not.
        return LastCheck is not { } r || now - r > TimeSpan.FromHours(24);
    }

    /// <summary>
    /// 返回是否该弹窗。userInitiated 时不管跳过的版本——点了“检查更新”就问。
    /// </summary>
    public async Task<bool> CheckAsync(bool userInitiated, CancellationToken cancel = default)
    {
        // A second call made while one is still running returns false without sending a request.
        if (State == UpdateState.Checking) return false;
        State = UpdateState.Checking;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, _feed);
            // No-cache asks caches along the way to revalidate, so a newly published feed is seen
            // at once.
            request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
            using var response = await _http.SendAsync(request, cancel).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            var release = Parse(await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false))
                          ?? throw new FormatException("latest-windows.json 格式不对");

            // The time is stored only after the feed parses, so a failed check doesn't start a new
            // 24-hour wait.
            SaveSetting("lastCheck", JsonUtil.FormatDate(DateTime.UtcNow));
            var minimum = release.MinimumVersion;
            // The block is worked out again on each successful check. For example, minimum 1.3
            // with current 1.2.5 blocks pushing, and a failed check keeps the previous value.
            SyncBlocked = minimum is not null && IsNewer(minimum, CurrentVersion);

            if (IsNewer(release.Version, CurrentVersion))
            {
                Available = release;
                State = UpdateState.Available;
                // A skipped version is still shown when the user asked for the check or when
                // pushing is blocked.
                return userInitiated || SyncBlocked || SkippedVersion != release.Version;
            }

            Available = null;
            State = UpdateState.UpToDate;
            return false;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or FormatException or JsonException)
        {
            State = UpdateState.Failed;
            return false;
        }
    }

    /// <summary>格式不对返回 null——检查更新失败不能崩掉程序，feed 坏了大家继续用当前版本。</summary>
    public static AppRelease? Parse(string text)
    {
        JsonNode? node;
        try { node = JsonUtil.Parse(text); }
        catch (JsonException) { return null; }
        if (node is not JsonObject o) return null;

        var version = JsonUtil.GetString(o, "version");
        var url = JsonUtil.GetString(o, "url");
        // A release needs a non-empty version and an absolute https URL, so an http link or a
        // relative path rejects the whole feed.
        if (version is not { Length: > 0 } || url is null || !Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            return null;

        // If "notes" is missing you get an empty list, and entries that aren't strings are
        // dropped.
        var notes = JsonUtil.GetArray(o, "notes")?.OfType<JsonValue>()
            .Where(v => v.GetValueKind() == JsonValueKind.String).Select(v => v.GetValue<string>()).ToList()
            ?? new System.Collections.Generic.List<string>();

        return new AppRelease(version, url, notes, JsonUtil.GetString(o, "minimumVersion"));
    }

    /// <summary>按点分段逐位比较数字，1.4.10 > 1.4.9，位数不限。</summary>
    public static bool IsNewer(string a, string b)
    {
        // Segments that aren't numbers count as 0, so "1.4-beta" becomes [1, 0].
        static int[] Parts(string s) => s.Split('.').Select(p => int.TryParse(p, out var n) ? n : 0).ToArray();
        var pa = Parts(a);
        var pb = Parts(b);
        // The shorter version is padded with zeros, so 1.4 and 1.4.0 compare as equal.
        for (var i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            var x = i < pa.Length ? pa[i] : 0;
            var y = i < pb.Length ? pb[i] : 0;
            // The first segment that differs decides. For 1.4.10 against 1.4.9, the third segment
            // gives 10 > 9, so the result is true.
            if (x != y) return x > y;
        }
        // Equal versions are not newer, so the current release never counts as an update.
        return false;
    }

    private JsonObject Settings()
    {
        try
        {
            // A corrupt or unreadable file acts as empty, so the getters fall back to their
            // defaults.
            return File.Exists(_settingsPath) && JsonUtil.Parse(File.ReadAllText(_settingsPath)) is JsonObject o
                ? o : new JsonObject();
        }
        catch (Exception) { return new JsonObject(); }
    }

    private void SaveSetting(string key, JsonNode? value)   // null 移除——清除跳过版本用
    {
        // The whole file is read, changed and written back, so the other keys are kept.
        var o = Settings();
        if (value is null) o.Remove(key); else o[key] = value;
        // A file that can't be written (IO error or access denied) is skipped; other failures propagate.
        try { LibraryStore.WriteAtomic(_settingsPath, JsonUtil.Serialize(o)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* 存不下就下次再查，不影响主流程 */ }
    }

    /// <summary>
    /// Setting SkippedVersion to null removes the "skipped" key, which clears the skip.
    /// </summary>
    private void SaveSetting(string key, string? value) => SaveSetting(key, value is null ? null : JsonValue.Create(value));
    private void SaveSetting(string key, bool value) => SaveSetting(key, JsonValue.Create(value));
}
