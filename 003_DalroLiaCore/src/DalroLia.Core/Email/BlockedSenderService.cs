/*
 * Keeps a local-only blocklist of email senders and moves matching cached inbound mail between the
 * inbox/newsletter folders and the "blocked" folder. Each method creates and disposes its own
 * context from the injected factory, so calls share no tracked state. Blocklist rows and message
 * senders are both compared in the form returned by Canonical.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using DalroLia.Core.Data;
using DalroLia.Core.Diagnostics;
using DalroLia.Core.Entities;

namespace DalroLia.Core.Email;

/// <summary>Local blocklist CRUD plus the blocked-folder bookkeeping they drive.</summary>
public sealed class BlockedSenderService : IBlockedSenderService
{
    private readonly Func<VelrorixDbContext> _dbFactory;

    public BlockedSenderService(Func<VelrorixDbContext> dbFactory) => _dbFactory = dbFactory;

    /// <summary>
    /// Sorting happens in memory after loading, using a case-insensitive ordinal comparer, so the
    /// order does not depend on database collation.
    /// </summary>
    public async Task<IReadOnlyList<BlockedSender>> ListAsync(CancellationToken cancellationToken = default)
    {
        await using var db = _dbFactory();
        var rows = await db.BlockedSenders.AsNoTracking().ToListAsync(cancellationToken).ConfigureAwait(false);
        return rows.OrderBy(b => b.Address, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public async Task<BlockedSender> BlockAsync(
        string address, string? displayName, CancellationToken cancellationToken = default)
    {
        // Validation checks the canonical form. Input that Canonical reduces to a valid address is
        // therefore accepted.
        string normalized = Canonical(address);
        if (!MailAddresses.IsValidAddress(normalized))
        {
            throw new ArgumentException("Bitte eine gültige E-Mail-Adresse angeben.", nameof(address));
        }

        await using var db = _dbFactory();
        var row = await db.BlockedSenders.FirstOrDefaultAsync(b => b.Address == normalized, cancellationToken)
            .ConfigureAwait(false);
        // An existing row is reused instead of being duplicated. A blank display name on a repeat
        // block keeps the stored name rather than clearing it.
        if (row is null)
        {
            row = new BlockedSender
            {
                Address = normalized,
                DisplayName = string.IsNullOrWhiteSpace(displayName) ? null : displayName.Trim(),
            };
            db.BlockedSenders.Add(row);
        }
        else if (!string.IsNullOrWhiteSpace(displayName))
        {
            row.DisplayName = displayName.Trim();
        }

        // Existing messages of this sender in the inbox or newsletter folder move to
        // the blocked folder (recoverable).
        var messages = await db.Messages
            .Where(m => m.Direction == MessageDirection.In && m.Channel == "email")
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // Messages are filtered in memory because each FromAddress must go through Canonical
        // before the comparison, and the database query cannot do that.
        foreach (var message in messages)
        {
            if (!string.Equals(Canonical(message.FromAddress), normalized, StringComparison.Ordinal))
            {
                continue;
            }

            // A null folder key means the inbox. Messages with any other folder key stay where
            // they are.
            if (message.FolderKey is null or "inbox" or "newsletter")
            {
                // Own custom folders (archive) are left untouched.
                message.FolderKey = "blocked";
            }
        }

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        AppLog.Info("E-Mail", "Absender blockiert (nur lokal, nicht auf dem Server): " + normalized);
        return row;
    }

    public async Task UnblockAsync(string address, CancellationToken cancellationToken = default)
    {
        string normalized = Canonical(address);
        await using var db = _dbFactory();
        // ExecuteDeleteAsync runs directly in the database and bypasses change tracking, so it
        // takes effect independently of the SaveChangesAsync below. Unblocking an address that is
        // not listed deletes nothing but still restores that sender's parked messages.
        await db.BlockedSenders
            .Where(b => b.Address == normalized)
            .ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);

        // Messages parked in "Blockiert" return to the inbox.
        var parked = await db.Messages.Where(m => m.FolderKey == "blocked")
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        foreach (var message in parked)
        {
            if (string.Equals(Canonical(message.FromAddress), normalized, StringComparison.Ordinal))
            {
                // Null sends the message back to the inbox, even if it sat in the newsletter
                // folder before it was blocked. The earlier folder is not recorded.
                message.FolderKey = null;
            }
        }

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        AppLog.Info("E-Mail", "Absender wieder zugelassen: " + normalized);
    }

    public async Task<bool> IsBlockedAsync(string address, CancellationToken cancellationToken = default)
    {
        string normalized = Canonical(address);
        // Empty input returns false without querying the database.
        if (normalized.Length == 0)
        {
            return false;
        }

        await using var db = _dbFactory();
        return await db.BlockedSenders.AsNoTracking()
            .AnyAsync(b => b.Address == normalized, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Canonical sender address: display name/junk stripped, normalized lower-case.</summary>
    public static string Canonical(string address) =>
        MailAddresses.TryParse(address, out var parsed) && MailAddresses.IsValidAddress(parsed.Address)
            ? MailAddresses.Normalize(parsed.Address)
            : MailAddresses.Normalize(address);
}
