/*
 * Creates a single appointment in the Microsoft 365 calendar of the account the credentials belong
 * to. The client fetches a calendar-scoped Graph token, has GraphCalendarEvent build the JSON body
 * from the wall-clock times and the local zone id, and posts it to the /me/events endpoint. Any
 * non-success status is logged with a trimmed response body and then raised as an exception. Only
 * success or failure is reported back.
 */
using System.Net.Http.Headers;
using System.Text;
using DalroLia.Core.Email;
using DalroLia.Core.Teams;

namespace DalroLia.Core.Calendar;

/// <summary>Writes appointments to the mailbox account's Microsoft 365 calendar via Graph.</summary>
public sealed class GraphCalendarClient : IGraphCalendarClient
{
    private readonly IGraphTokenProvider _tokens;
    private readonly HttpClient _http;

    public GraphCalendarClient(IGraphTokenProvider tokens, HttpClient? http = null)
    {
        _tokens = tokens;
        // Without an injected client, the instance creates its own HttpClient and uses it for
        // every request.
        _http = http ?? new HttpClient();
    }

    public async Task CreateEventAsync(
        EmailAccountCredentials credentials,
        string              subject,
        string              body,
        DateTime            startLocal,
        DateTime            endLocal,
        CancellationToken   cancellationToken = default)
    {
        // Asks for the scope set that includes calendar access, with interactiveIfNeeded set to
        // true.
        var token  = await _tokens.GetGraphTokenAsync(
            credentials, GraphScopes.WithCalendar, interactiveIfNeeded: true, cancellationToken)
            .ConfigureAwait(false);
        // This is the zone of the machine running the code, so the start and end times are read as
        // wall-clock times in that zone.
        var zoneId = TimeZoneInfo.Local.Id;
        var json   = GraphCalendarEvent.ToJson(subject, body, startLocal, endLocal, zoneId);

        using var request = new HttpRequestMessage(HttpMethod.Post, "https://graph.microsoft.com/v1.0/me/events");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Content = new StringContent(json, Encoding.UTF8, "application/json");

        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // The response body is cut to 240 characters for the log only; the thrown message
            // carries just the numeric status code.
            var detail = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (detail.Length > 240) detail = detail[..240];
            Diagnostics.AppLog.Error("E-Mail",
                $"Kalender-Termin abgelehnt: {(int)response.StatusCode} {detail}");
            throw new InvalidOperationException(
                $"Microsoft Graph hat den Termin nicht angelegt ({(int)response.StatusCode}).");
        }

        Diagnostics.AppLog.Info("E-Mail", "Termin im M365-Kalender angelegt: " + subject);
    }
}

/// <summary>Builds the Graph <c>POST /me/events</c> JSON payload.</summary>
public static class GraphCalendarEvent
{
    public static string ToJson(string subject, string body, DateTime startLocal, DateTime endLocal, string timeZoneId)
    {
        // A blank zone id falls back to Europe/Berlin.
        var zone = string.IsNullOrWhiteSpace(timeZoneId) ? "Europe/Berlin" : timeZoneId;
        // An anonymous object keeps the property names exactly as Graph expects them, and the
        // serializer writes them unchanged; a blank subject becomes "Termin".
        var payload = new
        {
            subject = string.IsNullOrWhiteSpace(subject) ? "Termin" : subject.Trim(),
            body = new
            {
                contentType = "Text",
                content     = body ?? string.Empty
            },
            // Graph expects a local wall clock plus an IANA/Windows zone id.
            start = new
            {
                dateTime = startLocal.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
                timeZone = zone
            },
            end = new
            {
                dateTime = endLocal.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
                timeZone = zone
            }
        };
        // Times are written with invariant culture, to the second, with no offset or Z, so the
        // DateTime Kind is ignored and only the timeZone field places the time.
        return System.Text.Json.JsonSerializer.Serialize(payload);
    }
}
