/*
 * Immutable records for a sync connection, the current sync status with optional time and message,
 * and a displayable summary.
 */
using System;

namespace Ralnelia.Core.Sync;

public sealed record SyncSession(ApiClient Api, string UserId, string Username);

public sealed record SyncStatus(SyncStatusKind Kind, DateTime? At = null, string? Message = null)
{
    public static readonly SyncStatus Off = new(SyncStatusKind.Off);
}

public sealed record SyncSummary(string Text, SummaryTone Tone, bool CanRetry);
