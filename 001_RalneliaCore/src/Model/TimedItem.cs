namespace Ralnelia.Core.Model;

/// <summary>
/// One timed piece of the day — a project block, optionally with a
/// <see cref="Cue"/>, spanning <see cref="Start"/> to <see cref="End"/>.
/// </summary>
public sealed record TimedItem(Project Project, Cue? Cue, DateTime Start, DateTime End)
{
    // A lesson is a project that belongs to a course.
    public bool IsLesson => Project.Course is not null;
}
