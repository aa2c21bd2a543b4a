/*
 * Checks three compose paths. A word that appears only in a mail body is missing from the local
 * search but found by the server search, which returns a thread id the inbox service can resolve.
 * A draft is saved to the server's Drafts folder, read back, then deleted locally and on the
 * server. A scheduled send goes out once after its due time, and not before.
 */
using DalroLia.Core.Automation;
using DalroLia.Core.Email;
using Xunit;

namespace DalroLia.Tests.Mail;

public sealed class ComposeTests
{
    [Fact]
    public async Task ServerSearch_FindsAWordThatIsNotInTheLocalStore()
    {
        await using var rig = new MailRig();
        var bob = await rig.AddAccountAsync();
        var word = "Zauberwort" + Guid.NewGuid().ToString("N")[..6];
        await MailRig.DeliverAsync(bob.AddressOrId, "Ohne Hinweis im Betreff", "Im Text steht das " + word + ".");
        await MailRig.WaitOnServerAsync(bob.AddressOrId, "INBOX", "Ohne Hinweis");
        // No sync has run, so the local store cannot hold the word yet and only the server search
        // can find it.
        Assert.Empty(await rig.Search.SearchLocalAsync(new MailSearchRequest { Text = word, AccountId = bob.Id }));

        var found = await rig.Search.SearchServerAsync(new MailSearchRequest { Text = word, AccountId = bob.Id, FolderKey = "inbox" });
        Assert.Empty(found.Errors);
        var threadId = Assert.Single(found.ThreadIds);
        // The thread id from the server search must resolve to a local thread carrying the mail's
        // subject.
        Assert.Equal("Ohne Hinweis im Betreff", (await rig.Inbox.GetThreadAsync(threadId))!.Subject);
    }

    [Fact]
    public async Task Draft_IsSavedToServerDrafts_RestoredAndDiscarded()
    {
        await using var rig = new MailRig();
        var alice = await rig.AddAccountAsync();
        var subject = "Entwurf " + Guid.NewGuid().ToString("N")[..8];

        var saved = await rig.Drafts.SaveAsync(new DraftData
        {
            AccountId = alice.Id, To = "bob@" + MailRig.Domain, Subject = subject, BodyText = "Noch nicht fertig",
        });
        Assert.Equal(DraftServerState.Synced, saved.Server);
        Assert.Single(await MailRig.WaitOnServerAsync(alice.AddressOrId, "Drafts", subject));

        var restored = await rig.Drafts.GetAsync(saved.DraftId!.Value);
        Assert.Equal("Noch nicht fertig", restored!.BodyText);
        Assert.Equal("bob@" + MailRig.Domain, restored.To);

        await rig.Drafts.DeleteAsync(saved.DraftId.Value);
        Assert.Null(await rig.Drafts.GetAsync(saved.DraftId.Value));
        // With count 0 the wait helper returns on its first pass, so this reads the Drafts folder
        // once, right after the delete.
        Assert.Empty(await MailRig.WaitOnServerAsync(alice.AddressOrId, "Drafts", subject, count: 0));
    }

    [Fact]
    public async Task SendLater_IsSentWhenDue_NotBefore()
    {
        await using var rig = new MailRig();
        var alice = await rig.AddAccountAsync();
        var bob = await rig.AddAccountAsync();
        var automation = new AutomationService(rig.Db, rig.Send, rig.Actions, rig.Inbox, rig.Drafts);
        var subject = "Später " + Guid.NewGuid().ToString("N")[..8];
        var due = DateTimeOffset.UtcNow.AddHours(1);

        await automation.ScheduleComposedAsync(new ComposeMessageRequest
        {
            AccountId = alice.Id, To = bob.AddressOrId, Subject = subject, BodyText = "Zur rechten Zeit",
        }, due);
        // A run one minute before the due time sends nothing. A run one minute after sends the
        // mail. A run a day later sends nothing more, so the schedule fires only once.
        Assert.Equal(0, await automation.RunDueScheduledAsync(due.AddMinutes(-1)));
        Assert.Equal(1, await automation.RunDueScheduledAsync(due.AddMinutes(1)));
        Assert.Equal(0, await automation.RunDueScheduledAsync(due.AddDays(1).AddMinutes(1)));

        Assert.Single(await MailRig.WaitOnServerAsync(bob.AddressOrId, "INBOX", subject));
        Assert.Equal(1, Assert.Single(await automation.ListScheduledAsync()).SentCount);
    }
}
