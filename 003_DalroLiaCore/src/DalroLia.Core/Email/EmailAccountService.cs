/*
 * Manages mail accounts by pairing a row in the Accounts table with a credential record in the
 * injected credential store, keyed by the same account id. Each public method opens its own
 * context from the factory and disposes it before returning. Add and update first normalize the
 * draft, then reject an address already used by another mail account (trimmed, case-insensitive),
 * then write credentials before writing the row. Delete goes the other way and removes the row
 * before the credentials. When an existing account is edited, its stored credentials are merged
 * with the draft so a blank password and the stored tokens are kept.
 */
using DalroLia.Core.Data;
using DalroLia.Core.Entities;
using Microsoft.EntityFrameworkCore;

namespace DalroLia.Core.Email;

/// <summary>Email accounts: database records plus stored credentials.</summary>
public sealed class EmailAccountService : IEmailAccountService
{
    /// <summary>
    /// Called once per operation, so no tracked entity outlives the method that loaded it.
    /// </summary>
    private readonly Func<VelrorixDbContext> _dbFactory;
    /// <summary>
    /// Addressed by account id; AddAsync, UpdateAsync, DeleteAsync and PreviewCredentialsAsync read
    /// or write it.
    /// </summary>
    private readonly IEmailCredentialStore _credentials;

    public EmailAccountService(
        Func<VelrorixDbContext> dbFactory,
        IEmailCredentialStore credentials)
    {
        _dbFactory = dbFactory;
        _credentials = credentials;
    }

    /// <summary>
    /// Only Ms365, Gmail and Imap accounts are returned, ordered by display name; other providers
    /// stored in the same table are left out.
    /// </summary>
    public async Task<IReadOnlyList<Account>> ListEmailAccountsAsync(
        CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory();
        return await db.Accounts.AsNoTracking()
            .Where(a => a.Provider == AccountProvider.Ms365
                || a.Provider == AccountProvider.Gmail
                || a.Provider == AccountProvider.Imap)
            .OrderBy(a => a.DisplayName)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<Account?> FindByAddressAsync(
        string emailAddress,
        CancellationToken cancellationToken = default)
    {
        var normalized = emailAddress?.Trim().ToLowerInvariant() ?? string.Empty;
        if (normalized.Length == 0)
        {
            return null;
        }

        await using var db = _dbFactory();
        // The stored address is trimmed and lowercased inside the query as well, so a row saved
        // with stray spaces or capitals still matches. Only the three mail providers are searched,
        // so an account of another provider with the same text is never reported as a duplicate.
        return await db.Accounts.AsNoTracking()
            .Where(a => a.Provider == AccountProvider.Ms365
                || a.Provider == AccountProvider.Gmail
                || a.Provider == AccountProvider.Imap)
            .FirstOrDefaultAsync(
                a => a.AddressOrId.Trim().ToLower() == normalized,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Unlike the lookups above, this applies no provider filter and returns any account with the
    /// id.
    /// </summary>
    public async Task<Account?> GetAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory();
        return await db.Accounts.AsNoTracking()
            .FirstOrDefaultAsync(a => a.Id == id, cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<Account> AddAsync(
        EmailAccountDraft draft,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(draft);
        if (string.IsNullOrWhiteSpace(draft.EmailAddress))
        {
            throw new ArgumentException("E-Mail-Adresse ist erforderlich.", nameof(draft));
        }

        // Mutates the caller's draft: it can fill hosts, change CredentialKind and clear Password,
        // and it throws for non-mail providers or for Imap drafts without hosts.
        NormalizeDraft(draft);

        // Runs in its own context. A match throws DuplicateEmailAccountException carrying the
        // existing account.
        var duplicate = await FindByAddressAsync(draft.EmailAddress, cancellationToken)
            .ConfigureAwait(false);
        if (duplicate is not null)
        {
            throw new DuplicateEmailAccountException(duplicate);
        }

        var accountId = Guid.NewGuid();
        // The N format gives 32 hex digits without hyphens.
        var secretRef = $"email.account.{accountId:N}";
        var credentials = BuildCredentials(draft);
        // Written under the new id before the account row is inserted.
        await _credentials.SaveAsync(accountId, credentials, cancellationToken).ConfigureAwait(false);

        await using var db = _dbFactory();
        // A blank display name falls back to the trimmed address, and a blank AutoBcc is stored as
        // null.
        var account = new Account
        {
            Id = accountId,
            Provider = draft.Provider,
            DisplayName = string.IsNullOrWhiteSpace(draft.DisplayName)
                ? draft.EmailAddress.Trim()
                : draft.DisplayName.Trim(),
            AddressOrId = draft.EmailAddress.Trim(),
            SecretRef = secretRef,
            AutoBcc = string.IsNullOrWhiteSpace(draft.AutoBcc) ? null : draft.AutoBcc.Trim(),
            CreatedAt = DateTimeOffset.UtcNow,
        };
        db.Accounts.Add(account);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return account;
    }

    public async Task<Account> UpdateAsync(
        Guid accountId,
        EmailAccountDraft draft,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(draft);
        if (string.IsNullOrWhiteSpace(draft.EmailAddress))
        {
            throw new ArgumentException("E-Mail-Adresse ist erforderlich.", nameof(draft));
        }

        NormalizeDraft(draft);

        await using var db = _dbFactory();
        // Loaded with tracking, so the property changes below are written by the SaveChangesAsync
        // at the end. An unknown id throws InvalidOperationException.
        var account = await db.Accounts.FirstOrDefaultAsync(a => a.Id == accountId, cancellationToken)
            .ConfigureAwait(false)
            ?? throw new InvalidOperationException("Konto nicht gefunden.");

        // Only rows that are already mail accounts can be edited here; the draft may still switch
        // the provider among the three mail kinds.
        if (account.Provider is not (AccountProvider.Ms365 or AccountProvider.Gmail or AccountProvider.Imap))
        {
            throw new InvalidOperationException("Nur E-Mail-Konten können so bearbeitet werden.");
        }

        var email = draft.EmailAddress.Trim();
        var duplicate = await FindByAddressAsync(email, cancellationToken).ConfigureAwait(false);
        // A match on this account's own id is allowed, so saving with an unchanged address does
        // not conflict.
        if (duplicate is not null && duplicate.Id != accountId)
        {
            throw new DuplicateEmailAccountException(duplicate);
        }

        // May be null, in which case MergeCredentials uses the draft alone.
        var existing = await _credentials.TryGetAsync(accountId, cancellationToken).ConfigureAwait(false);
        var credentials = MergeCredentials(existing, draft);
        await _credentials.SaveAsync(accountId, credentials, cancellationToken).ConfigureAwait(false);

        account.Provider = draft.Provider;
        account.DisplayName = string.IsNullOrWhiteSpace(draft.DisplayName)
            ? email
            : draft.DisplayName.Trim();
        account.AddressOrId = email;
        // Only set when the row has none; an existing reference is kept unchanged.
        account.SecretRef ??= $"email.account.{accountId:N}";
        account.AutoBcc = string.IsNullOrWhiteSpace(draft.AutoBcc) ? null : draft.AutoBcc.Trim();

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return account;
    }

    public async Task UpdateAutoBccAsync(
        Guid accountId,
        string? autoBcc,
        CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory();
        var account = await db.Accounts.FirstOrDefaultAsync(a => a.Id == accountId, cancellationToken)
            .ConfigureAwait(false)
            ?? throw new InvalidOperationException("Konto nicht gefunden.");
        // Null or whitespace clears the auto-BCC; otherwise the trimmed value is stored.
        account.AutoBcc = string.IsNullOrWhiteSpace(autoBcc) ? null : autoBcc.Trim();
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteAsync(Guid accountId, CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory();
        var account = await db.Accounts.FirstOrDefaultAsync(a => a.Id == accountId, cancellationToken)
            .ConfigureAwait(false);
        // An unknown id is a no-op and the credential store is not touched.
        if (account is null)
        {
            return;
        }

        db.Accounts.Remove(account);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // Runs only after the row deletion has been committed.
        await _credentials.DeleteAsync(accountId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Computes the credentials that AddAsync (no id) or UpdateAsync (with id) would store, without
    /// saving anything; the draft is still normalized in place.
    /// </summary>
    public async Task<EmailAccountCredentials> PreviewCredentialsAsync(
        Guid? accountId,
        EmailAccountDraft draft,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(draft);
        if (string.IsNullOrWhiteSpace(draft.EmailAddress))
        {
            throw new ArgumentException("E-Mail-Adresse ist erforderlich.", nameof(draft));
        }

        NormalizeDraft(draft);

        if (accountId is not { } id)
        {
            return BuildCredentials(draft);
        }

        var existing = await _credentials.TryGetAsync(id, cancellationToken).ConfigureAwait(false);
        return MergeCredentials(existing, draft);
    }

    /// <summary>
    /// Adjusts the draft per provider. Ms365 fills null hosts from the preset, keeps OAuthPending
    /// or otherwise forces OAuth, and drops the password. Gmail fills null hosts; unless the kind
    /// is ImapPassword, no client id and no password gives Demo, a client id without a password
    /// gives OAuthPending, and a password leaves the kind as it is. Imap needs both hosts.
    /// </summary>
    private static void NormalizeDraft(EmailAccountDraft draft)
    {
        switch (draft.Provider)
        {
            case AccountProvider.Ms365:
                draft.ImapHost ??= MailServerPreset.Microsoft.ImapHost;
                draft.SmtpHost ??= MailServerPreset.Microsoft.SmtpHost;
                draft.CredentialKind = draft.CredentialKind == EmailCredentialKind.OAuthPending
                    ? EmailCredentialKind.OAuthPending
                    : EmailCredentialKind.OAuth;
                draft.Password = null;
                break;
            case AccountProvider.Gmail:
                draft.ImapHost ??= "imap.gmail.com";
                draft.SmtpHost ??= "smtp.gmail.com";
                if (draft.CredentialKind != EmailCredentialKind.ImapPassword)
                {
                    if (string.IsNullOrWhiteSpace(draft.OAuthClientId)
                        && string.IsNullOrWhiteSpace(draft.Password))
                    {
                        draft.CredentialKind = EmailCredentialKind.Demo;
                    }
                    else if (!string.IsNullOrWhiteSpace(draft.OAuthClientId)
                        && string.IsNullOrWhiteSpace(draft.Password))
                    {
                        draft.CredentialKind = EmailCredentialKind.OAuthPending;
                    }
                }

                break;
            case AccountProvider.Imap:
                if (string.IsNullOrWhiteSpace(draft.ImapHost)
                    || string.IsNullOrWhiteSpace(draft.SmtpHost))
                {
                    throw new ArgumentException(
                        "IMAP- und SMTP-Host sind für generische Konten erforderlich.");
                }

                // With provider Imap, the hosts alone decide. An OAuth kind is kept only for
                // Microsoft hosts, and then the password is cleared; anything else becomes Demo or
                // ImapPassword depending on whether a password was given.
                if (draft.CredentialKind is EmailCredentialKind.OAuth or EmailCredentialKind.OAuthPending
                    && EmailAuthPolicy.IsMicrosoftAccount(
                        draft.Provider, draft.ImapHost, draft.SmtpHost))
                {
                    draft.Password = null;
                }
                else
                {
                    draft.CredentialKind = string.IsNullOrWhiteSpace(draft.Password)
                        ? EmailCredentialKind.Demo
                        : EmailCredentialKind.ImapPassword;
                }
                break;
            default:
                // Any provider other than the three mail kinds is rejected.
                throw new ArgumentException($"Provider {draft.Provider} ist kein E-Mail-Konto.");
        }
    }

    /// <summary>
    /// The username falls back to the trimmed address, and ports of zero or below default to 993
    /// for IMAP and 587 for SMTP. SSL and StartTLS are always set to true. Password and client id
    /// are copied untrimmed, while a blank tenant becomes null.
    /// </summary>
    private static EmailAccountCredentials BuildCredentials(EmailAccountDraft draft) =>
        new()
        {
            Kind = draft.CredentialKind,
            Username = string.IsNullOrWhiteSpace(draft.Username)
                ? draft.EmailAddress.Trim()
                : draft.Username.Trim(),
            Password = draft.Password,
            ImapHost = draft.ImapHost,
            ImapPort = draft.ImapPort <= 0 ? 993 : draft.ImapPort,
            ImapUseSsl = true,
            SmtpHost = draft.SmtpHost,
            SmtpPort = draft.SmtpPort <= 0 ? 587 : draft.SmtpPort,
            SmtpUseStartTls = true,
            OAuthClientId = draft.OAuthClientId,
            OAuthTenant = string.IsNullOrWhiteSpace(draft.OAuthTenant)
                ? null
                : draft.OAuthTenant.Trim(),
        };

    /// <summary>
    /// Tokens are always carried over from the stored record, since the draft has none. An empty
    /// draft password keeps the stored one.
    /// </summary>
    private static EmailAccountCredentials MergeCredentials(
        EmailAccountCredentials? existing,
        EmailAccountDraft draft)
    {
        var updated = BuildCredentials(draft);
        if (existing is null)
        {
            return updated;
        }

        if (string.IsNullOrEmpty(draft.Password))
        {
            updated.Password = existing.Password;
        }

        updated.AccessToken = existing.AccessToken;
        updated.RefreshToken = existing.RefreshToken;

        // Normalization turns a blank password into Demo, which would downgrade a configured
        // account. Example: an Imap account stored as ImapPassword is edited with the password
        // field left empty. The kind becomes Demo, the stored password is copied above, and here
        // the kind is restored to ImapPassword. An OAuth kind is restored when a client id is
        // present.
        if (string.IsNullOrEmpty(draft.Password)
            && draft.CredentialKind == EmailCredentialKind.Demo
            && existing.Kind is EmailCredentialKind.ImapPassword
                or EmailCredentialKind.OAuthPending or EmailCredentialKind.OAuth)
        {
            if (!string.IsNullOrWhiteSpace(updated.OAuthClientId)
                && existing.Kind is EmailCredentialKind.OAuthPending or EmailCredentialKind.OAuth)
            {
                updated.Kind = existing.Kind;
            }
            else if (!string.IsNullOrEmpty(updated.Password))
            {
                updated.Kind = EmailCredentialKind.ImapPassword;
            }
            else
            {
                updated.Kind = existing.Kind;
            }
        }

        return updated;
    }
}
