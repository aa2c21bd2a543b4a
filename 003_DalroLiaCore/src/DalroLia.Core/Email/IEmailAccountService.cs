/*
 * Contract for mail accounts: list them, look one up by address or id, add or update one from a
 * draft, and delete by id. Both lookups may return null.
 */
using DalroLia.Core.Entities;

namespace DalroLia.Core.Email;

/// <summary>Mailkonten anlegen, ändern, löschen und auflisten.</summary>
public interface IEmailAccountService
{
    Task<IReadOnlyList<Account>> ListEmailAccountsAsync(CancellationToken cancellationToken = default);

    Task<Account?> FindByAddressAsync(string emailAddress, CancellationToken cancellationToken = default);

    Task<Account?> GetAsync(Guid id, CancellationToken cancellationToken = default);

    Task<Account> AddAsync(EmailAccountDraft draft, CancellationToken cancellationToken = default);

    Task<Account> UpdateAsync(Guid accountId, EmailAccountDraft draft, CancellationToken cancellationToken = default);

    Task DeleteAsync(Guid accountId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Derives credentials from a draft plus an optional account id; the id is null when there is
    /// no stored account to refer to.
    /// </summary>
    Task<EmailAccountCredentials> PreviewCredentialsAsync(
        Guid? accountId, EmailAccountDraft draft, CancellationToken cancellationToken = default);
}
