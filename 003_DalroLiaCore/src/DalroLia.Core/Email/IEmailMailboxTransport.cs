/*
 * Port for server-side mailbox work, with each method taking the account credentials as its first
 * argument. The message operations take a list of ImapMessageRef, so one call can act on several
 * messages.
 */
namespace DalroLia.Core.Email;

/// <summary>Port: Ordner und Nachrichten auf dem Server (Flags, Verschieben, Löschen, Suche, Ordnerpflege).</summary>
public interface IEmailMailboxTransport
{
    Task<IReadOnlyList<MailFolderInfo>> ListFoldersAsync(
        EmailAccountCredentials credentials, CancellationToken cancellationToken = default);

    /// <summary>
    /// The set argument chooses whether the given flags are added or removed, so one method serves
    /// both directions.
    /// </summary>
    Task SetFlagsAsync(
        EmailAccountCredentials credentials,
        IReadOnlyList<ImapMessageRef> messages,
        MailFlags flags,
        bool set,
        CancellationToken cancellationToken = default);

    Task<ImapMoveResult> MoveAsync(
        EmailAccountCredentials credentials,
        IReadOnlyList<ImapMessageRef> messages,
        MailFolderTarget target,
        CancellationToken cancellationToken = default);

    Task DeleteAsync(
        EmailAccountCredentials credentials,
        IReadOnlyList<ImapMessageRef> messages,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Searches the single folder named by the MailFolderTarget and passes maxResults along with
    /// the query.
    /// </summary>
    Task<ServerSearchPage> SearchAsync(
        EmailAccountCredentials credentials,
        MailFolderTarget folder,
        MailSearchQuery query,
        int maxResults,
        CancellationToken cancellationToken = default);

    Task<MailFolderInfo> CreateFolderAsync(
        EmailAccountCredentials credentials, string name, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the folder's existing full name but only the new name, and returns the renamed
    /// folder's info.
    /// </summary>
    Task<MailFolderInfo> RenameFolderAsync(
        EmailAccountCredentials credentials, string fullName, string newName, CancellationToken cancellationToken = default);

    Task DeleteFolderAsync(
        EmailAccountCredentials credentials, string fullName, CancellationToken cancellationToken = default);
}
