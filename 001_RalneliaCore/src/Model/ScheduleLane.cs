namespace Ralnelia.Core.Model;

/// <summary>
/// One horizontal lane of the weeks strip, with its colour, its label and
/// whether it joins the lane segments to its left and right.
/// </summary>
public sealed record ScheduleLane(
    string Name,
    string ColorHex,
    bool JoinLeft,
    bool JoinRight,
    string Label,
    string? ProjectName);
