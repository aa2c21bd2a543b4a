using System;

namespace DalroLia.Core.Entities;

/// <summary>Local note about an email address, shown on the contact card.</summary>
public sealed class PersonNote
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>Normalized email address (lower-case).</summary>
    public string Address { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    /// <summary>
    /// Set to UTC now when constructed, and rows read from the database carry their stored value.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}
