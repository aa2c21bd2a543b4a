/*
 * Tests EmailInboxService reading from the local store. It covers the thread list with drafts,
 * blocked senders and counts per thread, and the account tree with built-in folders and IMAP
 * folders. It also covers snooze and team state on list rows, and how ThreadGrouping builds thread
 * keys and normalizes subjects. The helpers build accounts, messages timed by hours from one fixed
 * _now, and threads whose unread count comes from their unseen messages.
 */
using DalroLia.Core.Data;
using DalroLia.Core.Email;
using DalroLia.Core.Entities;
using DalroLia.Tests.Mail;
using Xunit;

namespace DalroLia.Tests.Email;

/// <summary>The thread list and the account/folder tree, read from mails in the local store.</summary>
public sealed class InboxTests : IAsyncLifetime
{
    // EmailInboxService with the credential store and MailKit transport as App.xaml.cs joins them; the mail is put
    // straight into the temporary store, so no server is asked.
    private readonly MailRig _rig = new();
    /// <summary>
    /// One fixed instant makes the hour offsets order threads the same way on every run, and the
    /// snooze check compares against the same time.
    /// </summary>
    private readonly DateTimeOffset _now = DateTimeOffset.UtcNow;

    /// <summary>
    /// Each call gives a new context, which the caller disposes.
    /// </summary>
    private Func<VelrorixDbContext> Db => _rig.Db;

    public Task InitializeAsync() => Task.CompletedTask;

    public Task DisposeAsync() => _rig.DisposeAsync().AsTask();

    [Fact]
    public async Task ThreadListAndTree_PlaceStoredMailInTheirFolders()
    {
        var me = await AddAccountAsync("ich@example.org", "Ich");
        var other = await AddAccountAsync("zweit@example.org", "Zweit");
        // An unseen inbound mail followed by the user's reply gives 1 unread and 2 messages, with
        // mail in both directions. The last sender is the account itself.
        var answered = await AddThreadAsync(me, "Angebot", -5,
            Mail("Anna <anna@example.com>", MessageDirection.In, -6, "Bitte um ein Angebot", seen: false),
            Mail("ich@example.org", MessageDirection.Out, -5, "Hier ist das Angebot"));
        var sentOnly = await AddThreadAsync(me, "Einladung", -4, Mail("ich@example.org", MessageDirection.Out, -4, "Kommt ihr?"));
        // A message folder key of "archive" puts the thread in the archive folder instead of the
        // inbox.
        var archived = await AddThreadAsync(me, "Rechnung", -3, Mail("shop@example.com", MessageDirection.In, -3, "Ihre Rechnung", folder: "archive"));
        var spam = await AddThreadAsync(me, "Gewinn", -2, Mail("spam@example.net", MessageDirection.In, -2, "Sie haben gewonnen"));
        var project = await AddThreadAsync(me, "Plan", -1, Mail("bernd@example.com", MessageDirection.In, -1, "Der Plan", folder: "imap:Projekte/2026"));
        await AddThreadAsync(other, "Fremd", -1, Mail("x@example.com", MessageDirection.In, -1, "Anderes Konto"));
        await using (var db = Db())
        {
            // Blocking this sender must mark the thread, not remove it from the list.
            db.BlockedSenders.Add(new BlockedSender { Address = "spam@example.net" });
            // The draft's UpdatedAt is _now, which is newer than every thread.
            db.Drafts.Add(new DraftEntity { AccountId = me.Id, Subject = "Entwurf an Carla", ToAddresses = "carla@example.com", BodyText = "Noch nicht fertig", UpdatedAt = _now });
            await db.SaveChangesAsync();
        }

        var list = await _rig.Inbox.GetThreadsAsync(me.Id);

        // Six rows: the account's five threads plus the draft, without the other account's thread.
        // The order is newest first: the draft at _now, then the project thread at -1h.
        Assert.Equal(6, list.Count);
        Assert.DoesNotContain(list, t => t.AccountId != me.Id);
        Assert.True(list[0].IsDraft);
        Assert.Equal(project, list[1].Id);
        var row = Assert.Single(list, t => t.Id == answered);
        Assert.Equal(("Angebot", 1, 2, "ich@example.org", "Hier ist das Angebot"), (row.Subject, row.UnreadCount, row.MessageCount, row.LastSender, row.Snippet));
        Assert.True(row.HasInbound && row.HasOutbound);
        // The blocked sender's thread is still listed, flagged IsBlocked.
        Assert.True(Assert.Single(list, t => t.Id == spam).IsBlocked);

        var tree = await _rig.Inbox.GetAccountTreeAsync();

        Assert.Equal(new[] { "Ich", "Zweit" }, tree.Select(a => a.Title));
        var account = tree[0];
        // The unread count 1 comes only from the answered thread. ChildCount is 5, the five stored
        // threads, not the number of folder nodes or the draft.
        Assert.Equal((InboxTreeNodeKind.Account, 1, 5), (account.Kind, account.UnreadCount, account.ChildCount));
        Guid?[] Threads(string key) => account.Children.Single(f => f.FolderKey == key).Children.Select(t => t.ThreadId).ToArray();
        // Only the answered thread is in the inbox. The sent-only thread has no inbound mail, and
        // the others were moved to archive, blocked or the IMAP folder.
        Assert.Equal(new Guid?[] { answered }, Threads("inbox"));
        // Threads with outgoing mail show under sent, newest first: the one at -4h comes before
        // the one at -5h.
        Assert.Equal(new Guid?[] { sentOnly, answered }, Threads("sent"));
        Assert.Equal(new Guid?[] { archived }, Threads("archive"));
        Assert.Equal(new Guid?[] { spam }, Threads("blocked"));
        Assert.Single(Threads("drafts"));
        Assert.Empty(Threads("trash"));
        // An IMAP folder node takes the last segment of its path as its title.
        Assert.Equal("2026", Assert.Single(account.Children, f => f.FolderKey == "imap:Projekte/2026").Title);
        Assert.Equal(new Guid?[] { project }, Threads("imap:Projekte/2026"));
    }

    [Fact]
    public async Task Tree_ListsCachedServerFolders_ButNotProtectedOnes()
    {
        var me = await AddAccountAsync("ich@example.org", "Ich");
        await using (var db = Db())
        {
            db.MailboxFolders.Add(new MailboxFolderEntity { AccountId = me.Id, FullName = "Kunden", DisplayName = "Kunden" });
            db.MailboxFolders.Add(new MailboxFolderEntity { AccountId = me.Id, FullName = "Junk", DisplayName = "Junk", Role = (int)MailFolderRole.Junk });
            db.MailboxFolders.Add(new MailboxFolderEntity { AccountId = me.Id, FullName = "INBOX", DisplayName = "INBOX", Role = (int)MailFolderRole.Inbox });
            await db.SaveChangesAsync();
        }

        var folders = Assert.Single(await _rig.Inbox.GetAccountTreeAsync()).Children;

        var kunden = Assert.Single(folders, f => f.FolderKey == "imap:Kunden");
        // A cached server folder with no mail shows up with zero children and the subtitle "leer".
        Assert.Equal(("Kunden", 0, "leer"), (kunden.Title, kunden.ChildCount, kunden.Subtitle));
        // Folders with the Junk or Inbox role get no IMAP node; the built-in inbox appears once.
        Assert.DoesNotContain(folders, f => f.FolderKey is "imap:Junk" or "imap:INBOX");
        Assert.Single(folders, f => f.FolderKey == "inbox");
    }

    [Fact]
    public async Task ThreadList_CarriesSnoozeAndTeamState_TheChipsFilterOn()
    {
        var me = await AddAccountAsync("ich@example.org", "Ich");
        var later = await AddThreadAsync(me, "Später", -2, Mail("anna@example.com", MessageDirection.In, -2, "Morgen"));
        var team = await AddThreadAsync(me, "Auftrag", -1, Mail("bernd@example.com", MessageDirection.In, -1, "Bitte erledigen"));
        var wakeAt = _now.AddDays(1);
        await new SnoozeService(Db).SnoozeAsync(later, wakeAt);
        await new TeamCollaborationService(Db).SetStatusAsync(team, TeamStatus.InProgress);

        var list = await _rig.Inbox.GetThreadsAsync(me.Id);

        var snoozed = Assert.Single(list, t => t.Id == later);
        // The snoozed thread reports snoozed at _now and has no team badge, since it has no team
        // state.
        Assert.True(snoozed.IsSnoozedAt(_now));
        Assert.Equal(string.Empty, snoozed.TeamBadge);
        var assigned = Assert.Single(list, t => t.Id == team);
        Assert.Equal(TeamStatus.InProgress, assigned.TeamState);
        // A thread in progress has a badge and no snooze time.
        Assert.NotEqual(string.Empty, assigned.TeamBadge);
        Assert.Null(assigned.SnoozedUntil);
    }

    [Fact]
    public void ThreadGrouping_KeysRepliesByTheirRootAndStripsReplyPrefixesOnlyAtTheStart()
    {
        // The three calls give each message's Message-ID data in different forms. The keys match
        // because all of them lead back to the same root id, and neither the id nor the account
        // address depends on case.
        var original = ThreadGrouping.BuildLocalThreadKey("Ich@Example.org", null, "<root@example.com>", "Termin");
        var reply = ThreadGrouping.BuildLocalThreadKey("ich@example.org", "<second@example.com>", "<root@example.com> <second@example.com>", "AW: Termin");
        var inReplyToOnly = ThreadGrouping.BuildLocalThreadKey("ich@example.org", "<ROOT@example.com>", null, "Re: Termin");
        Assert.Equal(original, reply);
        Assert.Equal(original, inReplyToOnly);

        // Without Message-IDs the account and the bare subject decide, case-insensitively.
        Assert.Equal(
            ThreadGrouping.BuildLocalThreadKey("ich@example.org", null, null, "Re: AW: Fwd: Plan"),
            ThreadGrouping.BuildLocalThreadKey("ICH@example.org", null, null, "plan"));
        Assert.NotEqual(
            ThreadGrouping.BuildLocalThreadKey("ich@example.org", null, null, "Plan"),
            ThreadGrouping.BuildLocalThreadKey("du@example.org", null, null, "Plan"));

        // Reply and forward prefixes are removed only from the start, more than once, with or
        // without a space, and outer whitespace is trimmed. A subject that is empty after this, or
        // null, becomes "(kein Betreff)".
        Assert.Equal("Plan", ThreadGrouping.NormalizeSubject("  re: AW:WG: Plan "));
        Assert.Equal("Termin Re: Plan", ThreadGrouping.NormalizeSubject("Termin Re: Plan"));
        Assert.Equal("Reise", ThreadGrouping.NormalizeSubject("Reise"));
        Assert.Equal("(kein Betreff)", ThreadGrouping.NormalizeSubject("Re:  "));
        Assert.Equal("(kein Betreff)", ThreadGrouping.NormalizeSubject(null));
    }

    private async Task<Account> AddAccountAsync(string address, string name)
    {
        var account = new Account { AddressOrId = address, DisplayName = name, Provider = AccountProvider.Imap };
        await using var db = Db();
        db.Accounts.Add(account);
        await db.SaveChangesAsync();
        return account;
    }

    private MessageEntity Mail(string from, MessageDirection direction, int hours, string body, bool seen = true, string? folder = null)
    {
        // A "Name <address>" sender is split at the angle brackets; when there is nothing before
        // '<', the whole string is the address.
        var open = from.IndexOf('<');
        return new MessageEntity
        {
            Channel = "email", ExternalId = Guid.NewGuid().ToString("N"), Direction = direction,
            FromDisplay = open > 0 ? from[..open].Trim() : string.Empty,
            FromAddress = open > 0 ? from[(open + 1)..from.IndexOf('>')] : from,
            ToAddresses = "ich@example.org", BodyText = body, SentAt = _now.AddHours(hours), IsSeen = seen, FolderKey = folder,
        };
    }

    private async Task<Guid> AddThreadAsync(Account account, string subject, int hours, params MessageEntity[] messages)
    {
        // The thread needs at least one message, because its participants list is built from the
        // first message's sender. Its unread count is the number of unseen messages.
        var thread = new ThreadEntity
        {
            AccountId = account.Id, Channel = "email", ExternalId = "subj:" + subject, SubjectOrTitle = subject,
            LastMessageAt = _now.AddHours(hours), UnreadCount = messages.Count(m => !m.IsSeen),
            ParticipantsJson = "[\"" + messages[0].FromAddress + "\"]",
        };
        foreach (var message in messages)
        {
            // Each message takes the thread's subject, so rows and snippets show the subject the
            // test gave.
            message.Subject = subject;
            thread.Messages.Add(message);
        }

        await using var db = Db();
        db.Threads.Add(thread);
        await db.SaveChangesAsync();
        return thread.Id;
    }
}
