using System.Text.RegularExpressions;

namespace DalroLia.Core.Bulk;

public static partial class BulkTemplate
{
    // Feld-Mergefelder: `{{Feldname}}`. Leerzeichen am Namen sind erlaubt
    // (`{{E-Post Adresse}}`). Optional kann der Platzhalter einen Rückfallwert bekommen, der
    // greift, falls die Spalte im Blatt doch leer ist: `{{Anrede | Damen und Herren}}`.
    // Ein Platzhalter mit Rückfall wird nicht als unbekannter Platzhalter gemeldet.
    [System.Text.RegularExpressions.GeneratedRegex("\\{\\{\\s*([^{}|]+?)\\s*(?:\\|\\s*([^{}]*?)\\s*)?\\}\\}")]
    private static partial Regex PlaceholderPattern();

    /// <summary>
    /// Platzhalter einer Vorlage in der Reihenfolge des ersten Auftretens, je Name einmal.
    /// </summary>
    public static IReadOnlyList<string> UsedNames(params string[] templates)
    {
        var names = new List<string>();
        foreach (var template in templates)
        {
            if (string.IsNullOrEmpty(template)) continue;
            foreach (Match match in PlaceholderPattern().Matches(template))
            {
                // Dedup ignores case and keeps the spelling of the first occurrence, so
                // {{vorname}} after {{Vorname}} adds nothing.
                var name = match.Groups[1].Value.Trim();
                if (!names.Contains(name, StringComparer.OrdinalIgnoreCase)) names.Add(name);
            }
        }
        return names;
    }

    public static IReadOnlyList<string> UnknownNames(IReadOnlyList<string> headers, params string[] templates)
    {
        var unknown = new List<string>();
        foreach (var template in templates)
        {
            if (string.IsNullOrEmpty(template)) continue;
            foreach (Match match in PlaceholderPattern().Matches(template))
            {
                // Mit Rückfall wird der Platzhalter notfalls vom Rückfallwert ersetzt — dann ist
                // der Name im Blatt nicht nötig.
                if (match.Groups[2].Success) continue;

                var name = match.Groups[1].Value.Trim();
                // A name used once with a fallback and elsewhere without one is still reported,
                // because of the use without a fallback.
                if (!headers.Contains(name, StringComparer.OrdinalIgnoreCase) &&
                    !unknown.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    unknown.Add(name);
                }
            }
        }
        return unknown;
    }

    /// <param name="fields">Spaltenname → Wert; Schlüssel-Groß-/Kleinschreibung egal.</param>
    /// <param name="html">
    /// true: Werte HTML-maskieren (Nachrichtentext);
    /// false: Werte roh einsetzen (Betreff).
    /// </param>
    public static string Render(string template, IReadOnlyDictionary<string, string> fields, bool html)
    {
        if (string.IsNullOrEmpty(template)) return string.Empty;

        var lookup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Keys are trimmed, so a header " Vorname " matches {{Vorname}}. If keys collide after
        // trimming, the later one wins.
        foreach (var pair in fields) lookup[pair.Key.Trim()] = pair.Value;

        return PlaceholderPattern().Replace(template, match =>
        {
            var name = match.Groups[1].Value.Trim();
            // An unknown name without a fallback renders as an empty string; the placeholder is
            // not left in the text.
            var value = lookup.TryGetValue(name, out var found) ? found : string.Empty;

            // Leerzeichen zählt — eine Anrede, die nur aus Spaces besteht, ist keine.
            if (string.IsNullOrWhiteSpace(value) && match.Groups[2].Success) value = match.Groups[2].Value;

            // In HTML mode the fallback text is escaped too, not only the sheet values.
            return html ? EscapeHtml(value) : value;
        });
    }

    // Nur die vier HTML-Meta-Zeichen — kein Encode-All, sonst werden Umlaute zu Entities
    // (`&#252;`). Anführungszeichen escapen, weil das Render-Ergebnis auch in Attribute
    // kommen kann.
    public static string EscapeHtml(string value)
        => value
            .Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;")
            .Replace("\"", "&quot;");

    /// <summary>
    /// Wie viele <img src> zeigen auf etwas, das der Versand garantiert nicht findet — eine
    /// data:-URI oder ein lokaler Pfad. Die Mail ginge raus, der Empfänger bekäme sie mit
    /// zerbrochenem Bild; die Anzeige warnt deshalb schon in der Vorschau.
    /// </summary>
    public static int UnsupportedImageCount(string html)
    {
        if (string.IsNullOrEmpty(html)) return 0;

        var count = 0;
        foreach (Match tag in Regex.Matches(html, @"<img\b[^>]*>", RegexOptions.IgnoreCase))
        {
            // The value may be double-quoted, single-quoted or unquoted. Only the first src
            // attribute of a tag is inspected.
            var srcMatch = Regex.Match(tag.Value, """\bsrc\s*=\s*(?:"([^"]*)"|'([^']*)'|([^\s>]+))""", RegexOptions.IgnoreCase);
            var src = srcMatch.Success
                ? (srcMatch.Groups[1].Success ? srcMatch.Groups[1].Value
                    : srcMatch.Groups[2].Success ? srcMatch.Groups[2].Value
                    : srcMatch.Groups[3].Value).Trim()
                : string.Empty;

            if (!src.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !src.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                count++;
        }
        return count;
    }

    /// <summary>
    /// Betreffzeile aus Vorlage: ohne HTML-Maskierung, Zeilenumbrüche/Mehrfachleerzeichen
    /// zu Einzelleerzeichen gefaltet (Header dürfen keine Umbrüche enthalten).
    /// </summary>
    public static string RenderSubject(string template, IReadOnlyDictionary<string, string> fields)
        => Regex.Replace(Render(template, fields, false), @"\s+", " ").Trim();
}
