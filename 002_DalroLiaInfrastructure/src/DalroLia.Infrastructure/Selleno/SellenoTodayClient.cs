using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using DalroLia.Core.Selleno;

namespace DalroLia.Infrastructure.Selleno;

/// <summary>
/// Issues the read-only, signed-in probe of the Selleno Today endpoint. It never stores or
/// logs the token it is given.
///
/// <list type="bullet">
/// <item>The token travels only in the <c>Authorization</c> header as a bearer value, and the
/// request is not sent when the header cannot carry it.</item>
/// <item>The only query parameter accepted is a single <c>date</c> in <c>yyyy-MM-dd</c> form;
/// anything else is refused before a request is made.</item>
/// <item>Response bodies and error messages are scrubbed of the token before they are returned.</item>
/// </list>
/// </summary>
public sealed partial class SellenoTodayClient
{
    private readonly HttpClient _http;
    private readonly DateOnly? _today;

    public SellenoTodayClient(HttpClient? http = null, DateOnly? today = null)
    {
        // Redirects are not followed, so a 3xx comes back as a Status failure. The 20-second limit
        // surfaces as a Timeout failure rather than a cancellation.
        _http = http ?? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        { Timeout = TimeSpan.FromSeconds(20) };
        // With no fixed date, each call reads the local clock when it validates the date.
        _today = today;
    }

    public async Task<SellenoHttpResult> GetAsync(Uri uri, string token,
        CancellationToken cancellationToken = default)
    {
        // The scheme is checked first, so a non-HTTPS URL reports NotHttps even when the token is
        // empty.
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return SellenoHttpResult.Fail(SellenoHttpFailure.NotHttps, null, null,
                requestUrl: SafeRequestUrl(uri, token));
        }

        // A userinfo/auth-shaped URL is itself a secret leak. Catching it here stops a
        // misbuilt link from dispatching at all, and the URL never carries the token itself.
        if (UriCarriesToken(uri, token))
            return SellenoHttpResult.Fail(SellenoHttpFailure.TokenInUrl, null, null, null, null);

        // An unsigned request never leaves: dispatching one would bounce off a login wall and
        // burn a roundtrip to confirm what the user already knows.
        if (string.IsNullOrWhiteSpace(token))
        {
            return SellenoHttpResult.Fail(SellenoHttpFailure.MissingAuthorization, null, null,
                requestUrl: SafeRequestUrl(uri, token));
        }

        // The query is attacker-shaped only in that the app built it, but a bad built
        // link is still worth a clean refusal instead of a dispatched 4xx.
        var today = _today ?? DateOnly.FromDateTime(DateTime.Now);
        if (!TryValidateQuery(uri.Query, today, out var failure))
        {
            // Only BadDate gets an error code; a TokenInUrl refusal from the query check carries
            // none.
            var errorCode = failure == SellenoHttpFailure.BadDate ? "invalid_date" : null;
            return SellenoHttpResult.Fail(failure, null, null, errorCode,
                requestUrl: SafeRequestUrl(uri, token));
        }

        // The adjusted target is checked again so it cannot carry the token either.
        var target = DalroLia.Core.Selleno.SellenoLinks.WithTodaySlash(uri);
        if (UriCarriesToken(target, token))
        {
            return SellenoHttpResult.Fail(SellenoHttpFailure.TokenInUrl, null, null, null, null);
        }

        // Captured before the try so the catch blocks can echo it. It is the adjusted target,
        // which has just passed the token check.
        var called = target.AbsoluteUri;

        using var request = new HttpRequestMessage(HttpMethod.Get, target);
        try
        {
            if (!TryAttachBearer(request, token))
            {
                // Never log the token. This fires when the header cannot carry the value on
                // this host.
                return SellenoHttpResult.Fail(SellenoHttpFailure.MissingAuthorization, null, null,
                    requestUrl: called);
            }

            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // A missing content object becomes an empty body, which a 2xx response then reports as
            // Empty.
            var body = response.Content is null
                ? string.Empty
                : await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

            // Scrubbing happens before the error code is read, so the parser never sees the raw
            // token.
            var scrubbed = Scrub(body, token);

            if (!response.IsSuccessStatusCode)
            {
                // Forward the server's error code only when it applies to this status.
                var code = SellenoApiErrors.ReadCode(scrubbed);
                if (!SellenoApiErrors.AppliesTo(code, (int)response.StatusCode)) code = null;
                return SellenoHttpResult.Fail(
                    SellenoHttpFailure.Status,
                    (int)response.StatusCode,
                    null,
                    code,
                    requestUrl: called);
            }

            if (string.IsNullOrWhiteSpace(scrubbed))
            {
                return SellenoHttpResult.Fail(SellenoHttpFailure.Empty,
                    (int)response.StatusCode,
                    null,
                    requestUrl: called);
            }

            return SellenoHttpResult.Success(scrubbed, called);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Caller cancellation is not caught here and propagates; this branch is only the
            // client's own timeout.
            return SellenoHttpResult.Fail(SellenoHttpFailure.Timeout, null, null,
                requestUrl: called);
        }
        catch (HttpRequestException error)
        {
            // Only network failures carry a detail, and it passes through Scrub just like a body.
            return SellenoHttpResult.Fail(SellenoHttpFailure.Network, null,
                detail: Scrub(error.Message, token),
                requestUrl: called);
        }
    }

    // A URL we refused to build still needs a non-secret label for the row.
    private static string? SafeRequestUrl(Uri uri, string token)
        => UriCarriesToken(uri, token) ? null : uri.AbsoluteUri;

    // Clears any existing Authorization header first so the value replaces it instead of
    // appending. When the structured parser refuses the value, it is added without
    // validation instead; if the header still cannot carry it, the request is not sent.
    //
    // Returns whether the value is actually attached. It is read back from the headers rather
    // than trusted.
    private static bool TryAttachBearer(HttpRequestMessage request, string token)
    {
        request.Headers.Authorization = null;

        // .NET's structured parser rejects some legal bearer values.
        try
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        catch (FormatException)
        {
            if (!request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {token}"))
                return false;
        }

        // The joined header values must equal the exact bearer text; for token "abc" that is
        // "Bearer abc".
        return request.Headers.TryGetValues("Authorization", out var values)
               && string.Equals(string.Join(" ", values), $"Bearer {token}", StringComparison.Ordinal);
    }

    // Removes the literal token AND any token-shaped string the body echoes back
    // (redirect URLs, request echoes, error pages reflecting the header).
    public static string Scrub(string text, string token)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;

        var scrubbed = text;
        // Tokens shorter than 6 characters are not replaced literally, so a short value cannot
        // blank out every matching fragment of ordinary text.
        if (!string.IsNullOrEmpty(token) && token.Length >= 6)
            scrubbed = scrubbed.Replace(token, "•••", StringComparison.Ordinal);

        // This runs even with an empty token. The match stops at the first character outside
        // letters, digits, '_' and '-', so "shp_live_ab.c" becomes "•••.c".
        return LiveTokenPattern().Replace(scrubbed, "•••");
    }

    // Re-checked here because the HTTP client is a second door and an absolute
    // token-shaped URL must not walk through it.
    private static bool TryValidateQuery(string query, DateOnly today, out SellenoHttpFailure failure)
    {
        failure = SellenoHttpFailure.None;
        // A URL with no query at all is accepted.
        if (string.IsNullOrEmpty(query) || query == "?") return true;

        // Only `date` is part of the known contract. Anything else is refused
        // as-is rather than reasoned about: a second parameter is exactly where a
        // secret smuggled past the token guard would sit.
        var parts = query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries);
        // A secret-named key anywhere takes priority over BadDate, so "?date=2026-05-31&token=x"
        // is refused as TokenInUrl. Empty segments are dropped first, so "?date=2026-05-31&" still
        // counts as one part.
        if (parts.Length != 1)
        {
            var secret = parts.Any(part => IsSecretKey(Uri.UnescapeDataString(part.Split('=', 2)[0])));
            failure = secret ? SellenoHttpFailure.TokenInUrl : SellenoHttpFailure.BadDate;
            return false;
        }

        var pair = parts[0].Split('=', 2);
        var key = Uri.UnescapeDataString(pair[0]);

        // Unescaped before IsSecretKey, so `?to%6ben=...` is caught as `token`.
        if (IsSecretKey(key))
        {
            failure = SellenoHttpFailure.TokenInUrl;
            return false;
        }

        // The key match is case-sensitive and needs an '=', so "?Date=..." and a bare "?date" are
        // both refused.
        if (!key.Equals("date", StringComparison.Ordinal) || pair.Length != 2)
        {
            failure = SellenoHttpFailure.BadDate;
            return false;
        }

        // Unescaped too, so `?date=2026%2D05%2D31` is checked as `2026-05-31` rather than
        // slipping through because the escaped form did not parse.
        var value = Uri.UnescapeDataString(pair[1]);

        // Round trip through the culture-stable invariant parse: a locale that reorders
        // fields must not change what is sent.
        if (!DateOnly.TryParseExact(value, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out var parsed) ||
            value != parsed.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ||
            !SellenoLinks.IsDateAllowed(parsed, today))
        {
            failure = SellenoHttpFailure.BadDate;
            return false;
        }

        return true;
    }

    // Catches the whole attempt, not just AbsoluteUri.ToString(): userinfo can be spelled
    // `https://token@host/`, so Userinfo carries it even when the string reads `https://host`.
    private static bool UriCarriesToken(Uri uri, string token)
    {
        // A bearer must never ride userinfo or the query (they are logged and cached).
        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            return true;
        }

        if (QueryCarriesSecret(uri.Query))
        {
            return true;
        }

        // The pasted token itself is also looked for in the whole URL, raw and unescaped.
        // Only runs when the token is long enough to match meaningfully.
        if (string.IsNullOrEmpty(token) || token.Length < 6)
        {
            // Short tokens skip only the substring search; userinfo and secret-named keys are
            // still caught above.
            return false;
        }

        if (uri.AbsoluteUri.Contains(token, StringComparison.Ordinal))
        {
            return true;
        }

        // The unescaped form catches a percent-encoded copy, e.g. "%61bcdef" when the token is
        // "abcdef".
        return Uri.UnescapeDataString(uri.AbsoluteUri).Contains(token, StringComparison.Ordinal);
    }

    private static bool QueryCarriesSecret(string query)
    {
        if (string.IsNullOrEmpty(query)) return false;

        // Any parameter named like a secret counts, whatever its value.
        foreach (var part in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // Unescaped, so `to%6ben=` is seen as `token`.
            var key = Uri.UnescapeDataString(part.Split('=', 2)[0]);
            if (IsSecretKey(key)) return true;
        }

        return false;
    }

    /// <summary>
    /// Only exact names match, in any case: "TOKEN" counts but "x_token" does not.
    /// </summary>
    private static bool IsSecretKey(string name) =>
        name.Equals("token", StringComparison.OrdinalIgnoreCase)
        || name.Equals("access_token", StringComparison.OrdinalIgnoreCase)
        || name.Equals("api_key", StringComparison.OrdinalIgnoreCase)
        || name.Equals("apikey", StringComparison.OrdinalIgnoreCase)
        || name.Equals("key", StringComparison.OrdinalIgnoreCase)
        || name.Equals("bearer", StringComparison.OrdinalIgnoreCase);

    [GeneratedRegex(@"shp_live_[A-Za-z0-9_-]+", RegexOptions.CultureInvariant)]
    private static partial Regex LiveTokenPattern();
}
