namespace DalroLia.Core.Email;

/// <summary>
/// Die schnellen „Später“-Zeitpunkte für Zurückstellen und Später-senden, als Tupel aus
/// Beschriftung und Zeitpunkt (Ortszeit).
/// </summary>
public static class LaterOptions
{
    private const int MorningHour = 8;
    private const int EveningHour = 18;

    public static IReadOnlyList<(string Label, DateTime At)> For(DateTime now)
    {
        var options = new List<(string Label, DateTime At)>();
        var laterToday = now.Date.AddHours(now.Hour + 3);
        if (laterToday.Date == now.Date && laterToday.Hour < EveningHour)
        {
            options.Add(("Später heute", laterToday));
        }

        options.Add(("Heute Abend", now.Date.AddHours(EveningHour)));
        options.Add(("Morgen früh", now.Date.AddDays(1).AddHours(MorningHour)));
        options.Add(("Nächste Woche", NextMonday(now)));
        return options.Where(o => o.At > now.AddMinutes(1)).ToList();
    }

    /// <summary>Der nächste Montag nach heute, 8 Uhr (ist heute Montag: in einer Woche).</summary>
    public static DateTime NextMonday(DateTime now)
    {
        var days = ((int)DayOfWeek.Monday - (int)now.DayOfWeek + 7) % 7;
        return now.Date.AddDays(days == 0 ? 7 : days).AddHours(MorningHour);
    }
}
