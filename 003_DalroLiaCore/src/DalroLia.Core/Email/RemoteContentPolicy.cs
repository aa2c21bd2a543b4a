using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DalroLia.Core.Entities;

namespace DalroLia.Core.Email
{
    /// <summary>Where the request to show remote content came from.</summary>
    public sealed record RemoteContentSource(string SenderAddress, string MessageKey)
    {
        /// <summary>
        /// The argument order is the reverse of the record's. "N" formats the id as 32 hex digits
        /// without hyphens.
        /// </summary>
        public static RemoteContentSource For(Guid messageId, string senderAddress)
            => new(senderAddress, messageId.ToString("N"));
    }

    /// <summary>
    /// Whether remote content may load, resolved to a single yes/no together with the reason
    /// and, for a trust-list grant, the entry that matched.
    /// </summary>
    public sealed record RemoteContentDecision(
        bool Allow,
        RemoteContentReason Reason,
        TrustedSender MatchedEntry = null)
    {
        /// <summary>
        /// A shared instance: Reason is Blocked and MatchedEntry is null.
        /// </summary>
        public static readonly RemoteContentDecision Blocked = new(false, RemoteContentReason.Blocked);
    }

    /// <summary>
    /// Whether remote content may load, as functions over settings and the trust list.
    ///
    /// Three grants answer this, checked in order: the global display setting, a one-message
    /// grant, and the trust list. The list matches an address exactly or its domain and
    /// subdomains, an exact entry winning - see <see cref="FindTrustedEntry"/>.
    /// </summary>
    public static partial class RemoteContentPolicy
    {
        public static RemoteContentDecision Decide(
            bool autoLoadEnabled,
            bool allowedForThisMail,
            string senderAddress,
            IEnumerable<TrustedSender> trusted)
        {
            // The global setting wins before the trust list is read, so MatchedEntry stays null
            // even for a trusted sender.
            if (autoLoadEnabled)
            {
                return new RemoteContentDecision(true, RemoteContentReason.GlobalSetting);
            }

            if (allowedForThisMail)
            {
                return new RemoteContentDecision(true, RemoteContentReason.ThisMail);
            }

            // A missing or unparseable sender address finds no entry and ends up Blocked.
            var entry = FindTrustedEntry(senderAddress, trusted);
            if (entry is null)
            {
                return RemoteContentDecision.Blocked;
            }

            return new RemoteContentDecision(
                true,
                entry.Kind == TrustedSenderKind.Address ? RemoteContentReason.SenderAddress : RemoteContentReason.Domain,
                entry);
        }

        /// <summary>
        /// The entry a sender is trusted through, with an exact address winning over a domain entry
        /// regardless of order.
        /// </summary>
        public static TrustedSender FindTrustedEntry(string senderAddress, IEnumerable<TrustedSender> trusted)
        {
            // The sender is normalized once here. Address entries are normalized on every
            // comparison, so stored entries may keep display names or mixed case.
            var address = NormalizeAddress(senderAddress);
            if (address is null)
            {
                return null;
            }

            var senderDomain = DomainOf(address);
            TrustedSender domainMatch = null;
            // The scan continues past a domain match so that an exact address later in the list
            // still wins. Among domain entries, the first in enumeration order is kept.
            foreach (var entry in trusted)
            {
                if (entry.Kind == TrustedSenderKind.Address)
                {
                    if (string.Equals(NormalizeAddress(entry.Value), address, StringComparison.Ordinal))
                    {
                        return entry;
                    }
                }
                else if (domainMatch is null && DomainMatches(senderDomain, entry.Value))
                {
                    domainMatch = entry;
                }
            }

            return domainMatch;
        }

        /// <summary>Whether <paramref name="senderDomain"/> is <paramref name="trustedDomain"/> or one of its subdomains.</summary>
        public static bool DomainMatches(string senderDomain, string trustedDomain)
        {
            var sender = NormalizeDomain(senderDomain);
            var trusted = NormalizeDomain(trustedDomain);
            if (sender is null || trusted is null)
            {
                return false;
            }

            // The "." prefix stops "badexample.com" matching "example.com" while letting
            // "mail.example.com" match. Both sides are normalized, so an entry "*.example.com"
            // also matches "example.com" itself.
            return sender == trusted || sender.EndsWith("." + trusted, StringComparison.Ordinal);
        }

        /// <summary>
        /// An address reduced to its comparable form: the address out of a display-name
        /// wrapper and a <c>mailto:</c> link, trimmed, lowercased.
        /// </summary>
        public static string NormalizeAddress(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            var candidate = value.Trim();

            // "Name <user@domain>" - the stored sender is often the whole header.
            var open = candidate.LastIndexOf('<');
            var close = candidate.LastIndexOf('>');
            if (open >= 0 && close > open)
            {
                candidate = candidate[(open + 1)..close].Trim();
            }

            if (candidate.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
            {
                candidate = candidate["mailto:".Length..];
            }

            candidate = candidate.Trim().Trim('"', '\'').Trim();
            var at = candidate.LastIndexOf('@');
            // Rejects an empty local part ("@b.com"), an empty domain ("a@") and any inner
            // whitespace. Splitting at the last '@' keeps an '@' inside the local part.
            if (at <= 0 || at == candidate.Length - 1 || candidate.Any(char.IsWhiteSpace))
            {
                return null;
            }

            var domain = NormalizeDomain(candidate[(at + 1)..]);
            // The local part is lowercased too, so address matches ignore case on both sides.
            return domain is null ? null : candidate[..at].ToLowerInvariant() + "@" + domain;
        }

        /// <summary>Lowercased host part of an address, or <c>null</c> when it is not one.</summary>
        public static string DomainOf(string address)
        {
            var normalized = NormalizeAddress(address);
            return normalized is null ? null : normalized[(normalized.LastIndexOf('@') + 1)..];
        }

        /// <summary>
        /// A host name reduced to its comparable form: trimmed, lowercased, with a leading <c>@</c>
        /// or <c>*.</c> dropped, or <c>null</c> when what is left is not a plausible host.
        /// </summary>
        public static string NormalizeDomain(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            var candidate = value.Trim().ToLowerInvariant();
            // '@' is removed before "*.", so "@example.com" and "@*.example.com" both reduce to
            // "example.com".
            if (candidate.StartsWith('@'))
            {
                candidate = candidate[1..];
            }

            if (candidate.StartsWith("*.", StringComparison.Ordinal))
            {
                candidate = candidate[2..];
            }

            // Outer dots are trimmed, so "example.com." is accepted. A single label such as
            // "localhost" has no dot and is rejected.
            candidate = candidate.Trim('.');
            if (candidate.Length == 0 || !candidate.Contains('.') || !DomainRegex().IsMatch(candidate))
            {
                return null;
            }

            return candidate;
        }

        /// <summary>
        /// Lowercase-only labels of letters, digits and hyphens, neither starting nor ending with a
        /// hyphen, and at least two labels. Input is lowercased before this runs.
        /// </summary>
        [GeneratedRegex(@"^[a-z0-9](?:[a-z0-9-]*[a-z0-9])?(?:\.[a-z0-9](?:[a-z0-9-]*[a-z0-9])?)+$")]
        private static partial Regex DomainRegex();

        // ---- Request filter and content security policy ------------------------------------

        /// <summary>
        /// The local host that serves the transformed body document and its inline parts;
        /// requests to it over https are always allowed.
        /// </summary>
        public static readonly IReadOnlyList<string> DefaultLocalHosts = new[] { "inline.velrorix.localhost" };

        /// <summary>
        /// The verdict on one request made by the displayed body: <c>data:</c>, <c>cid:</c> and
        /// <c>about:</c> references and the local hosts pass; images, stylesheets and fonts may
        /// reach remote http(s) hosts only when remote content is allowed; anything else is blocked.
        /// </summary>
        public static RemoteRequestVerdict EvaluateRequest(
            string uri,
            RemoteRequestKind kind,
            bool remoteAllowed,
            IReadOnlyCollection<string> localHosts = null)
        {
            if (string.IsNullOrWhiteSpace(uri))
            {
                return RemoteRequestVerdict.BlockOther;
            }

            var trimmed = uri.Trim();
            // These pass whatever remoteAllowed says, so they are checked before URI parsing.
            if (trimmed.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith("cid:", StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith("about:", StringComparison.OrdinalIgnoreCase))
            {
                return RemoteRequestVerdict.Allow;
            }

            if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var parsed))
            {
                return RemoteRequestVerdict.BlockOther;
            }

            var scheme = parsed.Scheme.ToLowerInvariant();
            // ws, wss and ftp count as network schemes and get BlockRemote below. Every other
            // scheme gets BlockOther.
            if (scheme is not ("http" or "https" or "ws" or "wss" or "ftp"))
            {
                return RemoteRequestVerdict.BlockOther;
            }

            var hosts = localHosts ?? DefaultLocalHosts;
            // Local hosts are exempt only over https. An http request to the same host falls
            // through to the remote rule.
            if (scheme == "https" && hosts.Any(h => string.Equals(h, parsed.Host, StringComparison.OrdinalIgnoreCase)))
            {
                return RemoteRequestVerdict.Allow;
            }

            var loadable = kind is RemoteRequestKind.Image or RemoteRequestKind.Stylesheet or RemoteRequestKind.Font;
            // Even with remote content allowed, only images, stylesheets and fonts over http(s)
            // load. ws, wss and ftp always get BlockRemote.
            return remoteAllowed && loadable && scheme is "http" or "https"
                ? RemoteRequestVerdict.Allow
                : RemoteRequestVerdict.BlockRemote;
        }

        /// <summary>
        /// The content security policy for the body document: no scripts, frames, connections or
        /// forms; images from inline data, <c>cid:</c> and the local hosts, and images, styles and
        /// fonts from the web only when remote content is allowed.
        /// </summary>
        public static string BuildCsp(bool remoteAllowed, IReadOnlyCollection<string> localHosts = null)
        {
            var local = string.Join(' ', (localHosts ?? DefaultLocalHosts).Select(h => "https://" + h));
            // The leading space lets this be appended directly to each source list.
            var remote = remoteAllowed ? " https: http:" : string.Empty;
            return "default-src 'none'; script-src 'none'; object-src 'none'; frame-src 'none'; child-src 'none'; "
                + "connect-src 'none'; media-src 'none'; img-src data: cid: " + local + remote
                + "; style-src 'unsafe-inline'" + remote
                + "; font-src data:" + remote
                + "; base-uri 'none'; form-action 'none'";
        }

        /// <summary>
        /// The number of distinct remote URLs the message would fetch by itself: image-like
        /// attributes, <c>srcset</c> candidates, CSS <c>url()</c> and <c>@import</c>, and stylesheet
        /// or preload links. Local hosts and <c>cid:</c>, <c>data:</c> and <c>about:</c> references
        /// are not counted; a URL counts up to its path, or whole when it carries a query.
        /// </summary>
        public static int CountTrackers(string html, IReadOnlyCollection<string> localHosts = null)
        {
            if (string.IsNullOrEmpty(html))
            {
                return 0;
            }

            TrackerScan scan;
            scan.Hosts = localHosts ?? DefaultLocalHosts;
            // Case-insensitive, so URLs differing only in letter case, path included, count once.
            scan.Seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (Match match in TrackerAttributeRegex().Matches(html))
            {
                AddTracker(match.Groups["url"].Value, ref scan);
            }

            foreach (Match match in TrackerSrcsetRegex().Matches(html))
            {
                foreach (var candidate in match.Groups["set"].Value.Split(','))
                {
                    // Each srcset candidate is "url descriptor". "a.png 1x, b.png 2x" yields a.png
                    // and b.png.
                    AddTracker(candidate.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(), ref scan);
                }
            }

            foreach (Match match in TrackerCssRegex().Matches(html))
            {
                AddTracker(match.Groups["url"].Value, ref scan);
            }

            foreach (Match match in TrackerStylesheetRegex().Matches(html))
            {
                var link = match.Value;
                // The whole tag text is searched, so these words count wherever they appear in the
                // link, not only in rel.
                var fetches = link.Contains("stylesheet", StringComparison.OrdinalIgnoreCase)
                    || (link.Contains("preload", StringComparison.OrdinalIgnoreCase)
                        && (link.Contains("font", StringComparison.OrdinalIgnoreCase)
                            || link.Contains("style", StringComparison.OrdinalIgnoreCase)
                            || link.Contains("image", StringComparison.OrdinalIgnoreCase)));
                if (fetches)
                {
                    var href = TrackerHrefRegex().Match(link);
                    if (href.Success)
                    {
                        AddTracker(href.Groups["url"].Value, ref scan);
                    }
                }
            }

            return scan.Seen.Count;
        }

        /// <summary>Whether any element would fetch from a remote host.</summary>
        public static bool HasRemoteContent(string html)
        {
            // Every remote pattern below needs "//", so HTML without it cannot match.
            if (string.IsNullOrEmpty(html) || !html.Contains("//", StringComparison.Ordinal))
            {
                return false;
            }

            foreach (var host in DefaultLocalHosts)
            {
                // Local-host URLs lose their "//" so the patterns skip them. Only
                // DefaultLocalHosts is honoured here.
                html = html.Replace("https://" + host + "/", "local:", StringComparison.OrdinalIgnoreCase);
            }

            return RemoteAttributeRegex().IsMatch(html)
                || RemoteCssRegex().IsMatch(html)
                || RemoteLinkRegex().IsMatch(html);
        }

        /// <summary>
        /// The message with its automatic outgoing requests removed: meta-refresh (which re-fetches
        /// by itself) and resource-hint links (network work that never needs the mail opened).
        /// Content links and forms survive.
        /// </summary>
        public static string StripAutomaticRequests(string html)
        {
            if (string.IsNullOrEmpty(html))
            {
                return html;
            }

            // Meta refresh tags go first, then resource-hint links. Preload links are among them,
            // though CountTrackers counts preload links for fonts, styles and images.
            var noRefresh = MetaRefreshRegex().Replace(html, string.Empty);
            return ResourceHintRegex().Replace(noRefresh, string.Empty);
        }

        private static void AddTracker(string raw, ref TrackerScan scan)
        {
            // Leftover quotes and whitespace around a captured URL are removed before parsing.
            var candidate = (raw ?? string.Empty).Trim().Trim('"', '\'', ' ', '\t');
            if (candidate.Length == 0
                || candidate.StartsWith("cid:", StringComparison.OrdinalIgnoreCase)
                || candidate.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
                || candidate.StartsWith("about:", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Only absolute http and https URLs are counted.
            if (!Uri.TryCreate(candidate, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            {
                return;
            }

            if (scan.Hosts.Any(h => string.Equals(h, uri.Host, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            var key = uri.GetLeftPart(UriPartial.Path);
            if (!string.IsNullOrEmpty(uri.Query))
            {
                key = uri.AbsoluteUri;
            }

            scan.Seen.Add(key);
        }

        private struct TrackerScan
        {
            public IReadOnlyCollection<string> Hosts;
            public HashSet<string> Seen;
        }

        /// <summary>
        /// Unlike the tracker patterns, these also match protocol-relative "//host" references.
        /// </summary>
        [GeneratedRegex(
            @"(?<![\w-])(?:src|background|poster|srcset|lowsrc|dynsrc|data)\s*=\s*[""']?[^""'>]*?(?:https?:)?//",
            RegexOptions.IgnoreCase)]
        private static partial Regex RemoteAttributeRegex();

        [GeneratedRegex(@"(?:url\(|@import)\s*[""']?\s*(?:https?:)?//", RegexOptions.IgnoreCase)]
        private static partial Regex RemoteCssRegex();

        [GeneratedRegex(@"<\s*link\b[^>]*\bhref\s*=\s*[""']?\s*(?:https?:)?//", RegexOptions.IgnoreCase)]
        private static partial Regex RemoteLinkRegex();

        [GeneratedRegex(@"<\s*meta\b[^>]*http-equiv\s*=\s*[""']?\s*refresh[^>]*>", RegexOptions.IgnoreCase)]
        private static partial Regex MetaRefreshRegex();

        [GeneratedRegex(
            @"<\s*link\b[^>]*\brel\s*=\s*[""']?[^""'>]*\b(?:dns-prefetch|preconnect|prefetch|prerender|preload|modulepreload)\b[^>]*>",
            RegexOptions.IgnoreCase)]
        private static partial Regex ResourceHintRegex();

        /// <summary>
        /// srcset is matched separately, since it holds a comma-separated list rather than one URL.
        /// </summary>
        [GeneratedRegex(
            @"(?<![\w-])(?:src|background|poster|lowsrc|dynsrc)\s*=\s*[""']?(?<url>https?://[^""'\s>]+)",
            RegexOptions.IgnoreCase)]
        private static partial Regex TrackerAttributeRegex();

        [GeneratedRegex(@"\bsrcset\s*=\s*[""'](?<set>[^""']+)[""']", RegexOptions.IgnoreCase)]
        private static partial Regex TrackerSrcsetRegex();

        [GeneratedRegex(@"(?:url\(|@import)\s*[""']?\s*(?<url>https?://[^""')\s]+)", RegexOptions.IgnoreCase)]
        private static partial Regex TrackerCssRegex();

        /// <summary>
        /// Matches every link tag. The code decides which of them fetch.
        /// </summary>
        [GeneratedRegex(@"<\s*link\b[^>]*>", RegexOptions.IgnoreCase)]
        private static partial Regex TrackerStylesheetRegex();

        [GeneratedRegex(@"\bhref\s*=\s*[""']?(?<url>https?://[^""'\s>]+)", RegexOptions.IgnoreCase)]
        private static partial Regex TrackerHrefRegex();
    }
}
