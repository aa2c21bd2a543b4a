namespace DalroLia.Core.Email;

/// <summary>
/// Einzelner Eintrag der Befehlspalette. Liefert nur die Anzeige und eine
/// Aufruf-Kennung, keine Datenzugriffe. Aufgelöst wird die Kennung in der
/// jeweiligen Oberfläche, weil dort Konten, Karten, Kontakte und WhatsApp bereits
/// bereitstehen; der Kern bleibt frei von Fensterlogik.
/// </summary>
public sealed record PaletteItem(
    string Group,
    string Title,
    string Detail,
    string Kind,
    string Arg,
    bool ShowWhenEmpty = false);

/// <summary>Eine Gruppe von Treffern, in der Reihenfolge des Eingabezeugs.</summary>
public sealed record PaletteGroup(string Name, IReadOnlyList<PaletteItem> Items);

/// <summary>
/// Die Suche hinter der Befehlspalette (Strg + K). Die Oberfläche sammelt die
/// Kandidaten aus den bestehenden Datenzugriffen und übergibt die
/// fertigen Einträge an <see cref="Search"/>. So bleibt die Filter- und
/// Gruppierregel testbar, ohne eine laufende Anwendung oder eine Datenbank.
///
/// WhatsApp-Inhalte werden hier bewusst nicht erfasst: Die Suche verweist nur
/// auf die WhatsApp-Direktion.
/// </summary>
public static class CommandPalette
{
    /// <summary>Höchstzahl angezeigter Einträge je Gruppe.</summary>
    public const int PerGroup = 8;

    /// <summary>
    /// Filtert, sortiert nach Gruppenreihenfolge des Eingabezeugs und deckelt je
    /// Gruppe. Ohne Suchbegriff erscheinen nur Einträge, die Aufnahme erzwingen
    /// (<see cref="PaletteItem.ShowWhenEmpty"/>).
    /// </summary>
    public static IReadOnlyList<PaletteGroup> Search(string? query, IEnumerable<PaletteItem> items)
    {
        // A null or whitespace-only query counts as empty. Trimming keeps stray spaces around the
        // term from blocking substring matches.
        var q = query?.Trim() ?? string.Empty;
        // Groups appear in the order their first item arrives in the input, and items keep their
        // input order within a group. Keys are compared ordinally, so "Mail" and "mail" would form
        // two groups. The cap of eight applies after filtering. With an empty query, only
        // ShowWhenEmpty items pass, which among the shown builders means WhatsAppRow and Settings.
        // Settings has ten entries, so only the first eight (up to "Textbausteine") show, and
        // "Blockierte Absender" and "Module" appear only when a query matches them.
        return (string.IsNullOrEmpty(q)
            ? items.Where(i => i.ShowWhenEmpty)
            : items.Where(i => Contains(i, q)))
            .GroupBy(i => i.Group, StringComparer.Ordinal)
            .Select(g => new PaletteGroup(g.Key, g.Take(PerGroup).ToList()))
            .Where(g => g.Items.Count > 0)
            .ToList();
    }

    /// <summary>Mailtreffer aus den vorbereiteten Nachrichtenkennungen.</summary>
    public static IReadOnlyList<PaletteItem> MailItems(
        IEnumerable<(Guid Id, Guid MailboxId, string Subject, string FromName)> rows) =>
        rows.Select(r => new PaletteItem(
            "Mail",
            string.IsNullOrWhiteSpace(r.Subject) ? "(ohne Betreff)" : r.Subject.Trim(),
            r.FromName ?? string.Empty,
            "mail",
            $"{r.Id:N}|{r.MailboxId:N}")).ToList();

    /// <summary>Teamstreffer aus den vorbereiteten Chatkennungen.</summary>
    public static IReadOnlyList<PaletteItem> TeamsItems(
        IEnumerable<(Guid Id, string Title, string Type)> rows) =>
        rows.Select(r => new PaletteItem(
            "Teams",
            string.IsNullOrWhiteSpace(r.Title) ? "Teams-Chat" : r.Title.Trim(),
            r.Type ?? string.Empty,
            "teams",
            r.Id.ToString("N"))).ToList();

    /// <summary>Buchtreffer aus der mitgebrachten Vorschlagsliste.</summary>
    public static IReadOnlyList<PaletteItem> BookItems(IEnumerable<string> titles) =>
        titles.Where(t => !string.IsNullOrWhiteSpace(t))
              .Distinct(StringComparer.OrdinalIgnoreCase)
              .Select(t => new PaletteItem(
                  "Bücher",
                  t.Trim(),
                  "Lokale Bibliothek",
                  "book",
                  t.Trim())).ToList();

    /// <summary>
    /// The group name is matched too, so typing "Mail" or "Teams" returns every item of that group,
    /// up to the cap. For mail items, Detail holds the sender name, so a sender search matches. The
    /// comparison uses the current culture, so case folding can differ between user locales.
    /// </summary>
    private static bool Contains(PaletteItem item, string query) =>
        item.Title.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
        item.Detail.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
        item.Group.Contains(query, StringComparison.CurrentCultureIgnoreCase);

    /// <summary>
    /// WhatsApp-Verweis als Standardliste. WhatsApp-Inhalte werden nicht
    /// durchsucht (Datenschutz), deshalb nur der Einstiegspunkt.
    /// </summary>
    public static PaletteItem WhatsAppRow { get; } = new(
        "WhatsApp",
        "WhatsApp öffnen",
        "Inhalte von WhatsApp Web werden nicht durchsucht",
        "whatsapp",
        "whatsapp",
        ShowWhenEmpty: true);

    /// <summary>
    /// Einstellungsabschnitte als Standardliste, damit "Konten öffnen" und
    /// Respekt-Schalter ohne Tipparbeit erreichbar sind.
    /// </summary>
    public static IReadOnlyList<PaletteItem> Settings { get; } =
    [
        new("Einstellungen", "E-Mail-Konten", "Postfächer", "settings", "accounts", ShowWhenEmpty: true),
        new("Einstellungen", "Benachrichtigungen", "Toasts", "settings", "notifications", ShowWhenEmpty: true),
        new("Einstellungen", "VIP und Ruhezeiten", "Nur VIP, Nächte, Wochenende", "settings", "attention", ShowWhenEmpty: true),
        new("Einstellungen", "Darstellung", "Hell, Dunkel, System", "settings", "theme", ShowWhenEmpty: true),
        new("Einstellungen", "Externe Bilder", "Remote-Inhalt", "settings", "remote", ShowWhenEmpty: true),
        new("Einstellungen", "KI-Schlüssel", "Anthropic, xAI, OpenAI, Groq", "settings", "ai", ShowWhenEmpty: true),
        new("Einstellungen", "Integrationen", "Selleno", "settings", "integrations", ShowWhenEmpty: true),
        new("Einstellungen", "Textbausteine", "Kürzel", "settings", "snippets", ShowWhenEmpty: true),
        new("Einstellungen", "Blockierte Absender", "Blockiert-Liste", "settings", "blocked", ShowWhenEmpty: true),
        new("Einstellungen", "Module", "Teams, WhatsApp, Kalender", "settings", "modules", ShowWhenEmpty: true)
    ];
}
