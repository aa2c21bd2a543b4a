/*
 * Declares the address-suggestion lookup: a query with optional exclusions, returning at most
 * limit results, eight by default.
 */
namespace DalroLia.Core.Email;

/// <summary>Adressvorschläge aus gesendeter und empfangener Post.</summary>
public interface IContactService
{
    Task<IReadOnlyList<ContactSuggestion>> SuggestAsync(
        string? query,
        IEnumerable<string>? exclude = null,
        int limit = 8,
        CancellationToken cancellationToken = default);
}
