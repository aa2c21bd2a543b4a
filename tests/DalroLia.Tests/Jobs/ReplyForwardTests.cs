/*
 * Runs a reply and a forward end to end. One account receives a mail from another account, syncs
 * it and loads its body. It then replies with ReplyToThreadId, so the sent reply joins the same
 * local thread. Last, it forwards the original by ForwardOfMessageId to a third mailbox and reads
 * the forwarded text straight from that mailbox over IMAP.
 */
using DalroLia.Core.Email;
using DalroLia.Tests.Mail;
using MailKit;

namespace DalroLia.Tests.Jobs;

/// <summary>A reply and a forward as the compose page sends them (new mail and attachments are in Mail/SendAndReadTests).</summary>
public sealed class ReplyForwardTests
{
    [Fact]
    public async Task Reply_StaysInTheThread_AndForward_CarriesTheOriginalBelowOwnText()
    {
        await using var rig = new MailRig();
        var alice = await rig.AddAccountAsync();
        var bob = await rig.AddAccountAsync();
        var carl = MailRig.NewAddress("carl");
        var subject = "Termin " + Guid.NewGuid().ToString("N")[..8];
        await MailRig.DeliverAsync(bob.AddressOrId, subject, "Passt dir Dienstag?", from: alice.AddressOrId);
        await MailRig.WaitOnServerAsync(bob.AddressOrId, "INBOX", subject);
        await rig.Inbox.SyncAccountAsync(bob.Id);
        var thread = Assert.Single(await rig.Inbox.GetThreadsAsync(bob.Id), t => t.Subject == subject);
        // Fetches the original's body here, because the forward check further down looks for that
        // body text inside the sent mail.
        await rig.Inbox.EnsureBodiesAsync(thread.Id);
        var original = Assert.Single((await rig.Inbox.GetThreadAsync(thread.Id))!.Messages);

        await rig.Send.SendAsync(new ComposeMessageRequest
        {
            AccountId = bob.Id, To = alice.AddressOrId, Subject = "Re: " + subject, BodyText = "Ja, Dienstag passt.", ReplyToThreadId = thread.Id,
        });
        // Two messages in the thread mean the sent reply was added to this thread and did not
        // start a new one.
        Assert.Equal(2, (await rig.Inbox.GetThreadAsync(thread.Id))!.Messages.Count);
        Assert.Single(await MailRig.WaitOnServerAsync(alice.AddressOrId, "INBOX", "Re: " + subject));

        await rig.Send.SendAsync(new ComposeMessageRequest
        {
            AccountId = bob.Id, To = carl, Subject = EmailForward.Subject(original.Subject), BodyText = "Zur Info.", ForwardOfMessageId = original.Id,
        });
        // The wait searches for the subject with the "WG: " prefix, so EmailForward.Subject must
        // produce that prefix here.
        var forwarded = Assert.Single(await MailRig.WaitOnServerAsync(carl, "INBOX", "WG: " + subject));
        using var imap = await MailRig.OpenServerAsync(carl);
        await imap.Inbox.OpenAsync(FolderAccess.ReadOnly);
        var text = (await imap.Inbox.GetMessageAsync(forwarded.UniqueId)).TextBody;
        // The own text must come first, followed by the original body and the original sender's
        // address.
        Assert.StartsWith("Zur Info.", text);
        Assert.Contains("Passt dir Dienstag?", text);
        Assert.Contains(alice.AddressOrId, text);
    }
}
