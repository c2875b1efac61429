/*
 * Check-in records and check-in settings are read from and written back to JSON objects. Each
 * keeps a clone of the object it was read from, so keys this code does not know survive a save
 * while the known keys are overwritten from the properties.
 */
using System.Text.Json.Nodes;
using Ralnelia.Core.Json;

namespace Ralnelia.Core.Model;

/// <summary>一次签到抬头（project_checkins 一天一行）。</summary>
public sealed class CheckIn
{
    public string Day { get; set; } = "";
    /// <summary>null 表示未记录——分钟是可选的。</summary>
    public int? Minutes { get; set; }
    public string Note { get; set; } = "";
    public bool Auto { get; set; }

    /// <summary>
    /// Empty for new instances, so ToJson then writes only the known keys.
    /// </summary>
    private JsonObject _raw = new();

    internal static CheckIn? FromJson(JsonNode? node)
    {
        if (node is not JsonObject o) return null;
        // A non-object, or an entry without a day string, yields null rather than a partial
        // record.
        if (JsonUtil.GetString(o, "day") is not { } day) return null;

        return new CheckIn
        {
            _raw = JsonUtil.CloneObject(o),
            Day = day,
            Minutes = JsonUtil.GetInt(o, "minutes"),
            Note = JsonUtil.GetString(o, "note") ?? "",
            Auto = JsonUtil.GetBool(o, "auto") ?? false,
        };
    }

    internal JsonObject ToJson()
    {
        var o = JsonUtil.CloneObject(_raw);
        o["day"] = Day;
        // A null Minutes removes the key instead of writing null, so a value carried in the raw
        // copy does not linger.
        if (Minutes is { } m) o["minutes"] = m;
        else o.Remove("minutes");          // 用户把分钟清掉了
        o["note"] = Note;
        o["auto"] = Auto;
        return o;
    }
}

/// <summary>签到入口的设置（checkInJSON）。</summary>
public sealed class CheckInSettings
{
    public bool Enabled { get; set; } = true;
    /// <summary>"daily" | "total"。</summary>
    public string Goal { get; set; } = "daily";
    public int TotalDays { get; set; } = 21;
    public bool Joined { get; set; }
    public bool FromItems { get; set; } = true;

    private JsonObject _raw = new();

    internal static CheckInSettings FromJson(JsonNode? node)
    {
        // Never returns null: missing or non-object JSON gives the defaults, and any goal other
        // than daily or total is reset to daily.
        if (node is not JsonObject o) return new CheckInSettings();
        var goal = JsonUtil.GetString(o, "goal");

        return new CheckInSettings
        {
            _raw = JsonUtil.CloneObject(o),
            Enabled = JsonUtil.GetBool(o, "enabled") ?? true,
            Goal = goal is "daily" or "total" ? goal : "daily",
            TotalDays = JsonUtil.GetInt(o, "totalDays") ?? 21,
            Joined = JsonUtil.GetBool(o, "joined") ?? false,
            FromItems = JsonUtil.GetBool(o, "fromItems") ?? true,
        };
    }

    internal JsonObject ToJson()
    {
        // All five known keys are always written, whatever the raw object held.
        var o = JsonUtil.CloneObject(_raw);
        o["enabled"] = Enabled;
        o["goal"] = Goal;
        o["totalDays"] = TotalDays;
        o["joined"] = Joined;
        o["fromItems"] = FromItems;
        return o;
    }
}
