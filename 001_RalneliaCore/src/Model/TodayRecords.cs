/*
 * Immutable results that the today logic hands out: a project with its feature and type, queue
 * entries, timeline rows, progress records, and upcoming items with their clash ids.
 */
namespace Ralnelia.Core.Model;

using System.Collections.Generic;
using System;

public sealed record TodayProject(Project Project, string Feature, ProjectType Type);


public sealed record TodayQueueEntry(TodayProject Item, TodayGroup Group, string Reason);


public sealed record TodayTimelineEntry(TodayProject Item, Cue Cue, DateTime StartLocal, DateTime EndLocal);


public sealed record TodayRecord(string Id, Project Project, string Text);


public sealed record TodayUpcoming(
    Project                Project,
    Cue                    Cue,
    DateTime               StartDay,
    DateTime               EndDay,
    IReadOnlySet<Guid>     ConflictIds) {

    /// <summary>
    /// True once any clash id is present.
    /// </summary>
    public bool Conflict => ConflictIds.Count > 0;

}
