/*
 * Runs the attachment overview end to end through MailRig. It delivers a message with two text
 * attachments, waits until the message is in INBOX and syncs the account. It then queries
 * AttachmentCatalog by name part and fetches one attachment through the inbox service, the same
 * path the open and save buttons use.
 */
using DalroLia.Core.Email;
using DalroLia.Tests.Mail;
using MimeKit;

namespace DalroLia.Tests.Jobs;

/// <summary>The attachments overview lists synced attachments by file name and saves one from the server.</summary>
public sealed class AttachmentOverviewTests
{
    [Fact]
    public async Task SyncedAttachments_AreFoundByNamePart_AndTheFileIsFetchedToOpenOrSave()
    {
        await using var rig = new MailRig();
        var bob = await rig.AddAccountAsync();
        // An eight-character tag makes the subject and file name unique, so the name search finds
        // only this message.
        var tag = Guid.NewGuid().ToString("N")[..8];
        await MailRig.DeliverAsync(bob.AddressOrId, "Rechnung " + tag, shape: message =>
        {
            var body = new BodyBuilder { TextBody = "Anbei die Rechnung." };
            body.Attachments.Add($"Rechnung-{tag}.txt", "Betrag: 120 EUR"u8.ToArray(), new ContentType("text", "plain"));
            body.Attachments.Add("Lageplan.txt", "Raum 12"u8.ToArray(), new ContentType("text", "plain"));
            message.Body = body.ToMessageBody();
        });
        // Waiting until the server holds the message before syncing ensures the sync sees it.
        await MailRig.WaitOnServerAsync(bob.AddressOrId, "INBOX", "Rechnung " + tag);
        await rig.Inbox.SyncAccountAsync(bob.Id);

        await using (var db = rig.Db())
        {
            // A null filter lists both attachments. Searching the upper-cased "rechnung-" plus tag
            // finds one, so the file-name match ignores case and matches a part of the name.
            Assert.Equal(2, (await AttachmentCatalog.ListAsync(db, null)).Count);
            var row = Assert.Single(await AttachmentCatalog.ListAsync(db, "rechnung-" + tag.ToUpperInvariant()));
            Assert.Equal("Rechnung " + tag, row.Subject);

            // The page's open and save buttons both go through the file the inbox service fetches.
            var file = await rig.Inbox.EnsureAttachmentFileAsync(row.AttachmentId);
            // The fetched file's LocalPath holds the attachment's original bytes, read back here
            // as text.
            Assert.Equal("Betrag: 120 EUR", await File.ReadAllTextAsync(file.LocalPath!));
        }
    }
}
