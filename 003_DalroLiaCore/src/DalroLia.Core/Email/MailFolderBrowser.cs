using System;
using System.Collections.Generic;
using System.Linq;

namespace DalroLia.Core.Email
{
    /// <summary>
    /// One server folder. ToString returns DisplayName, so plain list controls show that name.
    /// </summary>
    public sealed class MailFolderInfo
    {
        public string FullName { get; init; } = string.Empty;
        public string DisplayName { get; init; } = string.Empty;
        public MailFolderRole Role { get; init; }

        /// <summary>Ziel für diesen Ordner: Rolle plus voller IMAP-Name.</summary>
        public MailFolderTarget ToTarget() => new(Role, FullName: FullName);

        public override string ToString() => DisplayName;
    }

    /// <summary>Zuordnung der Konversationen zu den Ordnern der Ordnersicht.</summary>
    public static class InboxFolderPlacement
    {
        /// <summary>
        /// Ordner-Zugehörigkeit aus dem <c>FolderKey</c>: der gespeicherte Ordner gewinnt,
        /// sonst Fallback für Daten ohne gespeicherten Ordner.
        /// </summary>
        public static string FolderKeyFor(ThreadListItem thread)
        {
            // The order of checks decides the folder. A draft stays in drafts even when blocked or
            // filed. The bundle always stays in the inbox. A blocked thread goes to blocked unless
            // its stored folder is something other than inbox, newsletter or blocked, e.g.
            // "archive" keeps "archive".
            if (thread.IsDraft)
            {
                return "drafts";
            }

            // Das Newsletter-Bündel steht im Posteingang.
            if (thread.IsNewsletterBundle)
            {
                return "inbox";
            }

            // Blockierte Absender landen in „Blockiert", solange kein anderer Ordner gespeichert ist.
            var placed = thread.IsBlocked
                && thread.FolderKey is null or "inbox" or "newsletter" or "blocked";
            if (placed)
            {
                return "blocked";
            }

            // A stored folder wins over the newsletter and sent fallbacks below.
            if (!string.IsNullOrEmpty(thread.FolderKey))
            {
                return thread.FolderKey;
            }

            if (thread.IsNewsletter)
            {
                return "newsletter";
            }

            // Nur ausgehende Nachrichten: die Konversation zählt als gesendet.
            if (!thread.HasInbound && thread.HasOutbound)
            {
                return "sent";
            }

            // Also reached by threads with both inbound and outbound mail and by threads with
            // neither.
            return "inbox";
        }

        /// <summary>
        /// „Gesendet" umfasst jede Konversation mit ausgehender Nachricht, außer Entwürfen und dem Papierkorb;
        /// alle übrigen Ordner folgen <see cref="FolderKeyFor"/>.
        /// </summary>
        public static bool IsInFolder(ThreadListItem thread, string folderKey)
            => folderKey == "sent"
                ? !thread.IsDraft && thread.HasOutbound && thread.FolderKey != "trash"
                : FolderKeyFor(thread) == folderKey;

        /// <summary>Zieht den Konto-Scope und die Ordner-Zugehörigkeit.</summary>
        public static IReadOnlyList<ThreadListItem> Filter(
            IEnumerable<ThreadListItem> threads,
            Guid accountId,
            string folderKey)
        {
            // Guid.Empty as accountId means all accounts. Threads without LastMessageAt sort last.
            return threads
                .Where(t =>
                    (accountId == Guid.Empty || t.AccountId == accountId)
                    && IsInFolder(t, folderKey))
                .OrderByDescending(t => t.LastMessageAt ?? DateTimeOffset.MinValue)
                .ToList();
        }

        /// <summary>Der Titel eines Ordnerknotens: feste Namen für die Standardordner, sonst der Anzeigename des Serverordners.</summary>
        public static string DisplayTitle(string folderKey) => folderKey switch
        {
            "inbox" => "Posteingang",
            "sent" => "Gesendet",
            "drafts" => "Entwürfe",
            "outbox" => "Postausgang",
            "trash" => "Papierkorb",
            "archive" => "Archiv",
            "newsletter" => "Newsletter",
            "flagged" => "Markiert",
            "blocked" => "Blockiert",
            _ => MailFolderMapping.IsServerFolderKey(folderKey)
                ? MailFolderMapping.DisplayName(folderKey["imap:".Length..], '/')
                : folderKey,
        };
    }
}
