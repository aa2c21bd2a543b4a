/*
 * Declares the calendar contracts: ICalendarService lists, imports and clears local events and
 * reports their status, and IGoogleCalendarClient covers the Google sign-in and fetch steps.
 */
namespace DalroLia.Core.Calendar;

/// <summary>Lokaler Kalender: ICS-Import (Datei/URL), Google-Abgleich, Demo-Termine, kommende Termine.</summary>
public interface ICalendarService
{
    /// <summary>
    /// Both filters are optional: fromUtc defaults to null and take to 100.
    /// </summary>
    Task<IReadOnlyList<CalendarEventDto>> ListUpcomingAsync(DateTimeOffset? fromUtc = null, int take = 100, CancellationToken cancellationToken = default);
    Task<CalendarSyncStatus> GetStatusAsync(CancellationToken cancellationToken = default);
    Task<CalendarImportResult> EnsureDemoEventsAsync(CancellationToken cancellationToken = default);
    Task<CalendarImportResult> ImportIcsFileAsync(string filePath, string? calendarName = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike the file and URL imports, the content import names its source explicitly, and
    /// ClearSourceAsync also takes a source string.
    /// </summary>
    Task<CalendarImportResult> ImportIcsContentAsync(string icsContent, string source, string? calendarName = null, CancellationToken cancellationToken = default);
    Task<CalendarImportResult> ImportIcsUrlAsync(string url, string? calendarName = null, CancellationToken cancellationToken = default);
    Task<CalendarImportResult> SyncGoogleAsync(CancellationToken cancellationToken = default);
    Task ClearSourceAsync(string source, CancellationToken cancellationToken = default);
}

/// <summary>Google Calendar: Client-ID und OAuth-Token prüfen, Anmeldung vorbereiten, Termine holen.</summary>
public interface IGoogleCalendarClient
{
    /// <summary>
    /// The client ID and the OAuth tokens are queried separately; per its summary,
    /// BeginOAuthStubAsync needs only the client ID to return an authorization URL.
    /// </summary>
    Task<bool> HasClientIdAsync(CancellationToken cancellationToken = default);

    Task<bool> HasOAuthTokensAsync(CancellationToken cancellationToken = default);

    /// <summary>Die Autorisierungs-URL für die Anmeldung; null ohne Client-ID.</summary>
    Task<string?> BeginOAuthStubAsync(CancellationToken cancellationToken = default);

    /// <summary>Termine holen; ohne Token mit <see cref="GoogleCalendarFetchResult.UsedDemoFallback"/>.</summary>
    Task<GoogleCalendarFetchResult> TryFetchEventsAsync(CancellationToken cancellationToken = default);
}
