using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace DalroLia.Stubs;

/// <summary>
/// Common ground of the stand-ins: an <see cref="HttpMessageHandler"/> that answers in memory, so a test hands
/// a client <c>new HttpClient(standIn)</c> and no request leaves the process. Every request is kept in
/// <see cref="Requests"/> (method and path) for the test to see what the client called.
/// </summary>
public abstract class StandInHandler : HttpMessageHandler
{
    private readonly object _gate = new();
    private readonly List<string> _requests = new();

    /// <summary>"METHOD /path?query" of every request received, oldest first.</summary>
    public IReadOnlyList<string> Requests
    {
        get { lock (_gate) return _requests.ToList(); }
    }

    protected sealed override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var body = request.Content is null ? Array.Empty<byte>() : await request.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        HttpResponseMessage response;
        lock (_gate)
        {
            _requests.Add($"{request.Method} {request.RequestUri!.PathAndQuery}");
            response = Handle(request, body);
        }
        response.RequestMessage = request;
        return response;
    }

    /// <summary>Answers one request; runs under the handler's lock, so state needs no further locking.</summary>
    protected abstract HttpResponseMessage Handle(HttpRequestMessage request, byte[] body);

    /// <summary>Runs <paramref name="action"/> under the same lock as requests, for state the test changes.</summary>
    protected T Locked<T>(Func<T> action)
    {
        lock (_gate) return action();
    }

    protected void Locked(Action action)
    {
        lock (_gate) action();
    }

    protected static HttpResponseMessage Json(HttpStatusCode status, JsonNode? node)
        => new(status) { Content = new StringContent(node?.ToJsonString() ?? "null", Encoding.UTF8, "application/json") };

    protected static HttpResponseMessage Bytes(byte[] data, string mime)
    {
        var content = new ByteArrayContent(data);
        content.Headers.ContentType = MediaTypeHeaderValue.TryParse(mime, out var type) ? type : new MediaTypeHeaderValue("application/octet-stream");
        return new HttpResponseMessage(HttpStatusCode.OK) { Content = content };
    }

    protected static HttpResponseMessage Empty(HttpStatusCode status) => new(status) { Content = new ByteArrayContent(Array.Empty<byte>()) };

    protected static JsonNode? ParseJson(byte[] body)
    {
        if (body.Length == 0) return null;
        try { return JsonNode.Parse(body); }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>The bearer value of the Authorization header, or null.</summary>
    protected static string? Bearer(HttpRequestMessage request)
    {
        if (!request.Headers.TryGetValues("Authorization", out var values)) return null;
        var value = string.Join(" ", values);
        return value.StartsWith("Bearer ", StringComparison.Ordinal) ? value["Bearer ".Length..] : null;
    }

    protected static string? Header(HttpRequestMessage request, string name)
        => request.Headers.TryGetValues(name, out var values) ? string.Join(",", values) : null;

    /// <summary>The query of a request as name → value (unescaped; the last one wins).</summary>
    protected static Dictionary<string, string> Query(Uri uri)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var pair = part.Split('=', 2);
            result[Uri.UnescapeDataString(pair[0].Replace('+', ' '))] = pair.Length == 2 ? Uri.UnescapeDataString(pair[1].Replace('+', ' ')) : string.Empty;
        }
        return result;
    }
}
