/*
 * Stores calendar events from demo data, ICS files, ICS URLs and Google in the database and
 * returns them as display objects. Every import path that writes ends in UpsertParsedAsync, which
 * matches rows on ExternalId plus source, inserts or updates them and saves once. Each method
 * opens its own context from the factory and disposes it, so no tracked state is shared between
 * calls. GetStatusAsync decides demo mode from whether Google OAuth tokens exist, and
 * EnsureDemoEventsAsync, also used by the Google fallback, depends on that result.
 */
using Microsoft.EntityFrameworkCore;
using DalroLia.Core.Data;
using DalroLia.Core.Entities;

namespace DalroLia.Core.Calendar;

public sealed class CalendarService : ICalendarService
{
    private readonly Func<VelrorixDbContext> _dbFactory;
    private readonly IGoogleCalendarClient _google;
    /// <summary>
    /// Optional; when null, ImportIcsUrlAsync creates its own client with a 30-second timeout.
    /// </summary>
    private readonly Func<HttpClient>? _httpClientFactory;

    public CalendarService(
        Func<VelrorixDbContext> dbFactory,
        IGoogleCalendarClient google,
        Func<HttpClient>? httpClientFactory = null)
    {
        _dbFactory = dbFactory;
        _google = google;
        _httpClientFactory = httpClientFactory;
    }

    public async Task<IReadOnlyList<CalendarEventDto>> ListUpcomingAsync(
        DateTimeOffset? fromUtc = null,
        int take = 100,
        CancellationToken cancellationToken = default)
    {
        // The default start lies one day back, so events that ended within the last 24 hours still
        // appear.
        var from = fromUtc ?? DateTimeOffset.UtcNow.AddDays(-1);
        await using var db = _dbFactory();
        // Every row is loaded untracked; the end-time filter, start-time ordering and take limit
        // then run in memory. An event still counts while its end is at or after the start point,
        // so a running event is included.
        var entities = await db.CalendarEvents
            .AsNoTracking()
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        return entities
            .Where(e => e.EndUtc >= from)
            .OrderBy(e => e.StartUtc)
            .Take(take)
            .Select(Map)
            .ToList();
    }

    public async Task<CalendarSyncStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        var hasClientId = await _google.HasClientIdAsync(cancellationToken).ConfigureAwait(false);
        var hasTokens = await _google.HasOAuthTokensAsync(cancellationToken).ConfigureAwait(false);

        await using var db = _dbFactory();
        var events = await db.CalendarEvents.AsNoTracking().ToListAsync(cancellationToken).ConfigureAwait(false);
        // The newest UpdatedAt stands for the last sync time; an empty table gives null, because
        // Max on an empty sequence throws.
        var lastSync = events.Count == 0
            ? (DateTimeOffset?)null
            : events.Max(e => e.UpdatedAt);

        // Demo mode depends on tokens alone: a client ID without tokens still reports demo, with
        // the stub text.
        var isDemo = !hasTokens;
        var mode = hasTokens
            ? "Google Calendar verbunden"
            : hasClientId
                ? "OAuth-Stub · Client-ID gesetzt, Token-Austausch ausstehend (Demo-Events)"
                : "Demo-Modus · keine Google-OAuth-Verbindung";

        return new CalendarSyncStatus
        {
            HasGoogleClientId = hasClientId,
            HasGoogleOAuthTokens = hasTokens,
            IsDemoMode = isDemo,
            ModeLabel = mode,
            LastSyncAt = lastSync,
            EventCount = events.Count
        };
    }

    public async Task<CalendarImportResult> EnsureDemoEventsAsync(CancellationToken cancellationToken = default)
    {
        var status = await GetStatusAsync(cancellationToken).ConfigureAwait(false);
        // With Google tokens present, nothing is written and every count stays zero.
        if (status.HasGoogleOAuthTokens)
            return new CalendarImportResult { Message = "Google verbunden — Demo-Events werden nicht geladen." };

        var parsed = DemoCalendarData.CreateSampleEvents();
        return await UpsertParsedAsync(parsed, "Demo", "Demo-Kalender", null, cancellationToken).ConfigureAwait(false);
    }

    public Task<CalendarImportResult> ImportIcsFileAsync(string filePath, string? calendarName = null, CancellationToken cancellationToken = default)
    {
        // A blank or nonexistent path throws before anything is read; the file is read
        // synchronously, and the calendar name falls back to the file name.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            throw new FileNotFoundException("ICS-Datei nicht gefunden.", filePath);

        var content = File.ReadAllText(filePath);
        var name = calendarName ?? Path.GetFileName(filePath);
        return ImportIcsContentAsync(content, "IcsFile", name, cancellationToken);
    }

    public async Task<CalendarImportResult> ImportIcsContentAsync(
        string icsContent,
        string source,
        string? calendarName = null,
        CancellationToken cancellationToken = default)
    {
        var parsed = IcsParser.Parse(icsContent);
        // An empty parse returns zero counts without opening a database context.
        if (parsed.Count == 0)
            return new CalendarImportResult { Message = "Keine VEVENT-Einträge in der ICS-Datei gefunden." };

        return await UpsertParsedAsync(parsed, source, calendarName, null, cancellationToken).ConfigureAwait(false);
    }

    public async Task<CalendarImportResult> ImportIcsUrlAsync(string url, string? calendarName = null, CancellationToken cancellationToken = default)
    {
        // Only absolute http or https URLs pass, checked after trimming; anything else throws
        // ArgumentException.
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw new ArgumentException("Ungültige ICS-URL (http/https erwartet).", nameof(url));

        // The client, whether from the factory or created here, is disposed when the method
        // returns.
        using var client = _httpClientFactory?.Invoke() ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("DalroLia-Messageboard/1.0");

        var content = await client.GetStringAsync(uri, cancellationToken).ConfigureAwait(false);
        var name = calendarName ?? uri.Host;
        return await ImportIcsContentAsync(content, "IcsUrl", name, cancellationToken).ConfigureAwait(false);
    }

    public async Task<CalendarImportResult> SyncGoogleAsync(CancellationToken cancellationToken = default)
    {
        var result = await _google.TryFetchEventsAsync(cancellationToken).ConfigureAwait(false);
        // The fallback loads demo events and joins both messages with a space; the counts come
        // from the demo import.
        if (result.UsedDemoFallback)
        {
            var demo = await EnsureDemoEventsAsync(cancellationToken).ConfigureAwait(false);
            return new CalendarImportResult
            {
                Imported = demo.Imported,
                Updated = demo.Updated,
                Skipped = demo.Skipped,
                Message = result.Message + " " + demo.Message
            };
        }

        // Google events go through the common upsert under source Google and carry the account ID
        // returned by the client.
        return await UpsertParsedAsync(
            result.Events,
            "Google",
            "Google Calendar",
            result.AccountId,
            cancellationToken).ConfigureAwait(false);
    }

    public async Task ClearSourceAsync(string source, CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory();
        // This query is tracked so that RemoveRange can delete the loaded rows; the source must
        // match exactly, for example "IcsUrl".
        var toRemove = await db.CalendarEvents
            .Where(e => e.Source == source)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        db.CalendarEvents.RemoveRange(toRemove);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task<CalendarImportResult> UpsertParsedAsync(
        IReadOnlyList<ParsedCalendarEvent> parsed,
        string source,
        string? calendarName,
        Guid? accountId,
        CancellationToken cancellationToken)
    {
        await using var db = _dbFactory();
        var imported = 0;
        var updated = 0;
        var skipped = 0;
        // A single timestamp for the batch gives every row touched here the same ImportedAt or
        // UpdatedAt.
        var now = DateTimeOffset.UtcNow;

        foreach (var item in parsed)
        {
            // Items without an ExternalId could never be matched again, so they are counted as
            // skipped and not stored.
            if (string.IsNullOrWhiteSpace(item.ExternalId)) { skipped++; continue; }

            // The key is ExternalId plus source, so the same ID from two sources ends up as two
            // separate rows.
            var existing = await db.CalendarEvents
                .FirstOrDefaultAsync(e => e.ExternalId == item.ExternalId && e.Source == source, cancellationToken)
                .ConfigureAwait(false);

            if (existing is null)
            {
                db.CalendarEvents.Add(new CalendarEvent
                {
                    ExternalId = item.ExternalId,
                    Title = item.Title,
                    Description = item.Description,
                    Location = item.Location,
                    StartUtc = item.StartUtc,
                    EndUtc = item.EndUtc,
                    IsAllDay = item.IsAllDay,
                    Source = source,
                    CalendarName = calendarName,
                    AccountId = accountId,
                    ImportedAt = now,
                    UpdatedAt = now
                });
                imported++;
            }
            else
            {
                existing.Title = item.Title;
                existing.Description = item.Description;
                existing.Location = item.Location;
                existing.StartUtc = item.StartUtc;
                existing.EndUtc = item.EndUtc;
                existing.IsAllDay = item.IsAllDay;
                // A null name or account keeps the stored value rather than clearing it, while the
                // fields above are overwritten even with null.
                existing.CalendarName = calendarName ?? existing.CalendarName;
                existing.AccountId = accountId ?? existing.AccountId;
                existing.UpdatedAt = now;
                updated++;
            }
        }

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        // Demo is labelled "Demo-Events" here, unlike the DTO's SourceLabel. For example, 3 new, 2
        // updated and 1 skipped from a file give "ICS-Datei: 3 neu, 2 aktualisiert, 1
        // übersprungen."; with none skipped, the text ends after the updated count.
        var sourceLabel = source switch
        {
            "Demo" => "Demo-Events",
            "IcsFile" => "ICS-Datei",
            "IcsUrl" => "ICS-URL",
            "Google" => "Google",
            _ => source
        };

        return new CalendarImportResult
        {
            Imported = imported,
            Updated = updated,
            Skipped = skipped,
            Message = $"{sourceLabel}: {imported} neu, {updated} aktualisiert" +
                      (skipped > 0 ? $", {skipped} übersprungen." : ".")
        };
    }

    /// <summary>
    /// ImportedAt and UpdatedAt are not carried over to the DTO.
    /// </summary>
    private static CalendarEventDto Map(CalendarEvent e) => new()
    {
        Id = e.Id,
        ExternalId = e.ExternalId,
        Title = e.Title,
        Description = e.Description,
        Location = e.Location,
        StartUtc = e.StartUtc,
        EndUtc = e.EndUtc,
        IsAllDay = e.IsAllDay,
        Source = e.Source,
        CalendarName = e.CalendarName,
        AccountId = e.AccountId
    };
}
