/*
 * Drives the notification gate and the briefing service against a temporary store. Settings are
 * written as rows under the gate's own keys, and because changes between calls on one gate
 * instance take effect, the gate reads them on every call. During quiet hours notices are held in
 * DeferredNotices instead of being passed on. The briefing lists those held notices and due
 * snoozes until MarkHeldShownAsync hides the held ones, and it puts today's calendar events in the
 * calendar area.
 */
using DalroLia.Core.Email;
using DalroLia.Core.Entities;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace DalroLia.Tests.Email;

/// <summary>The notification gate (quiet hours, VIP only) and the briefing of held and snoozed mail.</summary>
public sealed class NotificationTests : IAsyncLifetime
{
    private readonly MailStore _store = new();

    public Task InitializeAsync() => _store.InitializeAsync();

    public Task DisposeAsync() => _store.DisposeAsync();

    [Fact]
    public async Task Gate_VipOnlyDropsOthers_AndQuietHoursHoldMailForLater()
    {
        var account = await _store.AddAccountAsync();
        await AddVipAsync("chefin@example.com");
        INotificationGate gate = new NotificationGate(_store.Db);
        var vip = NewMail(account.Id, "Chefin <chefin@example.com>", "Dringend");
        var other = NewMail(account.Id, "Werbung <shop@example.com>", "Rabatt");

        // With no settings stored, both mails pass.
        Assert.Equal(2, (await gate.FilterMailAsync([vip, other])).Count);

        // With VIP-only on, only the VIP mail passes, and it is the same instance that was passed
        // in.
        await SetAsync(NotificationGate.VipOnlyKey, "1");
        Assert.Same(vip, Assert.Single(await gate.FilterMailAsync([vip, other])));

        await SetQuietHoursAroundNowAsync();
        // Quiet hours override even the VIP, and a WhatsApp notice is refused too. Both are stored
        // as held notices, which the sorted read below checks.
        Assert.Empty(await gate.FilterMailAsync([vip, other]));
        Assert.False(await gate.AllowWhatsAppAsync("Mama", "Ruf an"));

        await using var db = _store.Db();
        var held = await db.DeferredNotices.OrderBy(n => n.Kind).ToListAsync();
        Assert.Equal(["mail", "whatsapp"], held.Select(n => n.Kind));
        Assert.Equal("Chefin", held[0].Title);
        // The held mail's title comes from the sender's display name, and its target is the thread
        // id in the 32-digit "N" format.
        Assert.Equal(vip.ThreadId.ToString("N"), held[0].TargetId);
    }

    [Fact]
    public async Task Briefing_ListsSnoozedAndHeldMail_UntilTheHeldAreMarkedShown()
    {
        var account = await _store.AddAccountAsync();
        var snoozed = await _store.AddMailAsync(account, "Steuer", "amt@example.com");
        var quiet = await _store.AddMailAsync(account, "Nachts", "Anna <anna@example.com>");
        // Local time is used because quiet hours are kept as local clock times; the snooze falls
        // due five minutes earlier.
        var now = DateTimeOffset.Now;
        await new SnoozeService(_store.Db).SnoozeAsync(snoozed.ThreadId, now.AddMinutes(-5));
        await SetQuietHoursAroundNowAsync();
        // With quiet hours on, this mail is held rather than shown, which gives the briefing a
        // held entry.
        await new NotificationGate(_store.Db).FilterMailAsync(
        [
            new NewMailInfo { AccountId = account.Id, ThreadId = quiet.ThreadId, FromAddress = "anna@example.com", FromDisplay = "Anna", Subject = "Nachts" },
        ]);
        IBriefingService briefing = new BriefingService(_store.Db);

        var lines = await briefing.LoadAsync(now);

        var snooze = Assert.Single(lines, l => l.Section == MorningBriefing.Snoozes);
        Assert.Equal("Steuer", snooze.Title);
        // The open target is the "mail" kind with account id, thread id and "inbox" joined by '|',
        // both ids in "N" format.
        Assert.Equal(new BriefingOpen("mail", $"{account.Id:N}|{snoozed.ThreadId:N}|inbox"), snooze.Open);
        var held = Assert.Single(lines, l => l.Section == MorningBriefing.Held);
        Assert.Equal(("Anna", "Nachts"), (held.Title, held.Detail));
        Assert.Equal(new BriefingOpen("mail", $"{account.Id:N}|{quiet.ThreadId:N}|inbox"), held.Open);

        await briefing.MarkHeldShownAsync();
        // After MarkHeldShownAsync the held section is gone from a fresh load.
        Assert.DoesNotContain(await briefing.LoadAsync(now), l => l.Section == MorningBriefing.Held);
    }

    [Fact]
    public async Task Briefing_HoldsTodaysCalendarEvents_InTheCalendarArea()
    {
        // Noon today keeps -3 h and +6 h on today while +1 day falls on tomorrow, so only the
        // first two appear, in start order.
        var now = new DateTimeOffset(DateTime.Today.AddHours(12));
        await using (var db = _store.Db())
        {
            db.CalendarEvents.AddRange(Event("Zahnarzt", now.AddHours(-3)), Event("Elternabend", now.AddHours(6)), Event("Friseur", now.AddDays(1)));
            await db.SaveChangesAsync();
        }

        var lines = await new BriefingService(_store.Db).LoadAsync(now);

        Assert.Equal(["Zahnarzt", "Elternabend"],
            lines.Where(l => MorningBriefing.Area(l) == MorningBriefing.AreaCalendar).Select(l => l.Title));
    }

    /// <summary>
    /// The title doubles as ExternalId so the events stay distinct; times are stored in UTC and
    /// each event lasts one hour.
    /// </summary>
    private static CalendarEvent Event(string title, DateTimeOffset start) => new()
    {
        ExternalId = title, Title = title, Source = "IcsFile", StartUtc = start.ToUniversalTime(), EndUtc = start.ToUniversalTime().AddHours(1),
    };

    /// <summary>
    /// Expects the "Name &lt;address&gt;" form with '&gt;' as the last character, because the
    /// address is sliced up to ^1. Without '&lt;', IndexOf gives -1 and the range throws.
    /// </summary>
    private static NewMailInfo NewMail(Guid accountId, string from, string subject)
    {
        var open = from.IndexOf('<');
        return new NewMailInfo
        {
            AccountId = accountId, ThreadId = Guid.NewGuid(), MessageId = Guid.NewGuid(), Subject = subject,
            FromDisplay = from[..open].Trim(), FromAddress = from[(open + 1)..^1], SentAt = DateTimeOffset.UtcNow,
        };
    }

    private async Task AddVipAsync(string address)
    {
        await using var db = _store.Db();
        db.VipSenders.Add(new VipSender { Address = address });
        await db.SaveChangesAsync();
    }

    /// <summary>Quiet hours as the settings page stores them, from an hour ago to an hour from now.</summary>
    private async Task SetQuietHoursAroundNowAsync()
    {
        // Stores "HH:mm" local times from one hour before to one hour after now. Near midnight the
        // window wraps, for example 23:30 gives 22:30 to 00:30, which relies on the wrap shown in
        // the quiet-hours rule test.
        var local = DateTime.Now;
        await SetAsync(NotificationGate.QuietEnabledKey, "1");
        await SetAsync(NotificationGate.QuietStartKey, local.AddHours(-1).ToString("HH:mm"));
        await SetAsync(NotificationGate.QuietEndKey, local.AddHours(1).ToString("HH:mm"));
    }

    private async Task SetAsync(string key, string value)
    {
        await using var db = _store.Db();
        // Each key is added as a new row and is written only once per test.
        db.Settings.Add(new Setting { Key = key, ValueEncryptedOrPlain = value });
        await db.SaveChangesAsync();
    }
}
