/*
 * Read-only display form of one stored calendar event, built by CalendarService from the entity,
 * with date and source labels derived on read.
 */
namespace DalroLia.Core.Calendar;

/// <summary>Kalender-Event für UI-Anzeige.</summary>
public sealed class CalendarEventDto
{
    public Guid Id { get; init; }
    public string ExternalId { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string? Description { get; init; }
    public string? Location { get; init; }
    public DateTimeOffset StartUtc { get; init; }
    public DateTimeOffset EndUtc { get; init; }
    public bool IsAllDay { get; init; }
    public string Source { get; init; } = "Demo";
    public string? CalendarName { get; init; }
    public Guid? AccountId { get; init; }

    /// <summary>
    /// Both times are converted to local time first. The all-day test comes before the same-day
    /// test, so a multi-day all-day event shows only its start date. A same-day event shows one
    /// date and a range such as 09:00–10:30; otherwise both full date-times are shown.
    /// </summary>
    public string WhenLabel
    {
        get
        {
            var start = StartUtc.ToLocalTime();
            var end = EndUtc.ToLocalTime();
            if (IsAllDay)
                return $"{start:ddd, dd.MM.yyyy} · Ganztägig";
            if (start.Date == end.Date)
                return $"{start:ddd, dd.MM.yyyy} · {start:HH:mm}–{end:HH:mm}";
            return $"{start:dd.MM.yyyy HH:mm} – {end:dd.MM.yyyy HH:mm}";
        }
    }

    /// <summary>
    /// Any source not listed is shown as its raw string.
    /// </summary>
    public string SourceLabel => Source switch
    {
        "Demo" => "Demo",
        "IcsFile" => "ICS-Datei",
        "IcsUrl" => "ICS-URL",
        "Google" => "Google",
        _ => Source
    };
}
