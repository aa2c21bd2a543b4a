using System;
using System.Globalization;

namespace DalroLia.Core.Email
{
    /// <summary>
    /// Quiet-hours configuration as flat settings, so <see cref="QuietHours.IsQuiet"/>
    /// stays a pure function.
    /// </summary>
    public sealed record QuietHoursSettings(
        bool Enabled,
        TimeOnly Start,
        TimeOnly End,
        bool Weekends)
    {
        /// <summary>
        /// Off still carries a 22:00-07:00 window, but with Enabled false IsQuiet returns false
        /// before it reads the times.
        /// </summary>
        public static QuietHoursSettings Off { get; } = new(false, new TimeOnly(22, 0), new TimeOnly(7, 0), false);
    }

    /// <summary>
    /// Whether a mail notification may be shown now, as pure functions of local time.
    ///
    /// The window is local time, so a laptop that travels across time zones keeps its quiet hours
    /// where the person meant them to be. A window whose end is before its start wraps past
    /// midnight (22:00-07:00); equal ends mean no window at all.
    /// </summary>
    public static class QuietHours
    {
        /// <summary>
        /// Accepts "7:05" and "07:05". Seconds, AM/PM and other separators fail. The invariant
        /// culture keeps the result independent of the machine's locale.
        /// </summary>
        private static readonly string[] Shapes = { "H:mm", "HH:mm" };

        /// <summary>Lenient parse, because the value comes from a text box and an empty one is normal.</summary>
        public static bool TryParseTime(string text, out TimeOnly time)
        {
            time = default;
            if (string.IsNullOrWhiteSpace(text)) return false;
            return TimeOnly.TryParseExact(text.Trim(), Shapes, CultureInfo.InvariantCulture, DateTimeStyles.None, out time);
        }

        /// <summary>True when a notification should wait because of quiet hours.</summary>
        public static bool IsQuiet(QuietHoursSettings settings, DateTime local)
        {
            if (!settings.Enabled) return false;
            // Weekends are quiet all day, checked before the window, so this applies even when
            // Start equals End.
            if (settings.Weekends && local.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) return true;
            // Equal times mean no window at all, not a 24-hour one.
            if (settings.Start == settings.End) return false;
            var now = TimeOnly.FromDateTime(local);
            // Start is inclusive and End exclusive. For 22:00-07:00, 23:30 and 06:59 are quiet and
            // 07:00 is not.
            return settings.Start < settings.End
                ? now >= settings.Start && now < settings.End
                : now >= settings.Start || now < settings.End;
        }
    }
}
