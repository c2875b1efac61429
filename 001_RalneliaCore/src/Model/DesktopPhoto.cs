/*
 * Enums for calendar event kinds and what the desktop shows.
 */
namespace Ralnelia.Core.Model;

public enum CalendarEventKind { Deadline, Schedule, Done }

/// <summary>桌面显示的内容</summary>
public enum DeskContent { Today, CheckIn, Schedule, Course }
