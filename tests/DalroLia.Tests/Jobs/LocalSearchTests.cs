/*
 * Checks the local search over mail that has already been synced into the store. It matches a
 * fragment of the subject or of the sender address, and it can be limited to one account or run
 * across all accounts.
 */
using DalroLia.Core.Email;
using DalroLia.Tests.Mail;

namespace DalroLia.Tests.Jobs;

/// <summary>The local search of the inbox page over synced mail (the server search is in Mail/ComposeTests).</summary>
public sealed class LocalSearchTests
{
    [Fact]
    public async Task LocalSearch_FindsSyncedMailBySubjectOrSender_InOneAccountOrAll()
    {
        await using var rig = new MailRig();
        var bob = await rig.AddAccountAsync();
        var tag = Guid.NewGuid().ToString("N")[..8];
        // Both subjects carry the same random tag, so the search below that uses only the tag and
        // no account must return exactly these two mails.
        await MailRig.DeliverAsync(bob.AddressOrId, $"Quartalsbericht {tag}", from: "lisa@example.org");
        await MailRig.DeliverAsync(bob.AddressOrId, $"Mittagessen {tag}", from: "tom@example.org");
        await MailRig.WaitOnServerAsync(bob.AddressOrId, "INBOX", tag, count: 2);
        await rig.Inbox.SyncAccountAsync(bob.Id);

        // The lowercase fragment must still match the capitalized subject.
        var bySubject = Assert.Single(await rig.Search.SearchLocalAsync(new MailSearchRequest { Text = "quartal", AccountId = bob.Id }));
        Assert.Equal($"Quartalsbericht {tag}", bySubject.Subject);
        var bySender = Assert.Single(await rig.Search.SearchLocalAsync(new MailSearchRequest { Text = "tom@example", AccountId = bob.Id }));
        Assert.Equal($"Mittagessen {tag}", bySender.Subject);
        Assert.Equal(2, (await rig.Search.SearchLocalAsync(new MailSearchRequest { Text = tag })).Count);
        // An unknown account id returns nothing even though the text matches, which shows that the
        // account filter applies.
        Assert.Empty(await rig.Search.SearchLocalAsync(new MailSearchRequest { Text = "quartal", AccountId = Guid.NewGuid() }));
    }
}
