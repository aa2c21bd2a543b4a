/*
 * Contract for text snippets: list all, save one and get the saved snippet back, delete by id.
 */
using DalroLia.Core.Entities;

namespace DalroLia.Core.Email;

/// <summary>Textbausteine verwalten.</summary>
public interface ITextSnippetService
{
    Task<IReadOnlyList<TextSnippet>> ListAsync(CancellationToken cancellationToken = default);

    Task<TextSnippet> SaveAsync(TextSnippet snippet, CancellationToken cancellationToken = default);

    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}
