/*
 * Sends and reads mail through the services against the test servers. One test sends a mail with a
 * file attachment, checks the recipient's inbox and the sender's Sent copy, then syncs and loads
 * the body and the attachment file. Another delivers a mail and then a reply that points to it
 * through In-Reply-To and References, and expects one local thread of two messages. A third fills
 * an inbox with sixty mails and pages in the rest with LoadOlderAsync. The last adds an account at
 * unresolvable hosts and still expects its sync to list a known thread.
 */
using DalroLia.Core.Email;
using DalroLia.Core.Entities;
using Xunit;

namespace DalroLia.Tests.Mail;

public sealed class SendAndReadTests
{
    [Fact]
    public async Task SendWithAttachment_ThenSync_ThreadHasBodyAndAttachment_AndSentCopyOnServer()
    {
        await using var rig = new MailRig();
        var alice = await rig.AddAccountAsync();
        var bob = await rig.AddAccountAsync();
        // The source file for the attachment sits in the rig's temporary folder, so it is deleted
        // together with the rig.
        var file = Path.Combine(rig.TempFolder, "angebot.txt");
        await File.WriteAllTextAsync(file, "Preisliste 2026");
        var subject = "Angebot " + Guid.NewGuid().ToString("N")[..8];

        await rig.Send.SendAsync(new ComposeMessageRequest
        {
            AccountId = alice.Id, To = bob.AddressOrId, Subject = subject, BodyText = "Hallo Bob, anbei das Angebot.",
            Attachments = [new ComposeAttachment { FileName = "angebot.txt", Mime = "text/plain", LocalPath = file }],
        });
        Assert.Single(await MailRig.WaitOnServerAsync(bob.AddressOrId, "INBOX", subject));
        Assert.Single(await MailRig.WaitOnServerAsync(alice.AddressOrId, "Sent", subject));

        await rig.Inbox.SyncAccountAsync(bob.Id);
        var listed = Assert.Single(await rig.Inbox.GetThreadsAsync(bob.Id), t => t.Subject == subject);
        var thread = await rig.Inbox.GetThreadAsync(listed.Id);
        var message = Assert.Single(thread!.Messages);
        // The thread is read before any body is fetched. EnsureBodiesAsync loads the bodies, and a
        // fresh GetThreadAsync then shows BodyText.
        await rig.Inbox.EnsureBodiesAsync(listed.Id);
        Assert.Contains("anbei das Angebot", (await rig.Inbox.GetThreadAsync(listed.Id))!.Messages[0].BodyText);
        // The stored attachment comes back with a local file, which is read to compare its content
        // with what was sent.
        var attachment = Assert.Single(await rig.Inbox.EnsureAttachmentFilesAsync(message.Id));
        Assert.Equal("angebot.txt", attachment.FileName);
        Assert.Equal("Preisliste 2026", await File.ReadAllTextAsync(attachment.LocalPath!));
    }

    [Fact]
    public async Task Reply_JoinsTheThreadOfTheMailItAnswers()
    {
        await using var rig = new MailRig();
        var bob = await rig.AddAccountAsync();
        var subject = "Lageplan " + Guid.NewGuid().ToString("N")[..8];
        // The Message-ID is made here so the second mail can name the first in In-Reply-To and
        // References.
        var rootId = MimeKit.Utils.MimeUtils.GenerateMessageId();
        await MailRig.DeliverAsync(bob.AddressOrId, subject, "Anbei der Plan.", "anna@example.org", m => m.MessageId = rootId);
        await MailRig.WaitOnServerAsync(bob.AddressOrId, "INBOX", subject);
        // The first mail is synced before the reply arrives, so the reply must join an existing
        // thread on the second sync.
        await rig.Inbox.SyncAccountAsync(bob.Id);
        await MailRig.DeliverAsync(bob.AddressOrId, "Re: " + subject, "Korrigiert.", "anna@example.org", m =>
        {
            m.InReplyTo = rootId;
            m.References.Add(rootId);
        });
        await MailRig.WaitOnServerAsync(bob.AddressOrId, "INBOX", "Re: " + subject);
        await rig.Inbox.SyncAccountAsync(bob.Id);

        var thread = Assert.Single(await rig.Inbox.GetThreadsAsync(bob.Id), t => t.Subject == subject);
        Assert.Equal(2, (await rig.Inbox.GetThreadAsync(thread.Id))!.Messages.Count);
    }

    [Fact]
    public async Task LoadOlder_FetchesMailBeyondTheFirstSync_UntilNoneIsLeft()
    {
        await using var rig = new MailRig();
        var bob = await rig.AddAccountAsync();
        var tag = Guid.NewGuid().ToString("N")[..8];
        for (var i = 0; i < 60; i++)
        {
            await MailRig.DeliverAsync(bob.AddressOrId, $"Rundbrief {tag} {i:D2}");
        }

        await MailRig.WaitOnServerAsync(bob.AddressOrId, "INBOX", tag, count: 60);
        await rig.Inbox.SyncAccountAsync(bob.Id);
        // before is the number of threads the first sync brought in. All sixty subjects differ, so
        // each mail is its own thread.
        var before = (await rig.Inbox.GetThreadsAsync(bob.Id)).Count;

        // A page size of 100 is larger than the sixty mails, so one call must fetch all that
        // remain and report HasMore as false. MessagesAdded is 60 minus before, so it is 10 if the
        // first sync took 50.
        var older = await rig.Inbox.LoadOlderAsync(bob.Id, pageSize: 100);
        Assert.Null(older.Error);
        Assert.Equal(60, (await rig.Inbox.GetThreadsAsync(bob.Id)).Count);
        Assert.Equal(60 - before, older.MessagesAdded);
        Assert.False(older.HasMore);
    }

    [Fact]
    public async Task DemoAccount_SyncsAndListsItsThreads_WithoutAServer()
    {
        await using var rig = new MailRig();
        // An empty password and hosts under the reserved .invalid domain mean no server can be
        // reached, so the listed thread cannot have come from a server.
        var draft = MailRig.Draft("demo@" + MailRig.Domain, password: "");
        draft.ImapHost = "imap.invalid";
        draft.SmtpHost = "smtp.invalid";
        var demo = await rig.Accounts.AddAsync(draft);

        await rig.Inbox.SyncAccountAsync(demo.Id);
        var threads = await rig.Inbox.GetThreadsAsync(demo.Id);
        Assert.Contains(threads, t => t.Subject.Contains("Rechtschreib-Training"));
    }
}
