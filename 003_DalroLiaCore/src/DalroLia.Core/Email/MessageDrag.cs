namespace DalroLia.Core.Email;

/// <summary>
/// Nutzlast des Verschiebe-Drags von Mails aus der Liste: Konto und Unterhaltung je Zeile
/// (<c>konto:thread</c>, zeilenweise), dazu der gerade laufende Drag für Ziele, die die Nutzlast nicht lesen können.
/// </summary>
public static class MessageDrag
{
    public static string? ActivePayload { get; private set; }

    public static void Begin(string payload) => ActivePayload = payload;

    public static void End() => ActivePayload = null;

    public static string Format(IEnumerable<(Guid AccountId, Guid ThreadId)> entries) =>
        string.Join("\n", entries.Select(e => $"{e.AccountId:N}:{e.ThreadId:N}"));

    public static IReadOnlyList<(Guid AccountId, Guid ThreadId)> Parse(string? payload)
    {
        var list = new List<(Guid, Guid)>();
        foreach (var line in (payload ?? string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var parts = line.Split(':');
            if (parts.Length == 2 && Guid.TryParse(parts[0], out var account) && Guid.TryParse(parts[1], out var thread))
                list.Add((account, thread));
        }
        return list;
    }
}
