/*
 * Adds an IMAP account with the demo hosts through the account service and syncs it once before
 * returning it. Because of that sync, a caller can list the account's threads straight away.
 */
using DalroLia.Core.Email;
using DalroLia.Core.Entities;
using Microsoft.Extensions.DependencyInjection;

namespace DalroLia.App.Tests.Jobs;

/// <summary>The demo account as the inbox page's first-run button makes it (no server needed).</summary>
internal static class DemoAccount
{
    public static async Task<Account> AddAndSyncAsync(IServiceProvider services)
    {
        // Both hosts point at the demo host, and the account id returned here is the one the sync
        // and later thread lookups use.
        var account = await services.GetRequiredService<IEmailAccountService>().AddAsync(new EmailAccountDraft
        {
            DisplayName = "Demo Inbox", EmailAddress = "demo@demo-mailbox.example", Provider = AccountProvider.Imap,
            CredentialKind = EmailCredentialKind.ImapPassword, ImapHost = "demo.local", SmtpHost = "demo.local",
        });
        await services.GetRequiredService<IEmailInboxService>().SyncAccountAsync(account.Id);
        return account;
    }
}
