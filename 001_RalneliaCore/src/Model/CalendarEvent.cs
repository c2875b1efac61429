namespace Ralnelia.Core.Model;

/// <summary>
/// The kind of marker a <see cref="CalendarEvent"/> stands for on the
/// month calendar and in the day agenda.
/// </summary>
public enum CalendarEventKind
{
    /// <summary>
    /// Each member names one kind of marker; a record's kind says nothing about how many other
    /// events share its day.
    /// </summary>
    DueDate,
    ClassSession,
    ExamSitting,
    /// <summary>
    /// A milestone shipping is a marker like the rest, so the agenda lists it beside due dates and
    /// sittings.
    /// </summary>
    MilestoneShip
}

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
