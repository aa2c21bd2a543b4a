/*
 * Event from IcsParser, the demo data or the Google client before storage; CalendarService upserts
 * it by ExternalId and source, skipping blank ExternalIds.
 */
namespace DalroLia.Core.Calendar;

/// <summary>Ereignis aus ICS-Parsing (vor Speicherung).</summary>
public sealed class ParsedCalendarEvent
{
    public string ExternalId { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string? Description { get; init; }
    public string? Location { get; init; }
    public DateTimeOffset StartUtc { get; init; }
    public DateTimeOffset EndUtc { get; init; }
    public bool IsAllDay { get; init; }
}
