/*
 * Manages the top-level folders of a Microsoft mailbox through Graph REST calls. Create posts a
 * display name. Rename and delete first look up the folder id by listing folders and matching the
 * display name, then send PATCH or DELETE to that id's URL. Every request goes through SendAsync,
 * which gets a token that may prompt sign-in, sends it as a bearer header and turns a failed
 * status into a GraphApiException. CanManageAsync asks for a token without any prompt and only
 * checks its granted scopes.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using DalroLia.Core.Teams;

namespace DalroLia.Core.Email;

/// <summary>
/// Ordner eines Microsoft-Postfachs über Microsoft Graph (<c>/me/mailFolders</c>) anlegen, umbenennen und löschen.
/// Ordner werden über ihren Anzeigenamen auf der obersten Ebene gefunden.
/// </summary>
public sealed class GraphMailFolderClient : IGraphMailFolderClient
{
    public const string MailFoldersUrl = "https://graph.microsoft.com/v1.0/me/mailFolders";
    /// <summary>
    /// The one scope requested for every token, by the permission check and by the write calls
    /// alike.
    /// </summary>
    private static readonly IReadOnlyList<string> Scopes = ["https://graph.microsoft.com/Mail.ReadWrite"];

    private readonly HttpClient _http;
    private readonly IGraphTokenProvider _tokens;

    public GraphMailFolderClient(HttpClient http, IGraphTokenProvider tokens)
    {
        _http = http;
        _tokens = tokens;
    }

    public async Task<bool> CanManageAsync(EmailAccountCredentials credentials, CancellationToken cancellationToken = default)
    {
        // Accounts that do not use Microsoft OAuth get false at once, without any token request.
        if (!EmailAuthPolicy.UsesMicrosoftOAuth(credentials))
        {
            return false;
        }

        try
        {
            // Non-interactive on purpose, so a mere check never pops up a sign-in; the token's own
            // granted scopes must cover Mail.ReadWrite.
            var token = await _tokens.GetGraphTokenAsync(credentials, Scopes, false, cancellationToken).ConfigureAwait(false);
            return GraphScopes.Satisfies(GraphScopes.ReadGrantedScopes(token), "Mail.ReadWrite");
        }
        catch (GraphAuthException)
        {
            // A token that can't be had without interaction counts as "cannot manage" rather than
            // an error; other exceptions still propagate.
            return false;
        }
    }

    public async Task CreateAsync(EmailAccountCredentials credentials, string name, CancellationToken cancellationToken = default)
        => await SendAsync(credentials, HttpMethod.Post, MailFoldersUrl, new { displayName = name }, cancellationToken)
            .ConfigureAwait(false);

    public async Task RenameAsync(EmailAccountCredentials credentials, string displayName, string newName,
        CancellationToken cancellationToken = default)
    {
        // Two round trips: the id lookup, then the PATCH; the id is escaped as a single path
        // segment.
        var id = await FindIdAsync(credentials, displayName, cancellationToken).ConfigureAwait(false);
        await SendAsync(credentials, HttpMethod.Patch, $"{MailFoldersUrl}/{Uri.EscapeDataString(id)}",
            new { displayName = newName }, cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteAsync(EmailAccountCredentials credentials, string displayName, CancellationToken cancellationToken = default)
    {
        // Resolves the id the same way as rename; a missing name fails in FindIdAsync before
        // anything is deleted.
        var id = await FindIdAsync(credentials, displayName, cancellationToken).ConfigureAwait(false);
        await SendAsync(credentials, HttpMethod.Delete, $"{MailFoldersUrl}/{Uri.EscapeDataString(id)}", null, cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<string> FindIdAsync(EmailAccountCredentials credentials, string displayName, CancellationToken cancellationToken)
    {
        // One GET with only id and displayName; matches are searched among the folders in this
        // single response, at most 250 as $top asks.
        using var doc = await SendAsync(credentials, HttpMethod.Get, MailFoldersUrl + "?$top=250&$select=id,displayName", null,
            cancellationToken).ConfigureAwait(false);
        foreach (var folder in doc!.RootElement.GetProperty("value").EnumerateArray())
        {
            // The first case-insensitive match wins, so "archiv" finds a folder named "Archiv".
            if (string.Equals(folder.GetProperty("displayName").GetString(), displayName, StringComparison.OrdinalIgnoreCase))
            {
                return folder.GetProperty("id").GetString()!;
            }
        }

        // Same exception type and 404 status as a server-side error, so callers can handle both
        // alike.
        throw new GraphApiException(404, "ErrorItemNotFound", $"Ordner „{displayName}“ nicht gefunden.");
    }

    private async Task<JsonDocument?> SendAsync(EmailAccountCredentials credentials, HttpMethod method, string url, object? body,
        CancellationToken cancellationToken)
    {
        // Interactive here, unlike the check, so a write may ask the user to sign in.
        var token = await _tokens.GetGraphTokenAsync(credentials, Scopes, true, cancellationToken).ConfigureAwait(false);
        using var request = new HttpRequestMessage(method, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // GET and DELETE pass null and go out without content.
        if (body is not null)
        {
            request.Content = JsonContent.Create(body);
        }

        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check so its error text is available for the
        // exception.
        var raw = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var (code, message) = ReadError(raw);
            // The message carries the numeric status, e.g. "Graph-Ordner: 404 …" for a not-found
            // reply.
            throw new GraphApiException((int)response.StatusCode, code, $"Graph-Ordner: {(int)response.StatusCode} {message}");
        }

        // An empty or blank body yields null; a non-null document is disposed by the caller, as
        // FindIdAsync does with using.
        return string.IsNullOrWhiteSpace(raw) ? null : JsonDocument.Parse(raw);
    }

    /// <summary>
    /// Expects Graph's {"error":{"code","message"}} shape; a null code becomes empty and a null
    /// message falls back to the raw body.
    /// </summary>
    private static (string Code, string Message) ReadError(string raw)
    {
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var error = doc.RootElement.GetProperty("error");
            return (error.GetProperty("code").GetString() ?? string.Empty, error.GetProperty("message").GetString() ?? raw);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // Non-JSON, a missing property or a non-object element all end here; e.g. a plain "Bad
            // Gateway" reply gives ("", "Bad Gateway").
            return (string.Empty, raw);
        }
    }
}
