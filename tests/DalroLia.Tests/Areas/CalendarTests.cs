using DalroLia.Core.Calendar;
using Xunit;

namespace DalroLia.Tests.Areas;

public sealed class CalendarTests
{
    /// <summary>Google ohne Client-ID und Token: so steht der Kalender da, bis Google eingerichtet ist.</summary>
    private sealed class GoogleNotConnected : IGoogleCalendarClient
    {
        public Task<bool> HasClientIdAsync(CancellationToken cancellationToken = default) => Task.FromResult(false);
        public Task<bool> HasOAuthTokensAsync(CancellationToken cancellationToken = default) => Task.FromResult(false);
        public Task<string?> BeginOAuthStubAsync(CancellationToken cancellationToken = default) => Task.FromResult<string?>(null);
        public Task<GoogleCalendarFetchResult> TryFetchEventsAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult(new GoogleCalendarFetchResult { UsedDemoFallback = true, Message = "Kein Google-Token." });
    }

    private const string Ics = """
        BEGIN:VCALENDAR
        BEGIN:VEVENT
        UID:vertrag-1
        SUMMARY:Vertragsende Strom
        DTSTART:20300301T090000Z
        DTEND:20300301T100000Z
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

    [Fact]
    public async Task IcsFile_ImportsTheValidEvents_ListsThemUpcoming_AndAddsDemoEvents()
    {
        using var store = await AreaStore.CreateAsync();
        ICalendarService calendar = new CalendarService(store.Factory, new GoogleNotConnected());
        var file = Path.Combine(store.Folder, "termine.ics");
        await File.WriteAllTextAsync(file, Ics);

        var imported = await calendar.ImportIcsFileAsync(file);
        Assert.Equal(2, imported.Imported);

        var upcoming = await calendar.ListUpcomingAsync(new DateTimeOffset(2030, 1, 1, 0, 0, 0, TimeSpan.Zero));
        Assert.Equal(["Vertragsende Strom", "Urlaub"], upcoming.Select(e => e.Title));
        Assert.True(upcoming[1].IsAllDay);
        Assert.Equal("termine.ics", upcoming[0].CalendarName);

        // Derselbe Import noch einmal legt nichts doppelt an.
        var again = await calendar.ImportIcsFileAsync(file);
        Assert.Equal((0, 2), (again.Imported, again.Updated));

        var demo = await calendar.EnsureDemoEventsAsync();
        Assert.True(demo.Imported > 0);
        var status = await calendar.GetStatusAsync();
        Assert.True(status.IsDemoMode);
        Assert.Equal(2 + demo.Imported, status.EventCount);
    }

    [Fact]
    public async Task Import_ErrorPaths()
    {
        using var store = await AreaStore.CreateAsync();
        var calendar = new CalendarService(store.Factory, new GoogleNotConnected());

        await Assert.ThrowsAsync<FileNotFoundException>(() => calendar.ImportIcsFileAsync(Path.Combine(store.Folder, "fehlt.ics")));
        await Assert.ThrowsAsync<ArgumentException>(() => calendar.ImportIcsUrlAsync("ftp://example.org/kalender.ics"));
        var empty = await calendar.ImportIcsContentAsync("BEGIN:VCALENDAR\nEND:VCALENDAR", "IcsFile");
        Assert.Equal(0, empty.Imported);
        Assert.Contains("Keine VEVENT", empty.Message);

        // Ohne Google-Token füllt der Abgleich die Demo-Termine.
        var google = await calendar.SyncGoogleAsync();
        Assert.True(google.Imported > 0);
        Assert.StartsWith("Kein Google-Token.", google.Message);
    }
}
