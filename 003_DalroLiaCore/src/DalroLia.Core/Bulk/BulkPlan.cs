using System.Text.Json;
using DalroLia.Core.Email;

namespace DalroLia.Core.Bulk;

/// <param name="Fields">
/// Alle Blattspalten einer Zeile (Spaltenname → Wert) plus `E-Mail` für die reine
/// Adresse, sofern das Blatt keine Spalte dieses Namens hat; die Adressspalte bleibt
/// zusätzlich mit ihrem eigenen Namen erhalten.
/// </param>
public sealed record PlannedRecipient(int RowNumber, string Address, IReadOnlyDictionary<string, string> Fields);

/// <param name="Reason">
/// Fertiger Anzeigegrund: "Keine Adresse" | "Ungültige Adresse: <Zellinhalt>"
/// (auf 40 Zeichen gekürzt) | "Doppelt: <normalisierte erste Adresse>" — die erste GÜLTIGE
/// Adresse der Zelle zählt: „x, y@b.de" an zweiter Stelle ergibt also „Doppelt: y@b.de",
/// nicht „Ungültige Adresse: …" | "Mehr als 5000 Empfänger"
/// (BulkPlan.MaxRecipients) — die Zeilennummer ist die Blattzeile, die Kopfzeile ist Zeile 1.
/// </param>
public sealed record SkippedRow(int RowNumber, string Reason);

public sealed record BulkPlanResult(
    IReadOnlyList<PlannedRecipient> Recipients,
    IReadOnlyList<SkippedRow> Skipped);

public static class BulkPlan
{
    /// <summary>Obergrenze je Versandauftrag; jede Zeile mehr → <see cref="SkippedRow"/>.</summary>
    public const int MaxRecipients = 5000;

    /// <summary>Maske schlägt vor: erste Spalte, deren Überschrift „mail“ oder „e-post“ enthält (Groß-/Klein egal); sonst die Spalte mit den meisten
    /// Zeilen, in denen <see cref="MailAddresses.Split"/>/ <see cref="MailAddresses.TryParse"/> eine gültige Adresse ergibt (erste gewinnt bei Gleichstand);
    /// hat keine Spalte eine gültige Adresse → -1.</summary>
    public static int GuessEmailColumn(ImportedTable table)
    {
        // A matching header wins even if that column holds no valid address at all.
        for (var i = 0; i < table.Headers.Count; i++)
        {
            var header = table.Headers[i];
            if (header.Contains("mail", StringComparison.OrdinalIgnoreCase) ||
                header.Contains("e-post", StringComparison.OrdinalIgnoreCase))
                return i;
        }

        var best = -1;
        var bestCount = 0;
        for (var i = 0; i < table.Headers.Count; i++)
        {
            var i1 = i;
            var count = table.Rows.Count(r => FirstValidAddress(r[i1]) is not null);
            // Strict ">" keeps the earlier column on a tie. A column with zero valid rows is never
            // chosen.
            if (count > bestCount)
            {
                best = i;
                bestCount = count;
            }
        }
        return best;
    }

    public static BulkPlanResult Build(ImportedTable table, int emailColumn)
    {
        // The -1 that GuessEmailColumn returns when nothing matches is rejected here, so the
        // caller must pick a column first.
        if (emailColumn < 0 || emailColumn >= table.Headers.Count)
            throw new ArgumentOutOfRangeException(nameof(emailColumn));

        var recipients = new List<PlannedRecipient>();
        var skipped = new List<SkippedRow>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (var i = 0; i < table.Rows.Count; i++)
        {
            var row = table.Rows[i];
            // Rows is zero-based and the header takes sheet row 1, so Rows[0] is reported as row
            // 2.
            var rowNumber = i + 2;
            var cell = row[emailColumn];

            // A cell holding only whitespace is reported as "Keine Adresse", not as an invalid
            // address.
            if (string.IsNullOrWhiteSpace(cell))
            {
                skipped.Add(new SkippedRow(rowNumber, "Keine Adresse"));
                continue;
            }

            var first = FirstValidAddress(cell);
            if (first is null)
            {
                skipped.Add(new SkippedRow(rowNumber, "Ungültige Adresse: " + Shorten(cell)));
                continue;
            }
            // The duplicate check runs before the limit check. A repeat found after 5000
            // recipients is reported as "Doppelt", and every new address past the limit still
            // lands in seen.
            if (!seen.Add(first))
            {
                skipped.Add(new SkippedRow(rowNumber, "Doppelt: " + first));
                continue;
            }
            // Only accepted recipients count towards the limit. Skipped rows never use up one of
            // the 5000 slots.
            if (recipients.Count >= MaxRecipients)
            {
                skipped.Add(new SkippedRow(rowNumber, $"Mehr als {MaxRecipients} Empfänger"));
                continue;
            }

            // Header keys are case-insensitive. If two headers differ only in case, the later
            // column's value wins.
            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var c = 0; c < table.Headers.Count; c++) fields[table.Headers[c]] = row[c];
            // Die Adresse ist unter „E-Mail" zugänglich, sofern das Blatt keine Spalte
            // dieses Namens hat.
            if (!fields.ContainsKey("E-Mail")) fields["E-Mail"] = first;

            recipients.Add(new PlannedRecipient(rowNumber, first, fields));
        }

        return new BulkPlanResult(recipients, skipped);
    }

    /// <summary>
    /// Only the first entry from Split that parses and is valid is used, normalized. Later entries
    /// in the cell are ignored.
    /// </summary>
    private static string? FirstValidAddress(string cell)
    {
        foreach (var raw in MailAddresses.Split(cell))
        {
            if (MailAddresses.TryParse(raw, out var a) && a.IsValid)
                return MailAddresses.Normalize(a.Address);
        }
        return null;
    }

    /// <summary>
    /// Keeps at most 40 characters and then appends "…". A 50-character cell shows as its first 40
    /// characters plus the ellipsis.
    /// </summary>
    private static string Shorten(string value) => value.Length > 40 ? value[..40] + "…" : value;

    public static string SerializeFields(IReadOnlyDictionary<string, string> fields)
        => JsonSerializer.Serialize(fields);

    public static IReadOnlyDictionary<string, string> ParseFields(string? json)
    {
        // Null, blank, malformed or non-string JSON and the literal "null" all yield an empty
        // dictionary instead of an exception. The result is always case-insensitive.
        if (string.IsNullOrWhiteSpace(json)) return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            return new Dictionary<string, string>(
                JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new Dictionary<string, string>(),
                StringComparer.OrdinalIgnoreCase);
        }
        catch (JsonException)
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
