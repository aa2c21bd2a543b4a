// Stands in for the Selleno school platform's API under /app/api/v1 (default host https://www.selleno.com):
//   GET  /app/api/v1/today/[?date=yyyy-MM-dd]   the day's board (tasks, timetable, grades) the test put there
//   POST /app/api/v1/browser-ticket/            {"resource":"lesson|task|page","id"|"path":…,"date"?} → {"launch_url":…}
//   GET  /app/api/v1/vault/items/               the Mappe cards it holds: {"items":[{"id","updated_at_ms","deleted","data"}]}
//   POST /app/api/v1/vault/items/               {"items":[…]}: keeps each card unless the server's copy is newer
//   PUT  /app/api/v1/vault/files/{fileId}/      {"card_id","name","mime","data"(base64)}
//   GET  /app/api/v1/vault/files/{fileId}/      the file's bytes (404 when it is not there)
//   DELETE /app/api/v1/vault/files/{fileId}/
// Every call needs "Authorization: Bearer <token>" with the token the test set; anything else is refused with
// 401 {"error":"invalid_token"}, as Selleno answers. Errors carry Selleno's codes ({"error":"<code>"}).
using System.Globalization;
using System.Net;
using System.Text.Json.Nodes;

namespace DalroLia.Stubs;

public sealed class SellenoStandIn : StandInHandler
{
    private readonly Dictionary<DateOnly, string> _days = new();
    private readonly Dictionary<Guid, SellenoVaultItem> _items = new();
    private readonly Dictionary<Guid, SellenoVaultFile> _files = new();
    private readonly List<SellenoTicket> _tickets = new();

    /// <summary>The one token the server accepts.</summary>
    public string Token { get; set; } = string.Empty;

    /// <summary>The server's "today" (the day served without ?date=, and the centre of the ±366-day window).</summary>
    public DateOnly Today { get; set; } = DateOnly.FromDateTime(DateTime.Now);

    /// <summary>Puts the board of one day (the Today JSON document) on the server.</summary>
    public void SetDay(DateOnly date, string todayJson) => Locked(() => _days[date] = JsonNode.Parse(todayJson)!.ToJsonString());

    /// <summary>A card as another device left it on the server.</summary>
    public void PutItem(Guid id, long updatedAtMs, bool deleted, string? data) => Locked(() => _items[id] = new SellenoVaultItem(id, updatedAtMs, deleted, data));

    public IReadOnlyList<SellenoVaultItem> Items => Locked(() => _items.Values.ToList());

    public IReadOnlyList<SellenoVaultFile> Files => Locked(() => _files.Values.ToList());

    public IReadOnlyList<SellenoTicket> Tickets => Locked(() => _tickets.ToList());

    protected override HttpResponseMessage Handle(HttpRequestMessage request, byte[] body)
    {
        var bearer = Bearer(request);
        if (string.IsNullOrEmpty(Token) || bearer != Token)
            return Error(HttpStatusCode.Unauthorized, "invalid_token");

        var uri = request.RequestUri!;
        var segments = uri.AbsolutePath.Trim('/').Split('/');
        if (segments.Length < 4 || segments[0] != "app" || segments[1] != "api" || segments[2] != "v1")
            return Error(HttpStatusCode.NotFound, "not_found");

        var method = request.Method.Method;
        return segments[3..] switch
        {
            ["today"] => method == "GET" ? GetToday(uri) : Error(HttpStatusCode.MethodNotAllowed, "method_not_allowed"),
            ["browser-ticket"] => method == "POST" ? Ticket(uri, ParseJson(body)) : Error(HttpStatusCode.MethodNotAllowed, "method_not_allowed"),
            ["vault", "items"] => method switch
            {
                "GET" => Json(HttpStatusCode.OK, new JsonObject { ["items"] = new JsonArray(_items.Values.Select(ItemJson).ToArray()) }),
                "POST" => PushItems(ParseJson(body)),
                _ => Error(HttpStatusCode.MethodNotAllowed, "method_not_allowed"),
            },
            ["vault", "files", var id] when Guid.TryParse(id, out var fileId) => method switch
            {
                "PUT" => PutFile(fileId, ParseJson(body)),
                "GET" => _files.TryGetValue(fileId, out var file) ? Bytes(file.Data, file.Mime) : Error(HttpStatusCode.NotFound, "not_found"),
                "DELETE" => _files.Remove(fileId) ? Empty(HttpStatusCode.NoContent) : Error(HttpStatusCode.NotFound, "not_found"),
                _ => Error(HttpStatusCode.MethodNotAllowed, "method_not_allowed"),
            },
            _ => Error(HttpStatusCode.NotFound, "not_found"),
        };
    }

    private HttpResponseMessage GetToday(Uri uri)
    {
        var query = Query(uri);
        var date = Today;
        if (query.Count > 1 || (query.Count == 1 && !query.ContainsKey("date")))
            return Error(HttpStatusCode.BadRequest, "invalid_date");
        if (query.TryGetValue("date", out var text)
            && (!DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
                || Math.Abs(date.DayNumber - Today.DayNumber) > 366))
            return Error(HttpStatusCode.BadRequest, "invalid_date");

        // A day nobody filled is a day without lessons or tasks.
        var json = _days.TryGetValue(date, out var day)
            ? day
            : new JsonObject { ["date"] = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) }.ToJsonString();
        return Json(HttpStatusCode.OK, JsonNode.Parse(json));
    }

    private HttpResponseMessage Ticket(Uri uri, JsonNode? json)
    {
        var resource = (string?)json?["resource"];
        var id = (string?)json?[resource == "page" ? "path" : "id"];
        var date = (string?)json?["date"];
        if (resource is not ("lesson" or "task" or "page") || string.IsNullOrWhiteSpace(id)
            || (resource == "page" && !id.StartsWith('/'))
            || (resource == "lesson" && !DateOnly.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)))
            return Error(HttpStatusCode.BadRequest, "invalid_request");

        var ticket = new SellenoTicket(Guid.NewGuid().ToString("N"), resource, id, date);
        _tickets.Add(ticket);
        var launch = $"https://{uri.Authority}/app/launch/?ticket={ticket.Ticket}";
        return Json(HttpStatusCode.OK, new JsonObject { ["launch_url"] = launch, ["expires_in"] = 60 });
    }

    private HttpResponseMessage PushItems(JsonNode? json)
    {
        if (json?["items"] is not JsonArray items)
            return Error(HttpStatusCode.BadRequest, "invalid_request");
        var saved = 0;
        foreach (var node in items)
        {
            if (!Guid.TryParse((string?)node?["id"], out var id) || node?["updated_at_ms"] is null)
                return Error(HttpStatusCode.BadRequest, "invalid_request");
            var item = new SellenoVaultItem(id, (long)node["updated_at_ms"]!, (bool?)node["deleted"] ?? false, (string?)node["data"]);
            // The newer copy wins; an older one from a device that was offline is ignored.
            if (_items.TryGetValue(id, out var held) && held.UpdatedAtMs >= item.UpdatedAtMs) continue;
            _items[id] = item;
            saved++;
        }
        return Json(HttpStatusCode.OK, new JsonObject { ["saved"] = saved });
    }

    private HttpResponseMessage PutFile(Guid fileId, JsonNode? json)
    {
        byte[] data;
        try { data = Convert.FromBase64String((string?)json?["data"] ?? string.Empty); }
        catch (FormatException) { return Error(HttpStatusCode.BadRequest, "invalid_request"); }
        if (!Guid.TryParse((string?)json?["card_id"], out var cardId) || string.IsNullOrWhiteSpace((string?)json?["name"]))
            return Error(HttpStatusCode.BadRequest, "invalid_request");
        var created = !_files.ContainsKey(fileId);
        _files[fileId] = new SellenoVaultFile(fileId, cardId, (string)json!["name"]!, (string?)json["mime"] ?? "application/octet-stream", data);
        return Empty(created ? HttpStatusCode.Created : HttpStatusCode.OK);
    }

    private static JsonNode ItemJson(SellenoVaultItem item) => new JsonObject
    {
        ["id"] = item.Id.ToString(),
        ["updated_at_ms"] = item.UpdatedAtMs,
        ["deleted"] = item.Deleted,
        ["data"] = item.Data,
    };

    private static HttpResponseMessage Error(HttpStatusCode status, string code) => Json(status, new JsonObject { ["error"] = code });
}

/// <summary>A Mappe card as the Selleno server keeps it (the payload is the app's own JSON, opaque to the server).</summary>
public sealed record SellenoVaultItem(Guid Id, long UpdatedAtMs, bool Deleted, string? Data);

/// <summary>A file of a Mappe card on the Selleno server.</summary>
public sealed record SellenoVaultFile(Guid Id, Guid CardId, string Name, string Mime, byte[] Data);

/// <summary>A browser ticket the server issued.</summary>
public sealed record SellenoTicket(string Ticket, string Resource, string Id, string? Date);
