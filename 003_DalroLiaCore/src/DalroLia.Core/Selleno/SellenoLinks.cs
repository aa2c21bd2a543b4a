/*
 * Builds and checks the URLs the client uses against the backend. A base URL is normalized once by
 * TryNormalizeBase, and TodayUri and Rebase then derive request and link URLs from that normalized
 * string. Every successful Rebase result goes through Sanitize as a final pass. Query parameters
 * whose names are on the secret list are dropped by FilterQuery in normalization, rebasing and
 * sanitizing alike. SellenoResource wraps the trimmed id of a page, lesson or task, and a lesson
 * also carries a checked calendar date.
 */
using System;
using System.Globalization;

namespace DalroLia.Core.Selleno
{
    /// <summary>
    /// A resource kind with a primary id and an optional calendar date.
    /// </summary>
    public sealed record SellenoResource(SellenoResourceKind Kind, string Id, string Date)
    {
        public const string LessonName = "lesson";
        public const string TaskName = "task";
        public const string PageName = "page";

        /// <summary>
        /// Any kind other than Lesson or Page maps to the task name, so the fallback arm covers
        /// Task and any further enum value.
        /// </summary>
        public string Name => Kind switch
        {
            SellenoResourceKind.Lesson => LessonName,
            SellenoResourceKind.Page => PageName,
            _ => TaskName
        };

        /// <summary>
        /// Only a trimmed value that begins with a slash yields a page, so a full URL or a relative
        /// path without a leading slash returns null. Pages carry no date.
        /// </summary>
        public static SellenoResource? ForPage(string pathAndQuery)
        {
            var id = CleanId(pathAndQuery);
            return id is not null && id.StartsWith('/') ? new SellenoResource(SellenoResourceKind.Page, id, null) : null;
        }

        /// <summary>
        /// The lesson date is preferred; the snapshot date is used only when the lesson date is
        /// blank or not a strict calendar date. Without a usable date no lesson resource is made,
        /// even for a valid id.
        /// </summary>
        public static SellenoResource? ForLesson(string? id, string? lessonDate, string? snapshotDate)
        {
            var cleanId = CleanId(id);
            if (cleanId is null) return null;
            var date = CalendarDate(lessonDate) ?? CalendarDate(snapshotDate);
            return date is null ? null : new SellenoResource(SellenoResourceKind.Lesson, cleanId, date);
        }

        /// <summary>
        /// Tasks need only a non-blank id, with surrounding whitespace trimmed off.
        /// </summary>
        public static SellenoResource? ForTask(string? id)
        {
            var cleanId = CleanId(id);
            return cleanId is null ? null : new SellenoResource(SellenoResourceKind.Task, cleanId, null);
        }

        /// <summary>A strict yyyy-MM-dd calendar date ("2025-13-40" fails the round trip), or null.</summary>
        public static string? CalendarDate(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            var trimmed = value.Trim();
            if (!DateOnly.TryParseExact(trimmed, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                return null;
            // Formatting the parsed date again and comparing it with the input rejects any text
            // that parses but is not already in canonical form, so only the exact yyyy-MM-dd
            // spelling passes.
            var canonical = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return trimmed == canonical ? canonical : null;
        }

        private static string? CleanId(string? id)
        {
            // Blank or whitespace-only ids become null; any other id is returned trimmed.
            if (string.IsNullOrWhiteSpace(id)) return null;
            var trimmed = id.Trim();
            return trimmed.Length == 0 ? null : trimmed;
        }
    }

    public static class SellenoLinks
    {
        public const string DefaultBaseUrl = "https://www.selleno.com";
        public const string TodayPath = "/app/api/v1/today";
        /// <summary>
        /// Inclusive limit in either direction, used by IsDateAllowed.
        /// </summary>
        public const int MaxDateOffsetDays = 366;

        /// <summary>Normalizes an optional base URL (blank means the default) to
        /// https://host[:port][path][?query], with secret-named query parameters dropped.
        /// Returns false with <paramref name="error"/> set for a non-https URL or one
        /// carrying user information.</summary>
        public static bool TryNormalizeBase(string? input, out string normalized, out SellenoBaseError error)
        {
            // A blank input falls back to the default base before validation, so the default
            // itself goes through the same https and user-info checks.
            var raw = string.IsNullOrWhiteSpace(input) ? DefaultBaseUrl : input.Trim();
            if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri) || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                normalized = string.Empty;
                error = SellenoBaseError.NotHttps;
                return false;
            }
            if (!string.IsNullOrEmpty(uri.UserInfo))
            {
                normalized = string.Empty;
                error = SellenoBaseError.UserInfo;
                return false;
            }
            // A root path is dropped, so the result has no trailing slash. A deeper path is kept
            // as given, including any trailing slash, and the fragment is never copied.
            var path = uri.AbsolutePath;
            if (string.IsNullOrEmpty(path) || path == "/") path = string.Empty;
            var query = FilterQuery(uri.Query);
            // The port appears only when it is not the scheme default, so an explicit :443
            // disappears and :8443 stays.
            normalized = "https://" + uri.IdnHost + (uri.IsDefaultPort ? string.Empty : ":" + uri.Port.ToString(CultureInfo.InvariantCulture))
                + path;
            if (!string.IsNullOrEmpty(query)) normalized += "?" + query;
            error = SellenoBaseError.None;
            return true;
        }

        /// <summary>A non-blank typed token wins; otherwise the stored one.
        /// Returns null when neither is usable.</summary>
        public static string? ResolveAccessToken(string? typed, string? stored)
        {
            // Example: typed is whitespace and stored is " abc ", which gives "abc". A non-blank
            // typed value wins even when a stored one exists.
            if (!string.IsNullOrWhiteSpace(typed)) return typed.Trim();
            return string.IsNullOrWhiteSpace(stored) ? null : stored.Trim();
        }

        /// <summary>
        /// Inclusive on both sides: 366 days before or after today is allowed, 367 is not.
        /// </summary>
        public static bool IsDateAllowed(DateOnly date, DateOnly today)
            => Math.Abs(date.DayNumber - today.DayNumber) <= MaxDateOffsetDays;

        /// <summary>The today endpoint URL from a normalized base and an optional date; an
        /// unusable base falls back to the default base.</summary>
        public static Uri TodayUri(string? normalizedBase, DateOnly? date)
        {
            // Because the scheme is checked again here, any non-https or unparseable base falls
            // back to the default base, not only a blank one.
            if (!Uri.TryCreate(string.IsNullOrWhiteSpace(normalizedBase) ? DefaultBaseUrl : normalizedBase.Trim(), UriKind.Absolute, out var baseUri)
                || !string.Equals(baseUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                baseUri = new Uri(DefaultBaseUrl);
            }

            // Trailing slashes are removed first so the three cases below compare a bare path.
            // Base path /school/ becomes /school and yields /school/app/api/v1/today/. A root base
            // yields /app/api/v1/today/. A base already ending in the today path only gains the
            // slash.
            var path = (string.IsNullOrEmpty(baseUri.AbsolutePath) ? "/" : baseUri.AbsolutePath).TrimEnd('/');
            var normalized = path.Length == 0 ? "/app/api/v1/today/"
                : path.EndsWith(TodayPath, StringComparison.OrdinalIgnoreCase) ? path + "/"
                : path + "/app/api/v1/today/";
            // The base's query and fragment are not carried over; only the host, a non-default
            // port and the computed path are used.
            var uri = "https://" + baseUri.IdnHost
                + (baseUri.IsDefaultPort ? string.Empty : ":" + baseUri.Port.ToString(CultureInfo.InvariantCulture))
                + normalized;
            if (date is { } day)
            {
                // The date is always written invariantly as yyyy-MM-dd.
                uri += "?date=" + day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            return new Uri(uri);
        }

        /// <summary>Inserts a <c>/</c> right after the today path when that path is followed
        /// by nothing or by a query; any other URL is returned unchanged.</summary>
        public static Uri WithTodaySlash(Uri uri)
        {
            var absolute = uri.AbsoluteUri;
            // Matching ignores case and finds the first occurrence anywhere in the absolute URI.
            var todayIndex = absolute.IndexOf(TodayPath, StringComparison.OrdinalIgnoreCase);
            if (todayIndex < 0) return uri;
            var afterToday = todayIndex + TodayPath.Length;
            // Examples: .../today/ and .../todayx stay unchanged, .../today?date=... becomes
            // .../today/?date=..., and a URI that ends in .../today gains a trailing slash.
            if (afterToday < absolute.Length && absolute[afterToday] == '/') return uri;
            if (afterToday < absolute.Length && absolute[afterToday] != '?') return uri;
            return new Uri(absolute.Substring(0, afterToday) + "/" + absolute.Substring(afterToday, absolute.Length - afterToday));
        }

        /// <summary>Navigation allowlist: selleno.com and its subdomains,
        /// https only, host label-exact (no suffix confusion).</summary>
        public static bool IsSellenoSite(string? url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return false;
            // Lower-casing and trimming a trailing root dot let uppercase or fully qualified
            // spellings match. Because the suffix must start with a dot, a host that only ends in
            // the same letters is rejected.
            var host = uri.IdnHost.TrimEnd('.').ToLowerInvariant();
            return host == "selleno.com" || host.EndsWith(".selleno.com", StringComparison.Ordinal);
        }

        /// <summary>
        /// Rebases an untrusted server URL onto the configured base while
        /// preserving the path and the filtered query. Requires an absolute
        /// http(s) source without userinfo, an https base without userinfo,
        /// and a source host that is either the base host or a
        /// localhost/.local/.test development host. Returns null otherwise.
        /// </summary>
        public static string? Rebase(string? url, string normalizedBase)
        {
            // The source may be http or https, but the result always uses https with the base host
            // and port.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var source)) return null;
            var schemeOk = string.Equals(source.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                || string.Equals(source.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
            if (!schemeOk || !string.IsNullOrEmpty(source.UserInfo)) return null;

            if (!Uri.TryCreate(normalizedBase, UriKind.Absolute, out var basis)
                || !string.Equals(basis.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                || !string.IsNullOrEmpty(basis.UserInfo))
            {
                return null;
            }
            // Only the source host is checked; the source's scheme, port and fragment are
            // discarded afterwards.
            if (!SourceHostAllowed(source, basis)) return null;

            // The base's own path is not prepended; the source path is used as it is. Example:
            // source path /x/y with query a=1&token=z becomes /x/y?a=1 under the base host and
            // port.
            var path = string.IsNullOrEmpty(source.AbsolutePath) ? "/" : source.AbsolutePath;
            var port = basis.IsDefaultPort ? string.Empty : ":" + basis.Port.ToString(CultureInfo.InvariantCulture);
            var query = FilterQuery(source.Query);
            var rebased = "https://" + HostKey(basis) + port + path;
            if (!string.IsNullOrEmpty(query)) rebased += "?" + query;
            // The final Sanitize pass filters the query again and returns the same absolute form
            // that CanOpen accepts.
            return Sanitize(rebased);
        }

        /// <summary>
        /// True when the URL survives <see cref="Sanitize"/>.
        /// </summary>
        public static bool CanOpen(string? url) => Sanitize(url) is not null;

        /// <summary>Sanitized absolute string (secret-named query parameters dropped,
        /// fragment removed), or null for a relative, non-https or userinfo-carrying URL.
        /// No host allowlist is enforced.
        /// </summary>
        public static string? Sanitize(string? url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
                || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                || !string.IsNullOrEmpty(uri.UserInfo))
            {
                return null;
            }
            // User info was already rejected above. Clearing it again and emptying the fragment
            // leaves only the scheme, host, port, path and filtered query.
            var builder = new UriBuilder(uri)
            {
                UserName = string.Empty,
                Password = string.Empty,
                Query = FilterQuery(uri.Query),
                Fragment = string.Empty
            };
            return builder.Uri.AbsoluteUri;
        }

        private static string FilterQuery(string? query)
        {
            // uri.Query includes the leading "?", so an empty query or a bare "?" gives an empty
            // string.
            if (string.IsNullOrEmpty(query) || query == "?") return string.Empty;
            var kept = new System.Collections.Generic.List<string>();
            foreach (var item in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                // Only the name before the first "=" is unescaped for the check, so an escaped
                // spelling of a secret name is dropped too. Kept items stay in their original
                // escaped form. Example: "a=1&&Token=x&b" becomes "a=1&b".
                var name = Uri.UnescapeDataString(item.Split('=', 2)[0]);
                if (!IsSecretKey(name)) kept.Add(item);
            }
            return kept.Count == 0 ? string.Empty : string.Join("&", kept);
        }

        /// <summary>
        /// These are whole-name matches that ignore case, so names such as "tokens" or "api-key"
        /// are kept.
        /// </summary>
        private static bool IsSecretKey(string name)
            => name.Equals("token", StringComparison.OrdinalIgnoreCase)
            || name.Equals("access_token", StringComparison.OrdinalIgnoreCase)
            || name.Equals("api_key", StringComparison.OrdinalIgnoreCase)
            || name.Equals("apikey", StringComparison.OrdinalIgnoreCase)
            || name.Equals("key", StringComparison.OrdinalIgnoreCase)
            || name.Equals("bearer", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Besides the base host, loopback names and hosts ending in .local or .test are accepted
        /// whatever the base is.
        /// </summary>
        private static bool SourceHostAllowed(Uri source, Uri basis)
        {
            var host = HostKey(source);
            if (host.Length == 0) return false;
            if (string.Equals(host, HostKey(basis), StringComparison.OrdinalIgnoreCase)) return true;
            if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                || host.Equals("127.0.0.1", StringComparison.Ordinal)
                || host.Equals("::1", StringComparison.OrdinalIgnoreCase)) return true;
            return host.EndsWith(".local", StringComparison.OrdinalIgnoreCase)
                || host.EndsWith(".test", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Prefers the IDN host, then strips any brackets and a trailing dot. This lets an IPv6
        /// loopback compare as ::1 and "host." equal "host".
        /// </summary>
        private static string HostKey(Uri uri)
            => (string.IsNullOrEmpty(uri.IdnHost) ? uri.Host : uri.IdnHost).Trim().TrimStart('[').TrimEnd(']').TrimEnd('.');
    }
}
