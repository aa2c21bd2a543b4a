using DalroLia.Core.Selleno;

namespace DalroLia.App.Services;

/// <summary>
/// Darstellung der Schul.hero-Kachel.
/// </summary>
public sealed record SellenoDashboard(
    bool Connected,
    bool Stale,
    DateTimeOffset? SyncedAt,
    SellenoTodaySnapshot? Snapshot,
    string? Problem);
