using DalroLia.Core.Email;
using DalroLia.Core.Entities;
using static DalroLia.Core.Email.EmailAuthPolicy;

namespace DalroLia.Core.Teams;

/// <summary>
/// Lists the Microsoft 365 accounts the Teams client can run as — every configured email account
/// that OAuths against Microsoft — and resolves the credentials behind one.
/// </summary>
public sealed class Microsoft365AccountSource : IMicrosoft365AccountSource, IMicrosoft365CredentialSource
{
    private readonly IEmailAccountService _accounts;
    private readonly IEmailCredentialStore _credentials;

    public Microsoft365AccountSource(IEmailAccountService accounts, IEmailCredentialStore credentials)
    {
        _accounts = accounts;
        _credentials = credentials;
    }

    public async Task<IReadOnlyList<TeamsM365Account>> ListAsync(CancellationToken cancellationToken = default)
    {
        var result = new List<TeamsM365Account>();
        foreach (var account in await _accounts.ListEmailAccountsAsync(cancellationToken).ConfigureAwait(false))
        {
            var creds = await _credentials.TryGetAsync(account.Id, cancellationToken).ConfigureAwait(false);
            // Accounts without OAuth credentials are skipped. Past this point creds is non-null,
            // which the null-forgiving access below relies on.
            if (!IsMicrosoftOAuth(account, creds)) continue;

            // The mailbox address, not the app-account address — a device is registered on the
            // user's addresses, and Chat.ReadWrite is theirs to use.
            var address = !string.IsNullOrWhiteSpace(creds!.Username) ? creds.Username.Trim() : account.AddressOrId.Trim();
            // The display name falls back to the address, so sorting and the picker never get a
            // blank label.
            result.Add(new TeamsM365Account(account.Id, address,
                string.IsNullOrWhiteSpace(account.DisplayName) ? address : account.DisplayName));
        }
        // Sorted case-insensitively under the current culture, which keeps the order stable for
        // the UI.
        return result.OrderBy(a => a.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public async Task<EmailAccountCredentials?> GetCredentialsAsync(TeamsM365Account account, CancellationToken cancellationToken = default)
    {
        var creds = await _credentials.TryGetAsync(account.MailAccountId, cancellationToken).ConfigureAwait(false);
        // Null means nothing is stored for this mailbox. TokenAsync turns that into
        // SignInRequired.
        if (creds is null) return null;

        // Force the account's own address: the token's login hint and the PKCE flow must both
        // name the mailbox being signed in as.
        return new EmailAccountCredentials
        {
            Kind = creds.Kind,
            Username = account.Address,
            ImapHost = creds.ImapHost,
            SmtpHost = creds.SmtpHost,
            OAuthClientId = creds.OAuthClientId,
            OAuthTenant = creds.OAuthTenant,
        };
    }

    /// <summary>Whether an account is one Teams can run as. An empty provider still counts when the
    /// configured settings point at Microsoft's servers — accounts stored before the provider
    /// enum is read as <see cref="EmailProvider.Auto"/>.</summary>
    public static bool IsMicrosoftOAuth(Account account, EmailAccountCredentials? creds)
    {
        // The pattern also rejects null, so missing credentials and non-OAuth kinds both return
        // false before the provider is looked at.
        if (creds is not { Kind: EmailCredentialKind.OAuth })
            return false;
        return account.Provider == AccountProvider.Ms365 || UsesMicrosoftOAuth(creds);
    }
}
