using System;

namespace DalroLia.Core.Entities;

/// <summary>A notification held back (quiet hours, focus) to be shown later.</summary>
public sealed class DeferredNotice
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>"mail", "teams" or "whatsapp".</summary>
    public string Kind { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a notice need not point anywhere.
    /// </summary>
    public string? TargetId { get; set; }
    public DateTimeOffset At { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Starts false for a new notice.
    /// </summary>
    public bool Shown { get; set; }
}
