/*
 * Stores each mail account's credentials in the secret vault as serialized EmailAccountCredentials
 * JSON, plus a second entry for the delta link under the same key with a suffix. GetAsync combines
 * three sources: the vault credentials, the provider from the account's row in the Accounts table,
 * and the delta link. A missing credential or a missing account row gives null. DeleteAsync
 * removes the credentials first and then the delta link.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DalroLia.Core.Data;
using DalroLia.Core.Email;
using DalroLia.Infrastructure.Secrets;

namespace DalroLia.Infrastructure.Email;

/// <summary>
/// Zugangsdaten je Mailkonto im Tresor (JSON unter <c>email.account.&lt;id&gt;</c>, wie Account.SecretRef),
/// der Delta-Link daneben; der Anbieter kommt aus der Accounts-Tabelle.
/// </summary>
public sealed class EmailCredentialStore : IEmailCredentialStore
{
    private readonly ISecretVault _vault;
    private readonly Func<VelrorixDbContext> _dbFactory;

    public EmailCredentialStore(ISecretVault vault, Func<VelrorixDbContext> dbFactory)
    {
        _vault = vault;
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// The N format gives 32 hex digits without hyphens, so every id maps to one fixed key. The
    /// method is public so the key can be derived from the id alone.
    /// </summary>
    public static string SecretKey(Guid accountId) => $"email.account.{accountId:N}";

    /// <summary>
    /// For example, the credentials under email.account.&lt;id&gt; pair with
    /// email.account.&lt;id&gt;.delta.
    /// </summary>
    private static string DeltaKey(Guid accountId) => SecretKey(accountId) + ".delta";

    public async Task<EmailAccountCredentials?> TryGetAsync(Guid accountId, CancellationToken cancellationToken = default)
    {
        var json = await _vault.TryGetAsync(SecretKey(accountId), cancellationToken).ConfigureAwait(false);
        // A blank or missing entry counts as no credentials.
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            // A stored JSON null also deserializes to null.
            return JsonSerializer.Deserialize<EmailAccountCredentials>(json);
        }
        catch (JsonException)
        {
            return null; // unlesbar — das Konto muss neu angemeldet werden
        }
    }

    public async Task<EmailCredentialRecord?> GetAsync(Guid accountId, CancellationToken cancellationToken = default)
    {
        var credentials = await TryGetAsync(accountId, cancellationToken).ConfigureAwait(false);
        if (credentials is null)
        {
            return null;
        }

        // The database is opened only after credentials were found.
        await using var db = _dbFactory();
        var account = await db.Accounts.AsNoTracking().FirstOrDefaultAsync(a => a.Id == accountId, cancellationToken)
            .ConfigureAwait(false);
        if (account is null)
        {
            return null;
        }

        // Only the access token is taken from the credentials. The delta link is null when none
        // was saved.
        return new EmailCredentialRecord
        {
            Provider = account.Provider,
            AccessToken = credentials.AccessToken,
            MicrosoftDeltaLink = await _vault.TryGetAsync(DeltaKey(accountId), cancellationToken).ConfigureAwait(false),
        };
    }

    public Task SaveAsync(Guid accountId, EmailAccountCredentials credentials, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        // Writes the whole credential object as one JSON string and leaves the delta-link entry
        // untouched.
        return _vault.SaveAsync(SecretKey(accountId), JsonSerializer.Serialize(credentials), cancellationToken);
    }

    public Task SaveDeltaLinkAsync(Guid accountId, string deltaLink, CancellationToken cancellationToken = default)
        => _vault.SaveAsync(DeltaKey(accountId), deltaLink, cancellationToken);

    public async Task DeleteAsync(Guid accountId, CancellationToken cancellationToken = default)
    {
        await _vault.DeleteAsync(SecretKey(accountId), cancellationToken).ConfigureAwait(false);
        await _vault.DeleteAsync(DeltaKey(accountId), cancellationToken).ConfigureAwait(false);
    }
}
