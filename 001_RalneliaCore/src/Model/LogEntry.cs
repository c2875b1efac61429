/*
 * Maps one progress log record between a JsonObject and typed properties. FromJson accepts the
 * record only when id, date, text and progress all read, and stores the object in _raw. ToJson
 * starts from _raw and writes the four current values over it, so other keys come from _raw.
 */
using System.Text.Json.Nodes;
using Ralnelia.Core.Json;

namespace Ralnelia.Core.Model;

/// <summary>一条进展记录：当时的进度快照 + 文本备注，loggedJSON 的一项。</summary>
public sealed class LogEntry
{
    public Guid Id { get; set; } = JsonUtil.NewId();
    /// <summary>默认取当前的 UTC 时间。</summary>
    public DateTime Date { get; set; } = DateTime.UtcNow;
    public string Text { get; set; } = "";
    public double Progress { get; set; }

    /// <summary>
    /// Empty for entries built in code; only FromJson sets it.
    /// </summary>
    private JsonObject _raw = new();

    internal static LogEntry? FromJson(JsonNode? node)
    {
        if (node is not JsonObject o) return null;
        var id = JsonUtil.GetGuid(o, "id");
        var date = JsonUtil.GetDate(o, "date");
        var text = JsonUtil.GetString(o, "text");
        var progress = JsonUtil.GetDouble(o, "progress");
        // One unreadable field drops the whole entry, and the caller gets null.
        if (id is null || date is null || text is null || progress is null) return null;

        return new LogEntry { _raw = JsonUtil.CloneObject(o), Id = id.Value, Date = date.Value, Text = text, Progress = progress.Value };
    }

    internal JsonObject ToJson()
    {
        var o = JsonUtil.CloneObject(_raw);
        JsonUtil.SetGuid(o, "id", Id);
        JsonUtil.SetDate(o, "date", Date);
        o["text"] = Text;
        JsonUtil.SetNumber(o, "progress", Progress);
        return o;
    }
}
