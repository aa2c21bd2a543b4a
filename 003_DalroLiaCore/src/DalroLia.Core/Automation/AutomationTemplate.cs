using System.Globalization;
using System.Text.RegularExpressions;

namespace DalroLia.Core.Automation;

/// <summary>
/// Platzhalter <c>{{Name}}</c> in Antworttexten, Betreffen und geplanten Nachrichten. Unbekannte
/// Platzhalter bleiben stehen, damit ein Tippfehler auffällt statt still zu verschwinden.
/// </summary>
public static partial class AutomationTemplate
{
    private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>Die Platzhalter einer eingehenden Mail (die Datums-Platzhalter gelten auch für geplante Nachrichten).</summary>
    public static IReadOnlyList<string> KnownPlaceholders { get; } =
        ["Vorname", "Name", "Email", "Betreff", "Konto", "Datum", "Uhrzeit", "Wochentag", "Monat"];

    /// <summary>Werte für eine eingehende Mail.</summary>
    public static IReadOnlyDictionary<string, string> ForIncoming(
        string? fromDisplay, string? fromAddress, string? subject, string? accountName, DateTimeOffset now)
    {
        var name = string.IsNullOrWhiteSpace(fromDisplay) ? (fromAddress ?? string.Empty).Trim() : fromDisplay.Trim();
        var values = new Dictionary<string, string>(ForDate(now), StringComparer.OrdinalIgnoreCase)
        {
            ["Vorname"] = FirstName(string.IsNullOrWhiteSpace(fromDisplay) ? null : fromDisplay),
            ["Name"] = name,
            ["Email"] = (fromAddress ?? string.Empty).Trim(),
            ["Betreff"] = (subject ?? string.Empty).Trim(),
            ["Konto"] = (accountName ?? string.Empty).Trim(),
        };
        return values;
    }

    /// <summary>Datum, Uhrzeit, Wochentag und Monat in Ortszeit.</summary>
    public static IReadOnlyDictionary<string, string> ForDate(DateTimeOffset now)
    {
        var local = now.ToLocalTime();
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Datum"] = local.ToString("dd.MM.yyyy", German),
            ["Uhrzeit"] = local.ToString("HH:mm", German),
            ["Wochentag"] = local.ToString("dddd", German),
            ["Monat"] = local.ToString("MMMM", German),
        };
    }

    /// <summary>Setzt die Werte ein; Groß-/Kleinschreibung des Namens egal.</summary>
    public static string Render(string? template, IReadOnlyDictionary<string, string> values)
    {
        if (string.IsNullOrEmpty(template)) return string.Empty;
        return PlaceholderRegex().Replace(template, match =>
        {
            var key = match.Groups[1].Value.Trim();
            foreach (var pair in values)
            {
                if (string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase)) return pair.Value;
            }
            return match.Value;
        });
    }

    /// <summary>Der Vorname aus einem Anzeigenamen („Nachname, Vorname“ oder „Vorname Nachname“); leer bleibt leer.</summary>
    public static string FirstName(string? displayName)
    {
        var value = (displayName ?? string.Empty).Trim().Trim('"', '\'').Trim();
        if (value.Length == 0 || value.Contains('@')) return string.Empty;
        var comma = value.IndexOf(',');
        if (comma >= 0)
        {
            var after = value[(comma + 1)..].Trim();
            if (after.Length > 0) value = after;
        }
        return value.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0];
    }

    [GeneratedRegex(@"\{\{\s*([^{}]+?)\s*\}\}")]
    private static partial Regex PlaceholderRegex();
}
