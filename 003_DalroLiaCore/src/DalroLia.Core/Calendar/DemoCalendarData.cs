/*
 * Produces a fixed set of five sample calendar events placed relative to a reference moment, which
 * is the current local time unless one is passed in. A local helper turns a day offset and a
 * wall-clock time into a zoned timestamp; the timed events convert that to UTC, while the single
 * all-day event is pinned to midnight UTC of its local date.
 */
namespace DalroLia.Core.Calendar;

/// <summary>Realistic placeholder events used when Google OAuth tokens are unavailable.</summary>
public static class DemoCalendarData
{
    public static IReadOnlyList<ParsedCalendarEvent> CreateSampleEvents(DateTimeOffset? now = null)
    {
        // Passing a value for now makes the output reproducible, since every event time is derived
        // from this anchor's calendar date.
        var anchor = now ?? DateTimeOffset.Now;
        var today = anchor.Date;
        var tz = TimeZoneInfo.Local;

        // Builds today plus dayOffset at hour:minute as local wall-clock time, using the local
        // zone's offset for that exact moment so daylight-saving changes between days are
        // respected; for example, At(1, 14, 0) is tomorrow at 14:00 with tomorrow's offset.
        DateTimeOffset At(int dayOffset, int hour, int minute)
        {
            var local = today.AddDays(dayOffset).AddHours(hour).AddMinutes(minute);
            var offset = tz.GetUtcOffset(local);
            return new DateTimeOffset(local, offset);
        }

        // Events fall on days 0, 1, 2, 3 and 5, and their external ids are constant strings, so
        // repeated calls return the same ids with only the times shifting.
        return new[]
        {
            new ParsedCalendarEvent
            {
                ExternalId = "demo-team-standup",
                Title = "Team-Standup Nordwind",
                Description = "Kurzes Sync — Demo-Termin ohne Google-OAuth.",
                Location = "Online",
                StartUtc = At(0, 9, 0).ToUniversalTime(),
                EndUtc = At(0, 9, 30).ToUniversalTime(),
                IsAllDay = false
            },
            new ParsedCalendarEvent
            {
                ExternalId = "demo-kunden-call",
                Title = "Kundengespräch Beispielkunde",
                Description = "Agenda vorbereiten; Demo-Event.",
                Location = "Büro Wien",
                StartUtc = At(1, 14, 0).ToUniversalTime(),
                EndUtc = At(1, 15, 0).ToUniversalTime(),
                IsAllDay = false
            },
            new ParsedCalendarEvent
            {
                ExternalId = "demo-foerderblatt",
                Title = "Förderblatt Layout Review",
                Description = "Navy/Coral/Mist Abgleich.",
                Location = null,
                StartUtc = At(2, 11, 0).ToUniversalTime(),
                EndUtc = At(2, 12, 30).ToUniversalTime(),
                IsAllDay = false
            },
            new ParsedCalendarEvent
            {
                ExternalId = "demo-allday-planning",
                Title = "Wochenplanung",
                Description = "Ganztägiger Demo-Termin.",
                Location = null,
                StartUtc = new DateTimeOffset(today.AddDays(3), TimeSpan.Zero),
                EndUtc = new DateTimeOffset(today.AddDays(4), TimeSpan.Zero),
                IsAllDay = true
            },
            new ParsedCalendarEvent
            {
                ExternalId = "demo-release",
                Title = "Messageboard Release-Check",
                Description = "Phase-3-Kalender smoke.",
                Location = "team.example",
                StartUtc = At(5, 16, 0).ToUniversalTime(),
                EndUtc = At(5, 17, 0).ToUniversalTime(),
                IsAllDay = false
            }
        };
    }
}
