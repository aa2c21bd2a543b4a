/*
 * Exercises the mail hygiene services against a temporary on-disk store. xUnit builds a new class
 * instance for each fact, so every test gets its own MailStore. A test seeds accounts and
 * one-message threads, builds a service over the store's context factory, and checks both what the
 * service returns and the rows it leaves behind. Snooze and follow-up are checked for firing once.
 * Blocking is checked for moving a sender's messages to the "blocked" folder key and back. The
 * pure helpers for trust reasons, phishing hints, newsletter folding and VIP matching are checked
 * as well.
 */
using DalroLia.Core.Email;
using DalroLia.Core.Entities;
using DalroLia.Infrastructure.Email;
using DalroLia.Infrastructure.Secrets;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace DalroLia.Tests.Email;

/// <summary>Snooze, follow-up, blocked senders, remote-content trust, phishing hints, newsletter bundle, VIPs.</summary>
public sealed class MailHygieneTests : IAsyncLifetime
{
    /// <summary>
    /// A field initializer runs once per class instance, so each fact starts with its own empty
    /// temporary folder and database.
    /// </summary>
    private readonly MailStore _store = new();

    /// <summary>
    /// Creates the schema before any test body runs, so services can open contexts right away.
    /// </summary>
    public Task InitializeAsync() => _store.InitializeAsync();

    public Task DisposeAsync() => _store.DisposeAsync();

    [Fact]
    public async Task Snooze_WakesTheThreadOnceItIsDue()
    {
        var account = await _store.AddAccountAsync();
        var due = await _store.AddMailAsync(account, "Rechnung", "anna@example.com");
        var later = await _store.AddMailAsync(account, "Später", "bernd@example.com");
        var snooze = new SnoozeService(_store.Db);
        var now = DateTimeOffset.UtcNow;

        // One snooze is already a minute past due and the other is a day ahead, so a single
        // TakeDueAsync at now must return only the first.
        await snooze.SnoozeAsync(due.ThreadId, now.AddMinutes(-1));
        await snooze.SnoozeAsync(later.ThreadId, now.AddDays(1));

        var woken = Assert.Single(await snooze.TakeDueAsync(now));
        Assert.Equal(due.ThreadId, woken.ThreadId);
        Assert.Equal("Rechnung", woken.Subject);
        // A second take at the same instant returns nothing: taking a due snooze consumes it, so a
        // thread wakes only once.
        Assert.Empty(await snooze.TakeDueAsync(now));
        await snooze.ClearAsync(later.ThreadId);
        // ClearAsync removed the pending snooze, so even two days on, past its wake time, nothing
        // comes back.
        Assert.Empty(await snooze.TakeDueAsync(now.AddDays(2)));
    }

    [Fact]
    public async Task FollowUp_RemindsOnceWhenNoAnswerCameInTime()
    {
        var account = await _store.AddAccountAsync();
        var sent = await _store.AddMailAsync(account, "Angebot", "ich@example.org", "kunde@example.com", MessageDirection.Out);
        var follow = new FollowUpService(_store.Db);
        var now = DateTimeOffset.UtcNow;

        // The follow-up was due an hour ago on an outgoing message whose thread has no reply. The
        // first take yields one reminder and the second yields none.
        await follow.SetAsync(sent.ThreadId, now.AddHours(-1));

        var reminder = Assert.Single(await follow.TakeDueAsync(now));
        Assert.Equal(sent.ThreadId, reminder.ThreadId);
        Assert.Empty(await follow.TakeDueAsync(now));
    }

    [Fact]
    public async Task Block_ParksTheSendersMail_AndUnblockBringsItBack()
    {
        var account = await _store.AddAccountAsync();
        // The sender is given in mixed case with a display name; the block list below is expected
        // to hold only the lower-case bare address.
        var spam = await _store.AddMailAsync(account, "Gewinn", "Spammer <Spam@Example.com>");
        var friend = await _store.AddMailAsync(account, "Hallo", "anna@example.com");
        var blocked = new BlockedSenderService(_store.Db);
        // Joined as App.xaml.cs joins it; listing reads only the store.
        var vault = new DpapiSecretVault(Path.Combine(Path.GetDirectoryName(_store.Path)!, "secrets"));
        var inbox = new EmailInboxService(_store.Db, new EmailCredentialStore(vault, _store.Db),
            new MailKitEmailTransport(new LazyEmailOAuthTokenProvider(() => new MsalEmailOAuthTokenProvider(vault))));

        // BlockAsync accepts the "Name <address>" form. The checks below show that the entry is
        // keyed by the lower-case address, that lookups ignore case, and that existing mail from
        // that sender gets folder key "blocked" while other mail keeps a null key.
        await blocked.BlockAsync("Spammer <Spam@Example.com>", "Spammer");

        Assert.Equal("spam@example.com", Assert.Single(await blocked.ListAsync()).Address);
        Assert.True(await blocked.IsBlockedAsync("SPAM@example.com"));
        Assert.Equal("blocked", await FolderOfAsync(spam.Id));
        Assert.Null(await FolderOfAsync(friend.Id));
        var listed = await inbox.GetThreadsAsync(account.Id);
        // The thread listing reports IsBlocked per thread, so the blocked sender's thread is
        // flagged and the other is not.
        Assert.True(Assert.Single(listed, t => t.Id == spam.ThreadId).IsBlocked);
        Assert.False(Assert.Single(listed, t => t.Id == friend.ThreadId).IsBlocked);

        // Unblocking by the normalized address undoes all three effects: the list entry is gone,
        // the lookup is false, and the message's folder key is back to null.
        await blocked.UnblockAsync("spam@example.com");

        Assert.Empty(await blocked.ListAsync());
        Assert.False(await blocked.IsBlockedAsync("spam@example.com"));
        Assert.Null(await FolderOfAsync(spam.Id));
        Assert.False(Assert.Single(await inbox.GetThreadsAsync(account.Id), t => t.Id == spam.ThreadId).IsBlocked);
    }

    [Fact]
    public async Task Block_RefusesSomethingThatIsNoAddress()
    {
        var blocked = new BlockedSenderService(_store.Db);

        // Text without an address throws ArgumentException and leaves no row. Looking up an empty
        // string answers false rather than throwing.
        await Assert.ThrowsAsync<ArgumentException>(() => blocked.BlockAsync("Spammer ohne Adresse", null));
        Assert.False(await blocked.IsBlockedAsync(string.Empty));
        Assert.Empty(await blocked.ListAsync());
    }

    [Fact]
    public async Task RemoteContent_IsBlockedUntilTheSenderOrTheirDomainIsTrusted()
    {
        var trust = new RemoteContentTrustService(_store.Db);

        // An unknown sender with no grant for this message is refused.
        var first = await trust.DecideAsync("news@shop.example.com", "m1");
        Assert.False(first.Allow);
        // The viewer's policy also stands in a mail that has a <header> but no <head>.
        Assert.Contains("Content-Security-Policy", EmailHtml.WrapForWebView("<header>Angebot</header><p>Hallo</p>", first.Allow));

        // AllowOnce is synchronous and keyed by message id. It grants m1 alone with reason
        // ThisMail, while m2 from the same sender stays blocked.
        trust.AllowOnce("m1");
        Assert.Equal(RemoteContentReason.ThisMail, (await trust.DecideAsync("news@shop.example.com", "m1")).Reason);
        Assert.False((await trust.DecideAsync("news@shop.example.com", "m2")).Allow);

        // Trusting "Example.com" covers the subdomain shop.example.com case-insensitively, and it
        // works even when the sender carries a display name.
        await trust.TrustDomainAsync("Example.com");
        var domain = await trust.DecideAsync("News <news@shop.example.com>", "m2");
        Assert.True(domain.Allow);
        Assert.Equal(RemoteContentReason.Domain, domain.Reason);

        // With both the exact address and its domain trusted, the reason is SenderAddress, so an
        // address entry outranks a domain entry. A sender from example.net stays blocked.
        await trust.TrustAddressAsync("news@shop.example.com");
        Assert.Equal(RemoteContentReason.SenderAddress, (await trust.DecideAsync("news@shop.example.com", "m3")).Reason);
        Assert.False((await trust.DecideAsync("someone@example.net", "m3")).Allow);
    }

    [Fact]
    public void Phishing_FlagsABrandNameFromAForeignDomain_NotTheRealOne()
    {
        // The display name carries a brand while the address host is not the brand's own. This
        // gives exactly one DisplayNameSpoof hint whose ActualHost is the sender's host.
        var spoof = Assert.Single(PhishingHints.Analyze("PayPal Service", "service@paypa1-secure.example", string.Empty));
        Assert.Equal(PhishingKind.DisplayNameSpoof, spoof.Kind);
        Assert.Equal("paypa1-secure.example", spoof.ActualHost);

        // A host under the brand's domain gives no hint, and neither does an ordinary personal
        // name.
        Assert.Empty(PhishingHints.Analyze("PayPal", "service@mail.paypal.de", string.Empty));
        Assert.Empty(PhishingHints.Analyze("Anna Muster", "anna@example.com", string.Empty));
    }

    [Fact]
    public async Task Newsletters_FoldIntoOneRow_AndVipSendersMatchByAddressOrName()
    {
        var now = DateTimeOffset.UtcNow;
        var rows = new List<ThreadListItem>
        {
            new() { Id = Guid.NewGuid(), Subject = "Angebot", IsNewsletter = true, UnreadCount = 1, LastMessageAt = now.AddHours(-2) },
            new() { Id = Guid.NewGuid(), Subject = "Wochenbrief", IsNewsletter = true, UnreadCount = 2, LastMessageAt = now.AddHours(-1) },
            new() { Id = Guid.NewGuid(), Subject = "Termin", LastMessageAt = now.AddHours(-3) },
        };

        // Worked numbers: the two newsletter rows fold into one bundle with NewsletterCount 2 and
        // UnreadCount 1 + 2 = 3. The plain row keeps its own entry, which gives 2 rows with the
        // bundle at index 0.
        var folded = NewsletterBundle.Collapse(rows);

        Assert.Equal(2, folded.Count);
        var bundle = folded[0];
        Assert.True(bundle.IsNewsletterBundle);
        Assert.Equal(2, bundle.NewsletterCount);
        Assert.Equal(3, bundle.UnreadCount);
        Assert.Equal("Termin", folded[1].Subject);

        // The VIP is saved in its own context, which is disposed before the read below, so the
        // list comes from the database.
        await using (var db = _store.Db())
        {
            db.VipSenders.Add(new VipSender { Address = "chefin@example.com", DisplayName = "Die Chefin" });
            await db.SaveChangesAsync();
        }
        await using var read = _store.Db();
        var vips = await read.VipSenders.ToListAsync();
        // IsVip matches the address ignoring case, or, when the address differs, the display name
        // ignoring case. When neither matches, it is false.
        Assert.True(VipMatch.IsVip("Chefin@Example.com", null, vips));
        Assert.True(VipMatch.IsVip("privat@example.net", "die chefin", vips));
        Assert.False(VipMatch.IsVip("anna@example.com", "Anna", vips));
    }

    /// <summary>
    /// Reads through a fresh context, so the folder key is what the service saved rather than a
    /// tracked entity's value.
    /// </summary>
    private async Task<string?> FolderOfAsync(Guid messageId)
    {
        await using var db = _store.Db();
        return (await db.Messages.SingleAsync(m => m.Id == messageId)).FolderKey;
    }
}
