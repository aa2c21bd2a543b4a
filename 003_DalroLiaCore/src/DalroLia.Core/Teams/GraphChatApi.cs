/*
 * Wraps the Microsoft Graph calls for Teams chats: listing chats and messages, creating chats, and
 * sending, editing, reacting to and soft-deleting messages, plus uploading and downloading chat
 * files. Requests go through SendAsync and SendRequestAsync, which add the caller's bearer token
 * and turn failures into exceptions via ThrowAsync. They parse success bodies as JSON, or give
 * null when a body is empty. Paged lists follow @odata.nextLink until it is missing or maxPages is
 * reached. Static helpers read JSON leniently, so absent or non-string fields become empty strings
 * or null dates.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DalroLia.Core.Teams;

/// <summary>
/// Die Graph-Aufrufe der Teams-Chats (<c>/me/chats</c>, <c>/chats/{id}/messages</c>, OneDrive-Upload) und das
/// Übersetzen der Antworten in die Graph-DTOs. Das Token kommt vom Aufrufer. Ohne <see cref="HttpClient.BaseAddress"/>
/// geht es an <see cref="Root"/>.
/// </summary>
public sealed partial class GraphChatApi
{
    /// <summary>
    /// Base for relative paths when the HttpClient has no BaseAddress; its trailing slash makes
    /// "me" resolve to .../v1.0/me instead of replacing the last segment.
    /// </summary>
    public const string Root = "https://graph.microsoft.com/v1.0/";
    private const int PageSize = 50;
    private const string ChatFilesFolder = "Microsoft Teams Chat Files";

    /// <summary>
    /// Maps the Graph reaction names to emoji case-insensitively; any other reaction type is passed
    /// through as its raw text.
    /// </summary>
    private static readonly Dictionary<string, string> ReactionEmoji = new(StringComparer.OrdinalIgnoreCase)
    {
        ["like"] = "👍", ["heart"] = "❤️", ["laugh"] = "😆", ["surprised"] = "😮", ["sad"] = "😢", ["angry"] = "😡",
    };

    private readonly HttpClient _http;

    public GraphChatApi(HttpClient http) => _http = http;

    /// <summary>
    /// Absolute http or https strings, such as next links and hosted-content URLs, are used
    /// unchanged. Anything else, including absolute URIs with another scheme, is resolved against
    /// BaseAddress or Root.
    /// </summary>
    private Uri Url(string relativeOrAbsolute) =>
        Uri.TryCreate(relativeOrAbsolute, UriKind.Absolute, out var absolute) && absolute.Scheme.StartsWith("http", StringComparison.Ordinal)
            ? absolute
            : new Uri(_http.BaseAddress ?? new Uri(Root), relativeOrAbsolute);

    public async Task<GraphMe> GetMeAsync(string token, CancellationToken ct)
    {
        var json = await SendAsync(HttpMethod.Get, "me?$select=id,displayName,userPrincipalName", token, null, ct).ConfigureAwait(false);
        return new GraphMe(Str(json, "id"), Str(json, "displayName"), Str(json, "userPrincipalName"));
    }

    public async Task<IReadOnlyList<GraphChatDto>> ListChatsAsync(string token, GraphMe me, int maxPages, CancellationToken ct)
    {
        var chats = new List<GraphChatDto>();
        string? next = $"me/chats?$expand=members,lastMessagePreview&$top={PageSize}";
        // maxPages 0 sends no request and returns an empty list; the loop also stops as soon as a
        // page has no next link.
        for (var page = 0; next is not null && page < maxPages; page++)
        {
            var json = await SendAsync(HttpMethod.Get, next, token, null, ct).ConfigureAwait(false);
            foreach (var chat in Items(json))
            {
                // Every member except the caller, matched by userId case-insensitively,
                // contributes a display name or else an email; members with neither are dropped.
                var others = (chat?["members"] as JsonArray ?? [])
                    .Where(m => !string.Equals(Str(m, "userId"), me.Id, StringComparison.OrdinalIgnoreCase))
                    .Select(m => FirstNonEmpty(Str(m, "displayName"), Str(m, "email")))
                    .Where(n => n.Length > 0)
                    .ToList();
                var topic = Str(chat, "topic");
                var preview = chat?["lastMessagePreview"];
                // Without a topic the title joins the other members' names, e.g. members X and Y
                // give "X, Y". The last-message time falls back from the preview to the chat's
                // last update. The snippet is null only when there is no preview.
                chats.Add(new GraphChatDto
                {
                    ExternalId = Str(chat, "id"),
                    TopicOrTitle = topic.Length > 0 ? topic : string.Join(", ", others),
                    ChatType = FirstNonEmpty(Str(chat, "chatType"), TeamsChatKind.OneOnOne),
                    Participants = others,
                    LastMessageAt = Date(preview, "createdDateTime") ?? Date(chat, "lastUpdatedDateTime"),
                    LastMessageSnippet = preview is null ? null : Plain(Str(preview?["body"], "content")),
                });
            }
            next = NextLink(json);
        }
        return chats;
    }

    public async Task<GraphPage<GraphChatMessageDto>> ListMessagesAsync(string token, string nextLink, string chatId, GraphMe me, CancellationToken ct)
    {
        // An empty nextLink fetches the first page, otherwise the given link is followed. Callers
        // page by passing back the returned NextLink, which is null on the last page.
        var url = string.IsNullOrEmpty(nextLink) ? $"chats/{Uri.EscapeDataString(chatId)}/messages?$top={PageSize}" : nextLink;
        var json = await SendAsync(HttpMethod.Get, url, token, null, ct).ConfigureAwait(false);
        return new GraphPage<GraphChatMessageDto>
        {
            Items = Items(json).Select(m => ToMessage(m, me)).ToList(),
            NextLink = NextLink(json),
        };
    }

    public async Task<IReadOnlyList<GraphChatMessageDto>> ListMessagesModifiedSinceAsync(
        string token, string chatId, GraphMe me, DateTimeOffset since, int maxPages, CancellationToken ct)
    {
        // The timestamp is written in UTC with milliseconds and a Z suffix, and the whole filter
        // expression is escaped for the query string.
        var filter = Uri.EscapeDataString($"lastModifiedDateTime gt {since.UtcDateTime:yyyy-MM-ddTHH:mm:ss.fffZ}");
        // Newest changes come first, so with maxPages 2 at most 100 of the most recently modified
        // messages are returned.
        string? next = $"chats/{Uri.EscapeDataString(chatId)}/messages?$top={PageSize}&$orderby=lastModifiedDateTime desc&$filter={filter}";
        var messages = new List<GraphChatMessageDto>();
        for (var page = 0; next is not null && page < maxPages; page++)
        {
            var json = await SendAsync(HttpMethod.Get, next, token, null, ct).ConfigureAwait(false);
            messages.AddRange(Items(json).Select(m => ToMessage(m, me)));
            next = NextLink(json);
        }
        return messages;
    }

    public async Task<string> CreateChatAsync(string token, GraphMe me, IReadOnlyList<string> memberAddresses, string? topic, CancellationToken ct)
    {
        static JsonObject Member(string user) => new()
        {
            ["@odata.type"] = "#microsoft.graph.aadUserConversationMember",
            ["roles"] = new JsonArray("owner"),
            ["user@odata.bind"] = $"https://graph.microsoft.com/v1.0/users('{user}')",
        };

        // The caller and every given address become owner members, each address bound through the
        // users('...') reference after trimming.
        var members = new JsonArray(Member(me.Id));
        foreach (var address in memberAddresses) members.Add(Member(address.Trim()));
        // One other address gives a one-on-one chat and two or more give a group chat. With no
        // addresses the body still asks for a one-on-one chat holding only the caller. A topic is
        // sent only for groups.
        var group = memberAddresses.Count > 1;
        var body = new JsonObject { ["chatType"] = group ? TeamsChatKind.Group : TeamsChatKind.OneOnOne, ["members"] = members };
        if (group && !string.IsNullOrWhiteSpace(topic)) body["topic"] = topic.Trim();
        var json = await SendAsync(HttpMethod.Post, "chats", token, body, ct).ConfigureAwait(false);
        // Returns the new chat id, or an empty string if the response has none.
        return Str(json, "id");
    }

    public async Task<GraphUploadedFile> UploadFileAsync(string token, string fileName, Stream content, CancellationToken ct)
    {
        // Folder and file name are escaped as path segments; conflictBehavior=rename lets the
        // service pick a new name instead of overwriting an existing file.
        var path = $"me/drive/root:/{Uri.EscapeDataString(ChatFilesFolder)}/{Uri.EscapeDataString(fileName)}:/content?@microsoft.graph.conflictBehavior=rename";
        using var request = new HttpRequestMessage(HttpMethod.Put, Url(path)) { Content = new StreamContent(content) };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        var json = await SendRequestAsync(request, token, ct).ConfigureAwait(false);
        // Teams nennt den Anhang mit der GUID aus dem eTag des DriveItems: "{GUID},1".
        var etag = Str(json, "eTag").Trim('"');
        // Example: the quoted eTag "{ABC},1" loses its quotes, keeps the part before the comma and
        // drops the braces, giving ABC; with no eTag the DriveItem id is used instead.
        var guid = etag.Split(',')[0].Trim('{', '}');
        return new GraphUploadedFile
        {
            Name = FirstNonEmpty(Str(json, "name"), fileName),
            ShareUrl = Str(json, "webUrl"),
            AttachmentId = guid.Length > 0 ? guid : Str(json, "id"),
        };
    }

    public async Task<string> SendMessageAsync(string token, string chatId, string content, bool html,
        IEnumerable<GraphOutgoingAttachment> attachments, CancellationToken ct)
    {
        var json = await SendAsync(HttpMethod.Post, $"chats/{Uri.EscapeDataString(chatId)}/messages", token,
            MessageBody(content, html, attachments), ct).ConfigureAwait(false);
        return Str(json, "id");
    }

    public Task EditMessageAsync(string token, string chatId, string messageId, string content, bool html,
        IEnumerable<GraphOutgoingAttachment>? attachments, CancellationToken ct)
        => SendAsync(HttpMethod.Patch, $"chats/{Uri.EscapeDataString(chatId)}/messages/{Uri.EscapeDataString(messageId)}", token,
            MessageBody(content, html, attachments), ct);

    public Task ReactAsync(string token, string chatId, string messageId, string emoji, bool set, CancellationToken ct)
        => SendAsync(HttpMethod.Post,
            $"chats/{Uri.EscapeDataString(chatId)}/messages/{Uri.EscapeDataString(messageId)}/{(set ? "setReaction" : "unsetReaction")}",
            token, new JsonObject { ["reactionType"] = emoji }, ct);

    /// <summary>
    /// Soft deletion goes through the users/{id} path, so the caller's own id is needed besides the
    /// chat and message ids.
    /// </summary>
    public Task SoftDeleteMessageAsync(string token, string meId, string chatId, string messageId, CancellationToken ct)
        => SendAsync(HttpMethod.Post,
            $"users/{Uri.EscapeDataString(meId)}/chats/{Uri.EscapeDataString(chatId)}/messages/{Uri.EscapeDataString(messageId)}/softDelete",
            token, null, ct);

    public async Task<byte[]> DownloadAttachmentAsync(string token, GraphAttachmentDto attachment, CancellationToken ct)
    {
        // Eingebettete Bilder liegen bei Graph selbst; geteilte Dateien über die shares-API (u!base64url).
        var url = attachment.IsHostedContent
            ? attachment.Url
            : "shares/u!" + Convert.ToBase64String(Encoding.UTF8.GetBytes(attachment.Url)).TrimEnd('=').Replace('/', '_').Replace('+', '-') + "/driveItem/content";
        // Sent directly rather than through SendRequestAsync because the body is binary and must
        // not be parsed as JSON; failures still throw through ThrowAsync.
        using var request = new HttpRequestMessage(HttpMethod.Get, Url(url));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            await ThrowAsync(response, ct).ConfigureAwait(false);
        }
        return await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Das Zitat einer Antwort als <c>messageReference</c>-Anhang, den Teams als Zitatblock zeigt.</summary>
    public static GraphOutgoingAttachment BuildReplyAttachment(GraphReplyReference reply, string id) => new()
    {
        Id = id,
        ContentType = GraphOutgoingAttachment.MessageReferenceType,
        Content = new JsonObject
        {
            ["messageId"] = reply.MessageId,
            ["messagePreview"] = reply.Preview,
            ["messageSender"] = new JsonObject
            {
                ["user"] = new JsonObject { ["id"] = reply.SenderId, ["displayName"] = reply.SenderName },
            },
        }.ToJsonString(),
    };

    // ---------------------------------------------------------------- Übersetzen

    private static GraphChatMessageDto ToMessage(JsonNode? m, GraphMe me)
    {
        var user = m?["from"]?["user"];
        var html = Str(m?["body"], "content");
        var isHtml = string.Equals(Str(m?["body"], "contentType"), "html", StringComparison.OrdinalIgnoreCase);
        var attachments = new List<GraphAttachmentDto>();
        TeamsQuote? reply = null;
        // A messageReference attachment carries the quoted message as JSON text. If that text
        // fails to parse the quote is skipped, and with several quotes the last one wins.
        // Reference attachments become downloadable files; other attachment types are ignored.
        foreach (var a in m?["attachments"] as JsonArray ?? [])
        {
            var type = Str(a, "contentType");
            if (type == GraphOutgoingAttachment.MessageReferenceType)
            {
                try
                {
                    var quote = JsonNode.Parse(Str(a, "content"));
                    reply = new TeamsQuote(Str(quote, "messageId"),
                        Str(quote?["messageSender"]?["user"], "displayName"), Str(quote, "messagePreview"));
                }
                catch (JsonException)
                {
                }
            }
            else if (type == GraphOutgoingAttachment.ReferenceType)
            {
                attachments.Add(new GraphAttachmentDto { ExternalId = Str(a, "id"), Name = Str(a, "name"), Url = Str(a, "contentUrl") });
            }
        }

        // Inline images exist only in HTML bodies. Each hosted-content img becomes an attachment
        // numbered in order of appearance, its src HTML-decoded because attribute values carry
        // entities such as &amp;.
        if (isHtml)
        {
            var index = 0;
            foreach (Match image in HostedImageRegex().Matches(html))
            {
                index++;
                attachments.Add(new GraphAttachmentDto
                {
                    ExternalId = image.Groups["id"].Value,
                    Name = $"Bild {index}.png",
                    Url = WebUtility.HtmlDecode(image.Groups["src"].Value),
                    IsHostedContent = true,
                });
            }
        }

        // Messages without a user sender take the display name of the sending application. A
        // message is the caller's own only when a non-empty sender id matches. SentAt falls back
        // to DateTimeOffset.MinValue when the creation time is missing. A JSON null
        // deletedDateTime does not mark a message deleted.
        var fromId = Str(user, "id");
        return new GraphChatMessageDto
        {
            ExternalId = Str(m, "id"),
            FromDisplay = FirstNonEmpty(Str(user, "displayName"), Str(m?["from"]?["application"], "displayName")),
            FromId = fromId,
            BodyHtml = isHtml ? html : null,
            BodyText = isHtml ? Plain(html) : html.Trim(),
            Attachments = attachments,
            SentAt = Date(m, "createdDateTime") ?? DateTimeOffset.MinValue,
            LastModifiedAt = Date(m, "lastModifiedDateTime"),
            IsFromSelf = fromId.Length > 0 && string.Equals(fromId, me.Id, StringComparison.OrdinalIgnoreCase),
            IsDeleted = m?["deletedDateTime"] is JsonValue,
            MessageType = FirstNonEmpty(Str(m, "messageType"), "message"),
            Reactions = (m?["reactions"] as JsonArray ?? [])
                .Select(r =>
                {
                    // Reaction names from the map become emoji and others stay verbatim; entries
                    // with an empty type are dropped afterwards.
                    var type = Str(r, "reactionType");
                    var userId = Str(r?["user"]?["user"], "id");
                    return new GraphReactionDto(ReactionEmoji.TryGetValue(type, out var emoji) ? emoji : type, userId,
                        string.Equals(userId, me.Id, StringComparison.OrdinalIgnoreCase));
                })
                .Where(r => r.Emoji.Length > 0)
                .ToList(),
            Reply = reply,
        };
    }

    private static JsonObject MessageBody(string content, bool html, IEnumerable<GraphOutgoingAttachment>? attachments)
    {
        var body = new JsonObject
        {
            ["body"] = new JsonObject { ["contentType"] = html ? "html" : "text", ["content"] = content },
        };
        // The attachments array is added only for at least one attachment, and each item omits an
        // empty contentUrl, an empty name and a null content.
        var list = attachments?.ToList() ?? [];
        if (list.Count > 0)
        {
            var array = new JsonArray();
            foreach (var a in list)
            {
                var item = new JsonObject { ["id"] = a.Id, ["contentType"] = a.ContentType };
                if (a.ContentUrl.Length > 0) item["contentUrl"] = a.ContentUrl;
                if (a.Name.Length > 0) item["name"] = a.Name;
                if (a.Content is not null) item["content"] = a.Content;
                array.Add(item);
            }
            body["attachments"] = array;
        }
        return body;
    }

    private static string Plain(string html)
    {
        // Breaks become newlines before tags are stripped, and entities are decoded only after
        // stripping, so encoded markup survives as text. Example: "a<br>b&amp;<i>c</i>" gives
        // "a\nb&c".
        var text = BreakRegex().Replace(html ?? string.Empty, "\n");
        text = WebUtility.HtmlDecode(TagRegex().Replace(text, string.Empty));
        return text.Replace('\u00A0', ' ').Trim();
    }

    // ---------------------------------------------------------------- HTTP

    private async Task<JsonNode?> SendAsync(HttpMethod method, string url, string token, JsonNode? body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, Url(url));
        if (body is not null)
        {
            // Only calls with a body get JSON content; body-less GETs and POSTs send none.
            request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        }
        return await SendRequestAsync(request, token, ct).ConfigureAwait(false);
    }

    private async Task<JsonNode?> SendRequestAsync(HttpRequestMessage request, string token, CancellationToken ct)
    {
        // Every request made through here carries the bearer token and asks for JSON.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            await ThrowAsync(response, ct).ConfigureAwait(false);
        }
        var raw = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // Empty success bodies return null, which Str then reads as empty fields; a non-JSON body
        // makes Parse throw.
        return string.IsNullOrWhiteSpace(raw) ? null : JsonNode.Parse(raw);
    }

    private static async Task ThrowAsync(HttpResponseMessage response, CancellationToken ct)
    {
        var raw = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // The message starts as the raw body, so a non-JSON error response still surfaces its text
        // with an empty code.
        string code = string.Empty, message = raw;
        try
        {
            var error = JsonNode.Parse(raw)?["error"];
            code = Str(error, "code");
            message = FirstNonEmpty(Str(error, "message"), raw);
        }
        catch (JsonException)
        {
        }

        var status = (int)response.StatusCode;
        // A 401 always becomes a GraphAuthException requesting sign-in. Every other status becomes
        // a GraphApiException with status and code, its message cut to 300 characters plus an
        // ellipsis.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new GraphAuthException(GraphAuthFailure.SignInRequired, Array.Empty<string>(), $"Graph {status}: {message}");
        }
        throw new GraphApiException(status, code, $"Graph {status} {code}: {(message.Length <= 300 ? message : message[..300] + "…")}".Trim());
    }

    /// <summary>
    /// Graph collections sit under "value"; a missing or non-array value yields no items.
    /// </summary>
    private static IEnumerable<JsonNode?> Items(JsonNode? json) => json?["value"] as JsonArray ?? [];

    private static string? NextLink(JsonNode? json)
    {
        // The next link is an absolute URL, which Url passes through unchanged; an empty value
        // ends paging.
        var next = Str(json, "@odata.nextLink");
        return next.Length == 0 ? null : next;
    }

    /// <summary>
    /// Only string values are returned; numbers, booleans, objects, arrays, JSON null and absent
    /// properties all give an empty string, e.g. {"id":5} yields "".
    /// </summary>
    private static string Str(JsonNode? node, string name) =>
        node is JsonObject obj && obj.TryGetPropertyValue(name, out var value) && value is JsonValue v && v.TryGetValue<string>(out var s)
            ? s
            : string.Empty;

    /// <summary>
    /// Timestamps without an offset are taken as UTC; empty or unparseable text gives null.
    /// </summary>
    private static DateTimeOffset? Date(JsonNode? node, string name) =>
        DateTimeOffset.TryParse(Str(node, name), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var value) ? value : null;

    private static string FirstNonEmpty(string first, string second) => first.Length > 0 ? first : second;

    /// <summary>
    /// Captures double-quoted img sources ending in /hostedContents/{id}/$value, with the id
    /// segment as its own group.
    /// </summary>
    [GeneratedRegex(@"<img[^>]*\bsrc=""(?<src>[^""]*/hostedContents/(?<id>[^/""]+)/\$value)""", RegexOptions.IgnoreCase)]
    private static partial Regex HostedImageRegex();

    [GeneratedRegex(@"<br\s*/?>|</p>|</div>", RegexOptions.IgnoreCase)]
    private static partial Regex BreakRegex();

    [GeneratedRegex("<[^>]+>")]
    private static partial Regex TagRegex();
}
