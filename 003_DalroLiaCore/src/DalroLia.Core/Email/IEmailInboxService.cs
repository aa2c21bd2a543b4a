/*
 * Declares the inbox operations, from syncing accounts through listing and opening threads to
 * loading bodies, attachments and inline images on demand.
 */
namespace DalroLia.Core.Email;

/// <summary>Posteingang: Konten abgleichen, Konversationen auflisten und öffnen, Inhalte nachladen.</summary>
public interface IEmailInboxService
{
    Task<IReadOnlyList<ThreadListItem>> GetThreadsAsync(Guid? accountId = null, CancellationToken cancellationToken = default);

    Task<ThreadDetail?> GetThreadAsync(Guid threadId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<InboxTreeNode>> GetAccountTreeAsync(CancellationToken cancellationToken = default);

    Task<SyncResult> SyncAccountAsync(Guid accountId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<AccountSyncOutcome>> SyncAllAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// New mail is fetched with take defaulting to 20; older mail comes in pages that default to 50
    /// messages.
    /// </summary>
    Task<NewMailResult> SyncNewAsync(Guid accountId, int take = 20, CancellationToken cancellationToken = default);

    Task<OlderMailResult> LoadOlderAsync(Guid accountId, int pageSize = 50, CancellationToken cancellationToken = default);

    Task<int> EnsureBodiesAsync(Guid threadId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Attachment files can be ensured for a whole message or for one attachment at a time; both
    /// forms return AttachmentViewModel data.
    /// </summary>
    Task<IReadOnlyList<AttachmentViewModel>> EnsureAttachmentFilesAsync(Guid messageId, CancellationToken cancellationToken = default);

    Task<AttachmentViewModel> EnsureAttachmentFileAsync(Guid attachmentId, CancellationToken cancellationToken = default);

    Task<InlineImageSet?> EnsureInlineImagesAsync(Guid messageId, CancellationToken cancellationToken = default);
}
