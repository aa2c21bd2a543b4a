/*
 * Covers three paths of new mail. A rule matching a sender archives that mail on the server and
 * logs a successful run, while other mail stays in the inbox. Mail from a blocked sender is left
 * out of the Unread list that SyncNewAsync returns. A push connection first raises MailArrived
 * without a notice for mail that was already there, then raises it with ShouldNotify for mail
 * delivered while it watches.
 */
using DalroLia.Core.Automation;
using DalroLia.Core.Email;
using DalroLia.Core.Email.Push;
using DalroLia.Core.Entities;
using DalroLia.Infrastructure.Email;
using MailKit;
using Xunit;

namespace DalroLia.Tests.Mail;

public sealed class AutomationAndPushTests
{
    [Fact]
    public async Task Rule_FlagsAndArchivesNewMailFromASender_AndWritesTheLog()
    {
        await using var rig = new MailRig();
        var bob = await rig.AddAccountAsync();
        var automation = new AutomationService(rig.Db, rig.Send, rig.Actions, rig.Inbox, rig.Drafts);
        await automation.SaveRuleAsync(new AutomationRule
        {
            Name = "Rechnungen ablegen", FromContains = "rechnung@lieferant.example", Action = AutomationAction.Archive,
        });
        var tag = Guid.NewGuid().ToString("N")[..8];
        await MailRig.DeliverAsync(bob.AddressOrId, "Rechnung " + tag, from: "rechnung@lieferant.example");
        await MailRig.DeliverAsync(bob.AddressOrId, "Privat " + tag, from: "freund@example.org");
        await MailRig.WaitOnServerAsync(bob.AddressOrId, "INBOX", tag, count: 2);

        // SyncNewAsync returns the newly synced mail, and its Unread list is what
        // ProcessNewMailAsync takes. The result of 1 means only the mail from the matching sender
        // was acted on.
        var synced = await rig.Inbox.SyncNewAsync(bob.Id);
        Assert.Equal(1, await automation.ProcessNewMailAsync(synced.Unread));

        Assert.Single(await MailRig.WaitOnServerAsync(bob.AddressOrId, "Archive", "Rechnung " + tag));
        Assert.Single(await MailRig.WaitOnServerAsync(bob.AddressOrId, "INBOX", "Privat " + tag));
        // Exactly one log entry is expected, for the one mail the rule handled, and its summary
        // must name the rule.
        var entry = Assert.Single(await automation.GetLogAsync());
        Assert.True(entry.Success);
        Assert.Contains("Rechnungen ablegen", entry.Summary);
    }

    [Fact]
    public async Task NewMail_FromABlockedSender_IsNotHandedOnForANotice()
    {
        await using var rig = new MailRig();
        var bob = await rig.AddAccountAsync();
        // The block is stored before the sync that must honour it.
        await new BlockedSenderService(rig.Db).BlockAsync("spam@example.org", null);
        var tag = Guid.NewGuid().ToString("N")[..8];
        await MailRig.DeliverAsync(bob.AddressOrId, "Gewinn " + tag, from: "spam@example.org");
        await MailRig.DeliverAsync(bob.AddressOrId, "Hallo " + tag, from: "freund@example.org");
        await MailRig.WaitOnServerAsync(bob.AddressOrId, "INBOX", tag, count: 2);

        var synced = await rig.Inbox.SyncNewAsync(bob.Id);

        Assert.Equal("Hallo " + tag, Assert.Single(synced.Unread).Subject);
    }

    [Fact]
    public async Task Push_RaisesMailArrived_ForMailDeliveredWhileWatching()
    {
        await using var rig = new MailRig();
        var bob = await rig.AddAccountAsync();
        using var network = new SystemNetworkStatus();
        // The push service gets a factory that builds one MailKit connector from an account's
        // credentials, plus the IMAP pool key that MailKitEmailTransport exposes.
        await using var push = new MailPushService(rig.Db, rig.Credentials, rig.Inbox,
            credentials => new MailKitPushConnector(credentials, rig.Tokens), MailKitEmailTransport.ImapPoolKey, network);
        var earlier = "Vorher " + Guid.NewGuid().ToString("N")[..8];
        await MailRig.DeliverAsync(bob.AddressOrId, earlier);
        await MailRig.WaitOnServerAsync(bob.AddressOrId, "INBOX", earlier);
        // RunContinuationsAsynchronously keeps the test's awaiting code off the thread that raises
        // MailArrived.
        var caughtUp = new TaskCompletionSource<MailArrivedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        var arrived = new TaskCompletionSource<MailArrivedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        push.MailArrived += (_, e) =>
        {
            caughtUp.TrySetResult(e); // the pass right after connecting fetches what came before
            if (e.ShouldNotify) arrived.TrySetResult(e);
        };

        await push.RefreshAccountsAsync();
        // The catch-up event for the earlier mail must not ask for a notice. The new mail is
        // delivered only after that event, so the next notifying event can only be for it.
        Assert.False((await caughtUp.Task.WaitAsync(TimeSpan.FromSeconds(30))).ShouldNotify);
        var subject = "Eilig " + Guid.NewGuid().ToString("N")[..8];
        await MailRig.DeliverAsync(bob.AddressOrId, subject);

        // Each wait is capped at thirty seconds, so a missing event fails the test instead of
        // hanging it.
        var e = await arrived.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(bob.Id, e.AccountId);
        Assert.Equal(subject, Assert.Single(e.Result.Unread).Subject);
    }
}
