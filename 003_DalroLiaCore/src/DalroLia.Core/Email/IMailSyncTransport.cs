using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DalroLia.Core.Email
{
    /// <summary>
    /// Ziel einer Verschiebung: eine Well-known-Rolle oder ein Ordner über seinen vollen Namen.
    /// </summary>
    public sealed record MailFolderTarget(MailFolderRole Role, string? FullName = null)
    {
        /// <summary>Ziel über den vollen Ordnernamen, ohne Rolle.</summary>
        public static MailFolderTarget Named(string fullName) => new MailFolderTarget(MailFolderRole.None, fullName);

        /// <summary>
        /// These targets carry only a role and leave FullName null. Named does the opposite: a name
        /// with role None.
        /// </summary>
        public static readonly MailFolderTarget Inbox = new MailFolderTarget(MailFolderRole.Inbox);
        public static readonly MailFolderTarget Trash = new MailFolderTarget(MailFolderRole.Trash);
        public static readonly MailFolderTarget Archive = new MailFolderTarget(MailFolderRole.Archive);
        public static readonly MailFolderTarget Sent = new MailFolderTarget(MailFolderRole.Sent);
    }

    /// <summary>Verweis auf eine Nachricht in ihrem IMAP-Ordner.</summary>
    public sealed class ImapMessageRef
    {
        /// <summary>
        /// MessageId is the local id, the key used in ImapMoveResult.NewImapUids.
        /// </summary>
        public Guid MessageId { get; init; }
        public string ExternalId { get; init; } = string.Empty;
        public string Folder { get; init; }
        public string ImapUid { get; init; }
    }

    /// <summary>
    /// Ergebnis einer Verschiebung: Zielrolle, Zielordner und die neuen UIDs je Nachricht.
    /// </summary>
    public sealed class ImapMoveResult
    {
        public MailFolderRole DestinationRole { get; init; }
        public string DestinationFolder { get; init; } = string.Empty;
        /// <summary>Nachrichten-Id → neue UID im Zielordner.</summary>
        public IReadOnlyDictionary<Guid, string> NewImapUids { get; init; } = new Dictionary<Guid, string>();
    }

    /// <summary>
    /// Eine Seite Suchtreffer aus einem Serverordner.
    /// </summary>
    public sealed class ServerSearchPage
    {
        /// <summary>
        /// Role and Folder name the server folder the page came from. Messages defaults to an empty
        /// array, so an unset page reads as no hits.
        /// </summary>
        public MailFolderRole Role { get; init; }
        public string Folder { get; init; } = string.Empty;
        public IReadOnlyList<FetchedEmailMessage> Messages { get; init; } = Array.Empty<FetchedEmailMessage>();
    }

    /// <summary>
    /// Port: Mailzugriff für den Abgleich. Zugangsdaten kommen gekapselt als <see cref="EmailAccountCredentials"/>.
    /// </summary>
    public interface IEmailSyncTransport
    {
        /// <summary>
        /// Die neuesten Nachrichten des Kontos, höchstens <paramref name="maxMessages"/>.
        /// </summary>
        Task<IReadOnlyList<FetchedEmailMessage>> FetchRecentAsync(
            EmailAccountCredentials credentials,
            string accountAddress,
            int maxMessages,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Ältere Nachrichten hinter den neuesten <paramref name="skipNewest"/>; ohne Umsetzung eine leere Seite.
        /// </summary>
        public Task<FetchedEmailPage> FetchOlderAsync(
            EmailAccountCredentials credentials,
            string accountAddress,
            int skipNewest,
            int take,
            CancellationToken cancellationToken = default)
            => Task.FromResult(new FetchedEmailPage());

        /// <summary>
        /// Eine einzelne Nachricht über UID und <see cref="FetchedEmailMessage.ExternalId"/>, wahlweise im Ordner
        /// <paramref name="imapFolder"/>; ohne Umsetzung <c>null</c>.
        /// </summary>
        public Task<FetchedEmailMessage?> FetchMessageAsync(
            EmailAccountCredentials credentials,
            string imapUid,
            string externalId,
            string attachmentFolder,
            CancellationToken cancellationToken = default,
            string? imapFolder = null)
            => Task.FromResult<FetchedEmailMessage?>(null);

        /// <summary>MIME-Aufbau einer Nachricht ohne Teilinhalte; ohne Umsetzung leer.</summary>
        public Task<IReadOnlyList<RemoteMimePart>> FetchPartListAsync(
            EmailAccountCredentials credentials,
            string imapUid,
            string externalId,
            CancellationToken cancellationToken = default,
            string? imapFolder = null)
            => Task.FromResult<IReadOnlyList<RemoteMimePart>>(Array.Empty<RemoteMimePart>());

        /// <summary>Lädt die angegebenen Teile an ihre Ziele; ohne Umsetzung leer.</summary>
        public Task<IReadOnlyCollection<string>> DownloadPartsAsync(
            EmailAccountCredentials credentials,
            string imapUid,
            string externalId,
            IReadOnlyDictionary<string, string> destinations,
            CancellationToken cancellationToken = default,
            string? imapFolder = null)
            => Task.FromResult<IReadOnlyCollection<string>>(Array.Empty<string>());

        /// <summary>Eine Seite neuer und geänderter Nachrichten über die Graph-Delta-Abfrage; ohne Umsetzung leer.</summary>
        public Task<MailSyncPage> GetMailDeltaPageAsync(
            string accessToken,
            string? deltaLink,
            int maxPages = 1,
            CancellationToken cancellationToken = default)
            => Task.FromResult(new MailSyncPage(Array.Empty<MailboxChange>(), null, null));

        /// <summary>Eine Seite Nachrichten über die Gmail-API (<paramref name="maxResults"/> 0: ohne Grenze); ohne Umsetzung leer.</summary>
        public Task<MailSyncPage> GetGmailMessagesPageAsync(
            string accessToken,
            int maxResults,
            string? pageToken,
            CancellationToken cancellationToken = default)
            => Task.FromResult(new MailSyncPage(Array.Empty<MailboxChange>(), null, null));

        /// <summary>Ordner einer Gmail-Nachricht aus ihren Labels; ohne Umsetzung <c>null</c>.</summary>
        public Task<GmailFolderMeta?> GetGmailMessageFolderAsync(
            string accessToken,
            string gmailId,
            CancellationToken cancellationToken = default)
            => Task.FromResult<GmailFolderMeta?>(null);

        /// <summary>Ein GET gegen die Mail-API des Anbieters; ohne Umsetzung ein leeres Objekt.</summary>
        public Task<GraphObject> GetAsync(
            string accessToken,
            Uri uri,
            CancellationToken cancellationToken = default)
            => Task.FromResult(new GraphObject());
    }

    /// <summary>
    /// Ein MIME-Teil einer Nachricht, unabhängig vom MIME-Parser des Transports.
    /// </summary>
    public sealed class RemoteMimePart
    {
        /// <summary>
        /// FileName and Mime fall back to generic values whenever the transport sets none.
        /// </summary>
        public string PartSpecifier { get; init; } = string.Empty;
        public string FileName { get; init; } = "anhang.bin";
        public string Mime { get; init; } = "application/octet-stream";
        public long Size { get; init; }
        public string? ContentId { get; init; }
        public bool IsAttachment { get; init; }
    }

    /// <summary>
    /// Eine vom Transport gelieferte Nachricht.
    /// </summary>
    public sealed class FetchedEmailMessage
    {
        /// <summary>
        /// ExternalId together with ImapUid is what FetchMessageAsync, FetchPartListAsync and
        /// DownloadPartsAsync take to find the message again.
        /// </summary>
        public string ExternalId { get; set; } = string.Empty;
        public string Subject { get; set; } = string.Empty;
        public string FromDisplay { get; set; } = string.Empty;
        public string FromAddress { get; set; } = string.Empty;
        public string ToAddresses { get; set; } = string.Empty;
        public string CcAddresses { get; set; }
        public string? InReplyTo { get; set; }
        public string? ReferencesHeader { get; set; }
        public string BodyText { get; set; } = string.Empty;
        public string? BodyHtml { get; set; }
        public DateTimeOffset SentAt { get; set; }
        public bool HasAttachments { get; set; }

        public string? ListUnsubscribeHeader { get; set; }
        public string? ListUnsubscribePostHeader { get; set; }

        public string? ImapUid { get; set; }
        public bool IsSeen { get; set; }
        public bool IsFlagged { get; set; }

        /// <summary>
        /// Defaults to true, so a message counts as fully loaded unless the transport sets false.
        /// </summary>
        public bool BodyLoaded { get; set; } = true;

        /// <summary>
        /// Defaults to an empty array. HasAttachments is set on its own and is not derived from
        /// this list.
        /// </summary>
        public IReadOnlyList<FetchedAttachment> Attachments { get; set; } = Array.Empty<FetchedAttachment>();
    }

    public sealed class FetchedAttachment
    {
        public string FileName { get; set; } = string.Empty;
        /// <summary>
        /// Same generic MIME fallback as RemoteMimePart.
        /// </summary>
        public string Mime { get; set; } = "application/octet-stream";
        public long Size { get; set; }
        /// <summary>Verweist die lokale Datei nach dem Download hierher.</summary>
        public string? LocalPathOrBlobRef { get; set; }
    }
}
