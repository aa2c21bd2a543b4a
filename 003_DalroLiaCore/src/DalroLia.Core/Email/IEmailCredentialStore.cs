/*
 * Declares credential storage for each account, keyed by account ID.
 */
namespace DalroLia.Core.Email;

/// <summary>Zugangsdaten je Mailkonto (Passwort bzw. OAuth-Profil und Delta-Link).</summary>
public interface IEmailCredentialStore
{
    /// <summary>
    /// Yields the EmailAccountCredentials form that BulkMailSender routes on. GetAsync yields an
    /// EmailCredentialRecord instead, and both may return null.
    /// </summary>
    Task<EmailAccountCredentials?> TryGetAsync(Guid accountId, CancellationToken cancellationToken = default);

    Task<EmailCredentialRecord?> GetAsync(Guid accountId, CancellationToken cancellationToken = default);

    Task SaveAsync(Guid accountId, EmailAccountCredentials credentials, CancellationToken cancellationToken = default);

    Task SaveDeltaLinkAsync(Guid accountId, string deltaLink, CancellationToken cancellationToken = default);

    Task DeleteAsync(Guid accountId, CancellationToken cancellationToken = default);
}
