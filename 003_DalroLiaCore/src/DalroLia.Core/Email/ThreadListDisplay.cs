namespace DalroLia.Core.Email;

/// <summary>
/// Anzeigeregeln der Threadliste: Absenderzeile, Absenderzeile für Versand,
/// Initialen und Avatar-Farbe. Diese Klasse ist UI-frei.
/// </summary>
public static class ThreadListDisplay
{
    /// <summary>
    /// Zeile 2 der Liste: der Absender der letzten Nachricht — nicht die ganze
    /// Teilnehmerliste. Reiner Ausgang bekommt „An: …".
    /// </summary>
    public static string Sender(ThreadListItem thread)
    {
        if (thread.IsDraft)
        {
            return "Entwurf";
        }

        // Only the first comma- or semicolon-separated entry is used; an empty preview yields "".
        var firstParticipant = Clean(thread.ParticipantsPreview.Split(',', ';')[0]);

        // Threads with only outgoing mail name the recipient instead of a sender.
        if (!thread.HasInbound && thread.HasOutbound)
        {
            return firstParticipant.Length > 0 ? "An: " + firstParticipant : "Gesendet";
        }

        var from = Clean(thread.LastSender);
        if (from.Length == 0)
        {
            from = firstParticipant;
        }

        return from.Length > 0 ? from : "(unbekannt)";
    }

    /// <summary>
    /// Entfernt die Mail-Adresse hinter dem Namen: „Name &lt;adresse&gt;" → „Name".
    /// </summary>
    public static string Clean(string raw)
    {
        var value = (raw ?? string.Empty).Trim();
        var angle = value.IndexOf('<');
        if (angle > 0)
        {
            value = value[..angle];
        }

        return value.Trim().Trim('"', '\'', ' ');
    }

    /// <summary>
    /// Absender als RFC-Zeile: „Name &lt;adresse&gt;", sonst nur Adresse oder Name.
    /// </summary>
    public static string FromLine(string? display, string? address)
    {
        var name = Clean(display);
        var mail = (address ?? string.Empty).Trim();

        if (name.Length == 0 || string.Equals(name, mail, StringComparison.OrdinalIgnoreCase))
        {
            return mail.Length > 0 ? mail : name;
        }

        return mail.Length > 0 ? name + " <" + mail + ">" : name;
    }

    /// <summary>Avatar-Kreis: „Vorname Nachname" → „VN"; der „An: "-Präfix zählt nicht.</summary>
    public static string Initials(string sender)
    {
        var name = sender.StartsWith("An: ", StringComparison.Ordinal) ? sender[4..] : sender;

        // Bei reinen Adressen: Name-Anteil vor dem @ statt „??".
        var at = name.IndexOf('@');
        if (at > 0)
        {
            name = name[..at];
        }

        var pieces = name.Split(new[] { ' ', '.', '-', '_', ',' }, System.StringSplitOptions.RemoveEmptyEntries);
        // Takes the first letter or digit of each piece, at most two: "Anna-Lena Berg" gives "AL".
        var initials = new string(
            pieces.Select(w => w.FirstOrDefault(char.IsLetterOrDigit))
                  .Where(c => c != default)
                  .Take(2)
                  .ToArray());

        return initials.Length == 0 ? "?" : initials.ToUpperInvariant();
    }

    /// <summary>
    /// Avatar-Farbe ohne `String.GetHashCode` — die seedet sich pro Start neu, so
    /// bekäme derselbe Absender bei jedem Start eine andere Farbe.
    /// </summary>
    public static (byte R, byte G, byte B) AvatarColor(string sender)
    {
        // Dropping "An: " gives a person the same color whether they sent or received.
        var key = sender.StartsWith("An: ", StringComparison.Ordinal) ? sender[4..] : sender;

        // A fixed 31-multiplier hash over lowercased characters gives the same result on every
        // start; overflow wraps around.
        var hash = 17;
        foreach (var c in key.ToLowerInvariant())
        {
            hash = (hash * 31) + c;
        }

        // Masking the sign bit keeps the index non-negative after wrap-around.
        return Palette[(hash & int.MaxValue) % Palette.Length];
    }

    private static readonly (byte R, byte G, byte B)[] Palette =
    [
        (46, 111, 181),   // Accent
        (46, 139, 122),   // Grün
        (138, 90, 184),   // Violett
        (194, 91, 125),   // Rosé
        (208, 122, 31),   // Bernstein
        (76, 127, 58),    // Moos
        (59, 95, 154),    // Stahl
        (154, 78, 60),    // Ziegel
    ];
}
