using System.Text.Json.Nodes;
using Ralnelia.Core.Model;
using Ralnelia.Core.Json;

namespace Ralnelia.Core.Storage;

public sealed class Library
{
    public List<Project> Projects { get; set; } = [];
    public List<ProjectType> Types { get; set; } = ProjectType.Defaults();

    /// <summary>
    /// Entries that could not be read into projects, carried through untouched —
    /// rewriting a file must not quietly drop data the app did not understand.
    /// </summary>
    public List<JsonNode?> UnreadableProjects { get; set; } = [];

    /// <summary>
    /// When the stock list was last updated — absent on a library written before this existed.
    /// </summary>
    public DateTime? TypesUpdatedAt { get; set; }

    /// <summary>
    /// A missing or unreadable project collection is an error — otherwise
    /// a damaged file would be silently rewritten as an empty library.
    /// </summary>
    public static Library FromJson(JsonNode? node)
    {
        if (node is not JsonObject obj || JsonUtil.GetArray(obj, "projects") is not { } projects)
            throw new FormatException("数据文件格式不对：没有 projects");

        var library = new Library();
        foreach (var item in projects)
        {
            // Unreadable entries are kept as deep clones, so they outlive this parse and carry
            // over unchanged on the next save.
            var project = Project.FromJson(item);
            if (project is not null) library.Projects.Add(project);
            else if (item is not null) library.UnreadableProjects.Add(item.DeepClone());
        }

        var types = ProjectType.ListFromJson(obj["types"]);
        // An empty or missing types list falls back to the defaults rather than leaving none.
        library.Types = types.Count == 0 ? ProjectType.Defaults() : types;
        library.TypesUpdatedAt = JsonUtil.GetDate(obj, "typesUpdatedAt");
        return library;
    }

    public JsonObject ToJson()
    {
        var projects = new JsonArray();
        foreach (var project in Projects) projects.Add(project.ToJson());
        // Unreadable entries are written after the readable ones, so their position in the array
        // may shift on save.
        foreach (var raw in UnreadableProjects) projects.Add(raw?.DeepClone());

        var root = new JsonObject
        {
            ["version"] = 2,
            ["projects"] = projects,
            ["types"] = ProjectType.ListToJson(Types),
        };
        JsonUtil.SetDate(root, "typesUpdatedAt", TypesUpdatedAt);
        return root;
    }
}
