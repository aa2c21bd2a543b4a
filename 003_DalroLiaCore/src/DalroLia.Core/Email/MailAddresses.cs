using System.Text;

namespace DalroLia.Core.Email;

/// <summary>Eine Adresse mit optionalem Anzeigenamen, wie sie in einem Adressfeld steht.</summary>
public sealed record MailAddress(string? DisplayName, string Address)
{
    public bool IsValid => MailAddresses.IsValidAddress(Address);
}

/// <summary>
/// Adressfelder lesen und schreiben: Einträge trennen (Komma oder Semikolon, nicht innerhalb von
/// Anführungszeichen oder spitzen Klammern), „Name &lt;a@b.de&gt;“ zerlegen, Adressen prüfen und vergleichbar machen.
/// </summary>
public static class MailAddresses
{
    private const string NameSpecials = ",;<>\"@()[]:\\";

    /// <summary>Die Einträge eines Adressfelds, getrimmt und ohne leere.</summary>
    public static IReadOnlyList<string> Split(string? raw)
    {
        var (tokens, tail) = SplitForInput(raw ?? string.Empty);
        var list = tokens.ToList();
        if (tail.Trim().Length > 0)
        {
            list.Add(tail.Trim());
        }

        return list;
    }

    /// <summary>
    /// Die mit einem Trenner abgeschlossenen Einträge der Eingabe und der noch offene Rest dahinter.
    /// </summary>
    public static (IReadOnlyList<string> Tokens, string Tail) SplitForInput(string text)
    {
        var tokens = new List<string>();
        var current = new StringBuilder();
        var inQuotes = false;
        var inAngle = false;
        foreach (var c in text ?? string.Empty)
        {
            if (c == '"' && !inAngle)
            {
                inQuotes = !inQuotes;
            }
            else if (!inQuotes && c == '<')
            {
                inAngle = true;
            }
            else if (!inQuotes && c == '>')
            {
                inAngle = false;
            }
            else if (!inQuotes && !inAngle && c is ',' or ';' or '\n' or '\r')
            {
                var token = current.ToString().Trim();
                if (token.Length > 0)
                {
                    tokens.Add(token);
                }

                current.Clear();
                continue;
            }

            current.Append(c);
        }

        return (tokens, current.ToString().TrimStart());
    }

    /// <summary>
    /// Zerlegt einen Eintrag: „Name &lt;a@b.de&gt;“, „a@b.de“ oder „Name a@b.de“. Falsch, wenn der
    /// Eintrag leer ist oder die spitzen Klammern nicht passen; die Adresse selbst kann ungültig sein
    /// (<see cref="MailAddress.IsValid"/>).
    /// </summary>
    public static bool TryParse(string? text, out MailAddress address)
    {
        var value = text?.Trim() ?? string.Empty;
        address = new MailAddress(null, value);
        if (value.Length == 0)
        {
            return false;
        }

        var open = value.LastIndexOf('<');
        if (open >= 0 || value.Contains('>'))
        {
            var close = value.IndexOf('>', Math.Max(open, 0));
            if (open < 0 || close < open || value[(close + 1)..].Trim().Length > 0)
            {
                return false;
            }

            var inner = value[(open + 1)..close].Trim();
            if (inner.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
            {
                inner = inner[7..];
            }

            address = new MailAddress(CleanName(value[..open]), inner);
            return true;
        }

        var space = value.LastIndexOfAny(new[] { ' ', '\t' });
        if (space > 0 && value[(space + 1)..].Contains('@'))
        {
            address = new MailAddress(CleanName(value[..space]), value[(space + 1)..]);
            return true;
        }

        return true;
    }

    /// <summary>Alle Einträge eines Felds als Adressen; was sich nicht zerlegen lässt, bleibt als ungültige Adresse stehen.</summary>
    public static IReadOnlyList<MailAddress> ParseList(string? text)
        => Split(text).Select(e => TryParse(e, out var a) ? a : new MailAddress(null, e)).ToList();

    /// <summary>„Name &lt;a@b.de&gt;“, mit Anführungszeichen, wenn der Name Sonderzeichen enthält; ohne Namen nur die Adresse.</summary>
    public static string Format(MailAddress address)
    {
        var name = address.DisplayName?.Trim();
        if (string.IsNullOrEmpty(name) || string.Equals(name, address.Address, StringComparison.OrdinalIgnoreCase))
        {
            return address.Address;
        }

        if (name.IndexOfAny(NameSpecials.ToCharArray()) >= 0)
        {
            name = "\"" + name.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        return $"{name} <{address.Address}>";
    }

    public static string Join(IEnumerable<MailAddress> addresses) => string.Join(", ", addresses.Select(Format));

    /// <summary>Vergleichsform einer Adresse: getrimmt, ohne spitze Klammern, klein geschrieben; leer ohne Eingabe.</summary>
    public static string Normalize(string? address)
        => (address ?? string.Empty).Trim().Trim('<', '>').Trim().ToLowerInvariant();

    /// <summary>Die gültige Adresse eines Eintrags in Vergleichsform, sonst leer.</summary>
    public static string AddressOf(string? entry)
        => TryParse(entry, out var parsed) && parsed.IsValid ? Normalize(parsed.Address) : string.Empty;

    /// <summary>Syntaxprüfung „lokal@domain.tld“ (ohne Leerraum, Domain mit Punkt und Buchstaben-Endung).</summary>
    public static bool IsValidAddress(string? address)
    {
        if (string.IsNullOrEmpty(address) || address.Length > 254)
        {
            return false;
        }

        var at = address.LastIndexOf('@');
        if (at <= 0 || at == address.Length - 1)
        {
            return false;
        }

        var local = address[..at];
        var domain = address[(at + 1)..];
        if (local.Length > 64 || local.StartsWith('.') || local.EndsWith('.') || local.Contains(".."))
        {
            return false;
        }

        if (local.Any(c => char.IsWhiteSpace(c) || char.IsControl(c) || "<>()[]\\,;:\"@".Contains(c)))
        {
            return false;
        }

        var labels = domain.Split('.');
        if (labels.Length < 2)
        {
            return false;
        }

        foreach (var label in labels)
        {
            if (label.Length is 0 or > 63 || label.StartsWith('-') || label.EndsWith('-')
                || !label.All(c => char.IsLetterOrDigit(c) || c == '-'))
            {
                return false;
            }
        }

        var tld = labels[^1];
        return tld.Length >= 2 && tld.All(char.IsLetter) || tld.StartsWith("xn--", StringComparison.OrdinalIgnoreCase);
    }

    private static string? CleanName(string raw)
    {
        var name = raw.Trim();
        if (name.Length >= 2 && name[0] == '"' && name[^1] == '"')
        {
            name = name[1..^1].Replace("\\\"", "\"").Replace("\\\\", "\\");
        }

        name = name.Trim();
        return name.Length == 0 ? null : name;
    }
}
