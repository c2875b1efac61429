/*
 * Carries one stage's id and name between typed properties and a JsonObject. FromJson needs both
 * keys and keeps the decoded object in Raw. ToJson starts from Raw and writes the current Id and
 * Name over it, so other keys in Raw go back out.
 */
using System.Text.Json.Nodes;
using Ralnelia.Core.Json;

namespace Ralnelia.Core.Model;

/// <summary>一个阶段。未开始 / 进行中 / 已完成三档是写死的，不在这里。</summary>
public sealed class Stage
{
    public Guid Id { get; set; }
    public string Name { get; set; }

    /// <summary>解码时的原始 JSON。</summary>
    internal JsonObject Raw { get; private set; } = new();

    public Stage(Guid id, string name)
    {
        Id = id;
        Name = name;
    }

    internal static Stage? FromJson(JsonNode? node)
    {
        if (node is not JsonObject o) return null;
        // Without a readable id and name there is no stage, and the caller gets null.
        if (JsonUtil.GetGuid(o, "id") is not { } id || JsonUtil.GetString(o, "name") is not { } name) return null;
        return new Stage(id, name) { Raw = JsonUtil.CloneObject(o) };
    }

    internal JsonObject ToJson()
    {
        var o = JsonUtil.CloneObject(Raw);
        JsonUtil.SetGuid(o, "id", Id);
        o["name"] = Name;
        return o;
    }
}
