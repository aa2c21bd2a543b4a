/*
 * Contract for an account's folders: refresh takes only the account id, create takes a name, and
 * rename and delete address an existing folder by its key.
 */
namespace DalroLia.Core.Email;

/// <summary>Ordner eines Kontos abgleichen, anlegen, umbenennen und löschen.</summary>
public interface IMailboxFolderService
{
    Task RefreshAsync(Guid accountId, CancellationToken cancellationToken = default);

    Task<MailFolderInfo> CreateAsync(Guid accountId, string name, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the folder's info after the rename, as create does for a new folder.
    /// </summary>
    Task<MailFolderInfo> RenameAsync(Guid accountId, string folderKey, string newName, CancellationToken cancellationToken = default);

    Task DeleteAsync(Guid accountId, string folderKey, CancellationToken cancellationToken = default);
}
