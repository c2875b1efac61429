/*
 * Holds two small records stored in project JSON: a link and a user-added column. Each FromJson
 * returns null when required keys are missing and fills defaults otherwise, and each ToJson writes
 * only the record's own fields. Normalize vets typed text before it becomes a Url, and Key and
 * IdFromKey convert between a column id and its "custom:" key.
 */
using System.Text.Json.Nodes;
using Ralnelia.Core.Json;

namespace Ralnelia.Core.Model;

/// <summary>项目挂着的一个链接（linkJSON）。</summary>
public sealed record ProjectLink(Guid Id, string Url, string Title)
{
    /// <summary>把用户在框里写的东西记成一条链接。空白、带空格的、没有真实主机的都不收。</summary>
    public static string? Normalize(string text)
    {
        var value = text.Trim();
        // Text with inner whitespace can't be one URL.
        if (value.Length == 0 || value.Any(char.IsWhiteSpace)) return null;
        // Bare input like "example.com" gets https added before parsing; any text with a scheme is
        // left as is. A "://" after the first '/', '?' or '#' belongs to the path or query.
        var scheme = value.IndexOf("://", StringComparison.Ordinal);
        if (scheme < 0 || value.IndexOfAny(['/', '?', '#']) < scheme) value = "https://" + value;
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)) return null;

        return uri.Scheme is not ("http" or "https") ? null
             : !uri.Host.Contains('.') && uri.Host != "localhost" ? null
             : value;
    }

    /// <summary>链接的主机名；解析不出来就用原始的 Url。</summary>
    public string Host =>
        Uri.TryCreate(Url, UriKind.Absolute, out var uri) && uri.Host.Length > 0 ? uri.Host : Url;

    public string DisplayTitle =>
        string.IsNullOrWhiteSpace(Title) ? Host : Title.Trim();

    internal static ProjectLink? FromJson(JsonNode? node)
    {
        if (node is not JsonObject o || JsonUtil.GetString(o, "url") is not { } url) return null;
        // A missing id gets a new one; a missing title becomes "", which DisplayTitle replaces
        // with Host.
        return new ProjectLink(JsonUtil.GetGuid(o, "id") ?? JsonUtil.NewId(), url, JsonUtil.GetString(o, "title") ?? "");
    }

    internal JsonObject ToJson() => new()
    {
        ["id"] = JsonUtil.FormatGuid(Id),
        ["url"] = Url,
        ["title"] = Title,
    };
}

/// <summary>你自己加的列（customColumnJSON）。只存着名字，内容都在项目的 fieldValuesJSON 里。</summary>
public sealed record CustomColumn(Guid Id, string Name, string Kind)
{
    public const string Prefix = "custom:";

    public string Key => Prefix + JsonUtil.FormatGuid(Id);
    /// <summary>
    /// Inverse of Key; gives null when the prefix is absent.
    /// </summary>
    public static Guid? IdFromKey(string key) =>
        key.StartsWith(Prefix, StringComparison.Ordinal) ? JsonUtil.ParseGuid(key[Prefix.Length..]) : null;

    public static readonly string[] Kinds = ["text", "number", "date", "check"];

    internal static CustomColumn? FromJson(JsonNode? node)
    {
        if (node is not JsonObject o || JsonUtil.GetGuid(o, "id") is not { } id || JsonUtil.GetString(o, "name") is not { } name) return null;
        var kind = JsonUtil.GetString(o, "type");
        // A missing or unknown type falls back to "text"; the match is case-sensitive.
        return new CustomColumn(id, name, kind is not null && Kinds.Contains(kind) ? kind : "text");
    }

    internal JsonObject ToJson() => new()
    {
        ["id"] = JsonUtil.FormatGuid(Id),
        ["name"] = Name,
        ["type"] = Kind,
    };
}
