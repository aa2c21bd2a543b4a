using DalroLia.Core.Automation;
using DalroLia.Core.Entities;

namespace DalroLia.Core.Email;

/// <summary>
/// Erkennung und Vorlage für Mails, die über das Kontaktformular der Website eingehen.
///
/// <para>Erkennung: Ein bekannter Header (<see cref="HeaderNames"/>) genügt; fehlt er, werden
/// Textmuster im Betreff und im Inhalt geprüft.</para>
/// </summary>
public static class ContactFormMail
{
    public const string DefaultLabel = "Kontaktformular";

    /// <summary>Kopfzeilen, an denen eine Kontaktformular-Mail erkannt wird.</summary>
    public static readonly string[] HeaderNames =
    {
        "X-Contact-Form",
        "X-Form-Source",
        "X-Website-Form",
        "X-Originating-Form",
        "X-telvavel-Form",
    };

    private static readonly string[] SubjectMarkers =
    {
        "Kontaktformular",
        "Contact form",
        "Website-Anfrage",
        "Kontaktanfrage",
        "Anfrage über",
        "Neue Nachricht von Ihrer Website",
        "Formularanfrage",
        "Anfrage über telvavel.com",
    };

    private static readonly string[] BodyMarkers =
    {
        "Diese Nachricht wurde über das Kontaktformular",
        "gesendet über das Kontaktformular",
        "contact form on",
        "über das Formular auf telvavel.com",
    };

    public static AutomationRule Template() => new()
    {
        Name = "Kontaktformular (Website)",
        IsEnabled = false,
        SubjectContains = "Kontaktformular;Kontaktanfrage;Website-Anfrage;Anfrage über telvavel.com;Contact form",
        Action = AutomationAction.ContactForm,
        ActionArg = "Guten Tag {{Vorname}},\n\nvielen Dank für Ihre Anfrage über die Website. Wir melden uns in Kürze.\n\nFreundliche Grüße\nWeldevia Team",
        AsDraft = true,
        CreateTeamTask = true,
        LabelName = DefaultLabel,
    };

    /// <summary>Erkennt eine Kontaktformular-Nachricht (Header primär, Marker als Fallback).</summary>
    public static bool IsEnquiry(string? subject, string? fromAddress, string? body, IReadOnlyDictionary<string, string>? headers)
    {
        // A known header decides on its own. Without one, subject markers are checked, then body
        // markers. A null or empty subject or body never matches.
        if (HasKnownHeader(headers))
            return true;
        if (SubjectMarkers.Any(m => Contains(subject, m)))
            return true;
        return BodyMarkers.Any(m => Contains(body, m));
    }

    /// <summary>Ob die Regel auf diese Mail angewendet werden soll: Trägt die Regel eigene Von- oder
    /// Betreff-Muster, immer; sonst nur, wenn die Mail als Kontaktformular-Nachricht erkannt wird.</summary>
    public static bool ShouldHandle(AutomationRule rule, NewMailInfo mail, IReadOnlyDictionary<string, string>? headers = null)
    {
        // Any non-empty From or Subject pattern list returns true without looking at the mail. A
        // rule built from Template has SubjectContains set, so it always passes here.
        if (AutomationRules.SplitNeedles(rule.FromContains).Count > 0 || AutomationRules.SplitNeedles(rule.SubjectContains).Count > 0)
            return true; // Regel trägt eigene Von-/Betreff-Muster
        return IsEnquiry(mail.Subject, mail.FromAddress, mail.BodyText, headers);
    }

    /// <summary>Hängt <paramref name="label"/> duplikatfrei ans Stichwortfeld an (case-insensitive).</summary>
    public static string MergeLabel(string? existing, string? label)
    {
        // A null or blank label falls back to DefaultLabel, so the result always contains some
        // label.
        var add = string.IsNullOrWhiteSpace(label) ? DefaultLabel : label.Trim();
        // The existing text is split on ';' into trimmed, non-empty parts, and their casing is
        // kept. Example: existing "A;;b " with label "a" gives "A; b", and with label "c" gives
        // "A; b; c".
        var parts = (existing ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        if (!parts.Any(p => p.Equals(add, StringComparison.OrdinalIgnoreCase)))
            parts.Add(add);
        return string.Join("; ", parts);
    }

    /// <summary>True genau dann, wenn eine der bekannten Kopfzeilen der Kontaktformular-Mail vorkommt.</summary>
    public static bool HasKnownHeader(IReadOnlyDictionary<string, string>? headers)
    {
        if (headers == null)
            return false;
        foreach (var key in HeaderNames)
            foreach (var kv in headers)
                if (kv.Key.Equals(key, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(kv.Value))
                    return true;
        return false;
    }

    /// <summary>Textvergleich OrdinalIgnoreCase ohne Regex.</summary>
    private static bool Contains(string? haystack, string needle) =>
        !string.IsNullOrEmpty(haystack) && haystack.Contains(needle, StringComparison.OrdinalIgnoreCase);
}
