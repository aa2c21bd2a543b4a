/*
 * A contact's history is loaded and annotated by address string, while a single note is deleted by
 * its Guid.
 */
namespace DalroLia.Core.Email;

/// <summary>Verlauf eines Kontakts und Notizen dazu.</summary>
public interface IPersonTimelineService
{
    Task<PersonTimeline> LoadAsync(string address, CancellationToken cancellationToken = default);

    Task AddNoteAsync(string address, string text, CancellationToken cancellationToken = default);

    Task DeleteNoteAsync(Guid noteId, CancellationToken cancellationToken = default);
}
