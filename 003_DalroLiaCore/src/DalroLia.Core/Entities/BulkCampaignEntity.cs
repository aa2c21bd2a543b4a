using System;

namespace DalroLia.Core.Entities;

/// <summary>A bulk mail campaign (table BulkCampaigns).</summary>
public sealed class BulkCampaignEntity
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public Guid AccountId { get; set; }
    public string Subject { get; set; } = string.Empty;
    public string BodyHtml { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to an empty JSON array, never an empty string.
    /// </summary>
    public string AttachmentsJson { get; set; } = "[]";
    public int RatePerMinute { get; set; }
    /// <summary>Value of BulkCampaignStatus.</summary>
    public int Status { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? FinishedAt { get; set; }
    public string? LastError { get; set; }
    /// <summary>
    /// Distinct from StartedAt. This one is nullable and unset by default.
    /// </summary>
    public DateTimeOffset? StartAt { get; set; }
}
