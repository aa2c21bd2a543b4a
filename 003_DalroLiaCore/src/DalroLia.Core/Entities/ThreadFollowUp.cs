using System;

namespace DalroLia.Core.Entities;

/// <summary>Local follow-up/SLA watch: a reminder when a thread has no answer by a date.</summary>
public sealed class ThreadFollowUp
{
    public Guid ThreadId { get; set; }
    /// <summary>
    /// A fixed instant, so values with different offsets compare by the same UTC moment.
    /// </summary>
    public DateTimeOffset Until { get; set; }
    /// <summary>Already notified for this follow-up (no repeats).</summary>
    public bool Notified { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}
