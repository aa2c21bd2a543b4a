using System;

namespace DalroLia.Core.Entities;

/// <summary>A sender address marked as important.</summary>
public sealed class VipSender
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Stored exactly as assigned, with no normalizing done in this class.
    /// </summary>
    public string Address { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
}
