namespace DalroLia.Core.Email;

/// <summary>
/// Die schnellen Wiedervorlage-Optionen als Tupel aus Beschriftung und
/// Zeitpunkt, fuer die Zusage-Faelligkeit des Nachfassen-Modus.
/// </summary>
public static class FollowUpOptions
{
    private const int EndOfDayHour = 18;

    /// <summary>
    /// Options that fall within one minute of now are dropped, so the list can have fewer than
    /// three entries.
    /// </summary>
    public static IReadOnlyList<(string Label, DateTime At)> For(DateTime now) =>
        new List<(string Label, DateTime At)>
        {
            ("Morgen", EndOf(now.Date.AddDays(1))),
            ("Freitag", EndOf(NextWeekday(now, DayOfWeek.Friday))),
            ("Nächste Woche", EndOf(LaterOptions.NextMonday(now)))
        }
        .Where(o => o.At > now.AddMinutes(1))
        .ToList();

    /// <summary>Tagesende (18 Uhr) — die Erinnerung soll den ganzen Tag tragen.</summary>
    public static DateTime EndOf(DateTime day)
        => day.Date.AddHours(EndOfDayHour);

    /// <summary>Naechster <paramref name="day"/>; heute nur, wenn dessen Tagesende noch bevorsteht.</summary>
    public static DateTime NextWeekday(DateTime from, DayOfWeek day)
    {
        var date = from.Date;
        // Days ahead, from 0 to 6. Example: from Wednesday (3) to Friday (5) gives (5 - 3 + 7) % 7
        // = 2; from Saturday (6) it gives 6.
        var add = ((int)day - (int)date.DayOfWeek + 7) % 7;
        var result = date.AddDays(add);
        // Uses the same one-minute margin as For, so a same-day option is never produced and then
        // filtered out.
        if (add == 0 && EndOf(result) <= from.AddMinutes(1))
        {
            result = result.AddDays(7);
        }
        return result;
    }
}
