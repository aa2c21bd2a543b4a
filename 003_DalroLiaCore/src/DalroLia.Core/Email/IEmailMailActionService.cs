/*
 * Contract for actions on sets of threads, given by their ids: seen and flagged toggles, trash,
 * archive, move to a target and permanent deletion, each reporting a MailActionResult. Folder
 * listing alone is per account.
 */
namespace DalroLia.Core.Email;

/// <summary>Aktionen auf Threads: gelesen, markiert, archivieren, verschieben, löschen; Ordnerliste.</summary>
public interface IEmailMailActionService
{
    /// <summary>
    /// The bool picks the state to apply to all given threads; the flagged call below works the
    /// same way.
    /// </summary>
    Task<MailActionResult> SetSeenAsync(IReadOnlyCollection<Guid> threadIds, bool seen, CancellationToken cancellationToken = default);

    Task<MailActionResult> SetFlaggedAsync(IReadOnlyCollection<Guid> threadIds, bool flagged, CancellationToken cancellationToken = default);

    Task<MailActionResult> MoveToTrashAsync(IReadOnlyCollection<Guid> threadIds, CancellationToken cancellationToken = default);

    Task<MailActionResult> ArchiveAsync(IReadOnlyCollection<Guid> threadIds, CancellationToken cancellationToken = default);

    Task<MailActionResult> MoveAsync(IReadOnlyCollection<Guid> threadIds, MailFolderTarget target, CancellationToken cancellationToken = default);

    Task<MailActionResult> DeletePermanentlyAsync(IReadOnlyCollection<Guid> threadIds, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes an account id, not thread ids, and returns that account's folders.
    /// </summary>
    Task<IReadOnlyList<MailFolderInfo>> ListFoldersAsync(Guid accountId, CancellationToken cancellationToken = default);
}
