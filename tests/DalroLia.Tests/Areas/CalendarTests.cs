/*
 * Tests calendar import from ICS file, URL and text, plus the demo fallback. The service works
 * with a Google client that has no client id or token, as at first start, so every sync falls back
 * to demo events.
 */
using DalroLia.Core.Calendar;
using DalroLia.Infrastructure.Calendar;
using DalroLia.Infrastructure.Secrets;
using Xunit;

namespace DalroLia.Tests.Areas;

public sealed class CalendarTests
{
    /// <summary>
    /// Three events: a timed one in UTC with an alarm, an all-day one with DATE values, and one
    /// without any date. Only the first two are imported.
    /// </summary>
    private const string Ics = """
        BEGIN:VCALENDAR
        BEGIN:VEVENT
        UID:vertrag-1
        SUMMARY:Vertragsende Strom
        DTSTART:20300301T090000Z
        DTEND:20300301T100000Z
        BEGIN:VALARM
        ACTION:DISPLAY
        SUMMARY:Erinnerung
        TRIGGER:-PT15M
        END:VALARM
        END:VEVENT
        BEGIN:VEVENT
        UID:urlaub-1
        SUMMARY:Urlaub
        DTSTART;VALUE=DATE:20300310
        DTEND;VALUE=DATE:20300317
        END:VEVENT
        BEGIN:VEVENT
        UID:kaputt-1
        SUMMARY:Ohne Datum
        END:VEVENT
        END:VCALENDAR
        """;

    /// <summary>Wie App.xaml.cs: Google ohne Client-ID und Token, so steht der Kalender da, bis Google eingerichtet ist.</summary>
    private static CalendarService Calendar(AreaStore store) =>
        new(store.Factory, new GoogleCalendarClient(store.Factory, new DpapiSecretVault(Path.Combine(store.Folder, "secrets"))));

    [Fact]
    public async Task IcsFile_ImportsTheValidEvents_ListsThemUpcoming_AndAddsDemoEvents()
    {
        using var store = await AreaStore.CreateAsync();
        ICalendarService calendar = Calendar(store);
        var file = Path.Combine(store.Folder, "termine.ics");
        await File.WriteAllTextAsync(file, Ics);

        var imported = await calendar.ImportIcsFileAsync(file);
        Assert.Equal(2, imported.Imported);

        var upcoming = await calendar.ListUpcomingAsync(new DateTimeOffset(2030, 1, 1, 0, 0, 0, TimeSpan.Zero));
        // Events are listed by start, so 1 March comes before 10 March.
        Assert.Equal(["Vertragsende Strom", "Urlaub"], upcoming.Select(e => e.Title));
        Assert.True(upcoming[1].IsAllDay);
        // An event imported from a file takes the file name as its calendar name.
        Assert.Equal("termine.ics", upcoming[0].CalendarName);

        // Derselbe Import noch einmal legt nichts doppelt an.
        var again = await calendar.ImportIcsFileAsync(file);
        // Importing the same file again reports both events as updated and adds none.
        Assert.Equal((0, 2), (again.Imported, again.Updated));

        var demo = await calendar.EnsureDemoEventsAsync();
        Assert.True(demo.Imported > 0);
        var status = await calendar.GetStatusAsync();
        Assert.True(status.IsDemoMode);
        // The count is the two ICS events plus every demo event added.
        Assert.Equal(2 + demo.Imported, status.EventCount);
    }

    [Fact]
    public async Task Import_ErrorPaths()
    {
        using var store = await AreaStore.CreateAsync();
        var calendar = Calendar(store);

        await Assert.ThrowsAsync<FileNotFoundException>(() => calendar.ImportIcsFileAsync(Path.Combine(store.Folder, "fehlt.ics")));
        // An ftp address is rejected with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => calendar.ImportIcsUrlAsync("ftp://example.org/kalender.ics"));
        // Content without any VEVENT imports nothing and says so in the message.
        var empty = await calendar.ImportIcsContentAsync("BEGIN:VCALENDAR\nEND:VCALENDAR", "IcsFile");
        Assert.Equal(0, empty.Imported);
        Assert.Contains("Keine VEVENT", empty.Message);

        // Ohne Google-Token füllt der Abgleich die Demo-Termine.
        var google = await calendar.SyncGoogleAsync();
        Assert.True(google.Imported > 0);
        Assert.StartsWith("Google Calendar ist nicht verbunden", google.Message);
    }
}
