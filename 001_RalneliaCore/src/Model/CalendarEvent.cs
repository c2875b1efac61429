namespace Ralnelia.Core.Model;

/// <summary>
/// One marker the month calendar carries — a due date, a class session,
/// an assessment sitting, or a milestone shipping. It is a view a caller
/// projects from the projects and the calendar. Several events can share
/// a day; the agenda lists them all.
/// </summary>
public sealed record CalendarEvent(
    CalendarEventKind Kind,
    string Title,
    int Order,
    Guid ProjectId,
    string ProjectName,
    string ColorHex,
    string CueLabel,
    bool Overdue = false);
