namespace DalroLia.Core.Email;

/// <summary>Suche in den lokal gespeicherten Mails und auf dem Server.</summary>
public interface IEmailSearchService
{
    Task<IReadOnlyList<ThreadListItem>> SearchLocalAsync(MailSearchRequest request, CancellationToken cancellationToken = default);

    Task<ServerSearchResult> SearchServerAsync(MailSearchRequest request, CancellationToken cancellationToken = default, IProgress<IReadOnlyList<Guid>>? partial = null);
}
