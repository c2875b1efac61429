using System.Text.Json;
using System.Text.Json.Nodes;
using Ralnelia.Core.Json;
using Ralnelia.Core.Model;

namespace Ralnelia.Core.Storage;

/// <summary>One desktop-folder box: a window showing the contents of a plain folder.</summary>
public sealed class DeskBox
{
    /// <summary>Size and opacity floors applied on load.</summary>
    public const double MinWidth = 200, MinHeight = 120, MinOpacity = 0.4;

    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>The folder the box shows, null when none is set.</summary>
    public string? Folder { get; set; }

    /// <summary>Optional identifier stored alongside the folder.</summary>
    public string? FolderId { get; set; }

    /// <summary>Location inside <see cref="Folder"/>. Empty is the folder root.</summary>
    public string Sub { get; set; } = "";

    /// <summary>Collapsed to a narrow strip.</summary>
    public bool Collapsed { get; set; }

    /// <summary>Linked project, when set; ProjectSub is the sub-directory underneath it.</summary>
    public Guid? ProjectId { get; set; }

    public string ProjectSub { get; set; } = "";

    /// <summary>Icons with names; off gives a compact name list. Per box.</summary>
    public bool Icons { get; set; } = true;

    public double Opacity { get; set; } = 0.85;

    /// <summary>Screen position; NaN means no position stored yet.</summary>
    public double Left { get; set; } = double.NaN;

    public double Top { get; set; } = double.NaN;

    public double Width { get; set; } = 380;

    public double Height { get; set; } = 280;

    /// <summary>Locked against moving and resizing.</summary>
    public bool Locked { get; set; }

    /// <summary>The folder with the sub-location underneath, null when no folder is set.</summary>
    public string? CurrentFolder => Folder is null ? null : Sub.Length == 0 ? Folder : Path.Combine(Folder, Sub);

    public bool HasPosition => !double.IsNaN(Left) && !double.IsNaN(Top);

    public JsonObject ToJson()
    {
        var o = new JsonObject
        {
            ["id"] = Id.ToString(),
            ["sub"] = Sub, ["icons"] = Icons, ["collapsed"] = Collapsed, ["locked"] = Locked,
            ["opacity"] = Opacity, ["width"] = Width, ["height"] = Height,
        };
        if (Folder is not null) o["folder"] = Folder;
        if (FolderId is not null) o["folderId"] = FolderId;
        // ProjectSub is written only with a linked project, so it is dropped when ProjectId is
        // null.
        if (ProjectId is { } id)
        {
            o["projectId"] = id.ToString();
            o["projectSub"] = ProjectSub;
        }
        // Position is omitted unless both coordinates are set, keeping NaN out of the JSON.
        if (HasPosition)
        {
            o["left"] = Left;
            o["top"] = Top;
        }
        return o;
    }

    public static DeskBox? FromJson(JsonNode? node)
    {
        if (node is not JsonObject o) return null;
        // Every field falls back to its default when absent or of the wrong kind, so a partial or
        // hand-edited entry still loads into a usable box.
        return new DeskBox
        {
            Id = Guid.TryParse(JsonUtil.GetString(o, "id"), out var id) ? id : Guid.NewGuid(),
            Folder = JsonUtil.GetString(o, "folder") is { Length: > 0 } path ? path : null,
            FolderId = JsonUtil.GetString(o, "folderId"),
            Sub = JsonUtil.GetString(o, "sub") ?? "",
            ProjectId = Guid.TryParse(JsonUtil.GetString(o, "projectId"), out var pid) ? pid : null,
            ProjectSub = JsonUtil.GetString(o, "projectSub") ?? "",
            Icons = Flag(o, "icons", true),
            Collapsed = Flag(o, "collapsed", false),
            Locked = Flag(o, "locked", false),
            Opacity = Math.Clamp(Number(o, "opacity", 0.85), MinOpacity, 1),
            Left = Number(o, "left", double.NaN),
            Top = Number(o, "top", double.NaN),
            Width = Math.Max(Number(o, "width", 380), MinWidth),
            Height = Math.Max(Number(o, "height", 280), MinHeight),
        };
    }

    private static double Number(JsonObject o, string key, double fallback) =>
        o[key] is JsonValue v && v.TryGetValue<double>(out var n) && double.IsFinite(n) ? n : fallback;

    private static bool Flag(JsonObject o, string key, bool fallback) =>
        o[key] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : fallback;
}
