namespace DalroLia.Core.Email;

/// <summary>Suche in den lokal gespeicherten Mails und auf dem Server.</summary>
public interface IEmailSearchService
{
    Task<IReadOnlyList<ThreadListItem>> SearchLocalAsync(MailSearchRequest request, CancellationToken cancellationToken = default);
}
