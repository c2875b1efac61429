/*
 * Two records pair a kind with an optional Cue and compare by value; None, CheckIn and Uncheck are
 * shared instances without a cue.
 */
namespace Ralnelia.Core.Model;

public sealed record TodayAction(TodayActionKind Kind, Cue? Cue = null)
{
    public static readonly TodayAction None = new(TodayActionKind.None);
    public static readonly TodayAction CheckIn = new(TodayActionKind.CheckIn);
}

public sealed record TodayBack(TodayBackKind Kind, Cue? Cue = null)
{
    public static readonly TodayBack None = new(TodayBackKind.None);
    public static readonly TodayBack Uncheck = new(TodayBackKind.Uncheck);
}
