using Ralnelia.Core.Model;

namespace Ralnelia.Core.Storage;

public static class NewProject
{
    /// <summary>
    /// Creates a minimal project in the target feature with the preset
    /// vocabularies and feature defaults. <paramref name="folder"/> picks a
    /// non-root type of that feature; any other folder falls back to that
    /// feature's root.
    /// </summary>
    public static Guid Create(
        ProjectRepository repo, string feature, string name,
        Guid? folder = null, DateTime? deadlineLocal = null,
        int? goalDays = null)
    {
        // The folder is used only when it names a non-root type of this same feature; otherwise
        // the feature's root is ensured and used.
        var typeId = folder is { } f &&
            repo.Types.FirstOrDefault(t => t.Id == f) is { IsRoot: false, Direction: var d } &&
            d == feature
            ? f
            : repo.EnsureRoot(feature);

        var p = new Project(name.Trim(), typeId);
        switch (feature)
        {
            case "schedule":
                p.Vocabulary = Presets.Schedule;
                // This assigns onto the preset object itself, so any state it shares with other
                // projects changes too.
                p.Vocabulary.Columns = new List<string>
                    { "schedule", "place" };
                break;
            case "habit":
                p.Vocabulary = Presets.Study;
                p.HiddenFromCalendar = true;   // habits have no date
                p.CheckInSettings.Enabled = true;
                // With no goal the habit is daily and TotalDays is 21; with a goal of, say, 30,
                // the goal is total, TotalDays is 30 and progress follows check-ins.
                p.CheckInSettings.Goal = goalDays == null
                    ? "daily" : "total";
                p.CheckInSettings.TotalDays = goalDays ?? 21;
                if (goalDays != null) p.ProgressMode = "checkIn";
                break;
            default:
                p.Vocabulary = Presets.Blank;
                if (deadlineLocal is { } dl)
                {
                    // The deadline's local midnight becomes UTC, and the start is today's local
                    // midnight in UTC.
                    p.JoinSchedule(DateTime.SpecifyKind(dl.Date, DateTimeKind.Local)
                        .ToUniversalTime());
                    p.StartDate = DateTime.SpecifyKind(DateTime.Today,
                        DateTimeKind.Local).ToUniversalTime();
                }
                else p.HiddenFromCalendar = true;
                break;
        }
        return repo.Add(p);
    }
}
