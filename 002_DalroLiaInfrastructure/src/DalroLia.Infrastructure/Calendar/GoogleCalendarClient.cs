/*
 * Reads upcoming events from the primary Google calendar. The client id comes from the Settings
 * table through a fresh VelrorixDbContext, and the refresh token comes from the secret vault. If
 * either is blank, TryFetchEventsAsync returns a demo-fallback result without any HTTP call. When
 * both are present, each fetch first exchanges the refresh token for an access token. It then
 * requests events from one day back and maps each JSON item through ToEvent and ReadTime into a
 * ParsedCalendarEvent. BeginOAuthStubAsync only builds the consent URL from the same client id.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalroLia.Core.Calendar;
using DalroLia.Core.Data;
using DalroLia.Infrastructure.Secrets;

namespace DalroLia.Infrastructure.Calendar;

/// <summary>
/// Google Calendar: Client-ID (Einstellung <c>calendar.google.client_id</c>) und Refresh-Token (Tresor
/// <c>calendar.google.refresh_token</c>). Mit Token werden die kommenden Termine des Hauptkalenders geholt,
/// ohne Token meldet der Client den Demo-Rückfall.
/// </summary>
public sealed class GoogleCalendarClient : IGoogleCalendarClient
{
    /// <summary>
    /// Settings key for the client id. ClientIdAsync reads it, and callers trim it before use.
    /// </summary>
    public const string ClientIdKey = "calendar.google.client_id";
    /// <summary>
    /// Vault key for the refresh token. Its presence alone decides HasOAuthTokensAsync, and
    /// together with the client id it decides whether a real fetch is attempted.
    /// </summary>
    public const string RefreshTokenKey = "calendar.google.refresh_token";
    private const string AuthUrl = "https://accounts.google.com/o/oauth2/v2/auth";
    private const string TokenUrl = "https://oauth2.googleapis.com/token";
    private const string EventsUrl = "https://www.googleapis.com/calendar/v3/calendars/primary/events";
    /// <summary>
    /// Read-only scope requested at consent. The events request below only reads.
    /// </summary>
    private const string Scope = "https://www.googleapis.com/auth/calendar.readonly";

    /// <summary>
    /// A new context is created and disposed for each lookup, so no database state is held between
    /// calls.
    /// </summary>
    private readonly Func<VelrorixDbContext> _dbFactory;
    private readonly ISecretVault _vault;
    private readonly HttpClient _http;

    /// <summary>
    /// Without an injected HttpClient, a local one with a 30-second timeout is created. The token
    /// request and the events request share it.
    /// </summary>
    public GoogleCalendarClient(Func<VelrorixDbContext> dbFactory, ISecretVault vault, HttpClient? http = null)
    {
        _dbFactory = dbFactory;
        _vault = vault;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>
    /// True for any non-blank stored value. The id is not otherwise validated.
    /// </summary>
    public async Task<bool> HasClientIdAsync(CancellationToken cancellationToken = default)
        => !string.IsNullOrWhiteSpace(await ClientIdAsync(cancellationToken).ConfigureAwait(false));

    public async Task<bool> HasOAuthTokensAsync(CancellationToken cancellationToken = default)
        => !string.IsNullOrWhiteSpace(await _vault.TryGetAsync(RefreshTokenKey, cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// Returns null when no client id is stored. Otherwise it returns a consent URL that asks for
    /// offline access and forced consent, so that the authorization answer can include a refresh
    /// token.
    /// </summary>
    public async Task<string?> BeginOAuthStubAsync(CancellationToken cancellationToken = default)
    {
        var clientId = await ClientIdAsync(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(clientId))
        {
            return null;
        }

        // Only the client id and the scope come from variable input and are escaped. The other
        // parameters are fixed.
        return AuthUrl + "?client_id=" + Uri.EscapeDataString(clientId.Trim())
               + "&redirect_uri=" + Uri.EscapeDataString("http://localhost")
               + "&response_type=code&access_type=offline&prompt=consent&scope=" + Uri.EscapeDataString(Scope);
    }

    public async Task<GoogleCalendarFetchResult> TryFetchEventsAsync(CancellationToken cancellationToken = default)
    {
        var clientId = await ClientIdAsync(cancellationToken).ConfigureAwait(false);
        var refresh = await _vault.TryGetAsync(RefreshTokenKey, cancellationToken).ConfigureAwait(false);
        // A missing value on either side yields the demo result, with no exception and no network
        // traffic.
        if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(refresh))
        {
            return new GoogleCalendarFetchResult
            {
                UsedDemoFallback = true,
                Message = "Google Calendar ist nicht verbunden — Demo-Termine.",
            };
        }

        // A new access token is requested on every fetch and is not cached. A rejected refresh
        // token throws from here.
        var accessToken = await RefreshAccessTokenAsync(clientId.Trim(), refresh, cancellationToken).ConfigureAwait(false);
        // singleEvents expands recurring series into single occurrences, which orderBy=startTime
        // needs. At most 250 items are read, and later pages are not followed. The window starts
        // 24 hours before now, in UTC.
        var url = EventsUrl + "?singleEvents=true&orderBy=startTime&maxResults=250&timeMin="
                  + Uri.EscapeDataString(DateTimeOffset.UtcNow.AddDays(-1).ToString("yyyy-MM-ddTHH:mm:ssZ"));
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var raw = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // A failed status throws with at most 200 characters of the body, trimmed by Shorten.
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"Google Calendar {(int)response.StatusCode}: {Shorten(raw)}");
        }

        using var doc = JsonDocument.Parse(raw);
        var events = new List<ParsedCalendarEvent>();
        // A reply without items gives an empty list rather than an error. Items lacking id, start
        // or end are skipped by ToEvent.
        if (doc.RootElement.TryGetProperty("items", out var items))
        {
            foreach (var item in items.EnumerateArray())
            {
                if (ToEvent(item) is { } parsed)
                {
                    events.Add(parsed);
                }
            }
        }

        return new GoogleCalendarFetchResult { Events = events, Message = $"{events.Count} Google-Termine geladen." };
    }

    /// <summary>
    /// Form-posts a refresh-token grant and returns access_token from the JSON reply. A failed
    /// status throws with the shortened body. A missing property throws from GetProperty, and a
    /// JSON null throws the explicit error.
    /// </summary>
    private async Task<string> RefreshAccessTokenAsync(string clientId, string refreshToken, CancellationToken cancellationToken)
    {
        using var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["client_id"] = clientId,
            ["refresh_token"] = refreshToken,
            ["grant_type"] = "refresh_token",
        });
        using var response = await _http.PostAsync(TokenUrl, content, cancellationToken).ConfigureAwait(false);
        var raw = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"Google-Anmeldung abgelaufen ({(int)response.StatusCode}): {Shorten(raw)}");
        }

        using var doc = JsonDocument.Parse(raw);
        return doc.RootElement.GetProperty("access_token").GetString()
               ?? throw new InvalidOperationException("Google lieferte kein Zugriffstoken.");
    }

    /// <summary>
    /// Returns null when id, start or end is absent. An event counts as all-day when its start has
    /// a date property instead of dateTime.
    /// </summary>
    private static ParsedCalendarEvent? ToEvent(JsonElement item)
    {
        if (!item.TryGetProperty("id", out var id) || !item.TryGetProperty("start", out var start)
            || !item.TryGetProperty("end", out var end))
        {
            return null;
        }

        var allDay = start.TryGetProperty("date", out _);
        return new ParsedCalendarEvent
        {
            ExternalId = id.GetString() ?? string.Empty,
            Title = item.TryGetProperty("summary", out var s) ? s.GetString() ?? "(ohne Titel)" : "(ohne Titel)",
            Description = item.TryGetProperty("description", out var d) ? d.GetString() : null,
            Location = item.TryGetProperty("location", out var l) ? l.GetString() : null,
            StartUtc = ReadTime(start),
            EndUtc = ReadTime(end),
            IsAllDay = allDay,
        };
    }

    /// <summary>
    /// dateTime carries an offset and is converted to UTC; for example, 09:00+02:00 becomes 07:00
    /// UTC. A date-only value is parsed as midnight with a zero offset, so the calendar day stays
    /// the same. A time object with neither property throws.
    /// </summary>
    private static DateTimeOffset ReadTime(JsonElement value)
        => value.TryGetProperty("dateTime", out var dateTime)
            ? DateTimeOffset.Parse(dateTime.GetString()!, System.Globalization.CultureInfo.InvariantCulture).ToUniversalTime()
            : new DateTimeOffset(DateTime.Parse(value.GetProperty("date").GetString()!, System.Globalization.CultureInfo.InvariantCulture), TimeSpan.Zero);

    /// <summary>
    /// Untracked lookup of the client-id row. Returns null when the row is missing.
    /// </summary>
    private async Task<string?> ClientIdAsync(CancellationToken cancellationToken)
    {
        await using var db = _dbFactory();
        var row = await db.Settings.AsNoTracking().FirstOrDefaultAsync(s => s.Key == ClientIdKey, cancellationToken)
            .ConfigureAwait(false);
        return row?.ValueEncryptedOrPlain;
    }

    /// <summary>
    /// Caps error bodies at 200 characters plus an ellipsis; for example, a 350-character body
    /// keeps its first 200.
    /// </summary>
    private static string Shorten(string raw) => raw.Length > 200 ? raw[..200] + "…" : raw;
}
