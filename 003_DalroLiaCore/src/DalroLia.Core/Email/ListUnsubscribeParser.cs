namespace DalroLia.Core.Email;

/// <summary>Wie sich ein Newsletter abbestellen lässt.</summary>
public enum UnsubscribeMethod
{
    /// <summary>RFC 8058: POST „List-Unsubscribe=One-Click“ an die HTTPS-Adresse.</summary>
    OneClickPost,

    /// <summary>Die Abbestell-Seite im Browser öffnen.</summary>
    HttpGet,

    /// <summary>Eine Abbestell-Mail an die mailto:-Adresse.</summary>
    Mailto,
}

/// <summary>Die gelesenen Abbestell-Kopfzeilen einer Nachricht.</summary>
public sealed class ListUnsubscribeInfo
{
    public string? RawListUnsubscribe { get; init; }
    public string? RawListUnsubscribePost { get; init; }

    /// <summary>Die erste http(s)-Adresse aus List-Unsubscribe.</summary>
    public string? HttpUrl { get; init; }

    /// <summary>Die erste mailto:-Adresse aus List-Unsubscribe.</summary>
    public string? MailtoUri { get; init; }

    public bool HasUnsubscribe => HttpUrl is not null || MailtoUri is not null;

    /// <summary>One-Click vor Link vor Mail; <c>null</c> ohne nutzbare Adresse.</summary>
    public UnsubscribeMethod? PreferredMethod { get; init; }
}

/// <summary>
/// Liest List-Unsubscribe (RFC 2369: Adressen in spitzen Klammern, durch Kommas getrennt) und
/// List-Unsubscribe-Post (RFC 8058). One-Click gilt nur für eine HTTPS-Adresse mit
/// „List-Unsubscribe=One-Click“ in List-Unsubscribe-Post.
/// </summary>
public static class ListUnsubscribeParser
{
    public static ListUnsubscribeInfo Parse(string? listUnsubscribe, string? listUnsubscribePost)
    {
        string? http = null;
        string? mailto = null;
        foreach (var candidate in Candidates(listUnsubscribe))
        {
            if (!Uri.TryCreate(candidate, UriKind.Absolute, out var uri))
            {
                continue;
            }

            if (uri.Scheme is "http" or "https")
            {
                http ??= candidate;
            }
            else if (uri.Scheme == "mailto" && mailto is null && candidate.Length > "mailto:".Length)
            {
                mailto = candidate;
            }
        }

        var oneClick = http is not null
                       && http.StartsWith("https:", StringComparison.OrdinalIgnoreCase)
                       && (listUnsubscribePost ?? string.Empty).Replace(" ", string.Empty)
                           .Contains("List-Unsubscribe=One-Click", StringComparison.OrdinalIgnoreCase);

        return new ListUnsubscribeInfo
        {
            RawListUnsubscribe = string.IsNullOrWhiteSpace(listUnsubscribe) ? null : listUnsubscribe.Trim(),
            RawListUnsubscribePost = string.IsNullOrWhiteSpace(listUnsubscribePost) ? null : listUnsubscribePost.Trim(),
            HttpUrl = http,
            MailtoUri = mailto,
            PreferredMethod = oneClick ? UnsubscribeMethod.OneClickPost
                : http is not null ? UnsubscribeMethod.HttpGet
                : mailto is not null ? UnsubscribeMethod.Mailto
                : null,
        };
    }

    private static IEnumerable<string> Candidates(string? header)
    {
        if (string.IsNullOrWhiteSpace(header))
        {
            yield break;
        }

        var unfolded = header.Replace("\r", string.Empty).Replace("\n", string.Empty);
        var start = unfolded.IndexOf('<');
        while (start >= 0)
        {
            var end = unfolded.IndexOf('>', start + 1);
            if (end < 0)
            {
                yield break;
            }

            var value = unfolded[(start + 1)..end].Trim().Replace(" ", string.Empty).Replace("\t", string.Empty);
            if (value.Length > 0)
            {
                yield return value;
            }

            start = unfolded.IndexOf('<', end + 1);
        }
    }
}
