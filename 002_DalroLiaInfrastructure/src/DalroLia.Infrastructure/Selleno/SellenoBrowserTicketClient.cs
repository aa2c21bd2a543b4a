/*
 * Exchanges a token for a launch URL: PostAsync validates inputs, builds a Bearer-authenticated
 * JSON POST to the ticket path on the base host, and accepts the returned launch_url only if
 * AcceptLaunchUrl and UrlCarriesToken let it through. Every rejection goes through Reject, which
 * strips ticket values from the message, logs it as a warning and returns it as a failed
 * SellenoTicketResult. TicketUri and AcceptLaunchUrl are static, so callers can use them without a
 * client instance.
 */
using System.Globalization;
using System.IO;
using System.Net.Http.Headers;
using System.Text.Json;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Selleno;

namespace DalroLia.Infrastructure.Selleno;

/// <summary>Ergebnis einer BrowserTicket-Anfrage.</summary>
public sealed record SellenoTicketResult(bool Ok, string? LaunchUrl, string? Message)
{
    /// <summary>
    /// Ok is true and LaunchUrl is set only through this factory; Rejected always leaves LaunchUrl
    /// null.
    /// </summary>
    public static SellenoTicketResult Ready(string launchUrl) =>
        new(true, launchUrl, "Selleno-Ticket angenommen.");

    public static SellenoTicketResult Rejected(string message) =>
        new(false, null, message);
}

/// <summary>
/// Tauscht den Selleno-JWT eines Kindes gegen ein kurzlebiges WebView-Ticket
/// (POST <c>/app/api/v1/browser-ticket/</c>).
/// </summary>
public sealed class SellenoBrowserTicketClient : IDisposable
{
    /// <summary>
    /// Ticket-Pfad unter <c>/app/api/v1</c>, mit abschließendem Schrägstrich.
    /// </summary>
    public const string TicketPath = "/app/api/v1/browser-ticket/";

    /// <summary>
    /// Each query parameter name of a launch URL is percent-decoded and compared case-insensitively
    /// against these; any match rejects the URL.
    /// </summary>
    private static readonly string[] SecretQueryNames =
    {
        "token", "access_token", "api_key", "apikey", "key", "bearer",
    };

    private readonly HttpClient _http;
    private readonly string _normalizedBase;
    private readonly bool _disposeClient;

    public SellenoBrowserTicketClient(string normalizedBase, HttpMessageHandler? handler = null)
    {
        // Trailing slashes are removed; a null base becomes an empty string, which AcceptLaunchUrl
        // cannot parse and so rejects.
        _normalizedBase = normalizedBase?.TrimEnd('/') ?? string.Empty;
        _disposeClient = true;
        // Only the handler created here disables redirects; a supplied handler is neither
        // configured nor disposed by this class and stays owned by the caller.
        var h = handler ?? new HttpClientHandler
        {
            // Nur die bestätigte kanonische https-Adresse akzeptieren, keine Umgehung.
            AllowAutoRedirect = false,
        };
        // When the 20-second timeout expires, SendAsync throws TaskCanceledException without
        // caller cancellation, which PostAsync maps to the timeout message.
        _http = new HttpClient(h, disposeHandler: handler is null)
        {
            Timeout = TimeSpan.FromSeconds(20),
        };
    }

    /// <summary>BrowserTicket für eine Unterrichtsstunde an einem Datum.</summary>
    public Task<SellenoTicketResult> RequestLessonAsync(
        string lessonId, string date, string token, CancellationToken cancellationToken = default)
        => PostAsync("lesson", lessonId, date, token, cancellationToken);

    /// <summary>BrowserTicket für eine Aufgabe, ohne Datum.</summary>
    public Task<SellenoTicketResult> RequestTaskAsync(
        string taskId, string token, CancellationToken cancellationToken = default)
        => PostAsync("task", taskId, null, token, cancellationToken);

    /// <summary>BrowserTicket für eine frei benannte Seite (das Today-Deeplink).</summary>
    public Task<SellenoTicketResult> RequestPageAsync(
        string pathAndQuery, string token, CancellationToken cancellationToken = default)
        => PostAsync("page", pathAndQuery, null, token, cancellationToken);

    /// <summary>
    /// Startet nur eine https-Adresse auf dem gespeicherten Host — kein aktiver Inhalt,
    /// kein alternativer Scheme, kein anderer Host, keine Secret-Parameter in der Adresse.
    /// </summary>
    public static string? AcceptLaunchUrl(string? launchUrl, string normalizedBase)
    {
        if (!Uri.TryCreate(launchUrl, UriKind.Absolute, out var uri)
            || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            || !string.IsNullOrEmpty(uri.UserInfo))
        {
            return null;
        }
        if (!Uri.TryCreate(normalizedBase, UriKind.Absolute, out var canon)
            || !string.Equals(canon.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            || !string.IsNullOrEmpty(canon.UserInfo))
        {
            return null;
        }

        // Hosts are compared after HostKey, case-insensitively, so "Example.com." matches
        // "example.com"; port and path are not compared.
        var host = HostKey(uri);
        if (host.Length == 0 || !string.Equals(host, HostKey(canon), StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        if (QueryCarriesSecret(uri.Query))
        {
            return null;
        }

        // Returns the escaped canonical form of the URI, not the raw input string.
        return uri.AbsoluteUri;
    }

    /// <summary>
    /// Ticket-Aufruf: Bearer-geschützt mit JSON-Body (Ressource, Kennung bzw. Pfad,
    /// bei Stunden das Datum); die Antwort liefert <c>launch_url</c>.
    /// </summary>
    private async Task<SellenoTicketResult> PostAsync(
        string resource, string id, string? date, string token, CancellationToken cancellationToken)
    {
        // These checks run before any request is built, so a missing token, id or lesson date
        // never reaches the network.
        if (string.IsNullOrWhiteSpace(token))
        {
            return Reject("Kein Token hinterlegt.");
        }
        if (string.IsNullOrWhiteSpace(id))
        {
            return Reject("Selleno-Ticket ohne Kennung.");
        }
        // Eine Stunde wird nur mit gültigem Kalenderdatum angefragt.
        string? calendarDate = null;
        // Only lessons carry a date; for tasks and pages calendarDate stays null and JsonBody
        // omits the field.
        if (resource == "lesson")
        {
            calendarDate = SellenoResource.CalendarDate(date);
            if (calendarDate is null)
            {
                return Reject("Selleno-Ticket ohne Datum.");
            }
        }

        // Null when the base cannot be normalized or is not https.
        var ticketUri = TicketUri(_normalizedBase);
        if (ticketUri is null)
        {
            return Reject("Nur eine https-Adresse für das Selleno-Ticket.");
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, ticketUri);
        // Aborts when the header cannot be attached so that it reads back as exactly "Bearer " +
        // token.
        if (!TryAttachBearer(request, token))
        {
            return Reject("Selleno-Ticket ohne Authorization.");
        }
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // The id is trimmed before it is written into the body, while the blank check above ran on
        // the untrimmed value.
        request.Content = new ByteArrayContent(JsonBody(resource, id.Trim(), calendarDate));
        request.Content.Headers.ContentType =
            new MediaTypeHeaderValue("application/json");

        try
        {
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);

            var status = (int)response.StatusCode;
            // Checked before the success check; with the default handler redirects are not
            // followed, so a 3xx response arrives here and is rejected.
            if (status is >= 300 and < 400)
            {
                return Reject("Selleno-Ticket lehnt Weiterleitungen ab.");
            }

            var body = response.Content is null
                ? string.Empty
                : await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                return Reject("Selleno-Ticket antwortet mit Status "
                    + status.ToString(CultureInfo.InvariantCulture) + ".");
            }
            if (!TryReadLaunch(body, out var launchUrl))
            {
                return Reject("Selleno-Ticket ohne launch_url.");
            }

            var accepted = AcceptLaunchUrl(launchUrl, _normalizedBase);
            // Even a host-checked URL is refused if it contains the token of six or more
            // characters, raw or percent-decoded.
            if (accepted is null || UrlCarriesToken(accepted, token))
            {
                return Reject("Selleno-Ticket hat keine https-Adresse auf dem gespeicherten Host.");
            }

            AppLog.Info("Selleno", "Selleno-Ticket angenommen.");
            return SellenoTicketResult.Ready(accepted);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Only a cancellation the caller did not request is treated as the HttpClient timeout.
            return Reject("Selleno-Ticket Zeitüberschreitung.");
        }
        catch (Exception ex)
        {
            // Also receives caller-requested cancellation, which therefore produces a rejection
            // instead of an exception; the token is scrubbed from the exception text.
            return Reject("Selleno-Ticket nicht erreichbar. " + SafeText(ex.Message, token));
        }
    }

    private SellenoTicketResult Reject(string message)
    {
        // Scrubs without a token, because the messages passed here are fixed texts or already
        // scrubbed.
        var safe = SafeText(message, null);
        AppLog.Warning("Selleno", safe);
        return SellenoTicketResult.Rejected(safe);
    }

    /// <summary>Nachricht ohne Token und ohne Ticket-Fragment.</summary>
    private static string SafeText(string message, string? token)
    {
        // After Scrub, only the first "ticket=" value is cut up to the next '&', space, line break
        // or quote; for example "a ticket=XYZ&b" becomes "a &b", and with no terminator everything
        // from "ticket=" on is dropped.
        var basic = SellenoTodayClient.Scrub(message, token);
        const string key = "ticket=";
        var at = basic.IndexOf(key, StringComparison.OrdinalIgnoreCase);
        if (at < 0)
        {
            return basic;
        }
        var end = basic.IndexOfAny(new[] { '&', ' ', '\r', '\n', '"' }, at);
        return end < 0 ? basic[..at] : basic[..at] + basic[end..];
    }

    /// <summary>
    /// Tokens shorter than six characters are never reported; longer ones are searched in the URL
    /// as given and once percent-decoded.
    /// </summary>
    private static bool UrlCarriesToken(string url, string? token) =>
        !string.IsNullOrEmpty(token)
        && token.Length >= 6
        && (url.Contains(token, StringComparison.Ordinal)
            || Uri.UnescapeDataString(url).Contains(token, StringComparison.Ordinal));

    /// <summary>
    /// Succeeds only for a JSON object whose launch_url is a non-blank string; an empty or
    /// malformed body throws JsonException and yields false.
    /// </summary>
    private static bool TryReadLaunch(string json, out string? launchUrl)
    {
        launchUrl = null;
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("launch_url", out var element)
                || element.ValueKind != JsonValueKind.String)
            {
                return false;
            }
            launchUrl = element.GetString();
            return !string.IsNullOrWhiteSpace(launchUrl);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Produces, for example, {"resource":"lesson","id":"42","date":…}; pages use the key "path"
    /// instead of "id".
    /// </summary>
    private static byte[] JsonBody(string resource, string id, string? date)
    {
        using var stream = new MemoryStream();
        // The writer must be disposed, and so flushed, before stream.ToArray, otherwise the
        // buffered JSON would be missing.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("resource", resource);
            writer.WriteString(resource == "page" ? "path" : "id", id);
            if (date is not null)
            {
                writer.WriteString("date", date);
            }
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Tries the validated header first and falls back to an unvalidated add on FormatException;
    /// the final read-back rejects any token that parsing altered or split.
    /// </summary>
    private static bool TryAttachBearer(HttpRequestMessage request, string token)
    {
        request.Headers.Authorization = null;
        try
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        catch (FormatException)
        {
            if (!request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token))
            {
                return false;
            }
        }

        if (!request.Headers.TryGetValues("Authorization", out var values))
        {
            return false;
        }
        return string.Equals(string.Join(" ", values), "Bearer " + token, StringComparison.Ordinal);
    }

    private static bool QueryCarriesSecret(string? query)
    {
        if (string.IsNullOrEmpty(query))
        {
            return false;
        }
        // For each non-empty "&" part, only the text before the first "=" is decoded and compared,
        // so "?Access_Token=x" is caught while a value named "token" is not.
        foreach (var part in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var name = Uri.UnescapeDataString(part.Split('=', 2)[0]);
            foreach (var secret in SecretQueryNames)
            {
                if (name.Equals(secret, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Ticket-Adresse auf dem normalisierten https-Host; ein Nicht-Standard-Port
    /// bleibt erhalten.
    /// </summary>
    public static Uri? TicketUri(string normalizedBase)
    {
        if (!SellenoLinks.TryNormalizeBase(normalizedBase, out var normalized, out _)
            || !Uri.TryCreate(normalized, UriKind.Absolute, out var uri)
            || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        var port = uri.IsDefaultPort ? string.Empty : ":" + uri.Port.ToString(CultureInfo.InvariantCulture);
        return new Uri($"https://{HostKey(uri)}{port}{TicketPath}");
    }

    private static string HostKey(Uri uri)
    {
        // Prefers IdnHost, the ASCII form of international names, then strips surrounding brackets
        // and a trailing dot so the same host compares equal.
        var host = string.IsNullOrEmpty(uri.IdnHost) ? uri.Host : uri.IdnHost;
        return host.Trim().TrimStart('[').TrimEnd(']').TrimEnd('.');
    }

    public void Dispose()
    {
        // Disposes only the HttpClient; the handler goes with it only when this class created it.
        if (_disposeClient)
        {
            _http.Dispose();
        }
    }
}
