/*
 * Drives mail actions and folder management through the services and checks the result on the
 * server over IMAP. SetUpAsync builds a rig with one account and returns a helper that delivers a
 * mail, waits for it, syncs the account and returns the local thread id for that subject. The
 * caller owns the returned rig and must dispose it. The first test covers the seen and flagged
 * flags, archive, move to junk, trash and permanent delete. The second covers folder roles,
 * creating, renaming and deleting a folder, and the refusal to delete INBOX.
 */
using DalroLia.Core.Email;
using MailKit;
using Xunit;

namespace DalroLia.Tests.Mail;

public sealed class MailActionTests
{
    private static async Task<(MailRig Rig, Guid Account, string Address, Func<string, Task<Guid>> Arrive)> SetUpAsync()
    {
        var rig = new MailRig();
        var account = await rig.AddAccountAsync();
        // Returns a thread id because the actions below take thread ids. Single throws if the sync
        // produced no thread with this subject, or more than one.
        async Task<Guid> Arrive(string subject)
        {
            await MailRig.DeliverAsync(account.AddressOrId, subject);
            await MailRig.WaitOnServerAsync(account.AddressOrId, "INBOX", subject);
            await rig.Inbox.SyncAccountAsync(account.Id);
            return (await rig.Inbox.GetThreadsAsync(account.Id)).Single(t => t.Subject == subject).Id;
        }

        return (rig, account.Id, account.AddressOrId, Arrive);
    }

    [Fact]
    public async Task ReadFlagMoveArchiveTrashAndDelete_AreSeenOnTheServer()
    {
        var (rig, account, address, arrive) = await SetUpAsync();
        // SetUpAsync hands the rig back undisposed, so it is disposed here at the end of the test.
        await using var _ = rig;
        var tag = Guid.NewGuid().ToString("N")[..8];
        var read = await arrive("Gelesen " + tag);

        // Both flags are set before the server is read, so a single fetch can check Seen and
        // Flagged together.
        Assert.True((await rig.Actions.SetSeenAsync([read], true)).Ok);
        Assert.True((await rig.Actions.SetFlaggedAsync([read], true)).Ok);
        var flags = Assert.Single(await MailRig.WaitOnServerAsync(address, "INBOX", "Gelesen " + tag)).Flags!.Value;
        Assert.True(flags.HasFlag(MessageFlags.Seen) && flags.HasFlag(MessageFlags.Flagged));
        Assert.True((await rig.Actions.SetSeenAsync([read], false)).Ok);
        Assert.False((await MailRig.WaitOnServerAsync(address, "INBOX", "Gelesen " + tag))[0].Flags!.Value.HasFlag(MessageFlags.Seen));

        Assert.True((await rig.Actions.ArchiveAsync([read])).Ok);
        Assert.Single(await MailRig.WaitOnServerAsync(address, "Archive", "Gelesen " + tag));
        // With count 0 the wait returns on its first pass, so the inbox is checked right after the
        // archive call.
        Assert.Empty(await MailRig.WaitOnServerAsync(address, "INBOX", "Gelesen " + tag, count: 0));

        var moved = await arrive("Verschoben " + tag);
        // The Junk folder is found by its role, and ToTarget turns it into the target that
        // MoveAsync takes.
        var junk = (await rig.Actions.ListFoldersAsync(account)).Single(f => f.Role == MailFolderRole.Junk);
        Assert.True((await rig.Actions.MoveAsync([moved], junk.ToTarget())).Ok);
        Assert.Single(await MailRig.WaitOnServerAsync(address, "Junk", "Verschoben " + tag));

        var trashed = await arrive("Papierkorb " + tag);
        Assert.True((await rig.Actions.MoveToTrashAsync([trashed])).Ok);
        Assert.Single(await MailRig.WaitOnServerAsync(address, "Trash", "Papierkorb " + tag));
        Assert.Empty(await MailRig.WaitOnServerAsync(address, "INBOX", "Papierkorb " + tag, count: 0));

        // Endgültig gelöscht wird nur im Papierkorb.
        Assert.True((await rig.Actions.DeletePermanentlyAsync([trashed])).Ok);
        // The delete runs on a mail that is already in Trash, and the mail must then be gone from
        // Trash.
        Assert.Empty(await MailRig.WaitOnServerAsync(address, "Trash", "Papierkorb " + tag, count: 0));
    }

    [Fact]
    public async Task Folders_AreCreatedRenamedAndDeletedOnTheServer_SystemFoldersKnownByRoleAndProtected()
    {
        var (rig, account, address, _) = await SetUpAsync();
        await using var _ = rig;
        var roles = (await rig.Actions.ListFoldersAsync(account)).ToDictionary(f => f.FullName, f => f.Role);
        Assert.Equal(MailFolderRole.Inbox, roles["INBOX"]);
        Assert.Equal((MailFolderRole.Drafts, MailFolderRole.Sent, MailFolderRole.Trash, MailFolderRole.Junk, MailFolderRole.Archive),
            (roles["Drafts"], roles["Sent"], roles["Trash"], roles["Junk"], roles["Archive"]));

        var created = await rig.Folders.CreateAsync(account, "Projekte");
        // Folder keys passed to the service are "imap:" followed by the server's full folder name.
        var renamed = await rig.Folders.RenameAsync(account, "imap:" + created.FullName, "Projekte 2026");
        // A separate IMAP session reads the server's folder list after the rename.
        using (var imap = await MailRig.OpenServerAsync(address))
        {
            var names = (await imap.GetFoldersAsync(imap.PersonalNamespaces[0])).Select(f => f.FullName).ToList();
            Assert.Contains("Projekte 2026", names);
            Assert.DoesNotContain("Projekte", names);
        }

        await rig.Folders.DeleteAsync(account, "imap:" + renamed.FullName);
        // INBOX is a system folder, so deleting it must throw; the test does not pin the exception
        // type.
        await Assert.ThrowsAnyAsync<Exception>(() => rig.Folders.DeleteAsync(account, "imap:INBOX"));
        using (var imap = await MailRig.OpenServerAsync(address))
        {
            var names = (await imap.GetFoldersAsync(imap.PersonalNamespaces[0])).Select(f => f.FullName).ToList();
            Assert.DoesNotContain("Projekte 2026", names);
            Assert.Contains("INBOX", names);
        }
    }
}
