/*
 * Adds an IMAP account against the local test servers. The domain probe must report neither a
 * Microsoft nor a Google provider, and the connection tester must accept the right password and
 * refuse a wrong one. The saved account's password must be readable from the credential store, and
 * a second account for the same address in other letter case must be refused. The second test
 * checks that transport failures come up as MailServerException with the cause named in the
 * message.
 */
using DalroLia.Core.Email;
using DalroLia.Infrastructure.Email;
using Xunit;

namespace DalroLia.Tests.Mail;

public sealed class AccountTests
{
    [Fact]
    public async Task AddAccount_ProbesTestsAndSaves_WrongPasswordAndSecondAddressRefused()
    {
        await using var rig = new MailRig();
        var address = MailRig.NewAddress();
        var kind = await new MailDomainProbe().ProbeAsync(MailRig.Domain);
        Assert.NotEqual(MailProviderKind.Microsoft, kind);
        Assert.NotEqual(MailProviderKind.Google, kind);

        var tester = new MailKitEmailConnectionTester(rig.Tokens);
        var ok = await tester.TestAsync(await rig.Accounts.PreviewCredentialsAsync(null, MailRig.Draft(address)));
        Assert.True(ok.Ok, ok.Detail);
        var refused = await tester.TestAsync(await rig.Accounts.PreviewCredentialsAsync(null, MailRig.Draft(address, "falsch")));
        Assert.False(refused.Ok);
        Assert.Contains("abgelehnt", refused.Detail);

        var account = await rig.Accounts.AddAsync(MailRig.Draft(address));
        Assert.Equal(MailRig.Password, (await rig.Credentials.TryGetAsync(account.Id))!.Password);
        // The same address in upper case still counts as a duplicate, so the comparison ignores
        // letter case.
        await Assert.ThrowsAsync<DuplicateEmailAccountException>(() => rig.Accounts.AddAsync(MailRig.Draft(address.ToUpperInvariant())));
    }

    [Fact]
    public async Task ServerFailures_AreMailServerExceptions_WithTheCause()
    {
        await using var rig = new MailRig();
        var creds = await rig.Accounts.PreviewCredentialsAsync(null, MailRig.Draft(MailRig.NewAddress(), "falsch"));
        var wrongPassword = await Assert.ThrowsAsync<MailServerException>(() => rig.Transport.ListFoldersAsync(creds));
        Assert.Contains("abgelehnt", wrongPassword.Message);

        creds.Password = MailRig.Password;
        // Nothing listens on port 1, so this step gets the unreachable-server failure and not a
        // login refusal.
        creds.ImapPort = 1;
        var closedPort = await Assert.ThrowsAsync<MailServerException>(() => rig.Transport.ListFoldersAsync(creds));
        Assert.Contains("nicht erreichbar", closedPort.Message);
    }
}
