/*
 * Turns booking text into a card. Cap trims and shortens input before it goes to the model with
 * Instruction. Parse takes the model's reply, cuts the JSON object out with ExtractJson, and reads
 * each field through Text and Scalar. Date fields go through NormalizeWhen, and WhenAsDate later
 * reads those stored date strings back as DateTime.
 */
using System.Globalization;
using System.Text.Json;
using DalroLia.Core.Entities;

namespace DalroLia.Core.Vault;

/// <summary>
/// Der Wortlaut, den die KI für die Merkkarte bekommt, und das Lesen ihrer Antwort. Die Kartenart
/// wird über <see cref="VaultCategory.Normalize"/> vereinheitlicht.
/// </summary>
public static class VaultExtractor
{
    /// <summary>So viel Text geht an die KI.</summary>
    public const int MaxInputLength = 12_000;

    /// <summary>So viel Wortlaut wird auf der Karte behalten.</summary>
    public const int MaxStoredOriginal = 20_000;

    /// <summary>
    /// The JSON field names listed here match the property names Parse reads, so renaming one side
    /// means renaming the other.
    /// </summary>
    public const string Instruction = "Lies den folgenden Text (eine E-Mail oder ein Dokument, auch auf Englisch) und ziehe die wichtigen Angaben für eine Merkkarte heraus. " +
        "Antworte ausschließlich mit einem JSON-Objekt, ohne weiteren Text, mit diesen Feldern (Texte auf Deutsch, Namen und Nummern unverändert): " +
        "\"category\" (eines von: flight für Flug oder Bahn, event für Konzert, Theater, Kino oder Veranstaltung, car für Mietwagen, hotel für Unterkunft, " +
        "school für Schularbeitsstoff oder Schulunterlagen, other für alles andere), \"title\" (kurz: Art und Ziel oder Veranstaltung, zum Beispiel " +
        "\"Mietwagen Phuket\" oder \"Flug Wien – Rom\", ohne Web-Adresse), \"provider\" (Firma, Airline, Veranstalter oder Vermieter: aus Briefkopf, Signatur, Absender oder Text, sonst leer), \"when\" " +
        "(Beginn als JJJJ-MM-TTTHH:MM, nur Datum JJJJ-MM-TT wenn die Uhrzeit fehlt, sonst leer), \"end\" (Ende, Rückgabe, Rückflug oder Check-out im selben Format, sonst leer), " +
        "\"place\" (Ort, Adresse oder Strecke), " +
        "\"reference\" (nur echte Buchungs-, Reservierungs- oder Ticketnummern, mehrere durch Komma; niemals Web-Adressen, Telefonnummern oder Preise), \"people\" (Namen der Personen), " +
        "\"price\" (Gesamtpreis mit Währung), \"payment\" (\"bezahlt\" wenn schon bezahlt, \"offen\" wenn noch zu zahlen, sonst leer), \"contact\" (Telefonnummer oder E-Mail des Anbieters), " +
        "\"details\" (Liste kurzer Angaben der Form \"Bezeichnung: Wert\", zum Beispiel Rückflug, Flugnummer, Fahrzeug, Sitzplatz, Abholort, Stoffgebiet), " +
        "\"notes\" (kurze Hinweise: Kaution, Stornobedingungen, was mitzubringen ist). Erfinde nichts. Was nicht im Text steht, bleibt leer.";

    /// <summary>Text trimmen und auf eine Höchstlänge kürzen.</summary>
    public static string Cap(string? text, int max)
    {
        // Null becomes empty and trimming happens before the cut, so max counts only trimmed
        // characters: "  abcd  " with max 2 gives "ab".
        var value = (text ?? string.Empty).Trim();
        return value.Length <= max ? value : value[..max];
    }

    /// <summary>Aus der KI-Antwort die Merkkarte holen. Ohne Titel (Art und Ziel) bleibt die Karte leer.</summary>
    public static VaultCardEntity? Parse(string? raw)
    {
        // Everything from the first '{' to the last '}' is kept, so prose or code fences around
        // the object are dropped.
        var json = ExtractJson(raw);
        if (json == null) return null;

        try
        {
            // Malformed JSON throws JsonException, which the catch below turns into null.
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;

            var title = Text(root, "title");
            // A missing title, a blank one, or one that is neither a string nor a number yields no
            // card at all.
            if (string.IsNullOrWhiteSpace(title)) return null;

            var details = new List<string>();
            if (root.TryGetProperty("details", out var d))
            {
                // Details may arrive as an array or as a single value. Array entries that are
                // objects, booleans or null become empty and are dropped. The rest are joined with
                // newlines, or left null when none remain.
                if (d.ValueKind == JsonValueKind.Array)
                    details.AddRange(d.EnumerateArray().Select(Scalar).Where(v => v.Length > 0));
                else
                {
                    var single = Scalar(d);
                    if (single.Length > 0) details.Add(single);
                }
            }

            return new VaultCardEntity
            {
                Category = VaultCategory.Normalize(Text(root, "category")),
                Title = title,
                Provider = Text(root, "provider"),
                WhenText = NormalizeWhen(Text(root, "when")),
                EndText = NormalizeWhen(Text(root, "end")),
                Place = Text(root, "place"),
                Reference = Text(root, "reference"),
                People = Text(root, "people"),
                Price = Text(root, "price"),
                PaymentStatus = Text(root, "payment"),
                Contact = Text(root, "contact"),
                Notes = Text(root, "notes"),
                Details = details.Count == 0 ? null : string.Join("\n", details),
            };
        }
        catch (JsonException)
        {
            // Only JSON errors are caught here, and unreadable JSON ends the same way as a reply
            // without a title.
            return null;
        }
    }

    /// <summary>Nur ISO-Datum oder ISO-Datum mit Uhrzeit gilt; alles andere bleibt leer.</summary>
    public static string? NormalizeWhen(string? value)
    {
        var cleaned = value?.Trim();
        if (string.IsNullOrEmpty(cleaned)) return null;
        // Only these four fixed layouts parse, all with the invariant culture. Anything else, such
        // as a written-out month name, ends as null.
        if (DateTime.TryParseExact(
                cleaned,
                ["yyyy-MM-dd", "yyyy-MM-ddTHH:mm", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd HH:mm"],
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var parsed))
        {
            // Any input longer than a plain date carried a time. It is rewritten with a 'T'
            // separator and without seconds, so a space-separated value or one with seconds comes
            // out in the same short form.
            if (cleaned.Length > 10)
                return parsed.ToString("yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture);
            return parsed.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        return null;
    }

    /// <summary>Datum aus <see cref="VaultCardEntity.WhenText"/> lesen.</summary>
    public static DateTime? WhenAsDate(string? whenText)
    {
        // Only the two layouts NormalizeWhen produces are accepted. Null or any other text returns
        // null.
        if (!DateTime.TryParseExact(
                whenText,
                ["yyyy-MM-dd", "yyyy-MM-ddTHH:mm"],
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var date))
            return null;
        return date;
    }

    private static string? ExtractJson(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var start = raw.IndexOf('{');
        var end = raw.LastIndexOf('}');
        // Returns null when there is no '{' or when the last '}' comes before the first '{'.
        return start < 0 || end <= start ? null : raw[start..(end + 1)];
    }

    private static string? Text(JsonElement root, string name)
    {
        // A missing property and an empty value both give null, so card fields hold null rather
        // than empty strings.
        if (!root.TryGetProperty(name, out var value)) return null;
        var s = Scalar(value);
        return s.Length == 0 ? null : s;
    }

    /// <summary>
    /// Numbers keep their raw JSON text, so 12.50 stays "12.50". Booleans, null, arrays and objects
    /// become empty strings.
    /// </summary>
    private static string Scalar(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => (value.GetString() ?? string.Empty).Trim(),
        JsonValueKind.Number => value.GetRawText(),
        _ => string.Empty,
    };
}
