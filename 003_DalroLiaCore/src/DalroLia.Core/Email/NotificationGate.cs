/*
 * Decides which new mails, Teams messages and WhatsApp messages are shown now, and stores the rest
 * as deferred notices for later. The two filter methods reload settings and VIP senders on every
 * call and evaluate quiet hours once per batch, at the clock's local time. They ask
 * NotificationPolicy for a decision on each item and write any deferred notices in a single save.
 * WhatsApp messages are held back only by quiet hours. Every setting is read from a row keyed by
 * one of the constants below, and a missing row gets a fixed default.
 */
using Microsoft.EntityFrameworkCore;
using DalroLia.Core.Data;
using DalroLia.Core.Entities;
using DalroLia.Core.Teams;

namespace DalroLia.Core.Email;

/// <summary>
/// Turns observed changes (new mails, new Teams messages, in-flight WhatsApp
/// messages) into notifications. Quiet hours hold the *display* back while storing
/// keeps going. Dismissal does not belong here; this only decides whether something
/// gets SHOWN, and stores it for later rather than dropping it.
/// </summary>
public sealed class NotificationGate : INotificationGate
{
    public const string VipOnlyKey = "notify.vipOnly"; // "1" = only VIP mail; default OFF
    /// <summary>
    /// Like the VIP switch, quiet hours count as enabled only for the exact value "1"; values such
    /// as "true" leave them off.
    /// </summary>
    public const string QuietEnabledKey = "quiet.enabled";
    /// <summary>
    /// An unparsable or missing start or end does not fail; it falls back to the matching value of
    /// QuietHoursSettings.Off.
    /// </summary>
    public const string QuietStartKey = "quiet.start";
    public const string QuietEndKey = "quiet.end";
    public const string QuietWeekendsKey = "quiet.weekends";

    private readonly Func<VelrorixDbContext> _dbFactory;
    /// <summary>
    /// Read once per call; that one value drives the quiet check and stamps At on every notice
    /// deferred in the same call.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;

    public NotificationGate(Func<VelrorixDbContext> dbFactory, Func<DateTimeOffset>? clock = null)
    {
        _dbFactory = dbFactory;
        _clock = clock ?? (() => DateTimeOffset.Now);
    }

    public async Task<IReadOnlyList<NewMailInfo>> FilterMailAsync(IReadOnlyList<NewMailInfo> mails, CancellationToken cancellationToken = default)
    {
        // Because settings and VIPs are reloaded here, a changed switch takes effect on the next
        // batch.
        var (quiet, vips, notificationsOn, vipOnly) = await LoadAsync(cancellationToken).ConfigureAwait(false);
        var now = _clock();
        var isQuiet = QuietHours.IsQuiet(quiet, now.LocalDateTime);
        var show = new List<NewMailInfo>();
        await using var db = _dbFactory();
        foreach (var mail in mails)
        {
            var malformedFrom = string.IsNullOrWhiteSpace(mail.FromAddress);
            var isVip = VipMatch.IsVip(mail.FromAddress, mail.FromDisplay, vips);
            // Any decision other than Show or Defer falls through, so that mail is neither shown
            // nor stored.
            switch (NotificationPolicy.Decide(notificationsOn, vipOnly, isVip, malformedFrom, isQuiet))
            {
                case NotificationDecision.Show:
                    show.Add(mail);
                    break;
                case NotificationDecision.Defer:
                    // The title falls back from display name to address to subject. For example, a
                    // mail with an empty display name and address but the subject "Rechnung" is
                    // stored with Title "Rechnung".
                    db.DeferredNotices.Add(new DeferredNotice
                    {
                        Kind = "mail",
                        Title = string.IsNullOrWhiteSpace(mail.FromDisplay) ? (string.IsNullOrWhiteSpace(mail.FromAddress) ? mail.Subject : mail.FromAddress) : mail.FromDisplay,
                        Detail = mail.Subject,
                        TargetId = mail.ThreadId.ToString("N"),
                        At = now,
                    });
                    break;
            }
        }
        // The save is skipped when every mail was shown or dropped, since then nothing was added.
        if (db.ChangeTracker.HasChanges())
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return show;
    }

    public async Task<IReadOnlyList<TeamsNewMessage>> FilterTeamsAsync(
        IReadOnlyList<TeamsNewMessage> messages, CancellationToken cancellationToken = default)
    {
        var (quiet, vips, notificationsOn, vipOnly) = await LoadAsync(cancellationToken).ConfigureAwait(false);
        var now = _clock();
        var isQuiet = QuietHours.IsQuiet(quiet, now.LocalDateTime);
        var show = new List<TeamsNewMessage>();
        await using var db = _dbFactory();
        foreach (var message in messages)
        {
            // A Teams message carries a display name, not an address. Match on it.
            var isVip = VipMatch.IsVip(null, message.From, vips);
            // The malformed-sender flag is always false here, because a Teams message has no
            // address to check.
            switch (NotificationPolicy.Decide(notificationsOn, vipOnly, isVip, false, isQuiet))
            {
                case NotificationDecision.Show:
                    show.Add(message);
                    break;
                case NotificationDecision.Defer:
                    // Sender and chat title are joined with a middle dot; a null part concatenates
                    // as an empty string.
                    db.DeferredNotices.Add(new DeferredNotice
                    {
                        Kind = "teams",
                        Title = message.From + " · " + message.ChatTitle,
                        Detail = message.Snippet,
                        TargetId = message.ChatId.ToString("N"),
                        At = now,
                    });
                    break;
            }
        }
        if (db.ChangeTracker.HasChanges())
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return show;
    }

    public async Task<bool> AllowWhatsAppAsync(string title, string body, CancellationToken cancellationToken = default)
    {
        // Only quiet hours are consulted. The notification switch and VIP-only mode do not apply
        // to WhatsApp, and the VIP list is not loaded.
        var (_, _, quiet) = await Flags(cancellationToken).ConfigureAwait(false);
        var now = _clock();
        // Outside quiet hours nothing is stored, and true tells the caller to show the message.
        if (!QuietHours.IsQuiet(quiet, now.LocalDateTime)) return true;
        await using var db = _dbFactory();
        db.DeferredNotices.Add(new DeferredNotice
        {
            Kind = "whatsapp",
            Title = string.IsNullOrWhiteSpace(title) ? "WhatsApp" : title.Trim(),
            Detail = body ?? string.Empty,
            At = now,
        });
        // The save is unconditional because one notice was just added; false then tells the caller
        // to suppress the display.
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return false;
    }

    private async Task<(QuietHoursSettings quiet, List<VipSender> vips, bool notificationsOn, bool vipOnly)> LoadAsync(CancellationToken cancellationToken)
    {
        // Flags and the VIP query each use their own context, and each context is disposed before
        // the tuple is returned.
        var flags = await Flags(cancellationToken).ConfigureAwait(false);
        await using var db = _dbFactory();
        var vips = await db.VipSenders.AsNoTracking().ToListAsync(cancellationToken).ConfigureAwait(false);
        return (flags.quiet, vips, flags.notificationsOn, flags.vipOnly);
    }

    /// <summary>
    /// One read of everything the gate needs — quiet hours and the two notification switches.
    /// </summary>
    private async Task<(bool notificationsOn, bool vipOnly, QuietHoursSettings quiet)> Flags(CancellationToken cancellationToken)
    {
        await using var db = _dbFactory();
        // All setting rows are fetched in one query and then searched in memory, so each Read is a
        // list scan.
        var rows = await db.Settings.AsNoTracking().ToListAsync(cancellationToken).ConfigureAwait(false);
        // A missing key yields null, and if a key occurs twice the first row returned wins.
        string? Read(string key) => rows.FirstOrDefault(r => r.Key == key)?.ValueEncryptedOrPlain;
        // Any value other than "0", including null from a missing row, keeps notifications on.
        var notificationsOn = Read("email.notifications.enabled") != "0"; // default ON
        var vipOnly = Read(VipOnlyKey) == "1";
        var start = QuietHours.TryParseTime(Read(QuietStartKey), out var s) ? s : QuietHoursSettings.Off.Start;
        var end = QuietHours.TryParseTime(Read(QuietEndKey), out var e) ? e : QuietHoursSettings.Off.End;
        // Weekend quiet also requires exactly "1"; QuietHours.IsQuiet decides how it combines with
        // start and end.
        var quiet = new QuietHoursSettings(Read(QuietEnabledKey) == "1", start, end, Read(QuietWeekendsKey) == "1");
        return (notificationsOn, vipOnly, quiet);
    }
}
