using System.Net.Http;
using System.Text.Json.Nodes;
using Ralnelia.Core.Json;

namespace Ralnelia.Core.Sync;

/// <summary>
/// The user's choice when a sign-in meets local data from another account.
/// </summary>
public enum AccountConflictChoice { Replace, Merge, Cancel }
public enum SummaryTone { Normal, Working, Problem }
/// <summary>
/// Blocked differs from Failed. Sync is stopped deliberately rather than by an error.
/// </summary>
public enum SyncStatusKind { Off, Syncing, Synced, Failed, Blocked }
public enum UpdateState { Idle, Checking, UpToDate, Available, Failed }
