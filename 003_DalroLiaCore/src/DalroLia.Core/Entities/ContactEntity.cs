using System;

namespace DalroLia.Core.Entities;

/// <summary>A known correspondent, keyed by normalized address, with contact counters.</summary>
public sealed class ContactEntity
{
    /// <summary>
    /// There is no Id property; the address identifies the contact.
    /// </summary>
    public string Address { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public int ReceivedCount { get; set; }
    public int SentCount { get; set; }
    public int CoRecipientCount { get; set; }
    /// <summary>
    /// There is no default, so it is DateTimeOffset.MinValue until set.
    /// </summary>
    public DateTimeOffset LastContactAt { get; set; }
}
