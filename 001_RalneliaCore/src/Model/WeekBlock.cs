namespace Ralnelia.Core.Model;

/// <summary>
/// One timed plan block laid on the week view: a session that carries its
/// own span, positioned within the day column it starts in.
/// </summary>
public sealed record WeekBlock(
    Guid ProjectId,
    string Title,
    string Subtitle,
    string ColorHex,
    DateTime Start,
    DateTime End,
    bool Conflict)
{
    // Outside the parameter list: a block takes one column unless callers
    // laying out overlapping blocks set them.
    public int Column { get; init; }

    /// <summary>
    /// Starts at one, so a block nobody lays out fills its whole day column rather than dividing by
    /// zero.
    /// </summary>
    public int Columns { get; init; } = 1;
}
