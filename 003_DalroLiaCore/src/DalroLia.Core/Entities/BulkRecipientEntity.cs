using System;

namespace DalroLia.Core.Entities;

/// <summary>One recipient row of a bulk campaign (table BulkRecipients).</summary>
public sealed class BulkRecipientEntity
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid CampaignId { get; set; }
    /// <summary>
    /// Defaults to 0 until set.
    /// </summary>
    public int RowNumber { get; set; }
    public string Address { get; set; } = string.Empty;
    /// <summary>JSON object of the row's placeholder fields.</summary>
    public string FieldsJson { get; set; } = "{}";
    /// <summary>Value of BulkRecipientStatus.</summary>
    public int Status { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// Starts at 0.
    /// </summary>
    public int Attempts { get; set; }
    public DateTimeOffset? SentAt { get; set; }
}
