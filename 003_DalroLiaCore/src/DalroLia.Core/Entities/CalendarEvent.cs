using System;

namespace DalroLia.Core.Entities;

/// <summary>An imported calendar event (ICS file, Google or Microsoft 365).</summary>
public sealed class CalendarEvent
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Defaults to empty until set from the source.
    /// </summary>
    public string ExternalId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Location { get; set; }
    /// <summary>
    /// There is no default, so an unset value is DateTimeOffset.MinValue.
    /// </summary>
    public DateTimeOffset StartUtc { get; set; }
    public DateTimeOffset EndUtc { get; set; }
    public bool IsAllDay { get; set; }
    public string Source { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so an event need not belong to an account.
    /// </summary>
    public Guid? AccountId { get; set; }
    public string? CalendarName { get; set; }
    public DateTimeOffset ImportedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Starts equal to the construction time, like ImportedAt.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}
