/*
 * Sends a single serial mail per SendAsync call through the Microsoft Graph sendMail endpoint with
 * a bearer token instead of SMTP. Supports decides whether Graph applies: the account uses
 * Microsoft OAuth and the attachment sizes add up to at most 3 MiB. CanSendSilentlyAsync and
 * EnsureConsentAsync request a token without or with user interaction and report whether Mail.Send
 * is among its granted scopes, returning false on auth, API or HTTP failures. SendAsync appends
 * the account signature, gets a token silently, posts the JSON from BuildPayload and turns a
 * failed response into a GraphApiException built from the parsed Graph error body.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using DalroLia.Core.Email;
using DalroLia.Core.Teams;

namespace DalroLia.Core.Bulk;

/// <summary>
/// Versendet eine Serien-Mail über Microsoft Graph `POST /me/sendMail` statt über SMTP.
/// Gesendet wird ohne Speicherung im Ordner „Gesendete Elemente“.
/// </summary>
public sealed class GraphBulkMailSender
{
    /// <summary>
    /// The fully qualified Mail.Send scope is what every token request asks for; the granted scopes
    /// read back from the token are then checked against the short name "Mail.Send" via
    /// GraphScopes.Satisfies.
    /// </summary>
    private static readonly IReadOnlyList<string> Scopes = ["https://graph.microsoft.com/Mail.Send"];

    public const string SendMailUrl = "https://graph.microsoft.com/v1.0/me/sendMail";

    /// <summary>Pro Graph-Mail per API nur bis zu 3 MB Anlagen, darunter kein Upload-Session-Zwang.</summary>
    public const long MaxAttachmentBytes = 3L * 1024 * 1024;

    private readonly IEmailCredentialStore _credentials;
    private readonly IGraphTokenProvider _tokens;
    private readonly HttpClient _http;
    /// <summary>
    /// Optional; when it is null, SendAsync passes a null signature to AppendSignature.
    /// </summary>
    private readonly IEmailSignatureService? _signatures;

    public GraphBulkMailSender(IEmailCredentialStore credentials, IGraphTokenProvider tokens, HttpClient http,
        IEmailSignatureService? signatures = null)
    {
        _credentials = credentials;
        _tokens = tokens;
        _http = http;
        _signatures = signatures;
    }

    /// <summary>Sagt nichts über eine bereits erteilte Freigabe aus — nur, ob <see cref="SendAsync"/> den Auftrag über Graph versenden würde.</summary>
    public static bool Supports(EmailAccountCredentials? credentials, IReadOnlyList<ComposeAttachment> attachments)
        => credentials is not null
            && EmailAuthPolicy.UsesMicrosoftOAuth(credentials)
            && attachments.Sum(a => a.Size) <= MaxAttachmentBytes;

    /// <summary>Holt das Token ohne Benutzerinteraktion und prüft, ob Mail.Send freigegeben ist.</summary>
    public async Task<bool> CanSendSilentlyAsync(EmailAccountCredentials credentials, CancellationToken cancellationToken = default)
    {
        try
        {
            // false means no interactive prompt; the scopes are read from the returned token
            // itself.
            var token = await _tokens.GetGraphTokenAsync(credentials, Scopes, false, cancellationToken).ConfigureAwait(false);
            return GraphScopes.Satisfies(GraphScopes.ReadGrantedScopes(token), "Mail.Send");
        }
        catch (Exception ex) when (ex is GraphAuthException or GraphApiException or HttpRequestException)
        {
            // Only these three exception types count as "not available"; any other exception
            // propagates to the caller.
            return false;
        }
    }

    /// <summary>
    /// Holt das Token mit Benutzerinteraktion und prüft, ob Mail.Send freigegeben ist; bei
    /// Ablehnung oder Fehler wird false geliefert und SMTP verwendet.
    /// </summary>
    public async Task<bool> EnsureConsentAsync(EmailAccountCredentials credentials, CancellationToken cancellationToken = default)
    {
        try
        {
            // true allows interaction, so the user may be asked to grant Mail.Send; unlike the
            // silent check, a failure here is logged before falling back.
            var token = await _tokens.GetGraphTokenAsync(credentials, Scopes, true, cancellationToken).ConfigureAwait(false);
            return GraphScopes.Satisfies(GraphScopes.ReadGrantedScopes(token), "Mail.Send");
        }
        catch (Exception ex) when (ex is GraphAuthException or GraphApiException or HttpRequestException)
        {
            Diagnostics.AppLog.Info("E-Mail", "Graph-Versand nicht freigegeben, SMTP wird verwendet: " + ex.Message);
            return false;
        }
    }

    public async Task SendAsync(Entities.Account account, EmailAccountCredentials credentials, string to, string subject, string html,
        IReadOnlyList<ComposeAttachment> attachments, CancellationToken cancellationToken = default)
    {
        // The signature is looked up by account Id and appended before the payload is built, so it
        // becomes part of the sent HTML.
        var signature = _signatures is null ? null : await _signatures.ResolveForAccountAsync(account.Id, cancellationToken).ConfigureAwait(false);
        var body = ComposeHtml.AppendSignature(html, signature);
        // The token is requested silently, and unlike the two check methods nothing is caught
        // here, so token failures reach the caller.
        var token = await _tokens.GetGraphTokenAsync(credentials, Scopes, false, cancellationToken).ConfigureAwait(false);
        using var request = new HttpRequestMessage(HttpMethod.Post, SendMailUrl)
        {
            Content = new StringContent(BuildPayload(to, subject, body, attachments), Encoding.UTF8, "application/json")
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // Any 2xx status counts as sent; the response body is not read in that case.
        if (response.IsSuccessStatusCode) return;

        // Example: status 403 with body {"error":{"code":"ErrorAccessDenied","message":"Access is
        // denied."}} gives "Graph 403 ErrorAccessDenied: Access is denied."; a non-JSON body
        // leaves code null and yields "Graph 403 : " followed by up to 200 characters of the body.
        var (code, message) = ParseError(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        var status = (int)response.StatusCode;
        throw new GraphApiException(status, code, $"Graph {status} {code}: {message}".Trim());
    }

    /// <summary>
    /// Graph-Request-Body ({<c>message</c>, <c>saveToSentItems</c>:false}). Inline-Anlagen
    /// und nicht vorhandene Dateien werden übergangen; die Gesamtgröße prüft <see cref="Supports"/>.
    /// </summary>
    public static string BuildPayload(string to, string subject, string html, IReadOnlyList<ComposeAttachment> attachments)
    {
        // Graph message shape: HTML body and exactly one recipient taken from the to argument.
        var message = new Dictionary<string, object?>
        {
            ["subject"] = subject,
            ["body"] = new Dictionary<string, object?> { ["contentType"] = "HTML", ["content"] = html },
            ["toRecipients"] = new[] { new Dictionary<string, object?> { ["emailAddress"] = new Dictionary<string, object?> { ["address"] = to } } }
        };

        // Inline attachments and files missing on disk are dropped without notice, yet Supports
        // sums the sizes of all attachments, including these.
        var usable = attachments.Where(a => !a.IsInline && File.Exists(a.LocalPath)).ToList();
        if (usable.Count > 0)
        {
            // Each file is read whole and Base64-encoded into contentBytes, so the JSON grows by
            // about a third over the raw sizes that Supports checks.
            message["attachments"] = usable.Select(a => new Dictionary<string, object?>
            {
                ["@odata.type"] = "#microsoft.graph.fileAttachment",
                ["name"] = a.FileName,
                ["contentType"] = string.IsNullOrWhiteSpace(a.Mime) ? "application/octet-stream" : a.Mime,
                ["contentBytes"] = Convert.ToBase64String(Email.SharedFile.ReadAllBytes(a.LocalPath))
            }).ToList();
        }

        // With saveToSentItems false, Graph does not store a copy in Sent Items.
        var payload = new Dictionary<string, object?> { ["message"] = message, ["saveToSentItems"] = false };
        return JsonSerializer.Serialize(payload);
    }

    /// <summary>
    /// Expects the Graph error shape {"error":{"code":…,"message":…}}; a missing code gives null
    /// and a missing message an empty string.
    /// </summary>
    private static (string? Code, string Message) ParseError(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var err))
            {
                var code = err.TryGetProperty("code", out var c) ? c.GetString() : null;
                var message = err.TryGetProperty("message", out var m) ? m.GetString() : null;
                return (code, message ?? string.Empty);
            }
        }
        catch (JsonException) { }
        // Reached when the body is not JSON or has no "error" property; a 350-character HTML error
        // page is cut to its first 200 characters.
        return (null, body.Length > 200 ? body[..200] : body);
    }
}
