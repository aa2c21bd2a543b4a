/*
 * Declares draft persistence: saving returns a DraftSaveResult, while loading and deleting go by
 * the draft's Guid.
 */
namespace DalroLia.Core.Email;

/// <summary>Entwürfe speichern, laden und verwerfen.</summary>
public interface IEmailDraftService
{
    Task<DraftSaveResult> SaveAsync(DraftData draft, CancellationToken cancellationToken = default);

    Task<DraftData?> GetAsync(Guid draftId, CancellationToken cancellationToken = default);

    Task DeleteAsync(Guid draftId, CancellationToken cancellationToken = default);
}
