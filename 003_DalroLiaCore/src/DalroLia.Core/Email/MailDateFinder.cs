/*
 * Scans the text for date matches in order and returns the first that gives a valid day today or
 * later. The day, month (number or German name) and optional year are read from each match; a
 * time, with an optional end time, is then looked for only within the 40 characters after it.
 * Without a time the result spans the whole day.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace DalroLia.Core.Email;

/// <summary>
/// Findet im Text einer Mail den ersten kommenden Termin („am 14.03.2027 um 15:30“, „3. März, 10 Uhr“),
/// den die Leseansicht zum Eintragen in den Kalender anbietet. Vergangene Daten zählen nicht.
/// </summary>
public static partial class MailDateFinder
{
    private static readonly string[] Months =
    [
        "januar", "februar", "märz", "april", "mai", "juni",
        "juli", "august", "september", "oktober", "november", "dezember",
    ];

    public static MailDateMatch? Find(string? text, DateTime now)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;

        foreach (Match m in DatePattern().Matches(text))
        {
            if (!int.TryParse(m.Groups["day"].Value, out var day)) continue;
            int month;
            // An unknown month name gives index -1, so month becomes 0 and the next check skips
            // the match.
            if (m.Groups["month"].Success) month = int.Parse(m.Groups["month"].Value, CultureInfo.InvariantCulture);
            else month = Array.IndexOf(Months, m.Groups["mname"].Value.ToLowerInvariant().Replace("maerz", "märz")) + 1;
            if (month < 1) continue;

            int year;
            var yearGiven = m.Groups["year"].Success;
            if (yearGiven)
            {
                year = int.Parse(m.Groups["year"].Value, CultureInfo.InvariantCulture);
                // A two-digit year means 20xx, e.g. "14.03.27" gives 2027.
                if (year < 100) year += 2000;
            }
            else
            {
                year = now.Year;
            }
            // The month check must come first, because DaysInMonth throws for month 13.
            if (month > 12 || day > DateTime.DaysInMonth(year, month)) continue;

            var date = new DateTime(year, month, day);
            // Ohne Jahr ist das nächste Vorkommen gemeint.
            if (!yearGiven && date < now.Date && day <= DateTime.DaysInMonth(year + 1, month))
                date = new DateTime(year + 1, month, day);
            // Still skips past dates with an explicit year, and 29 February when next year has no
            // such day.
            if (date < now.Date) continue;

            var end = m.Index + m.Length;
            // The time pattern is anchored at the slice start, so only spaces, commas and
            // "um/ab/von" may come between date and time.
            var time = TimePattern().Match(text[end..Math.Min(text.Length, end + 40)]);
            if (!time.Success)
                return new MailDateMatch(date, date.AddDays(1), m.Value.Trim(), default);

            var start = date.Add(ToTime(time.Groups["h"].Value, time.Groups["m"].Value));
            var stop = time.Groups["h2"].Success
                ? date.Add(ToTime(time.Groups["h2"].Value, time.Groups["m2"].Value))
                : start.AddHours(1);
            // A range such as "15:30 bis 14 Uhr" would end before it starts, so it becomes one
            // hour.
            if (stop <= start) stop = start.AddHours(1);
            // time.Index is relative to the slice, so adding it to the match length reaches the
            // end of the time text.
            var source = text.Substring(m.Index, end - m.Index + time.Index + time.Length).Trim();
            return new MailDateMatch(start, stop, source, default);
        }
        return null;
    }

    private static TimeSpan ToTime(string hours, string minutes) =>
        new(int.Parse(hours, CultureInfo.InvariantCulture),
            string.IsNullOrEmpty(minutes) ? 0 : int.Parse(minutes, CultureInfo.InvariantCulture), 0);

    [GeneratedRegex(@"\b(?<day>[0-3]?\d)\.\s*(?:(?<month>[01]?\d)\.(?<year>(?:20)?\d\d)?|(?<mname>januar|februar|märz|maerz|april|mai|juni|juli|august|september|oktober|november|dezember)(?:\s+(?<year>20\d\d))?)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DatePattern();

    /// <summary>
    /// A bare number is not a time: it needs minutes or "Uhr"/"h".
    /// </summary>
    [GeneratedRegex(@"^[\s,]*(?:um|ab|von)?\s*(?<h>[01]?\d|2[0-3])(?:[:.](?<m>[0-5]\d)(?:\s*(?:uhr|h)\b)?|\s*(?:uhr|h)\b)(?:\s*(?:-|–|bis)\s*(?<h2>[01]?\d|2[0-3])(?:[:.](?<m2>[0-5]\d))?(?:\s*(?:uhr|h)\b)?)?",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex TimePattern();
}
