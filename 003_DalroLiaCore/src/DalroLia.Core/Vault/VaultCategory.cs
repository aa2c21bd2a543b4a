namespace DalroLia.Core.Vault;

/// <summary>Die Arten einer Merkkarte: Schlüssel (so speichert und liefert die KI sie) und deutsche Benennung.</summary>
public static class VaultCategory
{
    public const string Other = "other";

    public static IReadOnlyList<(string Key, string Label)> All { get; } =
    [
        ("flight", "Flug & Bahn"),
        ("event", "Veranstaltung"),
        ("car", "Mietwagen"),
        ("hotel", "Unterkunft"),
        ("school", "Schule"),
        (Other, "Sonstiges"),
    ];

    /// <summary>Ein bekannter Schlüssel (auch als Benennung geschrieben); alles andere wird <see cref="Other"/>.</summary>
    public static string Normalize(string? category)
    {
        var value = (category ?? string.Empty).Trim();
        foreach (var (key, label) in All)
        {
            if (string.Equals(value, key, StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, label, StringComparison.OrdinalIgnoreCase))
            {
                return key;
            }
        }
        return Other;
    }

    public static string Label(string? category)
    {
        var key = Normalize(category);
        return All.First(c => c.Key == key).Label;
    }
}
