/*
 * Enums grouping Today items and their forward and back actions.
 */
namespace Ralnelia.Core.Model;

public enum TodayGroup { Overdue, Now, Later, Deadline, CheckIn }

public enum TodayActionKind { None, Advance, CheckIn }
public enum TodayBackKind { None, Regress, Uncheck }
