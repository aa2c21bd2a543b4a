/*
 * Entity for a locally stored vault card. Category and title are non-null; every other text field
 * is optional. It also carries file metadata and a Deleted flag kept on the row.
 */
using System;

namespace DalroLia.Core.Entities;

/// <summary>A locally stored card (booking, contract, document) with optional files.</summary>
public sealed class VaultCardEntity
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// New cards default to the "other" category.
    /// </summary>
    public string Category { get; set; } = "other";
    public string Title { get; set; } = string.Empty;
    public string? WhenText { get; set; }
    public string? Provider { get; set; }
    public string? EndText { get; set; }
    public string? Place { get; set; }
    public string? Reference { get; set; }
    public string? People { get; set; }
    public string? Price { get; set; }
    public string? PaymentStatus { get; set; }
    public string? Contact { get; set; }
    public string? Notes { get; set; }
    public string? Details { get; set; }
    /// <summary>JSON array of attached files.</summary>
    public string? FilesJson { get; set; }
    public string? FileName { get; set; }
    public string? FileMime { get; set; }
    public long FileSize { get; set; }
    /// <summary>
    /// Defaults to true, so a new card counts as synced until something sets it to false.
    /// </summary>
    public bool FileSynced { get; set; } = true;
    public string? OriginalText { get; set; }
    /// <summary>Last change as Unix milliseconds.</summary>
    public long UpdatedAtMs { get; set; }
    /// <summary>
    /// Setting this flag leaves the row in place; it does not remove the card.
    /// </summary>
    public bool Deleted { get; set; }
}
