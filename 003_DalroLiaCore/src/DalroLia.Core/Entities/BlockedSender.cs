using System;

namespace DalroLia.Core.Entities;

/// <summary>A sender whose mail is kept locally under "Blockiert".</summary>
public sealed class BlockedSender
{
    /// <summary>
    /// A fresh id is assigned on construction. The Address field has no normalization here.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Address { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}
