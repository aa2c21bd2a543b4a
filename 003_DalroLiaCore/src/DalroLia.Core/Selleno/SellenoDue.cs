using System;
using System.Globalization;

namespace DalroLia.Core.Selleno
{
    /// <summary>Parses a due date given as dd.MM.yyyy or yyyy-MM-dd and counts the days
    /// from a given day to it.</summary>
    public static class SellenoDue
    {
        public static int? DaysUntil(string? dueText, DateOnly today)
        {
            // Blank or unparseable text gives null rather than a day count.
            if (!TryParse(dueText, out var due))
            {
                return null;
            }
            // Positive while the due day lies ahead, zero on the day itself and negative once it
            // has passed. For example, due 2025-03-10 seen on 2025-03-07 gives 3.
            return due.DayNumber - today.DayNumber;
        }

        public static bool TryParse(string? dueText, out DateOnly due)
        {
            due = default;
            if (string.IsNullOrWhiteSpace(dueText)) return false;
            var text = dueText.Trim();
            return DateOnly.TryParseExact(text, "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out due)
                || DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out due);
        }
    }
}
