using DalroLia.Core.Selleno;

namespace DalroLia.Infrastructure.Selleno;

/// <summary>
/// What happened when a token was pasted. The snapshot and sync time are nullable because a
/// save can be refused or fail with no answer to report.
/// </summary>
public sealed record SellenoTokenSaveResult(
    bool Saved,
    string? Message,
    SellenoTodaySnapshot? Snapshot,
    DateTimeOffset? SyncedAt);
