// Stand-in for the real server (which this project doesn't have), written from the client's calls: the stub's data —
// users, tokens, records — kept in memory, or in a JSON file when one is given; sign-in codes in memory, printed to the console.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Ralnelia.Stubs;

public sealed class Store
{
    /// <summary>Every read and write of the store holds this lock.</summary>
    public readonly object Lock = new();
    private readonly string? _file;
    private readonly JsonObject _root;
    private readonly Dictionary<string, string> _codes = new();

    public Store(string? file)
    {
        _file = file;
        _root = file is not null && File.Exists(file) ? (JsonObject)JsonNode.Parse(File.ReadAllText(file))! : new JsonObject();
        _root["tokens"] ??= new JsonObject();
        foreach (var name in new[] { "users", "projects", "libraries", "feedback" }) _root[name] ??= new JsonArray();
    }

    /// <summary>token → user id.</summary>
    public JsonObject Tokens => (JsonObject)_root["tokens"]!;
    public JsonArray Records(string collection) => (JsonArray)_root[collection]!;
    public IEnumerable<JsonObject> Users => Records("users").OfType<JsonObject>();

    public void Save()
    {
        if (_file is null) return;
        File.WriteAllText(_file + ".tmp", _root.ToJsonString());
        File.Move(_file + ".tmp", _file, overwrite: true);
    }

    /// <summary>A new six-digit code for this channel, target and purpose, printed to the console.</summary>
    public void Issue(string channel, string target, string purpose)
    {
        var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
        _codes[$"{channel}|{target}|{purpose}"] = code;
        Console.WriteLine($"验证码 {code}  ({purpose}, {channel} {target})");
    }

    /// <summary>The code last issued and not yet used, as printed.</summary>
    public string? CodeFor(string channel, string target, string purpose) =>
        _codes.GetValueOrDefault($"{channel}|{target}|{purpose}");

    /// <summary>True when the code matches; a matching code is used up.</summary>
    public bool TakeCode(string channel, string target, string purpose, string code) =>
        CodeFor(channel, target, purpose) == code && _codes.Remove($"{channel}|{target}|{purpose}");

    public static string NewId() =>
        string.Concat(Enumerable.Range(0, 15).Select(_ => "abcdefghijklmnopqrstuvwxyz0123456789"[RandomNumberGenerator.GetInt32(36)]));

    public static string NewToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));

    /// <summary>Fixed-width UTC text, so ordinal order is time order.</summary>
    public static string Now() => DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    public static string Hash(string password) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(password)));
}
