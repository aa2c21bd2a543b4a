using System.Globalization;

namespace DalroLia.Core.Email;

/// <summary>
/// Blättern in älteren Mails: welche Nachrichten-Nummern die nächste Seite vom Server holt, wie weit schon
/// geholt wurde (als „Offset:Gesamt“ im Sync-Cursor gespeichert, Gesamt -1 = noch unbekannt) und wie viele
/// Zeilen die Liste als Nächstes zeigt.
/// </summary>
public static class MailPaging
{
    /// <summary>Der Bereich [Start, End) der nächstälteren Seite in einem Ordner mit <paramref name="count"/>
    /// Nachrichten (0 = älteste), hinter den neuesten <paramref name="skipNewest"/>; <c>null</c>, wenn nichts mehr kommt.</summary>
    public static (int Start, int End)? NextOlderRange(int count, int skipNewest, int take)
    {
        var end = count - Math.Max(skipNewest, 0);
        if (take <= 0 || end <= 0)
        {
            return null;
        }

        return (Math.Max(0, end - take), end);
    }

    public static string FormatState(int offset, int totalCount)
        => string.Create(CultureInfo.InvariantCulture, $"{Math.Max(offset, 0)}:{totalCount}");

    /// <summary>Liest „Offset:Gesamt“; fehlt oder stimmt der Text nicht, beginnt das Blättern von vorn (0, -1).</summary>
    public static (int Offset, int TotalCount) ParseState(string? state)
    {
        var parts = state?.Split(':');
        if (parts is { Length: 2 }
            && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var offset)
            && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var total)
            && offset >= 0)
        {
            return (offset, total < 0 ? -1 : total);
        }

        return (0, -1);
    }

    /// <summary>Ob der Server noch ältere Nachrichten hat: bei unbekannter Gesamtzahl ja.</summary>
    public static bool HasMoreOnServer(int offset, int totalCount) => totalCount < 0 || offset < totalCount;

    /// <summary>Eine Seite mehr sichtbar, höchstens alle vorhandenen Zeilen.</summary>
    public static int NextVisibleCount(int visible, int total, int pageSize)
        => Math.Min(Math.Max(visible, 0) + Math.Max(pageSize, 1), Math.Max(total, 0));
}
