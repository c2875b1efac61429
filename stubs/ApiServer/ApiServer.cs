// Stand-in for the account and sync server (which this project doesn't have), written from the client's calls
// (AccountService, SyncEngine): the sign-in endpoints, founders/remaining and the records API, over the Store.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Ralnelia.Stubs;

public static class ApiServer
{
    /// <summary>Settings: --urls, --data (a JSON file to keep the data in), --seats (founder seats, 100).</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.Services.AddSingleton(new Store(builder.Configuration["data"]));
        var app = builder.Build();
        var store = app.Services.GetRequiredService<Store>();
        var seats = app.Configuration.GetValue("seats", 100);
        string[] owned = ["projects", "libraries"];

        JsonObject? Caller(HttpContext ctx)
        {
            var token = ctx.Request.Headers.Authorization.ToString();
            if (token.StartsWith("Bearer ")) token = token[7..];
            return store.Tokens[token] is { } id ? store.Users.FirstOrDefault(u => Str(u, "id") == id.ToString()) : null;
        }
        JsonObject? FindBy(string channel, string target) =>
            store.Users.FirstOrDefault(u => target != "" && Str(u, Field(channel)) == target);
        IResult SignedIn(JsonObject user)
        {
            var token = Store.NewToken();
            store.Tokens[token] = Str(user, "id");
            store.Save();
            return Json(new JsonObject { ["token"] = token, ["record"] = Public(user) });
        }

        // ---- sign-in ----

        app.MapPost("api/ralnelia/code", async (HttpContext ctx) =>
        {
            var b = await Body(ctx);
            var (channel, target, purpose) = (Str(b, "channel"), Str(b, "target"), Str(b, "purpose"));
            lock (store.Lock)
            {
                if (channel is not ("sms" or "email") || target == "" || purpose is not ("register" or "login" or "reset" or "bind"))
                    return Fail(400, "请求不完整");
                if (purpose == "bind" && Caller(ctx) is null) return Fail(401, "请先登录");
                var user = FindBy(channel, target);
                if (purpose is "register" or "bind" && user is not null) return Fail(400, Taken(channel));
                if (purpose is "login" or "reset" && user is null) return Fail(400, Unknown(channel));
                store.Issue(channel, target, purpose);
                return Json(new JsonObject { ["retryAfter"] = 60 });
            }
        });

        app.MapPost("api/ralnelia/register", async (HttpContext ctx) =>
        {
            var b = await Body(ctx);
            var (channel, target, username) = (Str(b, "channel"), Str(b, "target"), Str(b, "username"));
            lock (store.Lock)
            {
                if (FindBy(channel, target) is not null) return Fail(400, Taken(channel));
                if (Str(b, "password").Length < 8) return Fail(400, "密码至少 8 位");
                if (username != "" && store.Users.Any(u => Str(u, "username") == username)) return Fail(400, "这个用户名已被占用");
                if (!store.TakeCode(channel, target, "register", Str(b, "code"))) return Fail(400, "验证码不对或已过期");
                while (username == "" || store.Users.Any(u => Str(u, "username") == username))
                    username = "user" + Store.NewId()[..6];
                var now = Store.Now();
                var user = new JsonObject
                {
                    ["id"] = Store.NewId(), ["username"] = username, ["email"] = "", ["phone"] = "",
                    ["password"] = Store.Hash(Str(b, "password")), ["created"] = now, ["updated"] = now,
                };
                user[Field(channel)] = target;
                // The lowest free founder number, while seats remain.
                var founder = Enumerable.Range(1, Math.Max(seats, 0)).FirstOrDefault(n => !store.Users.Any(u => FounderNo(u) == n));
                if (founder > 0) user["founderNo"] = founder;
                store.Records("users").Add(user);
                return SignedIn(user);
            }
        });

        app.MapPost("api/collections/users/auth-with-password", async (HttpContext ctx) =>
        {
            var b = await Body(ctx);
            var identity = Str(b, "identity");
            lock (store.Lock)
            {
                var user = store.Users.FirstOrDefault(u => identity != "" &&
                    (Str(u, "username") == identity || Str(u, "email") == identity || Str(u, "phone") == identity));
                if (user is null || Str(user, "password") != Store.Hash(Str(b, "password"))) return Fail(400, "账号或密码不对");
                return SignedIn(user);
            }
        });

        app.MapPost("api/ralnelia/login-code", async (HttpContext ctx) =>
        {
            var b = await Body(ctx);
            var (channel, target) = (Str(b, "channel"), Str(b, "target"));
            lock (store.Lock)
            {
                if (FindBy(channel, target) is not { } user) return Fail(400, Unknown(channel));
                if (!store.TakeCode(channel, target, "login", Str(b, "code"))) return Fail(400, "验证码不对或已过期");
                return SignedIn(user);
            }
        });

        app.MapPost("api/ralnelia/reset-password", async (HttpContext ctx) =>
        {
            var b = await Body(ctx);
            var (channel, target) = (Str(b, "channel"), Str(b, "target"));
            lock (store.Lock)
            {
                if (FindBy(channel, target) is not { } user) return Fail(400, Unknown(channel));
                if (Str(b, "password").Length < 8) return Fail(400, "密码至少 8 位");
                if (!store.TakeCode(channel, target, "reset", Str(b, "code"))) return Fail(400, "验证码不对或已过期");
                user["password"] = Store.Hash(Str(b, "password"));
                user["updated"] = Store.Now();
                return SignedIn(user);
            }
        });

        app.MapPost("api/ralnelia/bind", async (HttpContext ctx) =>
        {
            var b = await Body(ctx);
            var (channel, target) = (Str(b, "channel"), Str(b, "target"));
            lock (store.Lock)
            {
                if (Caller(ctx) is not { } user) return Fail(401, "请先登录");
                if (channel is not ("sms" or "email") || FindBy(channel, target) is not null) return Fail(400, Taken(channel));
                if (!store.TakeCode(channel, target, "bind", Str(b, "code"))) return Fail(400, "验证码不对或已过期");
                user[Field(channel)] = target;
                user["updated"] = Store.Now();
                store.Save();
                return Json(new JsonObject { ["record"] = Public(user) });
            }
        });

        app.MapPost("api/collections/users/auth-refresh", (HttpContext ctx) =>
        {
            lock (store.Lock) return Caller(ctx) is { } user ? SignedIn(user) : Fail(401, "登录已过期");
        });

        // Only one's own account; its tokens and records go with it.
        app.MapDelete("api/collections/users/records/{id}", (HttpContext ctx, string id) =>
        {
            lock (store.Lock)
            {
                if (Caller(ctx) is not { } user) return Fail(401, "请先登录");
                if (Str(user, "id") != id) return Fail(403, "只能注销自己的账户");
                store.Records("users").Remove(user);
                foreach (var (token, _) in store.Tokens.Where(t => t.Value?.ToString() == id).ToList()) store.Tokens.Remove(token);
                foreach (var name in owned)
                    foreach (var record in store.Records(name).OfType<JsonObject>().Where(r => Str(r, "owner") == id).ToList())
                        store.Records(name).Remove(record);
                store.Save();
                return Results.NoContent();
            }
        });

        app.MapGet("api/founders/remaining", () =>
        {
            lock (store.Lock)
                return Json(new JsonObject { ["remaining"] = Math.Max(0, seats - store.Users.Count(u => FounderNo(u) > 0)) });
        });

        // ---- records: projects and libraries per owner, feedback from anyone ----

        app.MapGet("api/collections/{name}/records", (HttpContext ctx, string name) =>
        {
            lock (store.Lock)
            {
                if (!owned.Contains(name)) return Fail(404, "没有这个集合");
                if (Caller(ctx) is not { } user) return Fail(401, "请先登录");
                var q = ctx.Request.Query;
                var items = store.Records(name).OfType<JsonObject>().Where(r => Str(r, "owner") == Str(user, "id"));
                if (q["filter"].ToString() is { Length: > 0 } filter)
                {
                    var m = FilterForm.Match(filter);
                    if (!m.Success) return Fail(400, "筛选条件读不懂");
                    var (field, op, value) = (m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value);
                    items = items.Where(r => string.CompareOrdinal(Str(r, field), value) is var c && op switch
                    {
                        "=" => c == 0, "!=" => c != 0, ">" => c > 0, ">=" => c >= 0, "<" => c < 0, _ => c <= 0,
                    });
                }
                // OrderBy is stable, so sorting by the last key first gives the whole order.
                foreach (var key in q["sort"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries).Reverse())
                    items = key.StartsWith('-')
                        ? items.OrderByDescending(r => Str(r, key[1..]), StringComparer.Ordinal)
                        : items.OrderBy(r => Str(r, key), StringComparer.Ordinal);
                var perPage = Math.Clamp(int.TryParse(q["perPage"], out var n) ? n : 30, 1, 200);
                var page = Math.Max(1, int.TryParse(q["page"], out var p) ? p : 1);
                var list = items.Skip((page - 1) * perPage).Take(perPage).Select(r => r.DeepClone()).ToArray();
                return Json(new JsonObject
                {
                    ["page"] = page, ["perPage"] = perPage, ["totalItems"] = -1, ["totalPages"] = -1, ["items"] = new JsonArray(list),
                });
            }
        });

        app.MapPost("api/collections/{name}/records", async (HttpContext ctx, string name) =>
        {
            var b = await Body(ctx);
            lock (store.Lock)
            {
                if (name != "feedback")
                {
                    if (!owned.Contains(name)) return Fail(404, "没有这个集合");
                    if (Caller(ctx) is not { } user) return Fail(401, "请先登录");
                    b["owner"] = Str(user, "id");
                    var mine = store.Records(name).OfType<JsonObject>().Where(r => Str(r, "owner") == Str(user, "id"));
                    // uid is unique per owner; an owner has one libraries record.
                    if (name == "projects" ? Str(b, "uid") == "" || mine.Any(r => Str(r, "uid") == Str(b, "uid")) : mine.Any())
                        return Fail(400, "这条记录已经存在");
                }
                var now = Store.Now();
                b["id"] = Store.NewId();
                b["created"] = now;
                b["updated"] = now;
                store.Records(name).Add(b);
                store.Save();
                return Json(b.DeepClone());
            }
        });

        app.MapPatch("api/collections/{name}/records/{id}", async (HttpContext ctx, string name, string id) =>
        {
            var b = await Body(ctx);
            lock (store.Lock)
            {
                if (!owned.Contains(name)) return Fail(404, "没有这个集合");
                if (Caller(ctx) is not { } user) return Fail(401, "请先登录");
                if (store.Records(name).OfType<JsonObject>().FirstOrDefault(r => Str(r, "id") == id && Str(r, "owner") == Str(user, "id"))
                    is not { } record) return Fail(404, "记录不存在");
                foreach (var (key, value) in b.ToList())
                    if (key is not ("id" or "owner" or "created" or "updated")) record[key] = value?.DeepClone();
                record["updated"] = Store.Now();
                store.Save();
                return Json(record.DeepClone());
            }
        });

        return app;
    }

    private static readonly Regex FilterForm = new(@"^\s*(\w+)\s*(>=|<=|!=|=|>|<)\s*'([^']*)'\s*$");

    private static string Field(string channel) => channel == "sms" ? "phone" : "email";
    private static string Taken(string channel) => channel == "sms" ? "这个手机号已注册" : "这个邮箱已注册";
    private static string Unknown(string channel) => channel == "sms" ? "这个手机号还没有注册" : "这个邮箱还没有注册";

    /// <summary>A string field as text; a missing or non-string field gives "".</summary>
    private static string Str(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    private static int FounderNo(JsonObject user) =>
        user["founderNo"] is JsonValue v && v.TryGetValue<int>(out var n) ? n : 0;

    /// <summary>The user as the client sees it: without the password.</summary>
    private static JsonObject Public(JsonObject user)
    {
        var copy = (JsonObject)user.DeepClone();
        copy.Remove("password");
        return copy;
    }

    private static async Task<JsonObject> Body(HttpContext ctx)
    {
        try { return await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject ?? new JsonObject(); }
        catch (JsonException) { return new JsonObject(); }
    }

    private static IResult Json(JsonNode node, int status = 200) =>
        Results.Text(node.ToJsonString(), "application/json", Encoding.UTF8, status);

    private static IResult Fail(int status, string message) =>
        Json(new JsonObject { ["status"] = status, ["message"] = message, ["data"] = new JsonObject() }, status);
}
