/*
 * Manages the signed-in account: it sends verification codes and the register, login, reset and
 * bind requests through Api, and turns each reply's token and user record into an AccountSession.
 * SignInAsync lets the attached SyncEngine veto a sign-in before it is stored, then syncs once it
 * is. SetSession is the one place that changes Session; it keeps Api.Token, the credential store
 * and the account.json profile in step and raises SessionChanged. The constructor restores the
 * session from the stored token and profile. Until Attach is called, sign-in, sign-out and
 * deletion skip all sync steps.
 */
using System.Net.Http;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Ralnelia.Core.Json;
using Ralnelia.Core.Storage;
using Ralnelia.Core.Sync;

namespace Ralnelia.Core.Account;

/// <summary>
/// ChannelName sends Sms as "sms" and every other value as "email".
/// </summary>
public enum CodeChannel { Sms, Email }
/// <summary>
/// The purpose is sent as its lowercased name, so Reset goes out as "reset".
/// </summary>
public enum CodePurpose { Register, Login, Reset, Bind }

/// 账户服务：验证码（注册、登录、改密）、资料、删除 / 注销。
/// 鉴权走通用的 PocketBase 密码登录，需要集合开启密码认证。
public sealed class AccountService
{
    /// <summary>
    /// ValidatePassword compares this against string.Length, which counts UTF-16 units, not runes.
    /// </summary>
    public const int MinPasswordLength = 8;

    /// <summary>
    /// The version is cut to three parts, for example 1.2.3. It falls back to "0.0.0" when there is
    /// no entry assembly or it has no version. The value is sent with feedback.
    /// </summary>
    public string AppVersion { get; set; } =
        Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";

    public ApiClient Api { get; }
    public AccountSession? Session { get; private set; }
    public bool IsSignedIn => Session is not null;
    /// <summary>
    /// A null Session or a null FounderNo makes the comparison false, so only a positive founder
    /// number counts.
    /// </summary>
    public bool IsFounder => Session?.FounderNo > 0;
    /// <summary>
    /// The last value is read from account-settings.json at construction, so it is known before
    /// RefreshFoundersAsync first succeeds.
    /// </summary>
    public bool FoundersOpen { get; private set; }

    /// 登录状态变化时触发（UI 跟随状态）。
    public event Action? SessionChanged;

    private readonly ICredentialStore _credentials;
    private readonly string _profilePath;
    private readonly string _settingsPath;
    /// <summary>
    /// This stays null until Attach is called, and every `_sync?.` call and sync step is skipped
    /// while it is.
    /// </summary>
    private SyncEngine? _sync;

    public AccountService(Uri server, string directory, ICredentialStore credentials,
        HttpMessageHandler? handler = null)
    {
        _credentials = credentials;
        _profilePath = Path.Combine(directory, "account.json");
        _settingsPath = Path.Combine(directory, "account-settings.json");
        Api = new ApiClient(server, null, handler);
        // A session is restored only when the credential store has a token and the profile file
        // holds a userId.
        Session = LoadSession();
        Api.Token = Session?.Token;
        FoundersOpen = LoadFoundersOpen();
    }

    public void Attach(SyncEngine sync)
    {
        _sync = sync;
        // Expiry reported by the sync engine takes the same path as a 401 or 404 from
        // RefreshAsync.
        sync.SessionExpired = OnSessionExpired;
    }

    /// <summary>
    /// A new SyncSession is built on every read, sharing this Api and therefore its current token.
    /// </summary>
    public SyncSession? SyncSession => Session is { } session
        ? new SyncSession(Api, session.UserId, session.Username) : null;

    /// 发验证码；返回重发倒计时秒数。
    public async Task<int> SendCodeAsync(CodeChannel channel, string target, CodePurpose purpose)
    {
        var response = await Api.RequestAsync("POST", "api/ralnelia/code",
            body: new JsonObject
            {
                ["channel"] = ChannelName(channel),
                ["target"] = target.Trim(),
                ["purpose"] = purpose.ToString().ToLowerInvariant()
            }).ConfigureAwait(false);
        // A reply without retryAfter gives a 60-second countdown.
        return JsonUtil.GetInt(response, "retryAfter") ?? 60;
    }

    public async Task<bool> RegisterAsync(CodeChannel channel, string target, string code,
        string password, string? username = null)
    {
        // This runs before any request, so a 7-character password throws ApiException(400) without
        // touching the network.
        CheckPassword(password);
        var body = new JsonObject
        {
            ["channel"] = ChannelName(channel), ["target"] = target.Trim(),
            ["code"] = code.Trim(), ["password"] = password
        };
        if (!string.IsNullOrWhiteSpace(username))
        {
            // The username is trimmed before it is checked and sent. A null or whitespace-only
            // username is left out of the body entirely.
            CheckUsername(username.Trim());
            body["username"] = username.Trim();
        }
        var result = await Api.RequestAsync("POST", "api/ralnelia/register", body: body).ConfigureAwait(false);
        // The register reply must have the same token and record shape that SignInAsync reads from
        // a password login.
        return await SignInAsync(result).ConfigureAwait(false);
    }

    public async Task<bool> LoginAsync(string identity, string password)
    {
        var result = await Api.RequestAsync("POST", "api/collections/users/auth-with-password",
            body: new JsonObject { ["identity"] = identity.Trim(), ["password"] = password })
            .ConfigureAwait(false);
        return await SignInAsync(result).ConfigureAwait(false);
    }

    public async Task<bool> LoginWithCodeAsync(CodeChannel channel, string target, string code)
    {
        var result = await Api.RequestAsync("POST", "api/ralnelia/login-code",
            body: new JsonObject
            {
                ["channel"] = ChannelName(channel),
                ["target"] = target.Trim(), ["code"] = code.Trim()
            }).ConfigureAwait(false);
        return await SignInAsync(result).ConfigureAwait(false);
    }

    public async Task<bool> ResetPasswordAsync(CodeChannel channel, string target, string code,
        string password)
    {
        CheckPassword(password);
        var result = await Api.RequestAsync("POST", "api/ralnelia/reset-password",
            body: new JsonObject
            {
                ["channel"] = ChannelName(channel),
                ["target"] = target.Trim(), ["code"] = code.Trim(), ["password"] = password
            }).ConfigureAwait(false);
        return await SignInAsync(result).ConfigureAwait(false);
    }

    public async Task BindAsync(CodeChannel channel, string target, string code)
    {
        // The refreshed fields are merged onto the session as it stands after the await; a logout
        // or another account's sign-in meanwhile is left as it is.
        var current = Session ?? throw new InvalidOperationException("没有登录");
        var result = await Api.RequestAsync("POST", "api/ralnelia/bind",
            body: new JsonObject
            {
                ["channel"] = ChannelName(channel),
                ["target"] = target.Trim(), ["code"] = code.Trim()
            }).ConfigureAwait(false);
        if (Session is not { } latest || latest.UserId != current.UserId) return;
        current = latest;
        if (JsonUtil.GetString(result, "token") is { } token) current = current with { Token = token };
        if (JsonUtil.GetObject(result, "record") is { } user) current = current.Update(user);
        SetSession(current);
    }

    /// <summary>
    /// The reply must carry a token and a record with an id, or an ApiException with status 0 is
    /// thrown. The session starts with an empty username and takes the record's fields through
    /// Update. If PrepareForLoginAsync returns false, nothing is stored and the caller gets false.
    /// Otherwise the session is set before SyncAsync, so the sync runs with the new token.
    /// </summary>
    private async Task<bool> SignInAsync(JsonObject result)
    {
        if (JsonUtil.GetString(result, "token") is not { } token ||
            JsonUtil.GetObject(result, "record") is not { } user ||
            JsonUtil.GetString(user, "id") is not { } id)
        {
            throw new ApiException(0, "登录失败，请重试");
        }
        var session = new AccountSession(token, id, "").Update(user);
        // 登录前先让同步引擎准备；被阻止就放弃这次登录。
        if (_sync is not null && !await _sync.PrepareForLoginAsync(session.UserId, session.Username).ConfigureAwait(false))
            return false;
        SetSession(session);
        if (_sync is not null) await _sync.SyncAsync().ConfigureAwait(false);
        return true;
    }

    /// 刷新登录态；刷新后个人资料最新。401/404 视为失效。
    public async Task RefreshAsync()
    {
        // Does nothing when signed out, so no refresh request is sent without a token.
        if (Session is null) return;
        try
        {
            var result = await Api.RequestAsync("POST", "api/collections/users/auth-refresh").ConfigureAwait(false);
            // Session is read again after the await, so a logout during the request drops the
            // refreshed token instead of bringing the session back.
            if (JsonUtil.GetString(result, "token") is { } token && Session is { } current)
            {
                var session = current with { Token = token };
                if (JsonUtil.GetObject(result, "record") is { } user) session = session.Update(user);
                SetSession(session);
            }
        }
        catch (ApiException ex) when (ex.Status is 401 or 404) { OnSessionExpired(); }
        catch (ApiException) { /* 其它错误：保持现有登录态，下次再刷新 */ }
    }

    /// 退出登录：清本地登录态。
    public void Logout()
    {
        // Logout and OnSessionExpired clear the same state and differ only in the expired flag
        // passed to SignedOut.
        SetSession(null);
        _sync?.SignedOut();
    }

    /// 登录失效：清本地登录态。
    private void OnSessionExpired()
    {
        SetSession(null);
        _sync?.SignedOut(expired: true);
    }

    public async Task DeleteAccountAsync()
    {
        if (Session is null) return;
        // The local session is cleared only after the server accepts the delete. A failed request
        // throws ApiException and leaves the user signed in.
        await Api.RequestAsync("DELETE", $"api/collections/users/records/{Session.UserId}")
            .ConfigureAwait(false);
        SetSession(null);
        _sync?.AccountDeleted();
    }

    /// 创始账户的剩余名额。
    public async Task RefreshFoundersAsync()
    {
        try
        {
            var result = await Api.RequestAsync("GET", "api/founders/remaining").ConfigureAwait(false);
            // A reply without an integer remaining leaves both FoundersOpen and the settings file
            // unchanged, as does any ApiException.
            if (JsonUtil.GetInt(result, "remaining") is not { } remaining) return;
            FoundersOpen = remaining > 0;
            // The settings file is rewritten to hold only this key.
            LibraryStore.WriteAtomic(_settingsPath, new JsonObject { ["foundersOpen"] = FoundersOpen }.ToJsonString());
        }
        catch (ApiException) { }
    }

    /// 提交反馈。
    public async Task SendFeedbackAsync(string text, string contact)
    {
        var body = new JsonObject
        {
            ["text"] = text, ["contact"] = contact,
            ["appVersion"] = AppVersion, ["platform"] = "Windows"
        };
        // The user id is added only when signed in, so feedback can also be sent anonymously.
        if (Session is { } session) body["user"] = session.UserId;
        await Api.RequestAsync("POST", "api/collections/feedback/records", body: body).ConfigureAwait(false);
    }

    public static string? ValidateUsername(string username)
    {
        // Runes are counted, so a character outside the Basic Multilingual Plane counts once. Two
        // Chinese characters give 2 and pass the minimum.
        var length = username.EnumerateRunes().Count();
        if (length < 2) return "用户名至少 2 个字";
        if (length > 32) return "用户名最多 32 个字";
        // A null result means the name is valid. Callers get the error text directly as the
        // message to show.
        return UsernamePattern.IsMatch(username) ? null : "用户名只能用中文、字母、数字、下划线、点和减号";
    }

    public static string? ValidatePassword(string password) =>
        password.Length >= MinPasswordLength ? null : "密码至少 8 位";

    private static void CheckUsername(string username)
    {
        // A local check failure becomes ApiException(400), so callers handle it like a server-side
        // rejection.
        if (ValidateUsername(username) is { } error) throw new ApiException(400, error);
    }

    private static void CheckPassword(string password)
    {
        if (ValidatePassword(password) is { } error) throw new ApiException(400, error);
    }

    /// <summary>
    /// Session and Api.Token change before anything is persisted and before SessionChanged, so
    /// handlers see the new state. The token goes only to the credential store; account.json keeps
    /// only the profile fields.
    /// </summary>
    private void SetSession(AccountSession? session)
    {
        Session = session;
        Api.Token = session?.Token;
        if (session is not null)
        {
            _credentials.Write(session.Token);
            var profile = new JsonObject
            {
                ["userId"] = session.UserId,
                ["username"] = session.Username
            };
            JsonUtil.SetString(profile, "phone", session.Phone);
            JsonUtil.SetString(profile, "email", session.Email);
            // founderNo is written only when present, and LoadSession reads a missing value as
            // null.
            if (session.FounderNo is { } number) profile["founderNo"] = number;
            LibraryStore.WriteAtomic(_profilePath, JsonUtil.Serialize(profile));
        }
        else
        {
            _credentials.Delete();
            // Removing the profile makes LoadSession return null on the next start, even if a
            // token were still stored.
            if (File.Exists(_profilePath)) File.Delete(_profilePath);
        }
        SessionChanged?.Invoke();
    }

    private AccountSession? LoadSession()
    {
        try
        {
            // Any exception, from the credential store or from reading or parsing the profile,
            // yields null, which means starting signed out.
            var token = _credentials.Read();
            var profile = File.Exists(_profilePath)
                ? JsonUtil.Parse(File.ReadAllText(_profilePath)) as JsonObject : null;
            if (token is null || profile is null || JsonUtil.GetString(profile, "userId") is not { } userId)
                return null;
            return new AccountSession(token, userId,
                JsonUtil.GetString(profile, "username") ?? "",
                JsonUtil.GetString(profile, "phone"),
                JsonUtil.GetString(profile, "email"),
                JsonUtil.GetInt(profile, "founderNo"));
        }
        catch (Exception) { return null; }
    }

    private bool LoadFoundersOpen()
    {
        try
        {
            // A missing, unparsable or non-object file, or a missing key, all give false.
            if (File.Exists(_settingsPath) && JsonUtil.Parse(File.ReadAllText(_settingsPath)) is JsonObject root)
                return JsonUtil.GetBool(root, "foundersOpen") ?? false;
        }
        catch (Exception) { }
        return false;
    }

    private static string ChannelName(CodeChannel channel) =>
        channel == CodeChannel.Sms ? "sms" : "email";

    /// <summary>
    /// The CJK blocks cover Chinese characters. The surrogate ranges let supplementary-plane
    /// characters through, since .NET regex sees them as two UTF-16 units.
    /// </summary>
    private static readonly Regex UsernamePattern = new(
        @"^[\p{IsCJKUnifiedIdeographs}\p{IsCJKUnifiedIdeographsExtensionA}\p{IsCJKCompatibilityIdeographs}A-Za-z0-9_.\-\uD840-\uDBFF\uDC00-\uDFFF]+$");
}

/// 测试和无凭据保险箱时用的内存实现。
public sealed class MemoryCredentialStore : ICredentialStore
{
    /// <summary>
    /// The token lives only in memory, so it is lost when the process ends.
    /// </summary>
    public string? Token { get; private set; }
    public string? Read() => Token;
    public void Write(string token) => Token = token;
    public void Delete() => Token = null;
}
