using System.Text.Json;

namespace DalroLia.Core.Modules;

/// <summary>Eine vom Nutzer hinzugefügte Webseite in der Navigation — eine URL ohne eigenes Backend.</summary>
public sealed record WebModule(
    string Id,
    string Title,
    string Url,
    bool OwnProfile = true,
    bool KeepAlive = false,
    string Glyph = WebModuleIcons.DefaultGlyph)
{
    /// <summary>
    /// Lets JsonSerializer create instances and fill the init properties. Entries left with an
    /// empty Id, Title or Url fail the checks in Parse.
    /// </summary>
    public WebModule() : this(string.Empty, string.Empty, string.Empty) { }

    /// <summary>Im Modulstreifen als Chip zeigen.</summary>
    public bool ShowChip { get; init; }

    /// <summary>Hinweis, der in Klammern neben dem Titel steht.</summary>
    public string? Description { get; init; }

    /// <summary>Ein Modul zur eingegebenen Adresse, die Adresse wie <see cref="WebModules.TryNormalizeUrl"/> sie liest.</summary>
    public static WebModule Of(string url) =>
        new() { Url = WebModules.TryNormalizeUrl(url, out var normalized) ? normalized : (url ?? string.Empty).Trim() };
}

/// <summary>
/// Symbole für den Navigationspunkt — eine kleine kuratierte Auswahl. Die gespeicherte Symbolnummer darf
/// nur aus dieser Liste stammen ([Normalize]); alles andere fällt auf das Globus-Symbol.
/// </summary>
public static class WebModuleIcons
{
    /// <summary>
    /// Must stay an entry of All. Normalize returns it for null or unknown glyphs.
    /// </summary>
    public const string DefaultGlyph = "\uE774";

    /// <summary>Die nutzbaren Symbole als (Zeichen, Bezeichnung).</summary>
    public static IReadOnlyList<(string Glyph, string Bezeichnung)> All { get; } =
    [
        ("\uE774", "Globus"),
        ("\uE715", "E-Mail"),
        ("\uE8BD", "Chat"),
        ("\uE716", "Personen"),
        ("\uE787", "Kalender"),
        ("\uE8A5", "Dokument"),
        ("\uE753", "Cloud"),
        ("\uE8B7", "Ordner"),
        ("\uE714", "Video"),
        ("\uE717", "Telefon"),
        ("\uE80F", "Haus"),
        ("\uE8F1", "Bibliothek"),
        ("\uE7BE", "Schule"),
        ("\uE768", "Abspielen"),
        ("\uE8D6", "Musik"),
        ("\uE722", "Kamera"),
        ("\uE707", "Karte"),
        ("\uE719", "Einkaufen"),
        ("\uE734", "Favorit"),
        ("\uEB51", "Herz"),
        ("\uE781", "Idee"),
        ("\uE943", "Code"),
        ("\uE8EF", "Rechner"),
        ("\uE71B", "Link"),
    ];

    /// <summary>Unbekannte Symbole werden auf den Standard zurückgesetzt.</summary>
    public static string Normalize(string? glyph) =>
        glyph is not null && All.Any(i => i.Glyph == glyph) ? glyph : DefaultGlyph;
}

/// <summary>Vorlage für das Hinzufügen einer Webseite — Name und Adresse.</summary>
public sealed record WebModuleTemplate(string Name, string Url);

/// <summary>
/// Webseiten-Erweiterungen als zusätzliche Navigationsplätze: Erkennen, Prüfen und Serialisieren der Listen.
/// </summary>
public static class WebModules
{
    /// <summary>Tag des Navigationspunkts einer Erweiterung — die Id folgt dem Präfix.</summary>
    public const string TagPrefix = "web:";

    /// <summary>Maximale Länge des Titels einer Webseite.</summary>
    public const int MaxTitleLength = 40;

    /// <summary>Der Navigationseintrag zu einer Erweiterung.</summary>
    public static string NavTag(WebModule module) => TagPrefix + module.Id;

    /// <summary>Die Erweiterungs-Id hinter einem Navigations-Tag; Tags außerhalb der Webseiten-Erweiterungen: null.</summary>
    public static string? IdFromTag(string? tag)
    {
        // The bare prefix "web:" gives null rather than an empty id. The check is ordinal, so
        // "WEB:x" is not a web tag.
        if (tag is null || !tag.StartsWith(TagPrefix, StringComparison.Ordinal) || tag.Length <= TagPrefix.Length)
        {
            return null;
        }

        // Example: "web:a1b2c3" gives "a1b2c3".
        return tag[TagPrefix.Length..];
    }

    /// <summary>Erweiterung mit neuem 12-stelligem Hex-Schlüssel, geputztem Titel und Standard-Einstellungen.</summary>
    public static WebModule NewModule(string title, string url, bool ownProfile)
    {
        // Takes the first 12 of the 32 hex digits of the "N" form. These are ASCII letters and
        // digits, so the id passes the check in Parse. Uniqueness is not checked here; on a
        // duplicate id, Parse keeps the first entry.
        var id = Guid.NewGuid().ToString("N")[..12];
        return new WebModule(id, CleanTitle(title), url, ownProfile);
    }

    /// <summary>Titel geputzt (getrimmt, letzte Leerzeichen am Kürzungsrand weg) und auf [MaxTitleLength] gekürzt.</summary>
    public static string CleanTitle(string? title)
    {
        // Null becomes empty. Example: a 45-character title is cut to 40 characters, and trailing
        // spaces are removed, so the result can be shorter than 40.
        var trimmed = (title ?? string.Empty).Trim();
        return trimmed.Length <= MaxTitleLength
            ? trimmed
            : trimmed[..MaxTitleLength].TrimEnd();
    }

    /// <summary>
    /// Eine Adresse aus den Angaben im Formular: getrimmt, ohne Schema → https:// voran. Nur mit
    /// http/https, Host, ohne Leerzeichen und ohne Nutzerbereich gültig.
    /// </summary>
    public static bool TryNormalizeUrl(string? input, out string url)
    {
        // url stays empty on every false return.
        url = string.Empty;
        var candidate = input?.Trim();
        // Whitespace anywhere inside rejects the input. The ends were already trimmed.
        if (string.IsNullOrEmpty(candidate) || candidate.Any(char.IsWhiteSpace))
        {
            return false;
        }

        if (!candidate.Contains("://", StringComparison.Ordinal))
        {
            candidate = "https://" + candidate;
        }

        if (!Uri.TryCreate(candidate, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
            || string.IsNullOrEmpty(uri.Host)
            || !string.IsNullOrEmpty(uri.UserInfo))
        {
            return false;
        }

        url = uri.AbsoluteUri;
        return true;
    }

    /// <summary>
    /// Profilschlüssel der Erweiterung: die eigene Id bei [OwnProfile], sonst der gemeinsame Schlüssel.
    /// </summary>
    public static string ProfileKey(WebModule module) => module.OwnProfile ? module.Id : "shared";

    /// <summary>
    /// Die gespeicherte Liste lesen: ungültige und doppelte Einträge fallen weg. Ein nicht lesbares
    /// JSON liefert die leere Liste.
    /// </summary>
    public static IReadOnlyList<WebModule> Parse(string? json)
    {
        // Null, empty or whitespace gives the empty list without calling the serializer.
        if (string.IsNullOrWhiteSpace(json))
        {
            return Array.Empty<WebModule>();
        }

        try
        {
            // The JSON literal null deserializes to null, which the ?? [] covers.
            var entries = JsonSerializer.Deserialize<List<WebModule>>(json) ?? [];
            // Filters first, then normalizes the glyph, then DistinctBy keeps the first entry per
            // Id, compared ordinally. Url is only validated here; it is not replaced by its
            // normalized form.
            return entries
                .Where(m => !string.IsNullOrWhiteSpace(m.Id)
                            && !string.IsNullOrWhiteSpace(m.Title)
                            && m.Id.All(char.IsAsciiLetterOrDigit)
                            && TryNormalizeUrl(m.Url, out _))
                .Select(m => m with { Glyph = WebModuleIcons.Normalize(m.Glyph) })
                .DistinctBy(m => m.Id)
                .ToList();
        }
        catch (JsonException)
        {
            // Malformed JSON drops the whole list; entries are not partly recovered.
            return Array.Empty<WebModule>();
        }
    }

    /// <summary>Die Liste als JSON, gelesen wird sie wieder mit [Parse].</summary>
    public static string Serialize(IEnumerable<WebModule> modules) => JsonSerializer.Serialize(modules.ToList());

    /// <summary>Fertig eingerichtete Vorlagen für das Formular „Webseite hinzufügen“.</summary>
    public static IReadOnlyList<WebModuleTemplate> Templates { get; } =
    [
        new("Microsoft 365 (Office)", "https://www.office.com"),
        new("Outlook im Web", "https://outlook.office.com/mail/"),
        new("Teams im Web", "https://teams.microsoft.com"),
        new("ORF.at", "https://orf.at"),
    ];
}
