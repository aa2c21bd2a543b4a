/*
 * Turns a technical error message from the spell service into a short German user text, checking
 * in order for a missing-key phrase, an "API" followed by a three-digit status code, and timeout
 * phrases; anything else reads as unreachable.
 */
using System.Text.RegularExpressions;

namespace DalroLia.Core.Spelling;

/// Übersetzt technische Fehlermeldungen des Dienstes in Text für Benutzer.
public static class SpellErrorText
{
    public static string Friendly(string? technical)
    {
        if (string.IsNullOrWhiteSpace(technical)) return "unbekannter Fehler.";

        // Kein Schlüssel hinterlegt: kein Netzwerkfehler.
        if (technical.Contains("Kein Groq-API-Key", StringComparison.OrdinalIgnoreCase))
            return "kein Zugang hinterlegt.";

        // For example, "API 429" yields code 429; because this check runs before the timeout
        // phrases, a message containing both gets the status text.
        var status = Regex.Match(technical, @"API\s+(\d{3})");
        if (status.Success && int.TryParse(status.Groups[1].Value, out var code))
        {
            // Codes of 500 and above count as a disruption, and any other code, such as 404, falls
            // through to "unreachable".
            return code switch
            {
                401 or 403 => "Zugang abgelehnt.",
                429 => "zu viele Anfragen, bitte später erneut versuchen.",
                >= 500 => "Dienst vorübergehend gestört.",
                _ => "Dienst nicht erreichbar.",
            };
        }

        if (technical.Contains("timed out", StringComparison.OrdinalIgnoreCase) ||
            technical.Contains("Zeitüberschreitung", StringComparison.OrdinalIgnoreCase) ||
            technical.Contains("task was canceled", StringComparison.OrdinalIgnoreCase))
            return "Zeitüberschreitung.";

        return "Dienst nicht erreichbar.";
    }
}
