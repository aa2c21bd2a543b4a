using System.Text.Json;

namespace DalroLia.Core.Selleno;

/// <summary>
/// The error codes of the Selleno API: an error response carries <c>{"error": "&lt;code&gt;"}</c>,
/// and the code names what to fix.
/// </summary>
public static class SellenoApiErrors
{
    /// <summary>The date is not <c>YYYY-MM-DD</c> or more than 366 days away.</summary>
    public const string InvalidDate = "invalid_date";

    /// <summary>Unknown, expired or revoked token.</summary>
    public const string InvalidToken = "invalid_token";

    /// <summary>The token lacks the endpoint's scope (exposed as 403).</summary>
    public const string InsufficientScope = "insufficient_scope";

    /// <summary>A method other than the allowed one was used.</summary>
    public const string MethodNotAllowed = "method_not_allowed";

    /// <summary>Too many requests.</summary>
    public const string RateLimited = "rate_limited";

    /// <summary>Selleno's server-side failure.</summary>
    public const string ServerError = "server_error";

    /// <summary>
    /// The error code from a JSON body (or a bare code string), or <c>null</c> if there is none: an empty or
    /// HTML body (e.g. a proxy error page) never yields a code.
    /// </summary>
    public static string? ReadCode(string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        // The byte order mark is stripped after trimming, so a leading BOM can't hide a '<' or '{'
        // from the checks below.
        var text = body.Trim().TrimStart('\uFEFF');
        if (IsHtml(text)) return null;

        // A bare code, with or without quotes (e.g. "rate_limited"), is recognised before any JSON
        // parsing; matching ignores case.
        var direct = Canonical(text.Trim('"'));
        if (direct != null) return direct;

        try
        {
            using var doc = JsonDocument.Parse(text);
            // Valid JSON with no known code anywhere in the searched properties yields null, not
            // an error.
            return Find(doc.RootElement);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>A clear sentence for showing the user, or <c>null</c> for an unknown code.</summary>
    public static string? Message(string? code) => Canonical(code) switch
    {
        InvalidDate => "Das Datum ist ungültig. Erlaubt ist nur JJJJ-MM-TT, höchstens 366 Tage ab heute.",
        InvalidToken => "Der Token ist ungültig, abgelaufen oder widerrufen.",
        InsufficientScope => "Der Token hat nicht die nötigen Rechte.",
        MethodNotAllowed => "Diese Methode ist nicht erlaubt.",
        RateLimited => "Zu viele Anfragen. Bitte später erneut versuchen.",
        ServerError => "Selleno meldet einen Serverfehler.",
        _ => null
    };

    /// <summary>The plain HTTP-status message, for responses without a recognised code.</summary>
    public static string StatusMessage(int status) =>
        $"Selleno antwortet mit Status {status.ToString(System.Globalization.CultureInfo.InvariantCulture)}.";

    /// <summary>
    /// Appends the called URL to an error message, so reports show <i>where</i> the request went.
    /// </summary>
    public static string WithCalledUrl(string message, string? calledUrl) =>
        string.IsNullOrWhiteSpace(calledUrl) ? message : $"{message} {calledUrl.Trim()}";

    /// <summary>Whether a known code belongs to the given HTTP status.</summary>
    public static bool AppliesTo(string? errorCode, int status) => Canonical(errorCode) switch
    {
        InvalidDate => status == 400,
        InvalidToken => status == 401,
        InsufficientScope => status == 403,
        MethodNotAllowed => status == 405,
        RateLimited => status == 429,
        ServerError => status == 500,
        _ => false
    };

    /// <summary>The clear sentence for the code — only if it fits the status, otherwise the status message.</summary>
    public static string Describe(string? errorCode, int? statusCode)
    {
        // A code counts only with its own status, e.g. "rate_limited" with status 500 falls back
        // to the status message. Message is non-null here because AppliesTo is true only for known
        // codes.
        if (errorCode != null && statusCode is { } s && AppliesTo(errorCode, s))
            return Message(errorCode)!;
        // A null status means no HTTP response arrived at all.
        return statusCode is { } status ? StatusMessage(status) : "Selleno nicht erreichbar.";
    }

    /// <summary>Whether the body looks like an HTML page rather than JSON.</summary>
    private static bool IsHtml(string text)
    {
        var t = text.TrimStart();
        // Any body starting with '<' counts as markup, XML included.
        if (t.StartsWith('<')) return true;
        // These markers match anywhere, so HTML preceded by other text is still caught.
        return t.Contains("<html", StringComparison.OrdinalIgnoreCase) ||
               t.Contains("<!DOCTYPE", StringComparison.OrdinalIgnoreCase) ||
               t.Contains("<head", StringComparison.OrdinalIgnoreCase) ||
               t.Contains("<body", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Depth-first search for a known code in strings, the usual error properties of objects, and arrays.</summary>
    private static string? Find(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.String:
                return Canonical(element.GetString());
            case JsonValueKind.Object:
                // The order is the priority: a later property is used only if the earlier ones
                // yield no known code. Other property names are never searched.
                foreach (var name in new[] { "error", "code", "error_code", "type", "detail", "reason" })
                {
                    if (TryProp(element, name, out var sub))
                    {
                        // Values are searched recursively, so {"error":{"code":"invalid_token"}}
                        // yields "invalid_token".
                        var code = Find(sub);
                        if (code != null) return code;
                    }
                }
                return null;
            case JsonValueKind.Array:
                foreach (var item in element.EnumerateArray())
                {
                    var code = Find(item);
                    if (code != null) return code;
                }
                return null;
            default:
                return null;
        }
    }

    private static bool TryProp(JsonElement obj, string name, out JsonElement value)
    {
        // The exact name is tried first; otherwise the first property whose name matches ignoring
        // case, e.g. "Error", is used.
        if (obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out value)) return true;
        if (obj.ValueKind == JsonValueKind.Object)
            foreach (var p in obj.EnumerateObject())
                if (p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) { value = p.Value; return true; }
        value = default;
        return false;
    }

    private static string? Canonical(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var trimmed = value.Trim();
        // The constant's own spelling is returned, so callers can compare results with the
        // constants directly.
        foreach (var known in Known)
            if (trimmed.Equals(known, StringComparison.OrdinalIgnoreCase)) return known;
        return null;
    }

    /// <summary>
    /// Every code must be listed here; a code missing from this list is never recognised by
    /// ReadCode, Message or AppliesTo.
    /// </summary>
    private static readonly string[] Known =
    {
        InvalidDate, InvalidToken, InsufficientScope, MethodNotAllowed, RateLimited, ServerError
    };
}
