using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using DalroLia.Core.Data;
using DalroLia.Core.Entities;

namespace DalroLia.Core.Email;

/// <summary>
/// Persisted anti-tracking decisions: the global auto-load consent flag (a
/// plain Setting row) and the trusted-sender list. Evaluation works off a
/// memory snapshot invalidated by every write, so the per-message decision is
/// free inside the UI's assembly loop.
/// </summary>
public sealed class RemoteContentTrustService : IRemoteContentTrustService
{
    public const string AutoLoadSettingKey = "email.remote_content.auto_load";

    private readonly Func<VelrorixDbContext> _db;
    /// <summary>
    /// Allow-once keys compare case-insensitively. They live only in memory for the service's
    /// lifetime.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _allowedOnce =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Serializes snapshot loads, so concurrent callers on a cold cache do one database read.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Null means stale. The next SnapshotAsync reloads.
    /// </summary>
    private (bool AutoLoad, IReadOnlyList<TrustedSender> Trusted)? _cache;
    /// <summary>
    /// Bumped by every invalidation. A load that overlaps a write compares it and skips caching its
    /// result.
    /// </summary>
    private int _version;

    public RemoteContentTrustService(Func<VelrorixDbContext> db) => _db = db;

    public async Task<bool> IsAutoLoadEnabledAsync(CancellationToken cancellationToken = default) =>
        (await SnapshotAsync(cancellationToken).ConfigureAwait(false)).AutoLoad;

    public async Task SetAutoLoadEnabledAsync(bool enabled, CancellationToken cancellationToken = default)
    {
        await using var db = _db();
        // Looked up by primary key. Both branches store "1" or "0", the only values the snapshot
        // reads.
        var row = await db.Settings.FindAsync(
            [AutoLoadSettingKey], cancellationToken).ConfigureAwait(false);
        if (row is null)
        {
            db.Settings.Add(new Setting
            {
                Key = AutoLoadSettingKey,
                ValueEncryptedOrPlain = enabled ? "1" : "0",
            });
        }
        else
        {
            row.ValueEncryptedOrPlain = enabled ? "1" : "0";
            row.UpdatedAt = DateTimeOffset.UtcNow;
        }
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // Invalidated only after a successful save. If the save throws, the cache keeps the old
        // value.
        Invalidate();
    }

    public async Task<IReadOnlyList<TrustedSender>> ListAsync(
        CancellationToken cancellationToken = default) =>
        (await SnapshotAsync(cancellationToken).ConfigureAwait(false)).Trusted;

    public Task<TrustedSender> TrustAddressAsync(string address, CancellationToken cancellationToken = default) =>
        AddAsync(TrustedSenderKind.Address, RemoteContentPolicy.NormalizeAddress(address), cancellationToken);

    public Task<TrustedSender> TrustDomainAsync(string domain, CancellationToken cancellationToken = default) =>
        AddAsync(TrustedSenderKind.Domain, RemoteContentPolicy.NormalizeDomain(domain), cancellationToken);

    public async Task RemoveAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var db = _db();
        var row = await db.TrustedSenders.FindAsync([id], cancellationToken).ConfigureAwait(false);
        if (row is not null)
        {
            db.TrustedSenders.Remove(row);
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        // Also invalidates when no row matched, which costs one extra reload.
        Invalidate();
    }

    public void AllowOnce(string messageKey)
    {
        // Deliberately session-memory only: a one-off "load once" never outlives
        // the app, so it can't silently become a permanent exception. Empty keys
        // (messages without a real id) are never allowed.
        if (!string.IsNullOrWhiteSpace(messageKey))
        {
            _allowedOnce[messageKey] = 0;
        }
    }

    /// <summary>
    /// Blank keys are never allowed, matching AllowOnce, which refuses to store them.
    /// </summary>
    public bool IsAllowedOnce(string messageKey) =>
        !string.IsNullOrWhiteSpace(messageKey) && _allowedOnce.ContainsKey(messageKey);

    public async Task<RemoteContentDecision> DecideAsync(
        string senderAddress, string messageKey, CancellationToken cancellationToken = default)
    {
        var snapshot = await SnapshotAsync(cancellationToken).ConfigureAwait(false);
        return RemoteContentPolicy.Decide(
            snapshot.AutoLoad, IsAllowedOnce(messageKey), senderAddress, snapshot.Trusted);
    }

    private async Task<TrustedSender?> AddAsync(
        TrustedSenderKind kind, string? value, CancellationToken cancellationToken)
    {
        if (value is null)
        {
            return null;
        }
        await using var db = _db();
        // Duplicates are checked on the normalized kind and value. An existing entry is returned
        // and the cache is left untouched.
        var existing = await db.TrustedSenders.FirstOrDefaultAsync(
            t => t.Kind == kind && t.Value == value, cancellationToken).ConfigureAwait(false);
        if (existing is not null)
        {
            return existing;
        }
        var entry = new TrustedSender { Kind = kind, Value = value };
        db.TrustedSenders.Add(entry);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        Invalidate();
        return entry;
    }

    private void Invalidate()
    {
        // The version is bumped before the cache is cleared. A load that read the older version
        // then sees a mismatch and does not cache.
        Interlocked.Increment(ref _version);
        _cache = null;
    }

    private async Task<(bool AutoLoad, IReadOnlyList<TrustedSender> Trusted)> SnapshotAsync(
        CancellationToken cancellationToken)
    {
        // A warm cache is returned without taking the gate.
        if (_cache is { } cached)
        {
            return cached;
        }
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Check again after acquiring the gate, because another caller may have filled the
            // cache during the wait.
            if (_cache is { } again)
            {
                return again;
            }
            // The version is captured before reading, so a write during the load is detected.
            var version = Volatile.Read(ref _version);
            await using var db = _db();
            var setting = await db.Settings.AsNoTracking()
                .FirstOrDefaultAsync(s => s.Key == AutoLoadSettingKey, cancellationToken)
                .ConfigureAwait(false);
            IReadOnlyList<TrustedSender> trusted = await db.TrustedSenders.AsNoTracking()
                .ToListAsync(cancellationToken).ConfigureAwait(false);
            // Sorted by kind, then ordinal value, so ListAsync returns a stable order.
            trusted = trusted.OrderBy(t => t.Kind).ThenBy(t => t.Value, StringComparer.Ordinal).ToList();
            // Only "1" enables auto-load. A missing row means off.
            var snapshot = (setting?.ValueEncryptedOrPlain == "1", trusted);
            // This caller still gets the fresh result even when it is not cached.
            if (version == Volatile.Read(ref _version))
            {
                _cache = snapshot;
            }
            return snapshot;
        }
        finally
        {
            _gate.Release();
        }
    }
}

/// <summary>
/// Picks the message a Reply/Reply-all targets, and builds the addressee pair
/// (Im Verlauf antworten: Antwort/Allen antworten referenziert die
/// ausgeklappte/letzte eingehende Nachricht).
/// </summary>
public static class ReplyRecipients
{
    /// <summary>The expanded message, else the latest incoming, else the latest
    /// message, of a thread's snapshot.</summary>
    public static MessageViewModel? ReplyTarget(
        IReadOnlyList<MessageViewModel> messages, Guid? activeMessageId = null)
        => messages.FirstOrDefault(m => m.Id == activeMessageId)
           ?? messages.LastOrDefault(m => m.Direction == MessageDirection.In)
           ?? messages.LastOrDefault();

    /// <summary>
    /// Reply-all: the original sender and the To recipients go to "An", all Cc
    /// recipients go to "Cc", deduplicated case-insensitively, own addresses
    /// excluded, original order preserved. When "An" ends up empty, the first
    /// Cc recipient moves there.
    /// </summary>
    public static (string To, string Cc) ReplyAll(
        MessageViewModel message, IEnumerable<string> ownAddresses)
    {
        // Own addresses are normalized the same way. Blank or non-address entries are dropped.
        var own = new HashSet<string>(
            ownAddresses.Select(Normalize).Where(a => a.Length > 0),
            StringComparer.OrdinalIgnoreCase);
        // Shared across both Take calls. To is filled first, so an address already in To is
        // dropped from Cc.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        List<string> Take(IEnumerable<string> addresses)
        {
            var kept = new List<string>();
            foreach (var address in addresses.Select(Normalize))
            {
                if (address.Length > 0 && !own.Contains(address) && seen.Add(address))
                {
                    kept.Add(address);
                }
            }
            return kept;
        }
        // Example: From "a@x", To "me@y, b@x", Cc "B@x, c@x", own "me@y" gives To "a@x, b@x" and
        // Cc "c@x".
        var to = Take(Split(message.FromAddress).Concat(Split(message.ToAddresses)));
        var cc = Take(Split(message.CcAddresses));
        // Example: the sender and all To recipients are own addresses and Cc is "c@x, d@x". Then
        // To becomes "c@x" and Cc "d@x".
        if (to.Count == 0 && cc.Count > 0)
        {
            to.Add(cc[0]);
            cc.RemoveAt(0);
        }
        return (string.Join(", ", to), string.Join(", ", cc));
    }

    public static IEnumerable<string> Split(string? raw) =>
        string.IsNullOrWhiteSpace(raw)
            ? []
            : raw.Split([',', ';'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

    /// <summary>Reduces "Name &lt;addr@host&gt;" (and bare addresses) to the
    /// address; returns empty for anything that isn't an address.</summary>
    public static string Normalize(string? address)
    {
        if (string.IsNullOrWhiteSpace(address))
        {
            return string.Empty;
        }
        var trimmed = address.Trim();
        // Example: "Ann <a@x>" gives "a@x". A bare "a@x" passes through unchanged, and "nobody"
        // gives empty.
        var open = trimmed.LastIndexOf('<');
        var close = trimmed.LastIndexOf('>');
        if (open >= 0 && close > open)
        {
            trimmed = trimmed[(open + 1)..close];
        }
        trimmed = trimmed.Trim().Trim('"', '\'');
        // Empty is the "not an address" result, and callers skip it.
        return trimmed.Contains('@') ? trimmed : string.Empty;
    }
}

/// <summary>
/// Append-to-Sent decision (IMAP APPEND RFC 3501 §6.3.11). Gmail and Microsoft
/// already store every submitted message in the Sent folder server-side, so an
/// extra APPEND would store it twice; those providers are excluded.
/// Microsoft/O365 is also matched via the Microsoft auth policy (covers
/// Entra-configured IMAP endpoints).
/// </summary>
public static class SentCopyPolicy
{
    /// <summary>
    /// Matched as the whole host or as a dot-separated suffix, never as a plain substring.
    /// </summary>
    private static readonly string[] GoogleHostSuffixes =
        ["gmail.com", "googlemail.com", "google.com"];

    /// <summary>True when this account's provider is known to store every
    /// submitted message in its Sent folder server-side.</summary>
    public static bool ServerSavesSentCopy(EmailAccountCredentials credentials)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        // Any one signal is enough: Microsoft OAuth, or a Microsoft or Google host on either SMTP
        // or IMAP.
        return EmailAuthPolicy.UsesMicrosoftOAuth(credentials)
            || EmailAuthPolicy.IsMicrosoftHost(credentials.SmtpHost)
            || EmailAuthPolicy.IsMicrosoftHost(credentials.ImapHost)
            || IsGoogleHost(credentials.SmtpHost)
            || IsGoogleHost(credentials.ImapHost);
    }

    /// <summary>Whether a successfully submitted message should also be
    /// APPENDed to the Sent folder (in addition to the local record).</summary>
    public static bool ShouldAppendToSent(EmailAccountCredentials credentials) =>
        credentials.Kind is EmailCredentialKind.ImapPassword or EmailCredentialKind.OAuth
        && !string.IsNullOrWhiteSpace(credentials.ImapHost)
        && !ServerSavesSentCopy(credentials);

    public static bool IsGoogleHost(string? host)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }
        // A trailing root dot is removed first. "imap.gmail.com." matches, but "notgmail.com" does
        // not.
        var normalized = host.Trim().TrimEnd('.');
        return GoogleHostSuffixes.Any(suffix =>
            normalized.Equals(suffix, StringComparison.OrdinalIgnoreCase)
            || normalized.EndsWith("." + suffix, StringComparison.OrdinalIgnoreCase));
    }
}
