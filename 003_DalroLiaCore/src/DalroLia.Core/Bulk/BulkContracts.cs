/*
 * Read-only records describe a bulk mail campaign's progress counters and its individual recipient
 * rows; the campaign record derives a finished count and passes Pending and RatePerMinute to
 * BulkRates for a remaining-time estimate.
 */
using DalroLia.Core.Entities;

namespace DalroLia.Core.Bulk;

/// <summary>Kampanya listeleme/ilerleme gorunumu.</summary>
public sealed record BulkCampaignInfo(
    Guid Id,
    string Name,
    Guid AccountId,
    string Subject,
    BulkCampaignStatus Status,
    int RatePerMinute,
    int Total,
    int Sent,
    int Failed,
    int Skipped,
    int Pending,
    DateTimeOffset CreatedAt,
    DateTimeOffset? StartedAt,
    DateTimeOffset? FinishedAt,
    string? LastError,
    DateTimeOffset? StartAt = null)
{
    /// <summary>
    /// Counts every settled outcome but excludes Pending; Sent 40, Failed 3, Skipped 2 gives 45.
    /// </summary>
    public int Done => Sent + Failed + Skipped;

    /// <summary>Bitmemis alicilar icin tahmini kalan sure.</summary>
    public TimeSpan EstimatedRemaining => BulkRates.EstimateRemaining(Pending, RatePerMinute);
}

/// <summary>Tek tek alici satiri (kampanya icindeki kisi).</summary>
public sealed record BulkRecipientInfo(
    Guid Id,
    int RowNumber,
    string Address,
    BulkRecipientStatus Status,
    string? Error,
    DateTimeOffset? SentAt);
