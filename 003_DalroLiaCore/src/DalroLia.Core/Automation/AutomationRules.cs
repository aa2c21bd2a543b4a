using DalroLia.Core.Email;
using DalroLia.Core.Entities;

namespace DalroLia.Core.Automation
{
    /// <summary>
    /// Reine Logik der Automatisierung: passt eine Regel zu einer Mail, wie
    /// laesst sich ein Vorlagen-Text füllen, wann ist der naechste Lauf?
    /// Ohne Datenbank und ohne Graph – deshalb gut testbar.
    /// </summary>
    public static class AutomationRules
    {
        /// <summary>Gilt die Regel für diese (bereits eingestufte) Mail?</summary>
        public static bool Matches(AutomationRule rule, NewMailInfo mail, DateTimeOffset now)
        {
            if (!rule.IsEnabled)
            {
                return false;
            }

            // A rule without AccountId applies to every account.
            if (rule.AccountId is { } accountId && accountId != mail.AccountId)
            {
                return false;
            }

            // Both bounds are inclusive: now equal to ActiveFrom or ActiveUntil still matches.
            if (rule.ActiveFrom is { } from && now < from)
            {
                return false;
            }

            if (rule.ActiveUntil is { } until && now > until)
            {
                return false;
            }

            // Display name and address are joined so one needle can hit either. An empty condition
            // passes.
            if (!ContainsAny(rule.FromContains, mail.FromDisplay + " " + mail.FromAddress)
                || !ContainsAny(rule.SubjectContains, mail.Subject)
                || !ContainsAny(rule.BodyContains, mail.BodyText))
            {
                return false;
            }

            // Either the flag or a listed name counts as having attachments.
            var hasAttachments = mail.HasAttachments || mail.AttachmentNames.Count > 0;
            if (rule.RequireAttachment && !hasAttachments)
            {
                return false;
            }

            // Anhang-Name-Bedingung prueft ueber alle Anhaenge hinweg (leer zaehlt als Pass).
            return ContainsAny(rule.AttachmentNameContains, string.Join('\n', mail.AttachmentNames));
        }

        /// <summary>True, wenn die Regel eine Inhalts-Bedingung (Text) hat.</summary>
        public static bool HasBodyCondition(AutomationRule rule) =>
            SplitNeedles(rule.BodyContains).Count > 0;

        /// <summary>True, wenn die Regel irgendeine Anhang-Bedingung hat.</summary>
        public static bool HasAttachmentCondition(AutomationRule rule) =>
            rule.RequireAttachment || SplitNeedles(rule.AttachmentNameContains).Count > 0;

        /// <summary>True, wenn eine der Teilzeichenketten (Semikolon/Komma) mit der Heuhaufen-Zeichenkette matcht; leer passt immer.</summary>
        public static bool ContainsAny(string? needles, string haystack)
        {
            var list = SplitNeedles(needles);
            // Matching ignores case. With no needles the condition always passes.
            return list.Count == 0 || list.Any(n => haystack.Contains(n, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Both ';' and ',' separate needles, and blanks are dropped: "a;; b , ," gives ["a", "b"].
        /// </summary>
        public static IReadOnlyList<string> SplitNeedles(string? raw) =>
            (raw ?? string.Empty)
            .Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(s => s.Length > 0)
            .ToList();

        /// <summary>
        /// Darf automatisch geantwortet werden? Nur an Menschen von Hand,
        /// nie an Maschinen (noreply@, Systemmails) – sonst mailt der
        /// Assistent sich selbst in Schleifen. Reine Logik, gut testbar.
        /// </summary>
        public static bool CanAutoReplyTo(
            string senderAddress, bool isNewsletter, IEnumerable<string> ownAddresses)
        {
            var address = MailAddresses.Normalize(senderAddress);
            if (isNewsletter || !MailAddresses.IsValidAddress(address))
            {
                return false;
            }

            // Both sides go through Normalize, so the ordinal comparison sees the same form.
            if (ownAddresses.Any(o => string.Equals(
                MailAddresses.Normalize(o), address, StringComparison.Ordinal)))
            {
                return false;
            }

            // This relies on IsValidAddress having accepted the address, because without an '@'
            // the slice would throw. Markers are searched only in the local part,
            // case-sensitively.
            var local = address[..address.IndexOf('@')];
            return !MachineSenderMarkers.Any(m => local.Contains(m, StringComparison.Ordinal));
        }

        private static readonly string[] MachineSenderMarkers =
        [
            "noreply", "no-reply", "no_reply", "donotreply", "do-not-reply",
            "do_not_reply", "mailer-daemon", "postmaster", "bounce",
            "notification", "newsletter", "daemon",
        ];

        /// <summary>
        /// Betreff einer automatischen Antwort: die Vorlage füllen, oder den
        /// Originalbetreff mit "Re: " (kein doppeltes Re:).
        /// </summary>
        public static string ReplySubject(
            string? template, string? originalSubject, IReadOnlyDictionary<string, string> values)
        {
            if (!string.IsNullOrWhiteSpace(template))
            {
                return AutomationTemplate.Render(template, values);
            }

            var subject = (originalSubject ?? string.Empty).Trim();
            // An existing "Re:" or "AW:" prefix is kept. An empty subject gives "Re:" because
            // TrimEnd removes the trailing space.
            return subject.StartsWith("Re:", StringComparison.OrdinalIgnoreCase)
                || subject.StartsWith("AW:", StringComparison.OrdinalIgnoreCase)
                ? subject
                : ("Re: " + subject).TrimEnd();
        }

        /// <summary>
        /// Naechster Lauf einer wiederholten Nachricht nach der letzten
        /// Faelligkeit, oder null, wenn sie einmalig oder beendet ist.
        /// </summary>
        public static DateTimeOffset? NextRun(ScheduledMessage message, DateTimeOffset now)
        {
            if (message.Recurrence == ScheduleRecurrence.Once)
            {
                return null;
            }

            // Daily, Weekly and Monthly count from the anchor so months do not drift. Jan 31 gives
            // Feb 28/29, then Mar 31, not Mar 28. Weekdays steps from the previous candidate.
            var anchor = message.NextRunAt;
            var candidate = anchor;
            // Missed runs are skipped, so the result is the first occurrence after now. A
            // NextRunAt already in the future comes back unchanged. The guard caps the loop at
            // 5000 steps.
            for (var guard = 0; candidate <= now && guard < 5_000; guard++)
            {
                candidate = message.Recurrence switch
                {
                    ScheduleRecurrence.Daily => anchor.AddDays(guard + 1),
                    ScheduleRecurrence.Weekdays => NextWeekday(candidate),
                    ScheduleRecurrence.Weekly => anchor.AddDays(7 * (guard + 1)),
                    ScheduleRecurrence.Monthly => anchor.AddMonths(guard + 1),
                    _ => candidate.AddDays(1),
                };
            }

            // EndAt is inclusive: a candidate exactly at EndAt still runs.
            return message.EndAt is { } end && candidate > end ? null : candidate;
        }

        private static DateTimeOffset NextWeekday(DateTimeOffset from)
        {
            var candidate = from.AddDays(1);
            // The weekend check uses the machine's local time zone, not the value's offset.
            while (candidate.LocalDateTime.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday)
            {
                candidate = candidate.AddDays(1);
            }

            return candidate;
        }
    }
}
