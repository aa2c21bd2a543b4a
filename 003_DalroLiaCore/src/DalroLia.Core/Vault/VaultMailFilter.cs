using DalroLia.Core.Entities;

namespace DalroLia.Core.Vault;

/// <summary>
/// Erkennt, ob eine Mail aus dem Posteingang wie eine Buchungs- oder Ticketmail aussieht. Geprüft
/// werden der Betreff und der Anfang des Textes.
/// </summary>
public static class VaultMailFilter
{
    private static readonly string[] Keywords =
    [
        "ticket", "buchung", "reservierung", "reservation", "booking", "boarding", "bordkarte", "flug", "flight", "itinerary", "reiseplan",
        "bahn", "zug", "konzert", "concert", "eintritt", "veranstaltung", "tickets",
        "mietwagen", "rental", "abholung", "hotel", "unterkunft", "check-in",
        "bestellbestätigung", "schularbeit", "prüfung", "stoff", "lernstoff",
    ];

    public static bool LooksLikeBooking(string? subject, string? body)
    {
        // The subject is always checked, but only the first 800 characters of the body.
        var head = (subject ?? string.Empty) + " " + (body is { Length: > 800 } ? body[..800] : body ?? string.Empty);
        // Plain substring match ignoring case, so a keyword inside a longer word also counts.
        return Keywords.Any(k => head.Contains(k, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Dieselbe Buchung kommt manchmal erst als Angebot und später als Bestätigung. Dann ist nur eine Karte zu halten.</summary>
    public static bool SameCard(VaultCardEntity a, VaultCardEntity b)
    {
        // An equal non-blank reference is enough. Otherwise the title (ignoring case) and WhenText
        // must both match, and two null WhenText values count as equal.
        if (!string.IsNullOrWhiteSpace(a.Reference) && string.Equals(a.Reference, b.Reference, StringComparison.OrdinalIgnoreCase)) return true;
        return string.Equals(a.Title, b.Title, StringComparison.OrdinalIgnoreCase) && string.Equals(a.WhenText, b.WhenText, StringComparison.Ordinal);
    }
}
