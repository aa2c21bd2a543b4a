/*
 * Keeps the ordered list of help topics, each pairing a title key and a body key with a group.
 * Search turns keys into displayed text through a lookup the caller supplies. It trims the query
 * and returns the list itself when nothing is left; otherwise it filters in list order through
 * Matches. Matches checks the title, then the body, and for the shortcuts topic also the shortcut
 * catalog. ResourceKeys flattens every key from the topics and the shortcuts into one
 * ordinal-distinct list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalroLia.Core.Email
{
    /// <summary>
    /// Group defaults to GroupStart, and a default parameter value must be a compile-time constant,
    /// so GroupStart has to stay a const. Topics created without a group argument fall into the
    /// start group.
    /// </summary>
    public sealed record HelpTopic(string Id, string TitleKey, string BodyKey, string Group = HelpCatalog.GroupStart);

    /// <summary>
    /// Inhaltsverzeichnis der Hilfe. Je Thema ein Titel-Schlüssel und ein Text-Schlüssel — die Reihenfolge
    /// ist die Anzeige-Reihenfolge (Start zuerst). Die Suche liefert eine <i>neue</i> Liste und lässt
    /// diese Liste unangetastet.
    /// </summary>
    public static class HelpCatalog
    {
        /// <summary>Das Tastenkürzel-Thema — das einzige, das die Suche zusätzlich über die Kürzel-Liste findet.</summary>
        public const string ShortcutsTopicId = "shortcuts";

        public const string GroupStart = "start";
        public const string GroupMail = "mail";
        public const string GroupAutomation = "automation";
        public const string GroupChat = "chat";
        public const string GroupShortcuts = "shortcuts";
        public const string GroupLegal = "legal";

        /// <summary>
        /// Filtert per <strong>Teilwort</strong> in Titel und Text, ohne Unterscheidung von Groß-/Kleinschreibung.
        /// Ein leerer Suchbegriff liefert alle Themen.
        /// </summary>
        public static IReadOnlyList<HelpTopic> Search(string query, Func<string, string> text)
        {
            // The null-conditional call lets a null query through, so null, empty and
            // whitespace-only queries all take the branch below. A query of "  Undo " is matched
            // as "Undo".
            var q = query?.Trim();
            if (string.IsNullOrEmpty(q))
            {
                // This returns the shared Topics instance, not a copy; only the filtering branch
                // builds a new list.
                return Topics;
            }
            // Where keeps catalog order, so matches come back in display order.
            return Topics.Where(topic => Matches(topic, q, text)).ToList();
        }

        private static bool Matches(HelpTopic topic, string query, Func<string, string> text)
        {
            // The title is looked up first and the body only when the title misses, so the lookup
            // runs once or twice per topic. It must not return null, because Contains calls a
            // method on its result.
            if (Contains(text(topic.TitleKey), query) || Contains(text(topic.BodyKey), query))
            {
                return true;
            }

            // Das Tastenkürzel-Thema spiegelt den Shortcut-Spickzettel: dieselbe Quelle, dieselben Suchbegriffe.
            return topic.Id == ShortcutsTopicId
                && AppShortcutCatalog.All.Any(s => Contains(s.KeysLabel, query)
                    || Contains(text(s.ActionKey), query)
                    || Contains(text(s.ScopeKey), query));
        }

        /// <summary>
        /// With CurrentCultureIgnoreCase, "ARCHIV" matches "Archiv", and the outcome can depend on
        /// the current culture of the calling thread.
        /// </summary>
        private static bool Contains(string haystack, string needle) =>
            haystack.Contains(needle, StringComparison.CurrentCultureIgnoreCase);

        /// <summary>
        /// This must stay above ResourceKeys. Static initializers run in textual order, and
        /// ResourceKeys reads Topics while it is built, so swapping them would make it find Topics
        /// still null. The first five entries have no group argument and form the start section
        /// shown first.
        /// </summary>
        public static IReadOnlyList<HelpTopic> Topics { get; } =
        [
            new HelpTopic("briefing", "Help_TopicBriefing", "Help_BodyBriefing"),
            new HelpTopic("selleno", "Help_TopicSelleno", "Help_BodySelleno"),
            new HelpTopic("modules", "Help_TopicModules", "Help_BodyModules"),
            new HelpTopic("theme", "Help_TopicTheme", "Help_BodyTheme"),
            new HelpTopic("tray", "Help_TopicTray", "Help_BodyTray"),
            new HelpTopic("accounts", "Help_TopicAccounts", "Help_BodyAccounts", GroupMail),
            new HelpTopic("filters", "Help_TopicFilters", "Help_BodyFilters", GroupMail),
            new HelpTopic("compact", "Help_TopicCompact", "Help_BodyCompact", GroupMail),
            new HelpTopic("snooze", "Help_TopicSnooze", "Help_BodySnooze", GroupMail),
            new HelpTopic("sendlater", "Help_TopicSendLater", "Help_BodySendLater", GroupMail),
            new HelpTopic("followup", "Help_TopicFollowUp", "Help_BodyFollowUp", GroupMail),
            new HelpTopic("undo", "Help_TopicUndo", "Help_BodyUndo", GroupMail),
            new HelpTopic("team", "Help_TopicTeam", "Help_BodyTeam", GroupMail),
            new HelpTopic("snippets", "Help_TopicSnippets", "Help_BodySnippets", GroupMail),
            new HelpTopic("attachments", "Help_TopicAttachments", "Help_BodyAttachments", GroupMail),
            new HelpTopic("images", "Help_TopicImages", "Help_BodyImages", GroupMail),
            new HelpTopic("block", "Help_TopicBlock", "Help_BodyBlock", GroupMail),
            new HelpTopic("ai", "Help_TopicAi", "Help_BodyAi", GroupMail),
            new HelpTopic("person", "Help_TopicPerson", "Help_BodyPerson", GroupMail),
            new HelpTopic("calendarmail", "Help_TopicCalendarMail", "Help_BodyCalendarMail", GroupMail),
            new HelpTopic("safety", "Help_TopicSafety", "Help_BodySafety", GroupMail),
            new HelpTopic("automation", "Help_TopicAutomation", "Help_BodyAutomation", GroupAutomation),
            new HelpTopic("teams", "Help_TopicTeams", "Help_BodyTeams", GroupChat),
            new HelpTopic("whatsapp", "Help_TopicWhatsApp", "Help_BodyWhatsApp", GroupChat),
            new HelpTopic(ShortcutsTopicId, "Help_TopicShortcuts", "Help_BodyShortcuts", GroupShortcuts),
            new HelpTopic("imprint", "Help_TopicImprint", "Help_BodyImprint", GroupLegal),
            new HelpTopic("privacy", "Help_TopicPrivacy", "Help_BodyPrivacy", GroupLegal),
        ];

        /// <summary>
        /// Jeder Resource-Schlüssel des Katalogs, samt der Schlüssel der Tastenkürzel.
        /// </summary>
        public static IReadOnlyList<string> ResourceKeys { get; } = Topics
            .SelectMany(t => new[] { t.TitleKey, t.BodyKey })
            .Concat(AppShortcutCatalog.All.SelectMany(s => new[] { s.ActionKey, s.ScopeKey }))
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }
}
