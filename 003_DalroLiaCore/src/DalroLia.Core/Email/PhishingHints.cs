using System.Text.RegularExpressions;

namespace DalroLia.Core.Email;

/// <summary>A visible hint that a message tries to look like someone else.</summary>
public sealed record PhishingFinding(PhishingKind Kind, string Shown, string ActualHost);

public static partial class PhishingHints
{
    /// <summary>Service roles that harmless mails append after the brand (kept narrow so
    /// "Paypal Marketing" or "Sparkasse Summit" never count as impersonation).</summary>
    private static readonly string[] RoleWords =
    {
        "service", "support", "team", "security", "sicherheit", "kundenservice", "kundendienst",
        "info", "account", "billing", "rechnung", "help", "hilfe", "noreply", "notification",
        "benachrichtigung", "mail", "notify", "alert", "kundencenter", "center", "online",
    };

    /// <summary>Brand name (lowercase, whole words) → domains the brand really sends from.</summary>
    private static readonly (string[] Names, string[] Domains)[] Brands =
    {
        (new[] { "paypal" }, new[] { "paypal.com", "paypal.de", "paypal.at", "paypal.ch" }),
        (new[] { "microsoft" }, new[] { "microsoft.com", "office.com", "office365.com", "outlook.com", "live.com", "hotmail.com" }),
        (new[] { "apple" }, new[] { "apple.com", "icloud.com", "me.com" }),
        (new[] { "icloud" }, new[] { "icloud.com", "apple.com", "me.com" }),
        (new[] { "amazon" }, new[] { "amazon.com", "amazon.de", "amazon.at", "amazon.co.uk" }),
        (new[] { "google" }, new[] { "google.com", "gmail.com", "googlemail.com" }),
        (new[] { "dhl" }, new[] { "dhl.com", "dhl.de", "dhl.at" }),
        (new[] { "sparkasse" }, new[] { "sparkasse.de", "sparkasse.at" }),
        (new[] { "volksbank" }, new[] { "volksbank.de", "volksbank.at" }),
        (new[] { "netflix" }, new[] { "netflix.com" }),
        (new[] { "instagram" }, new[] { "instagram.com", "facebookmail.com" }),
        (new[] { "facebook" }, new[] { "facebook.com", "facebookmail.com", "meta.com" }),
        (new[] { "whatsapp" }, new[] { "whatsapp.com", "whatsapp.net" }),
        (new[] { "finanzamt" }, new[] { "bmf.gv.at", "finanzamt.de", "bzst.de" }),
        (new[] { "deutsche post" }, new[] { "deutschepost.de", "dhl.de" }),
    };

    /// <summary>Analyzes the address, its display name and the HTML body.</summary>
    public static IReadOnlyList<PhishingFinding> Analyze(string displayName, string address, string html)
    {
        // The display-name finding, when present, always comes before any link findings.
        var findings = new List<PhishingFinding>();
        var name = DisplayNameMismatch(displayName, address);
        if (name is not null)
        {
            findings.Add(name);
        }

        findings.AddRange(MismatchedLinks(html));
        return findings;
    }

    /// <summary>Display name imitates a known brand while the domain is not that brand's.</summary>
    public static PhishingFinding? DisplayNameMismatch(string displayName, string address)
    {
        var shown = (displayName ?? string.Empty).Trim();
        // Names longer than 80 characters are not checked at all.
        if (shown.Length == 0 || shown.Length > 80)
        {
            return null;
        }

        var domain = RemoteContentPolicy.DomainOf(address);
        if (domain is null)
        {
            return null; // nothing to compare against
        }

        // Lowercases and turns every non-letter/digit into a single space, e.g. "PayPal-Service!"
        // becomes "paypal service".
        var tokens = Collapse(shown);
        if (tokens.Contains('@') || tokens == domain)
        {
            return null; // the name is just an address or the domain itself
        }

        // When several brands match, the one with the longest matching key decides.
        var brand = MatchBrand(tokens);
        if (brand is null)
        {
            return null;
        }

        // The sender passes when its domain matches any listed domain of the brand under
        // DomainMatches.
        return brand.Value.Domains.Any(d => RemoteContentPolicy.DomainMatches(domain, d))
            ? null // legitimate sender domain
            : new PhishingFinding(PhishingKind.DisplayNameSpoof, shown, domain);
    }

    /// <summary>Anchor text that presents its own host while linking to another one.</summary>
    public static IReadOnlyList<PhishingFinding> MismatchedLinks(string html)
    {
        // This is a quick exit for bodies without any anchor tag.
        if (string.IsNullOrWhiteSpace(html) || !html.Contains("<a", StringComparison.OrdinalIgnoreCase))
        {
            return Array.Empty<PhishingFinding>();
        }

        var findings = new List<PhishingFinding>();
        // Keys are "visible|actual" and compared case-insensitively, so a repeated deceptive link
        // is reported once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match anchor in AnchorRegex().Matches(html))
        {
            var href = HrefRegex().Match(anchor.Groups[1].Value);
            // Only absolute http/https targets count. Relative, mailto: or other schemes are
            // skipped.
            if (!href.Success || !Uri.TryCreate(href.Groups[1].Value.Trim(), UriKind.Absolute, out var target)
                || target.Scheme is not ("http" or "https"))
            {
                continue;
            }

            // The label must itself look like a host; ordinary link text yields null and is
            // skipped.
            var visible = VisibleHost(StripTags(anchor.Groups[2].Value));
            if (visible is null)
            {
                continue;
            }

            var actual = HostKey(target.Host);
            if (actual is null || HostsEqual(visible, actual))
            {
                continue;
            }

            var key = visible + "|" + actual;
            if (seen.Add(key))
            {
                findings.Add(new PhishingFinding(PhishingKind.LinkHost, visible, actual));
            }
        }

        return findings;
    }

    /// <summary>Brand of the entry whose longest matching key is longest (ties: first defined).</summary>
    private static (string[] Names, string[] Domains)? MatchBrand(string lowerDisplay)
    {
        // Entries are tried longest name first. OrderByDescending is stable, so equal lengths keep
        // table order. For example, "deutsche post" (13) is tried before "sparkasse" (9).
        foreach (var brand in Brands.OrderByDescending(b => b.Names.Max(n => n.Length)))
        {
            if (brand.Names.Any(n => ContainsWord(lowerDisplay, n)) && TokensAreBrandAndRoles(lowerDisplay, brand.Names))
            {
                return brand;
            }
        }

        return null;
    }

    /// <summary>The display name is the brand plus optional service words — nothing else.</summary>
    private static bool TokensAreBrandAndRoles(string lowerDisplay, string[] names)
    {
        var tokens = lowerDisplay.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // More than six words is treated as a sentence, not a sender label.
        if (tokens.Length == 0 || tokens.Length > 6)
        {
            return false;
        }

        // Multiword names are split so that "deutsche" and "post" each count as brand words.
        var brandWords = new HashSet<string>(names.SelectMany(n => n.Split(' ', StringSplitOptions.RemoveEmptyEntries)), StringComparer.Ordinal);
        var anyBrand = false;
        foreach (var token in tokens)
        {
            // Any word that is neither a brand word nor a role word rejects the match. "paypal
            // kundenservice" passes; "paypal marketing" fails.
            if (brandWords.Contains(token))
            {
                anyBrand = true;
            }
            else if (!RoleWords.Contains(token))
            {
                return false;
            }
        }

        // A name made only of role words, e.g. "support team", never matches a brand.
        return anyBrand;
    }

    /// <summary>Single-word brands must be whole words; multiword brands match anywhere.</summary>
    private static bool ContainsWord(string haystack, string word) => word.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length > 1
        ? haystack.Contains(word, StringComparison.Ordinal)
        : haystack.Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains(word);

    /// <summary>The link label as a host, or null when the label is ordinary link text.</summary>
    private static string? VisibleHost(string text)
    {
        // Surrounding punctuation and guillemets are dropped. Any inner space means ordinary text,
        // not a host.
        var trimmed = text.Trim().Trim('.', ',', ';', '»', '«');
        if (trimmed.Length == 0 || trimmed.Length > 80 || trimmed.Contains(' '))
        {
            return null;
        }

        if (trimmed.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
        {
            return null; // mailto: labels are addresses, another shape
        }

        // A label with a scheme uses its parsed host. A bare label like "paypal.com/login" uses
        // the part before the first slash.
        return Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https"
            ? HostKey(uri.Host)
            : HostKey(trimmed.Split('/')[0]);
    }

    private static string? HostKey(string host)
    {
        var normalized = RemoteContentPolicy.NormalizeDomain(host);
        return normalized is null ? null : normalized.StartsWith("www.", StringComparison.Ordinal) ? normalized[4..] : normalized;
    }

    private static bool HostsEqual(string left, string right) =>
        string.Equals(left, right, StringComparison.OrdinalIgnoreCase)
        || RemoteContentPolicy.DomainMatches(left, right)
        || RemoteContentPolicy.DomainMatches(right, left);

    /// <summary>Removes inner tags ("<b>paypal.com</b>") from the link label.</summary>
    private static string StripTags(string html) => TagRegex().Replace(html, string.Empty).Trim();

    private static string Collapse(string value)
    {
        var cleaned = new string(value.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : ' ').ToArray());
        return string.Join(' ', cleaned.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// The label is matched lazily and across line breaks, so each anchor ends at its first closing
    /// tag.
    /// </summary>
    [GeneratedRegex("<a\\b([^>]*)>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex AnchorRegex();

    /// <summary>
    /// Only quoted href values are read; an unquoted href leaves the anchor unchecked.
    /// </summary>
    [GeneratedRegex(@"\bhref\s*=\s*[""']([^""']+)[""']", RegexOptions.IgnoreCase)]
    private static partial Regex HrefRegex();

    [GeneratedRegex("<[^>]+>")]
    private static partial Regex TagRegex();
}
