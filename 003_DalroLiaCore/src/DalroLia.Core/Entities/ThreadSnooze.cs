using System;

namespace DalroLia.Core.Entities;

/// <summary>Local snooze: a thread re-surfaces in the inbox at <see cref="WakeAt"/>.</summary>
public sealed class ThreadSnooze
{
    public Guid ThreadId { get; set; }
    /// <summary>
    /// Compared as an instant, so the same moment written with different offsets is equal.
    /// </summary>
    public DateTimeOffset WakeAt { get; set; }
    /// <summary>Already notified for this snooze (no repeats).</summary>
    public bool Notified { get; set; }
}
